using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Animations of the fake game data: c2300.anibnd holds a skeleton (1000000), a Tae (3000000)
/// listing AnimIds and one Hkx entry per id; NoAnimChr has a model and an anibnd with a skeleton only.
/// </summary>
public static class FakeAnim
{
    public const string AniBnd = "/chr/c2300.anibnd.dcx";
    public const string NoAnimChr = "c2310";
    public static readonly int[] AnimIds = { 0, 1, 10 };

    internal static void Add(Dictionary<string, byte[]> entries, string stage)
    {
        const string dir = @"N:\FRPG\data\Model\chr\c2300\";
        var files = new List<(int, string, byte[])>
        {
            (1000000, dir + @"hkxwin\Skeleton.HKX", Hkx("skeleton c2300")),
            (3000000, dir + @"tae\c2300.tae", Tae(AnimIds)),
        };
        foreach (int id in AnimIds)
            files.Add((id, dir + @"hkxwin\" + Name(id), Hkx("animation " + id)));
        FakeGameData.AddEntry(entries, AniBnd, FakeGameData.Bnd(stage, files.ToArray()));
        var body = new FakeModels.MeshSpec { Material = "body", Mtd = FakeModels.Mtd, Diffuse = "body", Bump = "body_n", UsedBones = new[] { 0, 1 }, VertexCount = 6 };
        FakeGameData.AddEntry(entries, "/chr/" + NoAnimChr + ".chrbnd.dcx", FakeGameData.Bnd(stage,
            (200, NoAnimChr + ".flver", FakeModels.Bytes(FakeModels.Model(new[] { "Master", "Spine" }, body)))));
        FakeGameData.AddEntry(entries, "/chr/" + NoAnimChr + ".anibnd.dcx", FakeGameData.Bnd(stage,
            (1000000, @"N:\FRPG\data\Model\chr\" + NoAnimChr + @"\hkxwin\Skeleton.HKX", Hkx("skeleton " + NoAnimChr))));
    }

    static string Name(int id)
    {
        return string.Format("a{0:00}_{1:0000}.hkx", id / 10000, id % 10000);
    }

    /// <summary>Havok data the stand-in keeps without reading it.</summary>
    static byte[] Hkx(string what)
    {
        return Encoding.ASCII.GetBytes("hkx " + what);
    }

    /// <summary>A TAE as Tae.FromStream reads it: the count at 0x54, the table pointer at 0x58, the
    /// skeleton name pointer at 0x94; each (id, record) entry leads through record+0x18 to a zero word
    /// and a pointer to the name's offset. Names end in "win", which the reader drops.</summary>
    static byte[] Tae(int[] ids)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        int strings = 0x200;
        void At(int pos, int value) { ms.Position = pos; w.Write(value); }
        int Str(string s)
        {
            int pos = strings;
            ms.Position = pos;
            w.Write(Encoding.Unicode.GetBytes(s + "\0"));
            strings = (int)ms.Position;
            return pos;
        }
        w.Write(Encoding.ASCII.GetBytes("TAE "));
        At(0x54, ids.Length);
        At(0x58, 0x100);
        At(0x94, 0x98);
        At(0x98, Str("Skeleton.hkxwin"));
        for (int i = 0; i < ids.Length; i++)
        {
            int record = 0x120 + i * 0x20, block = 0x180 + i * 0x10;
            At(0x100 + i * 8, ids[i]);
            At(0x104 + i * 8, record);
            At(record + 0x18, block);
            At(block, 0);
            At(block + 4, block + 8);
            At(block + 8, Str(Name(ids[i]) + "win"));
        }
        return ms.ToArray();
    }
}
