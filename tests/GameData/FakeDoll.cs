using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The player doll's content (J9): c0000's chrbnd and anibnd, male and female parts (the bare body
/// the doll wears, hair, face, a knight set, a male-only helm), a sword and a shield; their rows in
/// the weapon and armour params, the character-init and face params, their names in both
/// languages; the menu textures and menu.drb the doll's graphics and item icons come from.
/// The params, paramdefs and message files of FakeLists are read back and extended.
/// </summary>
public static class FakeDoll
{
    /// <summary>c0000's bones in each body part: the hand bones the weapons and shields go to.</summary>
    public static readonly string[] Bones = { "Master", "Spine", "R_Weapon", "R_Shield", "L_Weapon", "L_Shield" };

    /// <summary>Parts of both genders ({0} is M or F): the bare body, hair, face and the knight set.</summary>
    public static readonly string[] BothGenders = { "HD_{0}_0000", "BD_{0}_9000", "AM_{0}_9000", "LG_{0}_9000", "HR_{0}_0001", "FC_{0}_9000", "HD_{0}_1000", "BD_{0}_1000", "AM_{0}_1000", "LG_{0}_1000" };
    public const string MaleOnlyHelm = "HD_M_1100", Sword = "WP_A_0310", Shield = "WP_A_1450";

    /// <summary>Armour rows (hair style 1 is 1100 male, 3100 female; id, category, gender 1 M / 2 F / 3 both, model, male and female icon, English, Japanese).</summary>
    static readonly (int id, byte category, byte gender, ushort model, ushort iconM, ushort iconF, string en, string jp)[] Armour =
    {
        (1100, 4, 1, 1, 10, 10, "Short Hair", "短髪"), (3100, 4, 2, 1, 11, 11, "Short Hair", "短髪"),
        (100000, 5, 3, 1000, 20, 21, "Knight Helm", "騎士の兜"), (101000, 2, 3, 1000, 22, 23, "Knight Armour", "騎士の鎧"),
        (102000, 1, 3, 1000, 24, 25, "Knight Gauntlets", "騎士の手甲"), (103000, 6, 3, 1000, 26, 27, "Knight Leggings", "騎士の足甲"),
        (110000, 5, 1, 1100, 28, 28, "Lone Helm", "孤独の兜"),
    };

    /// <summary>Weapon rows (id, model, icon, category: 12 is a shield, English, Japanese).</summary>
    static readonly (int id, ushort model, ushort icon, byte category, string en, string jp)[] Weapons =
    {
        (310000, 310, 30, 3, "Knight Sword", "騎士の剣"), (1450000, 1450, 31, 12, "Knight Shield", "騎士の盾"),
    };

    /// <summary>Presets: 2000 a male knight, 3000 a female one, 2001 of the selected gender with the
    /// male-only helm, the knight armour, gauntlets without a row (the bare arms stand in) and no leggings.</summary>
    static readonly (int id, string name, byte type, byte sex, int[] equip)[] Presets =
    {
        (2000, "Knight", 2, 1, new[] { 310000, 1450000, 100000, 101000, 102000, 103000 }),
        (2001, "Wanderer", 0, 0, new[] { -1, -1, 110000, 101000, 999900, -1 }),
        (3000, "Lady Knight", 2, 0, new[] { 310000, 1450000, 100000, 101000, 102000, 103000 }),
    };

    /// <summary>Item icons of menu.drb, on the 256x256 "Icon_Equip" of menu_0; FakeLists' rows use 0 and 1.</summary>
    public static readonly int[] Icons = { 0, 1, 10, 11, 20, 21, 22, 23, 24, 25, 26, 27, 28, 30, 31 };

    /// <summary>The part archives the doll loads, by file id.</summary>
    public static IEnumerable<string> PartIds()
    {
        foreach (string g in new[] { "M", "F" })
            foreach (string format in BothGenders)
                yield return string.Format(format, g);
        yield return MaleOnlyHelm;
        yield return Sword;
        yield return Shield;
    }

    internal static void Add(Dictionary<string, byte[]> entries, string stage)
    {
        foreach (string id in PartIds())
        {
            bool weapon = id.StartsWith("WP");
            var mesh = new FakeModels.MeshSpec { Material = id, Mtd = FakeModels.Mtd, Diffuse = id, Bump = "body_n", UsedBones = new[] { 0, 1 }, VertexCount = 6 };
            FakeGameData.AddEntry(entries, "/parts/" + id + ".partsbnd.dcx", FakeGameData.Bnd(stage,
                (100, id + ".tpf", FakeGameData.Tpf(Flat(id, 8, 8, (byte)(id[0] * 2)))),
                (200, id + ".flver", FakeModels.Bytes(FakeModels.Model(weapon ? new[] { id, "Blade" } : Bones, mesh)))));
        }
        const string dir = @"N:\FRPG\data\Model\chr\c0000\";
        var body = new FakeModels.MeshSpec { Material = "c0000", Mtd = FakeModels.Mtd, Diffuse = "body", Bump = "body_n", UsedBones = new[] { 0, 1 }, VertexCount = 6 };
        FakeGameData.AddEntry(entries, "/chr/c0000.chrbnd.dcx", FakeGameData.Bnd(stage, (200, dir + "c0000.flver", FakeModels.Bytes(FakeModels.Model(Bones, body)))));
        // The stand-in of Havok keeps the skeleton's bytes without reading them.
        FakeGameData.AddEntry(entries, "/chr/c0000.anibnd.dcx", FakeGameData.Bnd(stage, (4000000, dir + @"hkxwin\Skeleton.HKX", System.Text.Encoding.ASCII.GetBytes("hkx skeleton c0000"))));

        // The doll's atlas is cut from Menu07_7 and Menu07_5 (menu_3, where the loading screen takes
        // its lines from too), Menu12 and Menu13 (menu_1); the icons come from menu_0.
        entries["/menu/menu_3.tpf"] = FakeGameData.Tpf(Flat("Menu07_5", 1024, 512, 40), Flat("Menu07_7", 1024, 512, 80));
        FakeGameData.AddEntry(entries, "/menu/menu_1.tpf.dcx", FakeGameData.Tpf(Flat("Menu12", 512, 256, 120), Flat("Menu13", 1024, 256, 160)));
        FakeGameData.AddEntry(entries, "/menu/menu_0.tpf.dcx", FakeGameData.Tpf(Flat("Icon_Equip", 256, 256, 200)));
        FakeGameData.AddEntry(entries, "/menu/menu_4.tpf.dcx", FakeGameData.Tpf(Flat("Icon_Other", 16, 16, 240)));
        FakeGameData.AddEntry(entries, "/menu/menu.drb", Drb());

        EditBnd(entries, stage, "/paramdef/paramdef.paramdefbnd.dcx", files =>
        {
            Paramdef weapon = Read<Paramdef>(files[12]);
            weapon.Columns = Append(weapon.Columns, FakeLists.Column("weaponCategory", 1));
            files[12] = weapon.GetSerializingBytes();
            files[36] = FakeLists.Paramdef("CHARACTER_INIT_PARAM", ("npcPlayerType", 1), ("npcPlayerSex", 1), ("npcPlayerFaceGenId", 4), ("equip_Wep_Right", 4),
                ("equip_Wep_Left", 4), ("equip_Helm", 4), ("equip_Armer", 4), ("equip_Gaunt", 4), ("equip_Leg", 4));
            files[37] = FakeLists.Paramdef("FACE_PARAM_ST", ("hairStyle", 1));
        });
        EditBnd(entries, stage, "/param/GameParam/GameParam.parambnd.dcx", files =>
        {
            Param weapons = Read<Param>(files[0]);
            var rows = new List<ParamRow>();
            foreach (ParamRow row in weapons.Rows)
                rows.Add(new ParamRow { ID = row.ID, Name = row.Name, Data = Append(row.Data, (byte)0) });
            foreach (var w in Weapons)
                rows.Add(FakeLists.Row(w.id, string.Empty, b => { b.Write(w.model); b.Write(w.icon); b.Write(w.category); }));
            files[0] = FakeLists.Param(weapons.Name, rows.ToArray());
            Param armour = Read<Param>(files[1]);
            rows = new List<ParamRow>(armour.Rows);
            foreach (var a in Armour)
                rows.Add(FakeLists.Row(a.id, string.Empty, b => { b.Write(a.category); b.Write(a.gender); b.Write(a.model); b.Write(a.iconM); b.Write(a.iconF); }));
            files[1] = FakeLists.Param(armour.Name, rows.ToArray());
            rows.Clear();
            foreach (var p in Presets)
                rows.Add(FakeLists.Row(p.id, p.name, b => { b.Write(p.type); b.Write(p.sex); b.Write(0); foreach (int e in p.equip) b.Write(e); }));
            files[25] = FakeLists.Param("CHARACTER_INIT_PARAM", rows.ToArray());
            files[26] = FakeLists.Param("FACE_PARAM_ST", new[] { FakeLists.Row(0, string.Empty, b => b.Write((byte)1)) });
        });
        foreach (bool english in new[] { true, false })
        {
            EditBnd(entries, stage, "/msg/" + (english ? "ENGLISH" : "JAPANESE") + "/item.msgbnd.dcx", files =>
            {
                Fmg weapons = Read<Fmg>(files[11]), armour = Read<Fmg>(files[12]);
                foreach (var w in Weapons)
                    weapons.Strings[w.id] = english ? w.en : w.jp;
                foreach (var a in Armour)
                    armour.Strings[a.id] = english ? a.en : a.jp;
                files[11] = FakeLists.Fmg(weapons.Strings);
                files[12] = FakeLists.Fmg(armour.Strings);
            });
        }
    }

    static TpfBuilder.TextureData Flat(string name, int width, int height, byte shade)
    {
        return FakeGameData.Texture(name, width, height, (x, y) => new Color32(shade, (byte)(255 - shade), (byte)(x * 255 / width), 255), Dds.PixelFormat.RGBA);
    }

    /// <summary>Rebuilds the BND at path in entries with the tool's reader and BndBuilder after edit
    /// has changed or added its files (by id).</summary>
    static void EditBnd(Dictionary<string, byte[]> entries, string stage, string path, Action<SortedDictionary<int, byte[]>> edit)
    {
        byte[] bytes = entries[path];
        Bnd bnd = Bnd.FromStream(new MemoryStream(bytes), bytes.Length);
        var files = new SortedDictionary<int, byte[]>();
        var names = new Dictionary<int, string>();
        foreach (Bnd_EntryBase e in bnd.Entries)
        {
            var s = (Bnd_StreamEntry)e;
            files[e.Id] = new ArraySegment<byte>(bytes, s.Offset, s.Size).ToArray();
            names[e.Id] = e.Name;
        }
        edit(files);
        var list = new List<(int, string, byte[])>();
        foreach (var kv in files)
            list.Add((kv.Key, names.TryGetValue(kv.Key, out string name) ? name : kv.Key + ".bin", kv.Value));
        entries[path] = FakeGameData.Bnd(stage, list.ToArray());
    }

    static T Read<T>(byte[] bytes) where T : class
    {
        return (T)typeof(T).GetMethod("FromStream").Invoke(null, new object[] { new MemoryStream(bytes), bytes.Length });
    }

    static T[] Append<T>(T[] items, T item)
    {
        var all = new T[items.Length + 1];
        items.CopyTo(all, 0);
        all[items.Length] = item;
        return all;
    }

    /// <summary>menu.drb as Drb's reader reads it: a 16-byte header, then 16-byte aligned blocks
    /// (16-byte header: name, data size, entry count, 0). The strings, one texture, a Sprite shape
    /// per icon cut from a 32x32 cell of Icon_Equip, and a dialog object "EquIcon_N" per shape.</summary>
    static byte[] Drb()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Block(string name, int count, byte[] data)
        {
            while (ms.Position % 16 != 0)
                w.Write((byte)0);
            w.Write(System.Text.Encoding.ASCII.GetBytes(name.PadRight(4).Substring(0, 4)));
            w.Write(data.Length);
            w.Write(count);
            w.Write(0);
            w.Write(data);
        }
        byte[] Bytes(Action<BinaryWriter> write)
        {
            var b = new MemoryStream();
            write(new BinaryWriter(b));
            return b.ToArray();
        }
        var strings = new List<string> { "Icon_Equip", "Icon_Equip.tga", "Sprite" };
        foreach (int id in Icons)
            strings.Add("EquIcon_" + id.ToString("0000"));
        var offsets = new List<int>();
        byte[] str = Bytes(b =>
        {
            foreach (string s in strings)
            {
                offsets.Add((int)b.BaseStream.Position);
                b.Write(System.Text.Encoding.Unicode.GetBytes(s + "\0"));
            }
        });
        w.Write(System.Text.Encoding.ASCII.GetBytes("DRB\0"));
        w.Write(new byte[12]);
        Block("STR", strings.Count, str);
        Block("TEXI", 1, Bytes(b => { b.Write(offsets[0]); b.Write(offsets[1]); b.Write(0L); }));
        Block("SHPR", Icons.Length, Bytes(b =>
        {
            for (int i = 0; i < Icons.Length; i++)
            {
                short x = (short)(i % 8 * 32), y = (short)(i / 8 * 32);
                b.Write(0L);
                b.Write(x); b.Write(y); b.Write((short)(x + 32)); b.Write((short)(y + 32));
                b.Write((short)0);
                b.Write((byte)0);
                b.Write((byte)0);
            }
        }));
        foreach (string name in new[] { "XACT", "MAZE", "CTDF", "CRCT" })
            Block(name, 0, new byte[0]);
        Block("SHAP", Icons.Length, Bytes(b => { for (int i = 0; i < Icons.Length; i++) { b.Write(offsets[2]); b.Write(i * 20); } }));
        foreach (string name in new[] { "SHGD", "LOLT", "LBID", "ALIF", "MESH", "GOTM", "JMA" })
            Block(name, 0, new byte[0]);
        Block("DLGO", Icons.Length, Bytes(b => { for (int i = 0; i < Icons.Length; i++) { b.Write(offsets[3 + i]); b.Write(i * 8); b.Write(new byte[24]); } }));
        Block("LPID", 0, new byte[0]);
        Block("PTDF", 0, new byte[0]);
        return ms.ToArray();
    }
}
