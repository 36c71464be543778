using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using Xunit;

public class DevILTests
{
    [Fact]
    public void LoadImageGivesSizeAndPixelsBottomRowFirst()
    {
        byte[] rgba = { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 110, 120 };
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        // The pixels are laid out top row first, as PNG stores them: the top row is red, green and
        // blue, and the bottom row holds the other six values.
        File.WriteAllBytes(path, Png(3, 2, rgba));
        var errors = new List<string>();
        DevILDLL.Init(text => { }, errors.Add);

        Texture2D tex = DevILDLL.LoadImage(path, 2048, 2048);
        File.Delete(path);

        Assert.Empty(errors);
        Assert.Equal(3, tex.width);
        Assert.Equal(2, tex.height);
        Color32[] pixels = tex.GetPixels32();
        // Texture rows run bottom-up, so the image's second row comes first.
        Assert.Equal(new Color32(10, 20, 30, 40), pixels[0]);
        Assert.Equal(new Color32(90, 100, 110, 120), pixels[2]);
        Assert.Equal(new Color32(255, 0, 0, 255), pixels[3]);
        Assert.Equal(new Color32(0, 0, 255, 255), pixels[5]);
    }

    /// <summary>
    /// Builds the smallest PNG the loader must accept: the eight-byte signature, then IHDR (8 bits
    /// per channel, colour type 6 for RGBA, no interlace), one IDAT chunk and IEND.
    /// </summary>
    internal static byte[] Png(int width, int height, byte[] rgba)
    {
        var rows = new MemoryStream();
        // leaveOpen is true so that rows can still be read once disposing the zlib stream has
        // flushed its last block.
        using (var z = new ZLibStream(rows, CompressionLevel.Optimal, true))
            for (int y = 0; y < height; y++)
            {
                // Every PNG scanline starts with a filter-type byte; 0 leaves the row bytes as
                // they are.
                z.WriteByte(0);
                z.Write(rgba, y * width * 4, width * 4);
            }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 6, 0, 0, 0]);
        Chunk(png, "IDAT", rows.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
        // This is CRC-32 with the reflected polynomial 0xEDB88320, over the type and the data but
        // not the length. The mask is all ones only when the low bit is 1.
        uint crc = ~0u;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        // PNG stores lengths and CRCs as big-endian 32-bit values.
        png.Write(BigEndian(data.Length));
        png.Write(typed);
        png.Write(BigEndian((int)~crc));
    }

    static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}
