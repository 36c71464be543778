using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Models of the fake game data: FLVERs built from the meshes described here and written with the
/// tool's own writer (Flver.Serialize). Vertex i of mesh m is a function of (m, i), see Vertex.
/// </summary>
public static class FakeModels
{
    public const string ChrId = "c2300";
    public const string ChrTpfBdt = "/chr/c2300.chrtpfbdt";
    public const string ObjBnd = "/obj/o1000.objbnd.dcx";
    public const string WeaponBnd = "/parts/WP_A_0100.partsbnd.dcx";
    public const string ArmourBnd = "/parts/HD_M_0012.partsbnd.dcx";
    public const string MtdBnd = "/mtd/Mtd.mtdbnd.dcx";
    public const string Mtd = "P_Metal[DSB].mtd";

    /// <summary>Texture sizes by name; "c2300_cloth*" are only in the character texture pack
    /// (c2300.chrtpfbhd in the chrbnd, data in ChrTpfBdt), "c2300_body*" in the chrbnd's TPF (G's,
    /// 8x8) and "body*" in Common_Body.tpf (8x8).</summary>
    public static readonly Dictionary<string, (int w, int h)> TextureSizes = new Dictionary<string, (int, int)>
    {
        { "c2300_body", (8, 8) }, { "c2300_cloth", (16, 32) }, { "c2300_cloth_n", (16, 32) },
        { "o1000_stone", (32, 16) }, { "o1000_stone_n", (32, 16) }, { "o1000_wood", (16, 16) },
        { "WP_A_0100", (16, 64) }, { "WP_A_0100_n", (16, 64) }, { "HD_M_0012", (32, 32) }, { "body", (8, 8) },
    };

    public static readonly string[] ChrBones = { "Master", "Pelvis", "Spine", "Head", "L_Hand" };
    public static readonly MeshSpec[] ChrMeshes =
    {
        Spec("c2300_body", "c2300_body", new[] { 0, 1, 2 }, 12),
        Spec("c2300_cloth", "c2300_cloth", new[] { 2, 3, 4 }, 10, true),
    };
    public static readonly string[] ObjBones = { "o1000", "Door" };
    public static readonly MeshSpec[] ObjMeshes = { Spec("stone", "o1000_stone", new[] { 0 }, 8), Spec("wood", "o1000_wood", new[] { 0, 1 }, 6) };
    public static readonly string[] WeaponBones = { "WP_A_0100", "Blade" };
    public static readonly MeshSpec[] WeaponMeshes = { Spec("blade", "WP_A_0100", new[] { 0, 1 }, 10), Spec("hilt", "WP_A_0100", new[] { 0 }, 5) };
    public static readonly string[] ArmourBones = { "Master", "Head" };
    public static readonly MeshSpec[] ArmourMeshes = { Spec("helm", "HD_M_0012", new[] { 1 }, 7), Spec("skin", "body", new[] { 0, 1 }, 9) };

    static MeshSpec Spec(string material, string texture, int[] bones, int vertices, bool uv2 = false)
    {
        return new MeshSpec { Material = material, Mtd = Mtd, Diffuse = texture, Bump = texture + "_n", UsedBones = bones, VertexCount = vertices, Uv2 = uv2 };
    }

    /// <summary>The character's entries for its chrbnd (200: FLVER, 800: texture pack header); the
    /// pack's data goes to ChrTpfBdt.</summary>
    public static (int, string, byte[])[] ChrEntries(Dictionary<string, byte[]> entries, string stage)
    {
        const string dir = @"N:\FRPG\data\INTERROOT_win32\chr\c2300\";
        var bhd = new Bhd();
        foreach (string name in new[] { "c2300_cloth", "c2300_cloth_n" })
        {
            bhd.Files.Add(new Bhd_BytesEntry(name + ".tpf", FakeGameData.Tpf(Texture(name))));
        }
        string file = Path.Combine(stage, ChrId);
        bhd.Serialize(file, "chrtpf");
        FakeGameData.AddEntry(entries, ChrTpfBdt, File.ReadAllBytes(file + ".chrtpfbdt"));
        return new[] { (200, dir + "c2300.flver", Bytes(Model(ChrBones, ChrMeshes))), (800, dir + "c2300.chrtpfbhd", File.ReadAllBytes(file + ".chrtpfbhd")) };
    }

    /// <summary>Adds the objects (each listed one with o1000's model and textures; their zone's map
    /// texture packs, m10, come from FakeMap), the weapon, the armour piece and Mtd.mtdbnd. o2251,
    /// the axe and the body armour name their model "*.flver.dcx", as a packed entry is named.</summary>
    public static void Add(Dictionary<string, byte[]> entries, string stage)
    {
        byte[] objTpf = FakeGameData.Tpf(Texture("o1000_stone"), Texture("o1000_stone_n"), Texture("o1000_wood"));
        byte[] objFlver = Bytes(Model(ObjBones, ObjMeshes));
        foreach (string obj in FakeLists.Objects)
        {
            string id = obj.Substring(5, 5);
            FakeGameData.AddEntry(entries, obj, FakeGameData.Bnd(stage, (100, id + ".tpf", objTpf), (200, id + (id == "o2251" ? ".flver.dcx" : ".flver"), objFlver)));
        }
        foreach (var (part, bones, meshes) in new[] { ("WP_A_0200", WeaponBones, WeaponMeshes), ("BD_M_0012", ArmourBones, ArmourMeshes) })
            FakeGameData.AddEntry(entries, "/parts/" + part + ".partsbnd.dcx", FakeGameData.Bnd(stage,
                (100, part + ".tpf", FakeGameData.Tpf(Texture("HD_M_0012"))), (200, part + ".flver.dcx", Bytes(Model(bones, meshes)))));
        FakeGameData.AddEntry(entries, WeaponBnd, FakeGameData.Bnd(stage,
            (100, "WP_A_0100.tpf", FakeGameData.Tpf(Texture("WP_A_0100"), Texture("WP_A_0100_n"))),
            (200, "WP_A_0100.flver", Bytes(Model(WeaponBones, WeaponMeshes)))));
        FakeGameData.AddEntry(entries, ArmourBnd, FakeGameData.Bnd(stage,
            (100, "HD_M_0012.tpf", FakeGameData.Tpf(Texture("HD_M_0012"))),
            (200, "HD_M_0012.flver", Bytes(Model(ArmourBones, ArmourMeshes)))));
        FakeGameData.AddEntry(entries, MtdBnd, FakeGameData.Bnd(stage, (0, Mtd, MtdBytes(Mtd, "g_Diffuse", "g_Bumpmap")),
            // The .mtd names a COLLADA import gives its meshes, so an applied copy loads back.
            (1, "M[D].mtd", MtdBytes("M[D].mtd", "g_Diffuse")), (2, "M[DB].mtd", MtdBytes("M[DB].mtd", "g_Diffuse", "g_Bumpmap")),
            (3, "M_4Stone[DS].mtd", MtdBytes("M_4Stone[DS].mtd", "g_Diffuse", "g_Specular")),
            (4, "M_4Stone[DSB].mtd", MtdBytes("M_4Stone[DSB].mtd", "g_Diffuse", "g_Specular", "g_Bumpmap"))));
    }

    /// <summary>A texture of TextureSizes: DXT5 with a colour from its name, DXT1 (_U_V) for a "_n" name.</summary>
    static TpfBuilder.TextureData Texture(string name)
    {
        var (w, h) = TextureSizes[name];
        bool bump = name.EndsWith("_n");
        var color = new Color32((byte)(name.Length * 20), (byte)(name[0] * 2), 128, 255);
        return FakeGameData.Texture(name, w, h, (x, y) => color, bump ? Dds.PixelFormat._U_V : Dds.PixelFormat.RGBA);
    }

    /// <summary>An MTD as Mtd.FromStream reads it: its name, one int constant g_BlendMode = 0 and
    /// the texture parameter names. Markers are one byte padded to 4.</summary>
    static byte[] MtdBytes(string name, params string[] parameters)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Marker() { w.Write((byte)0); while (ms.Position % 4 != 0) w.Write((byte)0); }
        void Str(string s) { w.Write(s.Length); w.Write(System.Text.Encoding.ASCII.GetBytes(s)); Marker(); }
        w.Write(new byte[44]);
        w.Write(System.Text.Encoding.ASCII.GetBytes("MTD "));
        w.Write(new byte[32]);
        Str(name);
        w.Write(0);
        Marker();
        w.Write(new byte[32]);
        w.Write(1);
        w.Write(new byte[16]);
        Marker();
        Str("g_BlendMode");
        Str("int");
        w.Write(new byte[28]);
        w.Write(0);
        Marker();
        w.Write(new byte[8]);
        w.Write(parameters.Length);
        foreach (string p in parameters)
        {
            w.Write(new byte[16]);
            Marker();
            Str(p);
            w.Write(new byte[4]);
            Marker();
            w.Write(new byte[4]);
        }
        w.Write(new byte[24]);
        return ms.ToArray();
    }

    /// <summary>One mesh: its material (name, .mtd, diffuse and bump texture names), the bones it
    /// uses (model bone indices), its vertex count (one triangle strip over all of them) and
    /// whether it has a second UV set.</summary>
    public class MeshSpec
    {
        public string Material;
        public string Mtd;
        public string Diffuse;
        public string Bump;
        public int[] UsedBones;
        public int VertexCount;
        public bool Uv2;
    }

    /// <summary>Builds a model: bone 0 is the root, the others hang under it.</summary>
    public static Flver Model(string[] boneNames, params MeshSpec[] meshes)
    {
        var flver = new Flver();
        Set(flver, "_unknown4", new byte[36]);
        Set(flver, "_hitboxes", new byte[0]);
        var bones = new List<Flver_Bone>();
        for (int b = 0; b < boneNames.Length; b++)
        {
            var bone = new Flver_Bone { Name = boneNames[b], ParentId = b == 0 ? 65535 : 0, Translation = new Vector3(0, b * 0.5f, 0), Scale = Vector3.one };
            Set(bone, "_unknown9", new byte[48]);
            bones.Add(bone);
        }
        flver.Bones = bones.ToArray();

        var parameters = new List<Flver_MaterialParameter>();
        var streams = new List<Flver_StreamDescriptor>();
        var usedBones = new List<int>();
        int count = meshes.Length;
        flver.Meshes = new Flver_Mesh[count];
        flver.Materials = new Flver_Material[count];
        flver.Facesets = new Flver_Faceset[count];
        flver.VertexInfos = new Flver_VertexInfo[count];
        flver.VertexDescriptors = new Flver_VertexDescriptor[count];
        flver.FacesetIndices = new uint[count];
        flver.VertexInfoIndices = new uint[count];
        for (int m = 0; m < count; m++)
        {
            MeshSpec spec = meshes[m];
            flver.Materials[m] = new Flver_Material { Name = spec.Material, MtdName = spec.Mtd, ParameterCount = 2, FirstParameterIndex = (uint)parameters.Count };
            parameters.Add(new Flver_MaterialParameter(1, 1, 257, null) { Name = "g_Diffuse", Value = spec.Diffuse + ".tga" });
            parameters.Add(new Flver_MaterialParameter(1, 1, 257, null) { Name = "g_Bumpmap", Value = spec.Bump + ".tga" });

            var descriptor = new Flver_VertexDescriptor(0, 0) { FirstStreamDescriptorIndex = (uint)streams.Count };
            uint offset = 0;
            // (semantic, data type, size): position, weights, bone indices, normal, bitangent, colour, UVs
            var layout = new List<(uint, uint, uint)> { (0, 0x2, 12), (1, 0x1A, 8), (2, 0x11, 4), (3, 0x13, 4), (6, 0x13, 4), (10, 0x13, 4), (5, 0x15, 4) };
            if (spec.Uv2)
            {
                layout.Add((5, 0x16, 8));
            }
            foreach (var (semantic, type, size) in layout)
            {
                streams.Add(new Flver_StreamDescriptor(0, 0) { Semantic = semantic, DataType = type, Offset = offset });
                offset += size;
            }
            descriptor.StreamDescriptorCount = (uint)layout.Count;
            flver.VertexDescriptors[m] = descriptor;
            flver.VertexInfos[m] = new Flver_VertexInfo { VertexDescriptorIndex = (uint)m, VertexCount = spec.VertexCount };
            flver.VertexInfoIndices[m] = (uint)m;

            var faceset = new Flver_Faceset { BackfaceCulling = true, Indices = new int[spec.VertexCount] };
            for (int i = 0; i < spec.VertexCount; i++)
            {
                faceset.Indices[i] = i;
            }
            flver.Facesets[m] = faceset;
            flver.FacesetIndices[m] = (uint)m;

            var mesh = new Flver_Mesh
            {
                IsDynamic = true, MaterialIndex = (uint)m,
                FirstUsedBoneIndex = (uint)usedBones.Count, UsedBoneIndexCount = (uint)spec.UsedBones.Length,
                FirstFacesetIndex = (uint)m, FacesetIndexCount = 1, FirstVertexInfoIndex = (uint)m, VertexInfoIndexCount = 1,
                VertexPositions = new Vector3[spec.VertexCount], VertexNormals = new Vector3[spec.VertexCount],
                VertexTangents = new Vector4[spec.VertexCount], VertexColors = new Color32[spec.VertexCount],
                VertexBoneWeights = new BoneWeight[spec.VertexCount], VertexUV1s = new Vector2[spec.VertexCount],
                VertexUV2s = new Vector2[spec.Uv2 ? spec.VertexCount : 0]
            };
            usedBones.AddRange(spec.UsedBones);
            for (int i = 0; i < spec.VertexCount; i++)
            {
                Vertex(m, i, spec.UsedBones, out mesh.VertexPositions[i], out mesh.VertexNormals[i], out mesh.VertexTangents[i], out mesh.VertexColors[i], out mesh.VertexBoneWeights[i], out mesh.VertexUV1s[i]);
                if (spec.Uv2)
                {
                    mesh.VertexUV2s[i] = new Vector2(mesh.VertexUV1s[i].y, mesh.VertexUV1s[i].x);
                }
            }
            flver.Meshes[m] = mesh;
        }
        flver.MaterialParameters = parameters.ToArray();
        flver.StreamDescriptors = streams.ToArray();
        flver.UsedBoneIndices = usedBones.ToArray();
        return flver;
    }

    /// <summary>Vertex i of mesh m: a zigzag strip, unit normals in the XY plane with the tangent
    /// along Z, UVs on a 1/8 grid (V flips back exactly), two weighted bones from the used list
    /// (weights 0.75/0.25) and the first used bone in the empty slots.</summary>
    public static void Vertex(int m, int i, int[] used, out Vector3 position, out Vector3 normal, out Vector4 tangent, out Color32 color, out BoneWeight weight, out Vector2 uv)
    {
        position = new Vector3(i * 0.25f, m + (i % 2) * 0.5f, -0.125f * m);
        float a = i * 0.5f + m;
        normal = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
        tangent = new Vector4(0f, 0f, 1f, i % 2 == 0 ? 1f : -1f);
        color = new Color32((byte)(i * 10), (byte)(m * 50), 200, 255);
        weight = new BoneWeight
        {
            boneIndex0 = used[i % used.Length], weight0 = 0.75f,
            boneIndex1 = used[(i + 1) % used.Length], weight1 = 0.25f,
            boneIndex2 = used[0], boneIndex3 = used[0]
        };
        uv = new Vector2((i % 8) / 8f, (i % 2) * 0.5f + m / 8f);
    }

    /// <summary>The file Flver.Serialize writes.</summary>
    public static byte[] Bytes(Flver flver)
    {
        string file = Path.GetTempFileName();
        try
        {
            flver.Serialize(file);
            return File.ReadAllBytes(file);
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>Fields the tool only ever fills from a file it read (header tail, hitboxes, bone
    /// tail), set to zero bytes for a model built from scratch.</summary>
    private static void Set(object target, string field, byte[] value)
    {
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
    }
}
