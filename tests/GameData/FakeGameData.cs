using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Writes a fake game DATA folder with the tool's own writers: root archives (Bhd5) holding a
/// DCX-compressed BND (BndBuilder) and TPFs (TpfBuilder, Dds encoder). Names are the ones listed in
/// src/Resources/data/bhd5data.txt; each entry goes to the root archive FileLookup gives its folder.
/// </summary>
public static class FakeGameData
{
    public const string ChrBnd = "/chr/c2300.chrbnd.dcx";
    public const string ChrTpfName = @"N:\FRPG\data\INTERROOT_win32\chr\c2300\c2300.tpf";
    public const string CommonBodyTpf = "/parts/Common_Body.tpf";
    public const string EventFile = "/event/common.emevd.dcx";
    public const string ItemMsgBnd = "/msg/ENGLISH/item.msgbnd.dcx";

    /// <summary>Flat colours of c2300.tpf: "c2300_body" (DXT5) and "c2300_body_n" (DXT1, _U_V).</summary>
    public static readonly Color32 Flat = new Color32(255, 0, 0, 255);
    public static readonly Color32 FlatUV = new Color32(0, 255, 0, 255);

    /// <summary>Pixel (x, y) of Common_Body.tpf's "body" (DXT5), y counted from the bottom. In each
    /// 4x4 block the colour runs along one line, as block compression keeps it.</summary>
    public static Color32 Gradient(int x, int y)
    {
        return new Color32((byte)(x * 32), (byte)(255 - x * 32), (byte)(y / 4 * 128), (byte)(255 - y * 16));
    }

    /// <summary>Pixel (x, y) of "body_n" (DXT1, _U_V): the format keeps alpha and blue, and
    /// reads back red = blue, green = 255 - blue.</summary>
    public static Color32 GradientUV(int x, int y)
    {
        byte v = (byte)(x * 32);
        return new Color32(v, (byte)(255 - v), v, (byte)(x * 16 + y / 4 * 128));
    }

    /// <summary>Writes dvdbnd0..3 (patched) or dvdbnd0..1 (unpatched) .bhd5/.bdt into dataDir.</summary>
    public static void Write(string dataDir, bool patched = true)
    {
        Directory.CreateDirectory(dataDir);
        string stage = Directory.CreateTempSubdirectory("gamedata").FullName;
        try
        {
            var entries = new Dictionary<string, byte[]>();
            AddArchiveContent(entries, stage);
            FakeMap.Add(entries, stage);
            FakeModels.Add(entries, stage);
            FakeAnim.Add(entries, stage);
            FakeLists.Add(entries, stage);
            FakeDoll.Add(entries, stage);

            var archives = new Bhd5[patched ? 4 : 2];
            foreach (var kv in entries)
            {
                int index = ArchiveOf(kv.Key, patched);
                string file = Path.Combine(stage, kv.Key.GetHash().ToString());
                File.WriteAllBytes(file, kv.Value);
                archives[index] = archives[index] ?? new Bhd5();
                archives[index].Entries.Add(new Bhd5_UserFileStreamEntry(kv.Key) { SourceFile = file });
            }

            for (int i = 0; i < archives.Length; i++)
            {
                var save = archives[i].Serialize(Path.Combine(dataDir, "dvdbnd" + i), (message, progress, abort) => null);
                while (save.MoveNext())
                {
                }
            }
        }
        finally
        {
            Directory.Delete(stage, true);
        }
    }

    /// <summary>Archives, BND, TPF and DDS: a compressed chrbnd with a flat-coloured TPF, a plain
    /// TPF with gradients, and one entry for each of the other root archives.</summary>
    private static void AddArchiveContent(Dictionary<string, byte[]> entries, string stage)
    {
        AddEntry(entries, ChrBnd, Bnd(stage, FakeModels.ChrEntries(entries, stage).Prepend((100, ChrTpfName, Tpf(
            Texture("c2300_body", 8, 8, (x, y) => Flat, Dds.PixelFormat.RGBA),
            Texture("c2300_body_n", 8, 8, (x, y) => FlatUV, Dds.PixelFormat._U_V)))).ToArray()));
        AddEntry(entries, CommonBodyTpf, Tpf(
            Texture("body", 8, 8, Gradient, Dds.PixelFormat.RGBA),
            Texture("body_n", 8, 8, GradientUV, Dds.PixelFormat._U_V)));
        // No reader in the tool: an event script header only.
        AddEntry(entries, EventFile, new byte[] { (byte)'E', (byte)'V', (byte)'D', 0, 0, 0, 0, 0 });
        AddEntry(entries, ItemMsgBnd, Bnd(stage));
    }

    /// <summary>Adds an archive entry; a name ending in ".dcx" is stored compressed.</summary>
    internal static void AddEntry(Dictionary<string, byte[]> entries, string path, byte[] bytes)
    {
        entries.Add(path, bytes);
    }

    /// <summary>The root archive of a path, as FileLookup maps its first folder.</summary>
    internal static int ArchiveOf(string path, bool patched)
    {
        switch (path.Split('/')[1])
        {
            case "chr": case "map": case "item": case "remo": case "sfx":
                return 0;
            case "event": case "script":
                return patched ? 2 : 0;
            case "msg": case "param": case "paramdef":
                return patched ? 3 : 1;
            default:
                return 1;
        }
    }

    /// <summary>A BND3 of (id, name, bytes) entries, built by BndBuilder from staged files.</summary>
    public static byte[] Bnd(string stage, params (int id, string name, byte[] bytes)[] files)
    {
        var builder = new BndBuilder();
        foreach (var f in files)
        {
            string file = Path.Combine(stage, "bnd_" + f.name.GetHash());
            File.WriteAllBytes(file, f.bytes);
            builder.Add(f.id, f.name, file);
        }
        return builder.GetBytes();
    }

    /// <summary>A TPF of textures, encoded to DDS by Tpf.Serialize.</summary>
    internal static byte[] Tpf(params TpfBuilder.TextureData[] textures)
    {
        var builder = new TpfBuilder();
        foreach (var t in textures)
        {
            builder.Add(t);
        }
        var ms = new MemoryStream();
        builder.ToTpf().Serialize(ms);
        return ms.ToArray();
    }

    /// <summary>A texture of pixel(x, y), y counted from the bottom.</summary>
    internal static TpfBuilder.TextureData Texture(string name, int width, int height, Func<int, int, Color32> pixel, Dds.PixelFormat format)
    {
        var pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                pixels[y * width + x] = pixel(x, y);
            }
        }
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.SetPixels32(pixels);
        texture.Apply();
        return new TpfBuilder.TextureData(name, texture, format);
    }
}
