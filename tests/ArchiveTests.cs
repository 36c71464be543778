/*
 * Checks that the tool's readers return what the fake game data or the tool itself wrote, byte for
 * byte or pixel for pixel. Most tests mount a root archive from the shared fixture folder through
 * Mount, take a BND, TPF or Hkx out of it by name and compare it with known bytes or pixels.
 * Others build a file in memory, serialize it and parse it back. AssertPixels decodes one texture
 * and compares every pixel within a per-channel tolerance, and ReadDds writes a DDS header and its
 * levels by hand and feeds them to the DDS parser. Every test writes only into temporary files or
 * folders, so the fixture folder stays as the fixture made it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>
/// Root archives (Bhd5), BND, texture packs (Bhd), TPF and DDS read back from the fake game folder,
/// from files the tool writes, or from DDS bytes laid out by hand after the format; text tables,
/// params and paramdefs written by the tool and read back.
/// </summary>
public class ArchiveTests : IClassFixture<PlayerFixture>
{
    /// <summary>
    /// The fixture's fake game folder, shared by all tests in the class, which read it and write
    /// only elsewhere.
    /// </summary>
    private readonly string _dir;

    public ArchiveTests(PlayerFixture folder)
    {
        _dir = folder.Data;
    }

    /// <summary>
    /// Opens the root archive pair dvdbnd{index} in dir and fails the test at once if it can't be
    /// read, so callers never get an unread archive; it serves temporary folders as well as the
    /// fixture one.
    /// </summary>
    internal static Bhd5 Mount(string dir, int index)
    {
        Assert.True(Bhd5.FromFile(Path.Combine(dir, "dvdbnd" + index), out Bhd5 bhd5));
        return bhd5;
    }

    /// <summary>
    /// Checks the format the texture was stored in, then walks rows and columns, reading pixels
    /// row-major as y * width + x. The largest absolute difference over r, g, b and a must not
    /// exceed tolerance: expecting (200, 100, 50, 255) and reading (196, 100, 55, 255) gives 5,
    /// which passes at 8 and fails at 0.
    /// </summary>
    private static void AssertPixels(Tpf tpf, string name, Dds.PixelFormat format, Func<int, int, Color32> expected, int tolerance)
    {
        Assert.True(tpf.TryGetTexture(name, out Texture2D texture, out Dds.PixelFormat readFormat));
        Assert.Equal(format, readFormat);
        Color32[] pixels = texture.GetPixels32();
        for (int y = 0; y < texture.height; y++)
        {
            for (int x = 0; x < texture.width; x++)
            {
                Color32 e = expected(x, y), a = pixels[y * texture.width + x];
                int diff = new[] { e.r - a.r, e.g - a.g, e.b - a.b, e.a - a.a }.Max(Math.Abs);
                Assert.True(diff <= tolerance, $"{name} ({x},{y}): read {a}, wrote {e}");
            }
        }
    }

    /// <summary>
    /// The InlineData give the archive index each known file must land in: four archives when
    /// patched, two otherwise, so the unpatched files share 0 and 1.
    /// </summary>
    [Theory]
    [InlineData(true, 0, 1, 2, 3)]
    [InlineData(false, 0, 1, 0, 1)]
    public void MountsEachRootArchiveWithEntryNamesFromTheHashList(bool patched, int chr, int parts, int evt, int msg)
    {
        var archiveOf = new Dictionary<string, int> {
            { FakeGameData.ChrBnd, chr }, { FakeGameData.CommonBodyTpf, parts }, { FakeGameData.EventFile, evt }, { FakeGameData.ItemMsgBnd, msg },
        };
        int count = patched ? 4 : 2;
        string dir = Directory.CreateTempSubdirectory("archives").FullName;
        try
        {
            FakeGameData.Write(dir, patched);
            // names[i] holds the entry names of archive i, as read back after mounting.
            var names = Enumerable.Range(0, count).Select(i => Mount(dir, i).Entries.Select(e => e.Name).ToList()).ToList();
            foreach (var kv in archiveOf)
            {
                Assert.Contains(kv.Key, names[kv.Value]);
            }
            // A name missing from the hash list would read back as its decimal hash.
            Assert.All(names.SelectMany(n => n), n => Assert.StartsWith("/", n));
            // With count 2, dvdbnd2.bhd5 must not exist: no archive is written past the last one
            // asked for.
            Assert.False(File.Exists(Path.Combine(dir, "dvdbnd" + count + ".bhd5")));
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary folder never outlives the test.
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// The character BND is asked for with and without .dcx; either name must give a BND whose
    /// entry 100 is the character's TPF.
    /// </summary>
    [Theory]
    [InlineData("/chr/c2300.chrbnd")]
    [InlineData("/chr/c2300.chrbnd.dcx")]
    public void ReadsCompressedBndAndItsFlatTexturesExactly(string path)
    {
        Bnd bnd = Mount(_dir, 0).GetFile<Bnd>(path);
        Assert.Equal(FakeGameData.ChrTpfName, bnd.GetEntryName(100));
        Tpf tpf = bnd.GetFile<Tpf>(FakeGameData.ChrTpfName);
        // Tolerance 0: flat textures must decode to the exact colours written.
        AssertPixels(tpf, "c2300_body", Dds.PixelFormat.RGBA, (x, y) => FakeGameData.Flat, 0);
        AssertPixels(tpf, "c2300_body_n", Dds.PixelFormat._U_V, (x, y) => FakeGameData.FlatUV, 0);
    }

    [Fact]
    public void ReadsDxt5AndDxt1GradientsWithinTolerance()
    {
        // Tolerance: one 5-bit step of the 565 block colours.
        Tpf tpf = Mount(_dir, 1).GetFile<Tpf>(FakeGameData.CommonBodyTpf);
        AssertPixels(tpf, "body", Dds.PixelFormat.RGBA, FakeGameData.Gradient, 8);
        AssertPixels(tpf, "body_n", Dds.PixelFormat._U_V, FakeGameData.GradientUV, 8);
    }

    /// <summary>
    /// Lookups in a root archive and by BND id answer null or false for a name that isn't there,
    /// while a BND lookup by name throws KeyNotFoundException instead.
    /// </summary>
    [Fact]
    public void MissingNamesGiveNothing()
    {
        Bhd5 archive = Mount(_dir, 1);
        Assert.Null(archive.GetFile<Tpf>("/parts/Common_Ghost.tpf"));
        Assert.Null(archive.GetEntry("/parts/Common_Ghost.tpf"));
        Assert.False(archive.GetFile<Tpf>(FakeGameData.CommonBodyTpf).TryGetTexture("body_s", out Texture2D _));
        Bnd bnd = Mount(_dir, 0).GetFile<Bnd>(FakeGameData.ChrBnd);
        Assert.Null(bnd.GetFile<Tpf>(999));
        Assert.Throws<KeyNotFoundException>(() => bnd.GetFile<Tpf>("c2300_missing.tpf"));
    }

    [Fact]
    public void BndReadsBackItsLastEntryWhole()
    {
        // An 8-character name starts the data 15 bytes past the header; a 9-byte entry ends 7 bytes
        // short of the next 16.
        string stage = Directory.CreateTempSubdirectory("bnd").FullName;
        byte[] data = Enumerable.Range(1, 9).Select(i => (byte)i).ToArray();
        // Builds a BND with a single entry, id 12, named item.fmg and holding bytes 1 to 9.
        Bnd bnd = Bnd.FromStream(new MemoryStream(FakeGameData.Bnd(stage, (12, "item.fmg", data))), 0);
        Directory.Delete(stage, true);
        var read = new MemoryStream();
        // All 9 bytes must come back, none of them lost to the padding that follows the entry.
        bnd.SerializeEntry(12, read);
        Assert.Equal(data, read.ToArray());
    }

    [Fact]
    public void TextTableWrittenByTheToolReadsBackEqual()
    {
        // The ids jump from 3 to 7, so the round trip also covers ids that are not consecutive.
        var strings = new Dictionary<int, string> { { 1, "one" }, { 2, "two" }, { 3, "three" }, { 7, "seven" } };
        byte[] bytes = new Fmg { Strings = strings }.GetSerializingBytes();
        Assert.Equal(strings, Fmg.FromStream(new MemoryStream(bytes), bytes.Length).Strings);
    }

    [Fact]
    public void ParamTablesWrittenByTheToolReadBackEqual()
    {
        // One name is Japanese, so the row names cross the round trip as non-ASCII text.
        var rows = new[] { new ParamRow { ID = 1000, Name = "テストの剣", Data = new byte[] { 100, 0 } }, new ParamRow { ID = 2000, Name = "Axe", Data = new byte[] { 200, 0 } } };
        byte[] bytes = new Param { Name = "EQUIP_PARAM_WEAPON_ST", Rows = rows }.GetSerializingBytes();
        Param param = Param.FromStream(new MemoryStream(bytes), bytes.Length);
        Assert.Equal(rows.Select(r => (r.ID, r.Name, r.Data)), param.Rows.Select(r => (r.ID, r.Name, r.Data)));

        var column = new ParamdefColumn { NameJP = "装備モデル番号", TypeName = "u16", StrFormat = "%d", Size = 2, Description = "見た目", TypeName2 = string.Empty, NameEN = "equipModelId" };
        bytes = new Paramdef { Name = "EQUIP_PARAM_WEAPON_ST", Columns = new[] { column } }.GetSerializingBytes();
        ParamdefColumn read = Paramdef.FromStream(new MemoryStream(bytes), bytes.Length).Columns[0];
        // Both Japanese text fields of the column must come back unchanged.
        Assert.Equal((column.NameJP, column.Description), (read.NameJP, read.Description));
    }

    [Fact]
    public void BhdPackReadsHeldAndStoredEntriesAndRewritesThemAsStored()
    {
        string dir = Directory.CreateTempSubdirectory("bhd").FullName;
        byte[] data = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
        // Parses the pack's .tpfbhd and pairs it with the .tpfbdt beside it, so that its entries
        // read their bytes from that data file.
        Bhd Read(string name)
        {
            Bhd read = Bhd.FromFile(Path.Combine(dir, name + ".tpfbhd"));
            read.PairWithBinary(new Bhd5_FileStreamEntry { SourceDataFile = Path.Combine(dir, name + ".tpfbdt") });
            return read;
        }
        var bhd = new Bhd();
        bhd.Files.Add(new Bhd_BytesEntry("a.hkx.dcx", data));
        bhd.Files.Add(new Bhd_BytesEntry("b.hkx", data));
        // Entries built in memory read their own bytes, with no data file behind them.
        bhd.PairWithBinary(new Bhd5_FileStreamEntry());
        Assert.Equal(data, bhd.GetFile<Hkx>("a.hkx.dcx").GetData());
        Assert.Equal(data, bhd.GetFile<Hkx>("b.hkx").GetData());
        // Writes first.tpfbhd and first.tpfbdt, the two files Read opens.
        bhd.Serialize(Path.Combine(dir, "first"), "tpf");
        // The parser is given the inflated length, and a pack read from disk saves its entries as stored.
        Assert.Equal(data, Read("first").GetFile<Hkx>("a.hkx.dcx").GetData());
        // A pack read from disk and saved again as second must still give the 200 bytes back.
        Read("first").Serialize(Path.Combine(dir, "second"), "tpf");
        Assert.Equal(data, Read("second").GetFile<Hkx>("a.hkx.dcx").GetData());
        // So does a root archive, for data that shrinks when compressed.
        File.WriteAllBytes(Path.Combine(dir, "zeros"), new byte[400]);
        Bhd5 archive = Mount(_dir, 1);
        // Adds a user entry to the archive in memory, its source being the 400 zero bytes just
        // written.
        archive.Entries.Add(new Bhd5_UserFileStreamEntry("/a.hkx.dcx") { SourceFile = Path.Combine(dir, "zeros") });
        // Serialize returns an enumerator that this empty loop runs to its end; the callback
        // ignores its arguments and answers null each time.
        for (var save = archive.Serialize(Path.Combine(dir, "dvdbnd1"), (m, p, e) => null); save.MoveNext();)
        {
        }
        // Mounts the copy just written in the temporary folder, not the fixture's.
        Assert.Equal(new byte[400], Mount(dir, 1).GetFile<Hkx>("/a.hkx.dcx").GetData());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TpfSavedOverALongerFileLeavesNoOldBytes()
    {
        string file = Path.GetTempFileName();
        var expected = new MemoryStream();
        new Tpf().Serialize(expected);
        // Filling the file with 256 zero bytes first means any length left over from it after the
        // save would make the comparison below fail.
        File.WriteAllBytes(file, new byte[256]);
        new Tpf().Serialize(file);
        Assert.Equal(expected.ToArray(), File.ReadAllBytes(file));
        File.Delete(file);
    }

    /// <summary>
    /// libc's setfsuid sets the user id used for file permission checks and returns the previous
    /// one; the test therefore runs on Linux only.
    /// </summary>
    [DllImport("libc")]
    private static extern int setfsuid(int fsuid);

    [Fact]
    public void ParsesFilesWithoutWritePermission()
    {
        string dir = Directory.CreateTempSubdirectory("readonly").FullName;
        // Mode 0x1ED is octal 755: the owner may write, while everyone else, the user nobody
        // included, may only enter and read.
        File.SetUnixFileMode(dir, (UnixFileMode)0x1ED);
        // Writes the bytes when given, then leaves only read permission for owner, group and
        // others; without bytes it just locks a file that already exists, such as the pack written
        // below.
        string ReadOnly(string name, byte[] bytes = null)
        {
            string file = Path.Combine(dir, name);
            if (bytes != null)
                File.WriteAllBytes(file, bytes);
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            return file;
        }
        var tpf = new MemoryStream();
        new Tpf().Serialize(tpf);
        var mtd = new MemoryStream();
        // Entries taken from the fake archives give MTD, TAE and FLVER bytes that the parsers
        // accept.
        Mount(_dir, 1).GetFile<Bnd>(FakeModels.MtdBnd).SerializeEntry(0, mtd);
        var tae = new MemoryStream();
        Mount(_dir, 0).GetFile<Bnd>(FakeAnim.AniBnd).SerializeEntry(3000000, tae);
        var flver = new MemoryStream();
        Mount(_dir, 0).GetFile<Bnd>("/chr/" + FakeAnim.NoAnimChr + ".chrbnd.dcx").SerializeEntry(200, flver);
        // Writes an empty texture pack; only its .tpfbhd is locked and read below.
        new Bhd().Serialize(Path.Combine(dir, "pack"), "tpf");
        foreach (string ext in new[] { ".bhd5", ".bdt" })
            ReadOnly("dvdbnd1" + ext, File.ReadAllBytes(Path.Combine(_dir, "dvdbnd1" + ext)));
        string pack = ReadOnly("pack.tpfbhd"), tpfFile = ReadOnly("a.tpf", tpf.ToArray()), bnd = ReadOnly("a.bnd", FakeGameData.Bnd(dir)),
            msb = ReadOnly("a.msb", FakeMap.Msb()), mtdFile = ReadOnly("a.mtd", mtd.ToArray()), taeFile = ReadOnly("a.tae", tae.ToArray()),
            flverFile = ReadOnly("a.flver", flver.ToArray()), hkx = ReadOnly("a.hkx", new byte[] { 1 }),
            dds = ReadOnly("a.dds", Dds.GetSerializingBytes(new Texture2D(4, 4), Dds.PixelFormat.RGBA));
        // Read as user nobody, since root may open the files for writing anyway.
        int was = setfsuid(65534);
        try
        {
            // As user nobody, opening any of these files for writing is refused, so each parser
            // must open its file for reading only.
            Assert.NotNull(Bhd.FromFile(pack));
            Assert.NotNull(Tpf.FromFile(tpfFile));
            Assert.NotNull(Bnd.Parse(bnd));
            Assert.NotNull(Msb.FromFile(msb));
            Assert.NotNull(Mtd.FromFile(mtdFile));
            Assert.NotNull(Dds.Parse(dds, Dds.PixelFormat.RGBA));
            Assert.NotNull(Tae.FromFile(taeFile));
            Assert.NotNull(Flver.FromFile(flverFile));
            Assert.NotNull(Hkx.FromFile(hkx));
            Mount(dir, 1);
        }
        finally
        {
            // Restores the previous id even when a parser throws, so that later tests keep their
            // own file access.
            setfsuid(was);
        }
        Directory.Delete(dir, true);
    }

    /// <summary>Reads a DDS file as its header lays it out: size, mip count, fourCC (null: 32-bit
    /// pixels, bytes r g b a), then the levels' bytes.</summary>
    private static Texture2D ReadDds(int width, int height, int mips, string fourCC, params byte[][] levels)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write(Encoding.ASCII.GetBytes("DDS "));
        // Standard DDS header words: size 124, flags 0, height, width, pitch 0, depth 0, mip
        // count, 11 reserved words, then the pixel format's size 32 and flags 0.
        foreach (int v in new[] { 124, 0, height, width, 0, 0, mips }.Concat(new int[11]).Concat(new[] { 32, 0 }))
            w.Write(v);
        // A null fourCC writes four zero bytes in its place.
        w.Write(Encoding.ASCII.GetBytes(fourCC ?? "\0\0\0\0"));
        // After the fourCC: 32 bits per pixel, four masks of 0xFF each, then the four caps words
        // and the last reserved one, all zero.
        foreach (int v in new[] { 32, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0, 0 })
            w.Write(v);
        foreach (byte[] level in levels)
            w.Write(level);
        w.BaseStream.Position = 0;
        // The levels follow the header directly, with no padding, and the parse asks for RGBA.
        return Dds.ParseStream(w.BaseStream, Dds.PixelFormat.RGBA).Texture;
    }

    /// <summary>
    /// Concatenates count copies of the pattern: Repeat(2, 1, 2) gives 1, 2, 1, 2.
    /// </summary>
    private static byte[] Repeat(int count, params byte[] bytes)
    {
        return Enumerable.Repeat(bytes, count).SelectMany(b => b).ToArray();
    }

    private static readonly Color32 White = new Color32(255, 255, 255, 255);

    [Fact]
    public void DdsReadsEachLevelOfUncompressedPixels()
    {
        // Levels of 4x4, 2x2 and 1x1 pixels at 4 bytes each take 64, 16 and 4 bytes, each filled
        // with its own value, so level 2 must read 30 in every channel.
        Texture2D t = ReadDds(4, 4, 3, null, Repeat(64, 10), Repeat(16, 20), Repeat(4, 30));
        Assert.Equal(new Color32(30, 30, 30, 30), t.GetPixels32(2)[0]);
    }

    [Fact]
    public void DdsDxt1LevelsHalveDownAsTheTexturesMipChain()
    {
        // 3x3, then 1x1: the second level's only pixel is its block's top left one (code 0), not the one below it (code 1).
        Texture2D t = ReadDds(3, 3, 2, "DXT1", new byte[] { 0xFF, 0xFF, 0, 0, 0, 0, 0, 0 }, new byte[] { 0xFF, 0xFF, 0, 0, 0, 1, 0, 0 });
        // Colour 0 is 0xFFFF (white) and colour 1 is 0; colour 0 being the larger puts the block
        // in four-colour mode, so code 1 would read black.
        Assert.Equal(White, t.GetPixels32(1)[0]);
    }

    [Theory]
    [InlineData("DXT1", new byte[] { 0xFF, 0xFF, 0, 0, 0, 0, 0, 0 })]
    [InlineData("DXT3", new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0 })]
    [InlineData("DXT5", new byte[] { 0xFF, 0, 0, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0 })]
    public void DdsReadsEveryBlockOfASizeNotAMultipleOfFour(string fourCC, byte[] whiteBlock)
    {
        // Six by six pixels need two by two blocks of 4, hence four copies; the edge blocks lie
        // partly outside the image, yet every pixel must still come out white.
        Assert.All(ReadDds(6, 6, 1, fourCC, Repeat(4, whiteBlock)).GetPixels32(), p => Assert.Equal(White, p));
    }

    [Fact]
    public void DdsDxt3ScalesItsAlphaAndAlwaysHasFourColours()
    {
        // A block is 64 bits of alpha, then colours as in DXT1. Left block: alpha 15 of 15, colour 0.
        // Right block: alpha 8, endpoints in rising order, colour 3 (2/3 of the way).
        Color32[] p = ReadDds(8, 4, 1, "DXT3", Repeat(8, 0xFF), new byte[] { 0xFF, 0xFF, 0, 0, 0, 0, 0, 0 }, Repeat(8, 0x88), new byte[] { 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }).GetPixels32();
        Assert.Equal(White, p[0]);
        // p[4] is the right block's first pixel: alpha 8 scales to 8 * 17 = 136, and code 3 lies
        // 2/3 of the way from 0 to 255, giving 170. In DXT1, rising endpoints would make code 3
        // transparent black.
        Assert.Equal(new Color32(170, 170, 170, 136), p[4]);
    }
}
