using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

/// <summary>
/// The maps of the fake game data (J7): m10_00_00_00's layout (.msb written byte by byte after Msb's
/// reader: four sections, each table ending with a link to the next section), which every listed map
/// shares, its map pieces' FLVERs (FakeModels) and each area's textures (_9999.tpf and four
/// .tpfbhd/.tpfbdt packs).
/// Each table holds one record the reader skips (empty name, or a zero first int for an event).
/// </summary>
public static class FakeMap
{
    public const string Id = "m10_00_00_00";
    public const string MsbPath = "/map/MapStudio/" + Id + ".msb";

    /// <summary>Models: name, type. Skipped last so the parts' model indices stay positions in Msb.Models.</summary>
    public static readonly (string name, int type)[] Models = { ("m0000B0", 0), ("m0001B0", 0), ("o1000", 1), ("c2300", 2), ("", 0) };

    /// <summary>Parts: name, type (0 map piece, 1 object, 2 character), model index, position.</summary>
    public static readonly (string name, int type, int model, Vector3 pos)[] Parts =
    {
        ("m0000B0_0000", 0, 0, new Vector3(0f, 0f, 0f)), ("", 0, 0, Vector3.zero), ("m0000B0_0001", 0, 0, new Vector3(4f, 0f, 0f)),
        ("m0001B0_0000", 0, 1, new Vector3(0f, 0f, 4f)), ("o1000_0000", 1, 2, new Vector3(1f, 0f, 2f)), ("c2300_0000", 2, 3, new Vector3(-2f, 0f, 1f)),
    };

    /// <summary>Points: name, type (0 plain, 2 sphere, 5 box), position, shape (x: radius; a box's
    /// size as stored, y and z swapped by the reader). Skipped last so the events' indices hold.</summary>
    public static readonly (string name, int type, Vector3 pos, Vector3 shape)[] Points =
    {
        ("Light point", 0, new Vector3(0f, 3f, 0f), Vector3.zero), ("Sound point", 0, new Vector3(2f, 1f, 0f), Vector3.zero),
        ("Fire point", 0, new Vector3(1f, 0.5f, 1f), Vector3.zero), ("Spawn point", 0, new Vector3(0f, 0f, -2f), Vector3.zero),
        ("Sphere region", 2, new Vector3(3f, 0f, 3f), new Vector3(1.5f, 0f, 0f)), ("Box region", 5, new Vector3(-3f, 0f, 3f), new Vector3(2f, 1f, 4f)),
        ("Plain point", 0, new Vector3(5f, 0f, 0f), Vector3.zero), ("", 0, Vector3.zero, Vector3.zero),
    };

    /// <summary>Events: name (null: the skipped record), type (0 light, 1 sound, 2 particles, others), point index (-1: none).</summary>
    public static readonly (string name, int type, int point)[] Events =
    {
        ("Torch light", 0, 0), (null, 0, 0), ("Wind sound", 1, 1), ("焚き火", 2, 2), ("Spawn", 8, 3), ("Offset", 9, -1),
    };

    /// <summary>Textures: name, size, source (-1: _9999.tpf, else the pack). m10_stone_n is missing.</summary>
    public static readonly (string name, int size, int pack)[] Textures =
    {
        ("m10_floor", 16, -1), ("m10_floor_n", 16, -1), ("m10_wall", 8, 0), ("m10_wall_n", 8, 0), ("m10_moss", 4, 1), ("m10_roof", 4, 2), ("m10_stone", 4, 3),
    };

    /// <summary>Map piece meshes per model: diffuse texture and vertex count.</summary>
    public static readonly Dictionary<string, (string diffuse, int vertices)[]> Pieces = new Dictionary<string, (string, int)[]>
    {
        { "m0000B0", new[] { ("m10_wall", 6) } },
        { "m0001B0", new[] { ("m10_floor", 4), ("m10_stone", 5) } },
    };

    public static string FlverPath(string map, string model)
    {
        return "/map/" + map + "/" + model + "A" + map.Substring(1, 2) + ".flver";
    }

    /// <summary>The maps' entries: layout, piece FLVERs of each listed map (all share this layout), and
    /// the textures of each listed area and of the packs the listed maps and objects borrow from (DSFiles'
    /// exception lists): m10's are Textures, the others' one small texture per pack entry.</summary>
    internal static void Add(Dictionary<string, byte[]> entries, string stage)
    {
        FakeGameData.AddEntry(entries, MsbPath, Msb());
        var flvers = new Dictionary<string, byte[]>();
        foreach (var piece in Pieces)
        {
            var meshes = new List<FakeModels.MeshSpec>();
            foreach (var (diffuse, vertices) in piece.Value)
                meshes.Add(new FakeModels.MeshSpec { Material = diffuse, Mtd = FakeModels.Mtd, Diffuse = diffuse, Bump = diffuse + "_n", UsedBones = new[] { 0 }, VertexCount = vertices });
            flvers[piece.Key] = FakeModels.Bytes(FakeModels.Model(new[] { piece.Key }, meshes.ToArray()));
        }
        // Pack ("m12_0002") to the entries borrowed from it; an area borrowed whole reads its _9999.tpf.
        var packs = new SortedDictionary<string, List<string>>();
        void Area(string area)
        {
            for (int j = 0; j < 4; j++)
                packs.TryAdd(area + "_000" + j, new List<string>());
        }
        void Borrow(IEnumerable<ExceptionTexture> exceptions)
        {
            foreach (var borrowed in exceptions.OfType<ExceptionTexture_Map>())
            {
                Area(Field<string>(borrowed, "_zoneId"));
                if (Field<string>(borrowed, "_mapId") is string pack)
                    packs[pack].AddRange(Field<string[]>(borrowed, "_textureNames"));
            }
        }
        foreach (string path in FakeLists.Maps)
        {
            string map = Path.GetFileNameWithoutExtension(path);
            foreach (var piece in flvers)
                FakeGameData.AddEntry(entries, FlverPath(map, piece.Key), piece.Value);
            Area(map.Substring(0, 3));
            Borrow(DSFiles.Instance.GetMapExceptionData(map));
        }
        // The listed objects borrow too (o2251 entries of m10_0003).
        foreach (string obj in FakeLists.Objects)
            Borrow(DSFiles.Instance.GetObjExceptionData(obj.Substring(5, 5), null));
        foreach (var pack in packs)
        {
            string area = pack.Key.Substring(0, 3), dir = "/map/" + area + "/";
            int j = pack.Key[7] - '0';
            if (j == 0)
                FakeGameData.AddEntry(entries, dir + area + "_9999.tpf", area == "m10" ? Tpf(-1) : Tpf(area + "_9999"));
            var bhd = new Bhd();
            bhd.Files.Add(new Bhd_BytesEntry(area + "_tex_" + j + ".tpf", area == "m10" ? Tpf(j) : Tpf(pack.Key)));
            foreach (string name in pack.Value.Distinct())
                bhd.Files.Add(new Bhd_BytesEntry(name, Tpf(Path.GetFileNameWithoutExtension(name.TrimStart('\\')))));
            string file = Path.Combine(stage, pack.Key);
            bhd.Serialize(file, "tpf");
            FakeGameData.AddEntry(entries, dir + pack.Key + ".tpfbhd", File.ReadAllBytes(file + ".tpfbhd"));
            FakeGameData.AddEntry(entries, dir + pack.Key + ".tpfbdt", File.ReadAllBytes(file + ".tpfbdt"));
        }
    }

    /// <summary>A TPF of one 4x4 texture of that name.</summary>
    static byte[] Tpf(string name)
    {
        return FakeGameData.Tpf(FakeGameData.Texture(name, 4, 4, (x, y) => new Color32(128, 128, 128, 255), name.EndsWith("_n") ? Dds.PixelFormat._U_V : Dds.PixelFormat.RGBA));
    }

    /// <summary>A private field of the tool's object, as the tool set it.</summary>
    static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    static byte[] Tpf(int pack)
    {
        var textures = new List<TpfBuilder.TextureData>();
        foreach (var t in Textures)
            if (t.pack == pack)
                textures.Add(FakeGameData.Texture(t.name, t.size, t.size, (x, y) => new Color32((byte)(x * 16), (byte)(y * 16), (byte)(t.size * 8), 255),
                    t.name.EndsWith("_n") ? Dds.PixelFormat._U_V : Dds.PixelFormat.RGBA));
        return FakeGameData.Tpf(textures.ToArray());
    }

    /// <summary>The layout. Offsets count from the file start, a record's own strings from the record.</summary>
    public static byte[] Msb()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding sjis = Encoding.GetEncoding(932);
        var w = new BinaryWriter(new MemoryStream());
        long link = Section(w, -1, "MODEL_PARAM_ST", Models.Length, i =>
        {
            byte[] name = Str(Encoding.ASCII, Models[i].name);
            Ints(w, 20, Models[i].type, 0, 20 + name.Length, 0);
            w.Write(name);
            w.Write(Str(Encoding.ASCII, Models[i].name + ".sib"));
        });
        link = Section(w, link, "EVENT_PARAM_ST", Events.Length, i =>
        {
            var e = Events[i];
            // Settings ints per type, as the reader counts them (for the types used here).
            int settings = e.type == 1 ? 2 : e.type >= 7 ? 4 : 1;
            Ints(w, e.name == null ? 0 : 44 + settings * 4, 0, e.type, 0, 28, 44, 0, 0, e.point, 0, 0);
            for (int j = 0; j < settings; j++)
                w.Write(j + 1);
            w.Write(Str(sjis, e.name ?? string.Empty));
        });
        link = Section(w, link, "POINT_PARAM_ST", Points.Length, i =>
        {
            var p = Points[i];
            Ints(w, 68, 0, 0, p.type);
            Vec(w, p.pos);
            Vec(w, Vector3.zero);
            Ints(w, 0, 0, 56, 0);
            Vec(w, p.shape);
            w.Write(Str(sjis, p.name));
        });
        Section(w, link, "PARTS_PARAM_ST", Parts.Length, i =>
        {
            var p = Parts[i];
            Ints(w, 56, p.type, 0, p.model, 0);
            Vec(w, p.pos);
            Vec(w, Vector3.zero);
            Vec(w, Vector3.one);
            w.Write(Str(Encoding.ASCII, p.name));
        });
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>A section at the previous link's target: version 0, name offset, count (records and
    /// the link), the table, the name, the records. Returns where its link goes (left 0 for the last).</summary>
    static long Section(BinaryWriter w, long previousLink, string name, int count, Action<int> record)
    {
        long start = w.BaseStream.Position;
        if (previousLink >= 0)
            Patch(w, previousLink, start);
        Ints(w, 0, (int)start + 12 + (count + 1) * 4, count + 1);
        long table = w.BaseStream.Position;
        w.Write(new byte[(count + 1) * 4]);
        w.Write(Str(Encoding.ASCII, name));
        for (int i = 0; i < count; i++)
        {
            Align(w);
            Patch(w, table + i * 4, w.BaseStream.Position);
            record(i);
        }
        Align(w);
        return table + count * 4;
    }

    static void Patch(BinaryWriter w, long at, long value)
    {
        long pos = w.BaseStream.Position;
        w.BaseStream.Position = at;
        w.Write((int)value);
        w.BaseStream.Position = pos;
    }

    static void Align(BinaryWriter w)
    {
        while (w.BaseStream.Position % 4 != 0)
            w.Write((byte)0);
    }

    static void Ints(BinaryWriter w, params int[] values)
    {
        foreach (int v in values)
            w.Write(v);
    }

    static void Vec(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    static byte[] Str(Encoding encoding, string s)
    {
        return encoding.GetBytes(s + "\0");
    }
}
