using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The content the workspace's loading screen and lists read: the font (Ccm + Tpf), the lines and
/// bonfire textures, the weapon and armour params with their paramdefs and item names, and an entry
/// for each map, character, object and part name of bhd5data.txt that the lists show.
/// </summary>
public static class FakeLists
{
    public static readonly string[] Maps = Names("/map/MapStudio/m{0}.msb", "10_00_00_00", "10_01_00_00", "10_02_00_00", "11_00_00_00",
        "12_00_00_00", "12_01_00_00", "13_00_00_00", "13_01_00_00", "13_02_00_00", "14_00_00_00", "14_01_00_00", "15_00_00_00");
    public static readonly string[] Characters = Names("/chr/c{0}.chrbnd.dcx", "2300", "2310", "2320", "2330", "2340", "2350", "2360", "2370", "2380", "2390");
    public static readonly string[] Objects = Names("/obj/o{0}.objbnd.dcx", "1000", "1010", "1020", "2251");
    public static readonly string[] Parts = Names("/parts/{0}.partsbnd.dcx", "WP_A_0100", "WP_A_0200", "HD_M_0012", "BD_M_0012");

    /// <summary>(name id, model id, English, Japanese) of the weapon rows, then of the armour rows (3001:
    /// a variant of the helm, same model and name).</summary>
    public static readonly (int id, ushort model, string en, string jp)[] Weapons = { (1000, 100, "Test Sword", "テストの剣"), (2000, 200, "Test Axe", "テストの斧") };
    public static readonly (int id, ushort model, string en, string jp)[] Armour = { (3000, 12, "Test Helm", "テストの兜"), (4000, 12, "Test Armour", "テストの鎧"), (3001, 12, "Test Helm", "テストの兜") };
    static readonly byte[] ArmourCategory = { 5, 2, 5 }; // HD, BD, HD

    static string[] Names(string format, params string[] ids)
    {
        var names = new string[ids.Length];
        for (int i = 0; i < ids.Length; i++)
            names[i] = string.Format(format, ids[i]);
        return names;
    }

    /// <summary>Adds the entries; names another part of the fake data already holds keep their content.</summary>
    public static void Add(Dictionary<string, byte[]> entries, string stage)
    {
        entries["/font/english/DSFont24.ccm"] = Ccm();
        entries["/font/english/DSFont24.tpf"] = FakeGameData.Tpf(
            Glyphs("DSFont24_0000"), Glyphs("DSFont24_0001"), Glyphs("DSFont24_1000"));
        entries["/menu/menu_3.tpf"] = FakeGameData.Tpf(FakeGameData.Texture("Menu07_5", 64, 64, (x, y) => new Color32(40, 40, 40, 255), Dds.PixelFormat.RGBA));
        entries["/menu/nowloading.tpf"] = FakeGameData.Tpf(FakeGameData.Texture("soul_sequence", 128, 64, (x, y) => new Color32(255, (byte)(x * 2), 0, 255), Dds.PixelFormat.RGBA));

        var weaponDef = Paramdef("EQUIP_PARAM_WEAPON_ST", ("equipModelId", 2), ("iconId", 2));
        var armourDef = Paramdef("EQUIP_PARAM_PROTECTOR_ST", ("equipModelCategory", 1), ("equipModelGender", 1), ("equipModelId", 2), ("iconIdM", 2), ("iconIdF", 2));
        entries["/paramdef/paramdef.paramdefbnd.dcx"] =
            FakeGameData.Bnd(stage, (12, "EquipParamWeapon.paramdef", weaponDef), (13, "EquipParamProtector.paramdef", armourDef));
        var weaponRows = new ParamRow[Weapons.Length];
        for (int i = 0; i < Weapons.Length; i++)
            weaponRows[i] = Row(Weapons[i].id, string.Empty, w => { w.Write(Weapons[i].model); w.Write((ushort)i); });
        var armourRows = new ParamRow[Armour.Length];
        for (int i = 0; i < Armour.Length; i++)
            armourRows[i] = Row(Armour[i].id, string.Empty, w => { w.Write(ArmourCategory[i]); w.Write((byte)1); w.Write(Armour[i].model); w.Write((ushort)i); w.Write((ushort)i); });
        entries["/param/GameParam/GameParam.parambnd.dcx"] = FakeGameData.Bnd(stage,
            (0, "EquipParamWeapon.param", Param("EQUIP_PARAM_WEAPON_ST", weaponRows)), (1, "EquipParamProtector.param", Param("EQUIP_PARAM_PROTECTOR_ST", armourRows)));

        foreach (bool english in new[] { true, false })
        {
            string lang = english ? "ENGLISH" : "JAPANESE";
            entries["/msg/" + lang + "/item.msgbnd.dcx"] = FakeGameData.Bnd(stage,
                (11, "Weapon.fmg", Fmg(Weapons, english)), (12, "Protector.fmg", Fmg(Armour, english)));
            entries["/msg/" + lang + "/menu.msgbnd.dcx"] = FakeGameData.Bnd(stage,
                (115, "WeaponMenu.fmg", Fmg(Weapons, english, true)), (117, "ProtectorMenu.fmg", Fmg(Armour, english, true)));
        }

        // Placeholders where no other part of the fake data gives an entry its content: the maps
        // share FakeMap's layout, the rest are empty BNDs (an archive entry may not be empty).
        foreach (string[] names in new[] { Maps, Characters, Objects, Parts })
            foreach (string name in names)
                if (!entries.ContainsKey(name))
                    entries[name] = name.EndsWith(".msb") ? FakeMap.Msb() : FakeGameData.Bnd(stage);
    }

    /// <summary>The font's glyph table (read by Ccm): ' ' to '~' in rows of 21 cells of 24x24 on page 0.</summary>
    static byte[] Ccm()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        const int first = 32, count = 95;
        w.Write(0x100);
        w.Write(0x14 + count * 16);
        w.Write((short)512);
        w.Write((short)512);
        w.Write((short)24);
        w.Write((short)count);
        w.Write(0x14);
        for (int i = 0; i < count; i++)
        {
            w.Write(first + i);
            w.Write((short)0);
            w.Write((short)(i % 21 * 24));
            w.Write((short)(i / 21 * 24));
            w.Write((short)20);
            w.Write((short)1);
            w.Write((short)22);
        }
        return ms.ToArray();
    }

    /// <summary>A 512x512 font page: white glyph boxes on transparent cells.</summary>
    static TpfBuilder.TextureData Glyphs(string name)
    {
        return FakeGameData.Texture(name, 512, 512, (x, y) => x % 24 < 20 && y % 24 < 20 ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0), Dds.PixelFormat.RGBA);
    }

    internal static byte[] Paramdef(string name, params (string name, int size)[] columns)
    {
        var def = new Paramdef { Name = name, Columns = new ParamdefColumn[columns.Length] };
        for (int i = 0; i < columns.Length; i++)
            def.Columns[i] = Column(columns[i].name, columns[i].size);
        return def.GetSerializingBytes();
    }

    /// <summary>An unsigned column of 1 or 2 bytes, a signed one of 4.</summary>
    internal static ParamdefColumn Column(string name, int size)
    {
        return new ParamdefColumn
        {
            NameJP = string.Empty, TypeName = size == 1 ? "u8" : size == 2 ? "u16" : "s32", StrFormat = "%d", Size = size,
            Description = string.Empty, TypeName2 = string.Empty, NameEN = name, MaxValue = 65535f,
        };
    }

    internal static ParamRow Row(int id, string name, System.Action<BinaryWriter> data)
    {
        var ms = new MemoryStream();
        data(new BinaryWriter(ms));
        return new ParamRow { ID = id, Data = ms.ToArray(), Name = name };
    }

    internal static byte[] Param(string name, ParamRow[] rows)
    {
        return new Param { Name = name, Rows = rows }.GetSerializingBytes();
    }

    /// <summary>Item names; the menu tables hold them under the next id.</summary>
    static byte[] Fmg((int id, ushort model, string en, string jp)[] items, bool english, bool menu = false)
    {
        var strings = new Dictionary<int, string>();
        foreach (var item in items)
            strings[menu ? item.id + 1 : item.id] = english ? item.en : item.jp;
        return Fmg(strings);
    }

    /// <summary>A text table as Fmg's reader reads it: header, one id group per string, string offsets, UTF-16 strings.</summary>
    internal static byte[] Fmg(Dictionary<int, string> strings)
    {
        var ids = new List<int>(strings.Keys);
        ids.Sort();
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        int count = ids.Count, offsets = 0x1C + count * 12, text = offsets + count * 4;
        w.Write(0x10000);
        w.Write(0);
        w.Write(1);
        w.Write(count);
        w.Write(count);
        w.Write(offsets);
        w.Write(0);
        for (int i = 0; i < count; i++)
        {
            w.Write(i);
            w.Write(ids[i]);
            w.Write(ids[i]);
        }
        var chars = new MemoryStream();
        foreach (int id in ids)
        {
            w.Write(text + (int)chars.Length);
            byte[] s = System.Text.Encoding.Unicode.GetBytes(strings[id] + "\0");
            chars.Write(s, 0, s.Length);
        }
        chars.WriteTo(ms);
        return ms.ToArray();
    }
}
