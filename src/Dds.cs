using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Implements a parser of the DDS image file format.
/// 
/// DDS SPEC är här: http://msdn.microsoft.com/en-us/library/bb943991.aspx#File_Layout
/// </summary>
public class Dds
{
    private const string FourCC_DXT1 = "DXT1";
    private const string FourCC_DXT2 = "DXT2";
    private const string FourCC_DXT3 = "DXT3";
    private const string FourCC_DXT4 = "DXT4";
    private const string FourCC_DXT5 = "DXT5";
    private const string FourCC_DX10 = "DX10";

    /// <summary>
    /// Get or set the texture in this DDS file.
    /// </summary>
    public Texture2D Texture { get; set; }

    /// <summary>
    /// Parses a DDS file
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="format"></param>
    /// <returns></returns>
    public static Dds Parse(string filename, PixelFormat format)
    {
        Debug.Log(string.Format("Parsing {0}", filename));

        try
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                // Parse returns null only for a missing file; every other I/O or format error
                // propagates to the caller.
                return ParseStream(fs, format);
            }
        }
        catch (FileNotFoundException)
        {
            Debug.LogError(string.Format("DdsParser: File not found: \"{0}\"", filename));
        }

        return null;
    }

    /// <summary>
    /// Parses the stream as a dds image
    /// </summary>
    /// <param name="stream">The stream</param>
    /// <param name="format">Parameter för att model hur vi ska hämta RGBA från DDS filen</param>
    /// <returns></returns>
    public static Dds ParseStream(Stream stream, PixelFormat format)
    {
        using (NonClosingStreamWrapper sw = new NonClosingStreamWrapper(stream))
        {
            using (BinaryReader reader = new BinaryReader(sw))
            {
                // Signaturen i början av varje DDS fil
                byte[] signature = reader.ReadBytes(Dds.Signature.Length);

                // Enkel test för att se att vi har en korrekt signatur
                for (int i = 0; i < signature.Length; i++)
                {
                    if (signature[i] != Dds.Signature[i])
                    {
                        throw new IOException("Invalid Signature for DDS File");
                    }
                }

                // Headerns storlek hittas i de fyra första bytsen.
                uint headerSize = reader.ReadUInt32();
                // The DDS header is always 124 bytes (0x7c), not counting the signature.
                if (headerSize != 0x7c)
                {
                    throw new IOException("Invalid header size for DDS File");
                }

                // Hoppa förbi flagga fram till höjd
                reader.BaseStream.Seek(4, SeekOrigin.Current);

                // Läs in texturens höjd
                uint imgHeight = reader.ReadUInt32();

                // Läs in texturens bredd
                uint imgWidth = reader.ReadUInt32();

                // Hoppa förbi linjär storlek och alla röriga dds extra fält rakt ner
                // till vart antalet mini bilder hittas
                reader.BaseStream.Seek(8, SeekOrigin.Current);

                // Läs in antalet mini bilder som finns
                uint mipcount = reader.ReadUInt32();

                // Vi har alltid åtminstonde 1 mipmap och en ensam textur skickar x till dds filen
                // fast strunta i att skriva ut det här. Risken är att andra ddstextur skapare
                // kan göra massa fel.
                if (mipcount == 0)
                {
                    // A count of 0 is read as a single level.
                    mipcount = 1;
                }

                // Hoppa över en massa tråkiga fält som är efter antalet mini bilder och hamna vid pixelformatets
                // storlek. Samt även flaggor.
                reader.BaseStream.Seek(44, SeekOrigin.Current);
                uint pfsize = reader.ReadUInt32();

                // Enkel test för att se att pixelformatet är korrekt 32 bitar stort.
                if (pfsize != 32)
                {
                    throw new IOException("Invalid Pixel Format size for DDS File");
                }

                // Hoppa förbi flaggor för pixelformatet
                reader.BaseStream.Seek(4, SeekOrigin.Current);

                // Fourcc
                byte[] fourCC = reader.ReadBytes(4);

                // RGBBITCOUNT vi bör alltid ha 32 i den här klassen.
                uint rgbBitCount = reader.ReadUInt32();

                // Röda kanalens mask.
                uint rBitMask = reader.ReadUInt32();

                // Gröna kanalens mask
                uint gBitMask = reader.ReadUInt32();

                // Blåa kanalens mask
                uint bBitMask = reader.ReadUInt32();

                // Alpha kanalens mask
                uint aBitMask = reader.ReadUInt32();

                // Hoppa förbi alla fält som rör DDS capabilites
                reader.BaseStream.Seek(20, SeekOrigin.Current);

                string fourCCstr = System.Text.Encoding.ASCII.GetString(fourCC);

                // Får ej ha DX10
                if (fourCCstr == FourCC_DX10)
                {
                    throw new System.NotImplementedException();
                }

                imgWidth = Math.Max(1, imgWidth);
                imgHeight = Math.Max(1, imgHeight);

                // Texturen kan inte ha fler mipmaps än vad dess storlek räcker till
                uint maxMipCount = 1;
                for (uint d = Math.Max(imgWidth, imgHeight); d > 1; d >>= 1)
                {
                    maxMipCount++;
                }
                mipcount = Math.Min(mipcount, maxMipCount);

                // Default is 16 bytes per 4x4 block (DXT3, DXT5); DXT1 changes it to 8.
                int divisor = 16;

                Dds_Level[] levels = new Dds_Level[mipcount];

                // Om det är DXT1 (BCIE1), vi har någon av de stödda formaten
                if (fourCCstr == FourCC_DXT1)
                {
                    divisor = 8;

                    for (int level = 0; level != mipcount; ++level)
                    {
                        // DXT1 har 8 bytes per block
                        CheckLevelSize(reader, imgWidth, imgHeight, (long)Math.Max(1, (imgWidth + 3) / 4) * Math.Max(1, (imgHeight + 3) / 4) * divisor);
                        int bufferSize = (int)(Math.Max(1, (imgWidth + 3) / 4) * Math.Max(1, (imgHeight + 3) / 4) * divisor);
                        byte[] pixelData = reader.ReadBytes(bufferSize);

                        using (System.IO.MemoryStream tempStream = new System.IO.MemoryStream(pixelData))
                        {
                            using (BinaryReader blockReader = new BinaryReader(tempStream))
                            {
                                Dds_Level l = new Dds_Level();
                                levels[level] = l;

                                l.Width = (int)imgWidth;
                                l.Height = (int)imgHeight;

                                // Storlek för denna mipmap
                                uint size = imgWidth * imgHeight;

                                // Hur många kopior blir det i x led
                                uint xblocks = ((imgWidth + 3) / 4);

                                // Hur många kopior blir det i y led
                                uint yblocks = ((imgHeight + 3) / 4);

                                // Skapa plats för pixlarna i texturen
                                l.Pixels = new Color32[size];

                                // Varje post i dxt ligger sist i varje rad.
                                for (uint py = 0; py < yblocks; ++py)
                                {
                                    for (uint px = 0; px < xblocks; ++px)
                                    {
                                        DecompressBlockDXT1((int)(px * 4), (int)(py * 4), (int)imgWidth, (int)imgHeight, blockReader, l, format);
                                    }
                                }

                                imgWidth = Math.Max(1, imgWidth / 2);
                                imgHeight = Math.Max(1, imgHeight / 2);
                            }
                        }
                    }
                }
                else
                {
                    if (fourCCstr == FourCC_DXT2)
                    {
                        throw new System.NotImplementedException();
                    }
                    else if (fourCCstr == FourCC_DXT3)
                    {
                        for (int level = 0; level != mipcount; ++level)
                        {
                            // DXT3 och DXT5 har 16 bytes per block
                            CheckLevelSize(reader, imgWidth, imgHeight, (long)Math.Max(1, (imgWidth + 3) / 4) * Math.Max(1, (imgHeight + 3) / 4) * divisor);
                            int bufferSize = (int)(Math.Max(1, (imgWidth + 3) / 4) * Math.Max(1, (imgHeight + 3) / 4) * divisor);
                            byte[] pixelData = reader.ReadBytes(bufferSize);

                            using (System.IO.MemoryStream tempStream = new System.IO.MemoryStream(pixelData))
                            {
                                using (BinaryReader blockReader = new BinaryReader(tempStream))
                                {
                                    Dds_Level l = new Dds_Level();
                                    levels[level] = l;

                                    l.Width = (int)imgWidth;
                                    l.Height = (int)imgHeight;

                                    // Storlek för denna mipmap
                                    uint size = imgWidth * imgHeight;

                                    // Hur många kopior blir det i x led
                                    uint xblocks = ((imgWidth + 3) / 4);

                                    // Hur många kopior blir det i y led
                                    uint yblocks = ((imgHeight + 3) / 4);

                                    // Skapa plats för pixlarna i texturen
                                    l.Pixels = new Color32[size];

                                    // Varje post i dxt ligger sist i varje rad.
                                    for (uint py = 0; py < yblocks; ++py)
                                    {
                                        for (uint px = 0; px < xblocks; ++px)
                                        {
                                            DecompressBlockDXT3((int)(px * 4), (int)(py * 4), (int)imgWidth, (int)imgHeight, blockReader, l, format);
                                        }
                                    }

                                    imgWidth = Math.Max(1, imgWidth / 2);
                                    imgHeight = Math.Max(1, imgHeight / 2);
                                }
                            }
                        }
                    }
                    else if (fourCCstr == FourCC_DXT4)
                    {
                        throw new System.NotImplementedException();
                    }
                    else if (fourCCstr == FourCC_DXT5)
                    {
                        for (int level = 0; level != mipcount; ++level)
                        {
                            // DXT3 och DXT5 har 16 bytes per block
                            CheckLevelSize(reader, imgWidth, imgHeight, (long)Math.Max(1, (imgWidth + 3) / 4) * Math.Max(1, (imgHeight + 3) / 4) * divisor);
                            int bufferSize = (int)(Math.Max(1, (imgWidth + 3) / 4) * Math.Max(1, (imgHeight + 3) / 4) * divisor);
                            byte[] pixelData = reader.ReadBytes(bufferSize);

                            using (System.IO.MemoryStream tempStream = new System.IO.MemoryStream(pixelData))
                            {
                                using (BinaryReader blockReader = new BinaryReader(tempStream))
                                {
                                    Dds_Level l = new Dds_Level();
                                    levels[level] = l;

                                    l.Width = (int)imgWidth;
                                    l.Height = (int)imgHeight;

                                    // Storlek för denna mipmap
                                    uint size = imgWidth * imgHeight;

                                    // Hur många kopior blir det i x led
                                    uint xblocks = ((imgWidth + 3) / 4);

                                    // Hur många kopior blir det i y led
                                    uint yblocks = ((imgHeight + 3) / 4);

                                    // Skapa plats för pixlarna i texturen
                                    l.Pixels = new Color32[size];

                                    // Varje post i dxt ligger sist i varje rad.
                                    for (uint py = 0; py < yblocks; ++py)
                                    {
                                        for (uint px = 0; px < xblocks; ++px)
                                        {
                                            DecompressBlockDXT5((int)(px * 4), (int)(py * 4), (int)imgWidth, (int)imgHeight, blockReader, l, format);
                                        }
                                    }

                                    imgWidth = Math.Max(1, imgWidth / 2);
                                    imgHeight = Math.Max(1, imgHeight / 2);
                                }
                            }
                        }
                    }
                    else if (fourCCstr == FourCC_DX10)
                    {
                        throw new System.NotImplementedException();
                    }
                    else
                    {
                        // bytesPerPixel must be 1 to 4, since at most four bytes are packed into
                        // one int.
                        uint bytesPerPixel = rgbBitCount / 8;
                        if (bytesPerPixel == 0 || bytesPerPixel > 4)
                        {
                            throw new IOException("Invalid bit count for DDS File");
                        }

                        int[] masks = new int[4] { 
                            (int)rBitMask,
                            (int)gBitMask,
                            (int)bBitMask,
                            (int)aBitMask,
                        };

                        int bufferSize = (int)(imgWidth * imgHeight * bytesPerPixel);
                        for (int level = 0; level != mipcount; ++level)
                        {
                            CheckLevelSize(reader, imgWidth, imgHeight, (long)imgWidth * imgHeight * bytesPerPixel);

                            Dds_Level l = new Dds_Level();
                            levels[level] = l;

                            l.Width = (int)imgWidth;
                            l.Height = (int)imgHeight;

                            // Storlek för denna mipmap
                            uint size = imgWidth * imgHeight;

                            // Skapa plats för pixlarna i texturen
                            l.Pixels = new Color32[size];

                            byte[] pixelData = reader.ReadBytes(bufferSize);

                            for (int y = 0; y < imgHeight; y++)
                            {
                                for (int x = 0; x < imgWidth; x++)
                                {
                                    int i = (int)(y * imgWidth * bytesPerPixel + x * bytesPerPixel);

                                    int packed = 0;
                                    for (int j = 0; j < bytesPerPixel; j++)
                                    {
                                        // Byte j of the pixel is masked with the j-th channel mask
                                        // and shifted to bits 24 - 8j. Byte 0 becomes the first
                                        // Color32 component (r) and byte 3 the last (a).
                                        packed |= ((int)pixelData[i + j] & masks[j]) << (32 - (j + 1) * 8 & 0xff);
                                    }

                                    byte r = (byte)((packed >> 24 & 0xff));
                                    byte g = (byte)((packed >> 16 & 0xff));
                                    byte b = (byte)((packed >> 8 & 0xff));
                                    byte a = (byte)((packed >> 0 & 0xff));

                                    // Rows are flipped here as in the compressed paths, because
                                    // Texture2D rows start at the bottom.
                                    l.Pixels[(imgHeight - 1 - y) * imgWidth + x] = new Color32(r, g, b, a);
                                }
                            }

                            imgWidth = Math.Max(1, imgWidth / 2);
                            imgHeight = Math.Max(1, imgHeight / 2);
                            bufferSize = (int)(imgWidth * imgHeight * bytesPerPixel);
                        }
                    }
                }

                Dds dds = new Dds();

                // The texture is always RGBA32 with mipmaps, whatever the source format.
                Texture2D t = new Texture2D(levels[0].Width, levels[0].Height, TextureFormat.RGBA32, true);
                for (int i = 0; i < levels.Length; i++)
                {
                    t.SetPixels32(levels[i].Pixels, i);

                    if (i == 0)
                    {
                        // Apply(true) after level 0 builds a full mip chain from it. Later
                        // SetPixels32 calls then overwrite the levels the file supplies, and
                        // Apply(false) uploads them without regenerating. Levels missing from the
                        // file keep the generated ones.
                        t.Apply(true);
                    }
                }
                t.Apply(false);

                dds.Texture = t;

                return dds;
            }
        }
    }

    /// <summary>
    /// Rejects a level whose pixel count or byte size does not fit in an int, since the arrays and
    /// ReadBytes are sized by int. On seekable streams it also rejects a level longer than the
    /// bytes left. Non-seekable streams get only the first check.
    /// </summary>
    private static void CheckLevelSize(BinaryReader reader, uint width, uint height, long dataSize)
    {
        if ((long)width * height > int.MaxValue || dataSize > int.MaxValue)
        {
            throw new IOException("Invalid dimensions for DDS File");
        }

        Stream stream = reader.BaseStream;
        if (stream.CanSeek && dataSize > stream.Length - stream.Position)
        {
            throw new IOException("Unexpected end of DDS File");
        }
    }

    private static void DecompressBlockDXT1(int x, int y, int width, int height, BinaryReader reader, Dds_Level level, PixelFormat format)
    {
        ushort colour0 = reader.ReadUInt16();
        ushort colour1 = reader.ReadUInt16();

        // Expands a 5-bit channel to 0..255 with rounding and no floating point. The +16 is half
        // of 32, and adding temp / 32 corrects the divide by 32 toward a divide by 31. Example: 16
        // gives temp = 4096, then (128 + 4096) / 32 = 132, which is 16 * 255 / 31 = 131.6 rounded.
        // A value of 31 gives 255.
        int temp = (colour0 >> 11) * 255 + 16;
        byte r0 = (byte)((temp / 32 + temp) / 32);

        // Same expansion for the 6-bit green field, with +32 as half of 64. Example: 63 gives temp
        // = 16097, then (251 + 16097) / 64 = 255.
        temp = ((colour0 & 0x07E0) >> 5) * 255 + 32;
        byte g0 = (byte)((temp / 64 + temp) / 64);

        temp = (colour0 & 0x001F) * 255 + 16;
        byte b0 = (byte)((temp / 32 + temp) / 32);

        temp = (colour1 >> 11) * 255 + 16;
        byte r1 = (byte)((temp / 32 + temp) / 32);

        temp = ((colour1 & 0x07E0) >> 5) * 255 + 32;
        byte g1 = (byte)((temp / 64 + temp) / 64);

        temp = (colour1 & 0x001F) * 255 + 16;
        byte b1 = (byte)((temp / 32 + temp) / 32);

        uint offsets = reader.ReadUInt32();
        // Clamping the loop to 4 keeps blocks for 1, 2 or 3 pixel tall levels inside the level.
        // The (x + i) < width and (y + j) < height check below does the same for a partial block.
        for (int j = 0; j < Math.Min(4, height); ++j)
        {
            for (int i = 0; i < Math.Min(4, width); ++i)
            {
                Color32 final = Color.clear;
                // Each pixel has a 2-bit colour code. Pixel (i, j) sits at bits 2 * (4j + i), so
                // pixel 0 is in the lowest two bits.
                uint index = (offsets >> (2 * (4 * j + i))) & 0x03;

                // Comparing the two raw 16-bit endpoints picks the block mode. colour0 > colour1
                // means four opaque colours. Otherwise it is three colours plus code 3 as
                // transparent black, which the encoder avoids by always writing the larger
                // endpoint first.
                if (colour0 > colour1)
                {
                    switch (index)
                    {
                        case 0:
                            final = PackRGBA(r0, g0, b0, 255, format);
                            break;
                        case 1:
                            final = PackRGBA(r1, g1, b1, 255, format);
                            break;
                        case 2:
                            final = PackRGBA((byte)((2 * r0 + r1) / 3), (byte)((2 * g0 + g1) / 3), (byte)((2 * b0 + b1) / 3), 255, format);
                            break;
                        case 3:
                            final = PackRGBA((byte)((r0 + 2 * r1) / 3), (byte)((g0 + 2 * g1) / 3), (byte)((b0 + 2 * b1) / 3), 255, format);
                            break;
                    }
                }
                else
                {
                    switch (index)
                    {
                        case 0:
                            final = PackRGBA(r0, g0, b0, 255, format);
                            break;
                        case 1:
                            final = PackRGBA(r1, g1, b1, 255, format);
                            break;
                        case 2:
                            final = PackRGBA((byte)((r0 + r1) / 2), (byte)((g0 + g1) / 2), (byte)((b0 + b1) / 2), 255, format);
                            break;
                        case 3:
                            final = PackRGBA((byte)(0x00000000 >> 24 & 0xFF), (byte)(0x00000000 >> 16 & 0xFF), (byte)(0x00000000 >> 8 & 0xFF), (byte)(0x00000000 >> 0 & 0xFF), format);
                            break;
                    }
                }

                if ((x + i) < width && (y + j) < height)
                {
                    // Vänd upp och ned på denna explita textur/bild
                    int pixelIndex = ((height - 1 - (y + j)) * width + (x + i));

                    if (width == 40 && height == 30)
                    {
                        Debug.Log(string.Format("Index {0} ||| x {1} y {2} i {3} j {4}", pixelIndex, x, y, i, j));
                    }
                    
                    level.Pixels[pixelIndex] = final;
                }
            }
        }
    }

    private static void DecompressBlockDXT3(int x, int y, int width, int height, BinaryReader reader, Dds_Level level, PixelFormat format)
    {
        // The 64 bits of alpha come first, then the colour block as in DXT1.
        UInt64 alphas = reader.ReadUInt64();
        ushort colour0 = reader.ReadUInt16();
        ushort colour1 = reader.ReadUInt16();

        int temp = (colour0 >> 11) * 255 + 16;
        byte r0 = (byte)((temp / 32 + temp) / 32);

        temp = ((colour0 & 0x07E0) >> 5) * 255 + 32;
        byte g0 = (byte)((temp / 64 + temp) / 64);

        temp = (colour0 & 0x001F) * 255 + 16;
        byte b0 = (byte)((temp / 32 + temp) / 32);

        temp = (colour1 >> 11) * 255 + 16;
        byte r1 = (byte)((temp / 32 + temp) / 32);

        temp = ((colour1 & 0x07E0) >> 5) * 255 + 32;
        byte g1 = (byte)((temp / 64 + temp) / 64);

        temp = (colour1 & 0x001F) * 255 + 16;
        byte b1 = (byte)((temp / 32 + temp) / 32);

        uint offsets = reader.ReadUInt32();
        for (int j = 0; j < Math.Min(4, height); ++j)
        {
            for (int i = 0; i < Math.Min(4, width); ++i)
            {
                Color32 final = Color.clear;
                // DXT3 stores 4 bits of alpha per pixel in the 64-bit word, with pixel (i, j) at
                // bits 4 * (4j + i), scaled from 0..15 to 0..255.
                byte alpha = (byte)(((alphas >> (4 * (4 * j + i))) & 0x0fL) * 17);

                uint index = (offsets >> (2 * (4 * j + i))) & 0x03;
                if (colour0 > colour1)
                {
                    switch (index)
                    {
                        case 0:
                            final = PackRGBA(r0, g0, b0, alpha, format);
                            break;
                        case 1:
                            final = PackRGBA(r1, g1, b1, alpha, format);
                            break;
                        case 2:
                            final = PackRGBA((byte)((2 * r0 + r1) / 3), (byte)((2 * g0 + g1) / 3), (byte)((2 * b0 + b1) / 3), alpha, format);
                            break;
                        case 3:
                            final = PackRGBA((byte)((r0 + 2 * r1) / 3), (byte)((g0 + 2 * g1) / 3), (byte)((b0 + 2 * b1) / 3), alpha, format);
                            break;
                    }
                }
                else
                {
                    // DXT3 always has four colours and its stored alpha, whichever endpoint is larger.
                    switch (index)
                    {
                        case 0:
                            final = PackRGBA(r0, g0, b0, alpha, format);
                            break;
                        case 1:
                            final = PackRGBA(r1, g1, b1, alpha, format);
                            break;
                        case 2:
                            final = PackRGBA((byte)((2 * r0 + r1) / 3), (byte)((2 * g0 + g1) / 3), (byte)((2 * b0 + b1) / 3), alpha, format);
                            break;
                        case 3:
                            final = PackRGBA((byte)((r0 + 2 * r1) / 3), (byte)((g0 + 2 * g1) / 3), (byte)((b0 + 2 * b1) / 3), alpha, format);
                            break;
                    }
                }

                if ((x + i) < width && (y + j) < height)
                {
                    level.Pixels[((height - 1 - (y + j)) * width + (x + i))] = final;
                }
            }
        }
    }

    private static void DecompressBlockDXT5(int x, int y, int width, int height, BinaryReader reader, Dds_Level level, PixelFormat format)
    {
        byte alpha0 = reader.ReadByte();
        byte alpha1 = reader.ReadByte();

        byte[] alphaIndexBytes = reader.ReadBytes(6);
        // The 48 bits of 3-bit alpha indices are split into the low 16 bits (alphaMask2) and the
        // high 32 bits (alphaMask). Pixel p's index starts at bit 3 * p, so k only takes multiples
        // of 3 from 0 to 45.
        int alphaMask = (alphaIndexBytes[2] | (alphaIndexBytes[3] << 8) | (alphaIndexBytes[4] << 16) | (alphaIndexBytes[5] << 24));
        int alphaMask2 = (alphaIndexBytes[0] | (alphaIndexBytes[1] << 8));

        ushort colour0 = reader.ReadUInt16();
        ushort colour1 = reader.ReadUInt16();

        int temp = (colour0 >> 11) * 255 + 16;
        byte r0 = (byte)((temp / 32 + temp) / 32);

        temp = ((colour0 & 0x07E0) >> 5) * 255 + 32;
        byte g0 = (byte)((temp / 64 + temp) / 64);

        temp = (colour0 & 0x001F) * 255 + 16;
        byte b0 = (byte)((temp / 32 + temp) / 32);

        temp = (colour1 >> 11) * 255 + 16;
        byte r1 = (byte)((temp / 32 + temp) / 32);

        temp = ((colour1 & 0x07E0) >> 5) * 255 + 32;
        byte g1 = (byte)((temp / 64 + temp) / 64);

        temp = (colour1 & 0x001F) * 255 + 16;
        byte b1 = (byte)((temp / 32 + temp) / 32);

        uint offsets = reader.ReadUInt32();
        for (int j = 0; j < Math.Min(4, height); ++j)
        {
            for (int i = 0; i < Math.Min(4, width); ++i)
            {
                // k is the bit offset of this pixel's alpha index. It is at most 12 for pixels 0
                // to 4, exactly 15 for pixel 5, and 18 or more for pixels 6 to 15, which read
                // alphaMask at k - 16.
                int k = 3 * (4 * j + i);

                int alphaCodeIndex;
                if (k <= 12)
                {
                    alphaCodeIndex = (alphaMask2 >> k) & 0x07;
                }
                else if (k == 15)
                {
                    // Bit 15 is the only alpha index that straddles the two words: for pixel 5 (k
                    // = 15), its low bit is bit 15 of alphaMask2 and its two high bits are bits 0
                    // and 1 of alphaMask, shifted up by one to land at positions 1 and 2.
                    alphaCodeIndex = (int)((alphaMask2 >> 15) | ((alphaMask << 1) & 0x06));
                }
                else
                {
                    alphaCodeIndex = ((int)(alphaMask >> (k - 16)) & 0x07);
                }

                byte a;
                if (alphaCodeIndex == 0)
                {
                    a = alpha0;
                }
                else if (alphaCodeIndex == 1)
                {
                    a = alpha1;
                }
                else if (alpha0 > alpha1)
                {
                    a = (byte)(((8 - alphaCodeIndex) * alpha0 + (alphaCodeIndex - 1) * alpha1) / 7);
                }
                else if (alphaCodeIndex == 6)
                {
                    a = 0;
                }
                else if (alphaCodeIndex == 7)
                {
                    a = 255;
                }
                else
                {
                    a = (byte)(((6 - alphaCodeIndex) * alpha0 + (alphaCodeIndex - 1) * alpha1) / 5);
                }

                byte colorCodeIndex = (byte)((offsets >> (2 * (4 * j + i))) & 0x03);
                Color32 final = Color.clear;
                switch (colorCodeIndex)
                {
                    case 0:
                        final = PackRGBA(r0, g0, b0, a, format);
                        break;
                    case 1:
                        final = PackRGBA(r1, g1, b1, a, format);
                        break;
                    case 2:
                        final = PackRGBA((byte)((2 * r0 + r1) / 3), (byte)((2 * g0 + g1) / 3), (byte)((2 * b0 + b1) / 3), a, format);
                        break;
                    case 3:
                        final = PackRGBA((byte)((r0 + 2 * r1) / 3), (byte)((g0 + 2 * g1) / 3), (byte)((b0 + 2 * b1) / 3), a, format);
                        break;
                }

                if ((x + i) < width && (y + j) < height)
                {
                    level.Pixels[((height - 1 - (y + j)) * width + (x + i))] = final;
                }
            }
        }
    }

    /// <summary>
    /// For _U_V, the block's green goes into r and b, 255 - green into g, and red into alpha. Any
    /// other format gives transparent black.
    /// </summary>
    private static Color32 PackRGBA(byte r, byte g, byte b, byte a, PixelFormat format)
    {
        switch (format)
        {
            case PixelFormat.RGBA:
                return new Color32(r, g, b, a);
            case PixelFormat._U_V:
                return new Color32(g, (byte)(255 - g), g, r);
            default:
                return new Color32(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// En byte sekvens (A, 0x20, 0x53, 0x44, 0x44) som indikerar början på en giltig filändelse ".dds".
    /// (eng: A byte sequence used to indicate beginning of the (.dds) file format.)
    /// </summary>
    private static readonly byte[] Signature = new ASCIIEncoding().GetBytes("DDS ");

    /// <summary>
    /// This is the pixel order used when packing alpha indices. GetPixels returns the bottom row of
    /// the 4x4 region first, so indices 12 to 15 (the top row) are packed first to match the
    /// top-down order of the block.
    /// </summary>
    private static readonly int[] AlphaWriteOrder = {12, 13, 14, 15, 8, 9, 10, 11, 4, 5, 6, 7, 0, 1, 2, 3};
    /// <summary>
    /// These map alpha positions to DXT5 codes in six-value mode. Positions 0 and 5 are the
    /// endpoints (codes 0 and 1), and positions in between are codes 2 to 5. Codes 6 and 7 (literal
    /// 0 and 255) are chosen separately.
    /// </summary>
    private static readonly byte[] Steps6 = { 0, 2, 3, 4, 5, 1 };
    /// <summary>
    /// These map alpha positions to DXT5 codes in eight-value mode. Position 7 is the second
    /// endpoint (code 1), and positions 1 to 6 are codes 2 to 7.
    /// </summary>
    private static readonly byte[] Steps8 = { 0, 2, 3, 4, 5, 6, 7, 1 };
    /// <summary>
    /// Maps a position along the endpoint line (0 = first endpoint, 3 = second) to a DXT colour
    /// code. Codes 0 and 1 are the endpoints, code 2 is the point one third of the way, and code 3
    /// is the point two thirds of the way, as the decoder builds them.
    /// </summary>
    private static readonly byte[] Steps4 = { 0, 2, 3, 1 };
    /// <summary>
    /// These are interpolation weights for the first endpoint (pC) and the second (pD). Each pair
    /// sums to 1, giving evenly spaced points in 5, 7 or 3 steps.
    /// </summary>
    private static readonly float[] pC6 = { 1f, 0.8f, 0.6f, 0.4f, 0.2f, 0f};
    private static readonly float[] pD6 = { 0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f };
    private static readonly float[] pC8 = { 1f, 0.85714285714285714285714285714286f, 0.71428571428571428571428571428571f, 0.57142857142857142857142857142857f, 0.42857142857142857142857142857143f, 0.28571428571428571428571428571429f, 0.14285714285714285714285714285714f, 0f };
    private static readonly float[] pD8 = { 0f, 0.14285714285714285714285714285714f, 0.28571428571428571428571428571429f, 0.42857142857142857142857142857143f, 0.57142857142857142857142857142857f, 0.71428571428571428571428571428571f, 0.85714285714285714285714285714286f, 1f };
    private static readonly float[] pC4 = { 1f, 0.66666666666666666666666666666667f, 0.33333333333333333333333333333333f, 0f };
    private static readonly float[] pD4 = { 0f, 0.33333333333333333333333333333333f, 0.66666666666666666666666666666667f, 1f };
    /// <summary>
    /// fEpsilon is (1/256)^2, so the optimizers stop when every gradient component is under one
    /// 8-bit step.
    /// </summary>
    private const float fEpsilon = ((1.0f / 256.0f) * (1.0f / 256.0f));

    /// <summary>
    /// optimize source data presented in 'pColor' and 'pPoints'
    /// first two cluster endpoints are saved to 'pX' and 'pY'
    /// </summary>
    /// <param name="pX">First cluster</param>
    /// <param name="pY">Second cluster</param>
    /// <param name="pPoints">Source data</param>
    private static void OptimizeDUDV(ref Vector3 pX, ref Vector3 pY, Vector4[] pPoints)
    {
        // declarations
        Vector4 pMin = new Vector4(1f, 1f, 1f, 1.0f);
        Vector4 pMax = new Vector4(0f, 0f, 0f, 1.0f);
        Vector3 pDiagonal;
        float[] pMSE = new float[4];
        Vector3 pStep;
        Vector3 pMiddle;
        int iDirection;
        float fDiagonal;
        float fDistance;

        // get min and max of pPoints
        for (int c = 0; c < 16; c++)
        {
            if (pPoints[c].x < pMin.x) pMin.x = pPoints[c].x;
            if (pPoints[c].y < pMin.y) pMin.y = pPoints[c].y;
            if (pPoints[c].z < pMin.z) pMin.z = pPoints[c].z;

            if (pPoints[c].x > pMax.x) pMax.x = pPoints[c].x;
            if (pPoints[c].y > pMax.y) pMax.y = pPoints[c].y;
            if (pPoints[c].z > pMax.z) pMax.z = pPoints[c].z;
        }

        // calculate diagonal (it is a vector from min to max point)
        pDiagonal.x = pMax.x - pMin.x;
        pDiagonal.y = pMax.y - pMin.y;
        pDiagonal.z = pMax.z - pMin.z;

        // diagonal power of 2
        fDiagonal = pDiagonal.x * pDiagonal.x + pDiagonal.y * pDiagonal.y + pDiagonal.z * pDiagonal.z;

        // Pick colors at extreme points
        if (fDiagonal < float.Epsilon)    // To avoid divide by 0
        {
            pX.x = pMin.x;
            pX.y = pMin.y;
            pX.z = pMin.z;

            pY.x = pMax.x;
            pY.y = pMax.y;
            pY.z = pMax.z;

            return;
        }

        // normalize diagonal (dividing by square root of diagonal)
        // widthdiagonal normalized widthdiagonal is scale for diagonal
        fDistance = (1f / fDiagonal);
        pStep.x = pDiagonal.x * fDistance;
        pStep.y = pDiagonal.y * fDistance;
        pStep.z = pDiagonal.z * fDistance;

        // get average of points
        pMiddle.x = (pMin.x + pMax.x) / 2;
        pMiddle.y = (pMin.y + pMax.y) / 2;
        pMiddle.z = (pMin.z + pMax.z) / 2;
        
        pMSE[0] = pMSE[1] = pMSE[2] = pMSE[3] = 0.0f;

        //iterate around the entire 16 pixels
        for (int i = 0; i < 16; ++i)
        {
            // get the relative distance to the diagonal
            // that is: (current - average) * | normalized diagonal |
            pDiagonal.x = (pPoints[i].x - pMiddle.x) * pStep.x;
            pDiagonal.y = (pPoints[i].y - pMiddle.y) * pStep.y;
            pDiagonal.z = (pPoints[i].z - pMiddle.z) * pStep.z;

            fDistance = pDiagonal.x + pDiagonal.y + pDiagonal.z;
            pMSE[0] += (fDistance * fDistance);

            fDistance = pDiagonal.x + pDiagonal.y - pDiagonal.z;
            pMSE[1] += (fDistance * fDistance);

            fDistance = pDiagonal.x - pDiagonal.y + pDiagonal.z;
            pMSE[2] += (fDistance * fDistance);

            fDistance = pDiagonal.x - pDiagonal.y - pDiagonal.z;
            pMSE[3] += (fDistance * fDistance);
        }

        iDirection = 0;
        fDistance = pMSE[0];

        // find the direction with the highest MSE
        for (int i = 1; i < 4; ++i)
        {
            // Ge vsf har vi högst MSE. Det är i den riktningen vi ska sträcka ut oss
            if (pMSE[i] > fDistance)
            {
                fDistance = pMSE[i];
                iDirection = i;
            }
        }

        // Bit 2 of the winning direction swaps the y ends and bit 1 swaps the z ends, so min to
        // max follows the diagonal with the largest spread.
        if ((iDirection & 2) != 0)
        {
            float temp = pMin.y;
            pMin.y = pMax.y;
            pMax.y = temp;
        }

        if ((iDirection & 1) != 0)
        {
            float temp = pMin.z;
            pMin.z = pMax.z;
            pMax.z = temp;
        }

        // Om vi bara har kolla på en färg
        if (fDiagonal < (1.0f / 4096.0f))
        {
            pX.x = pMin.x;
            pX.y = pMin.y;
            pX.z = pMin.z;
            pY.x = pMax.x;
            pY.y = pMax.y;
            pY.z = pMax.z;

            return;
        }

        for (int i = 0; i < 8; ++i)
        {
            // shorten segment of the pDiagonal from direction point by distance specified in pC4
            Vector3[] cont = new Vector3[4];
            for (int f = 0; f < 4; f++)
            {
                cont[f].x = pMin.x * pC4[f] + pMax.x * pD4[f];
                cont[f].y = pMin.y * pC4[f] + pMax.y * pD4[f];
                cont[f].z = pMin.z * pC4[f] + pMax.z * pD4[f];
            }

            // update diagonal setting it to distance between pMin.y and pMax.y
            pDiagonal.x = pMax.x - pMin.x;
            pDiagonal.y = pMax.y - pMin.y;
            pDiagonal.z = pMax.z - pMin.z;

            // check if distance is less than float epsilon
            fDiagonal = pDiagonal.x * pDiagonal.x + pDiagonal.y * pDiagonal.y + pDiagonal.z * pDiagonal.z;
            if (fDiagonal < (1.0f / 4096.0f))
                break;

            // set new step
            fDistance = 3.0f / fDiagonal;
            pStep.x = pDiagonal.x * fDistance;
            pStep.y = pDiagonal.y * fDistance;
            pStep.z = pDiagonal.z * fDistance;

            float[] pDistance = new float[2];
            pDistance[0] = pDistance[1] = 0;

            Vector3[] fMatrix = new Vector3[2];
            fMatrix[0] = fMatrix[1] = Vector3.zero;

            // update each pixel value
            for (int j = 0; j < 16; ++j)
            {
                // get the distance from pMin.y in pDiagonal.y axis in pStep steps
                fDistance = (pPoints[j].x - pMin.x) * pStep.x + (pPoints[j].y - pMin.y) * pStep.y + (pPoints[j].z - pMin.z) * pStep.z;

                int index;
                // calculate position of the pStep (the 4 values: pMin.y, pMax.y, and 2 addition points in between)
                if (fDistance <= 0)
                {
                    // it was closer to the pMin.y
                    index = 0;
                }
                else if (fDistance >= 3)
                {
                    // it was closer to the end
                    index = 3;
                }
                else
                {
                    // it was closer to one of the pMin.y points
                    index = (int)(fDistance + 0.5f);
                }

                // update the pX and pY
                // calculate the distance
                Vector3 pTempVector;
                pTempVector.x = cont[index].x - pPoints[j].x;
                pTempVector.y = cont[index].y - pPoints[j].y;
                pTempVector.z = cont[index].z - pPoints[j].z;

                float fDot1 = pC4[index] * (0.5f / 4.0f);
                float fDot2 = pD4[index] * (0.5f / 4.0f);

                pDistance[0] += pC4[index] * fDot1;
                fMatrix[0].x += fDot1 * pTempVector.x;
                fMatrix[0].y += fDot1 * pTempVector.y;
                fMatrix[0].z += fDot1 * pTempVector.z;

                pDistance[1] += pD4[index] * fDot2;
                fMatrix[1].x += fDot2 * pTempVector.x;
                fMatrix[1].y += fDot2 * pTempVector.y;
                fMatrix[1].z += fDot2 * pTempVector.z;
            }

            if (pDistance[0] > 0.0f)
            {
                fDistance = (-1.0f) / pDistance[0];
                pMin.x += fMatrix[0].x * fDistance;
                pMin.y += fMatrix[0].y * fDistance;
                pMin.z += fMatrix[0].z * fDistance;
            }

            if (pDistance[1] > 0.0f)
            {
                fDistance = (-1.0f) / pDistance[1];
                pMax.x += fMatrix[1].x * fDistance;
                pMax.y += fMatrix[1].y * fDistance;
                pMax.z += fMatrix[1].z * fDistance;
            }

            if (fMatrix[0].x * fMatrix[0].x < fEpsilon && fMatrix[0].y * fMatrix[0].y < fEpsilon && fMatrix[0].z * fMatrix[0].z < fEpsilon
                && fMatrix[1].x * fMatrix[1].x < fEpsilon && fMatrix[1].y * fMatrix[1].y < fEpsilon && fMatrix[1].z * fMatrix[1].z < fEpsilon)
            {
                break;
            }
        }

        pX.x = pMin.x;
        pX.y = pMin.y;
        pX.z = pMin.z;

        pY.x = pMax.x;
        pY.y = pMax.y;
        pY.z = pMax.z;
    }

    /// <summary>
    /// Optimize source data presented in 'pColor' and 'pPoints'
    /// first two cluster endpoints are saved to 'pX' and 'pY'
    /// </summary>
    /// <param name="pX">First cluster</param>
    /// <param name="pY">Second cluster</param>
    /// <param name="pPoints">Source data</param>
    private static void OptimizeRGB(ref Vector3 pX, ref Vector3 pY, Vector4[] pPoints)
    {
        // declarations
        Vector4 pMin = new Vector4(1f, 1f, 1f, 1.0f);
        Vector4 pMax = new Vector4(0f, 0f, 0f, 1.0f);
        Vector3 pDiagonal;
        float[] pMSE = new float[4];
        Vector3 pStep;
        Vector3 pMiddle;
        int iDirection;
        float fDiagonal;
        float fDistance;

        // get min and max of pPoints
        for (int c = 0; c < 16; c++)
        {
            if (pPoints[c].x < pMin.x) pMin.x = pPoints[c].x;
            if (pPoints[c].y < pMin.y) pMin.y = pPoints[c].y;
            if (pPoints[c].z < pMin.z) pMin.z = pPoints[c].z;

            if (pPoints[c].x > pMax.x) pMax.x = pPoints[c].x;
            if (pPoints[c].y > pMax.y) pMax.y = pPoints[c].y;
            if (pPoints[c].z > pMax.z) pMax.z = pPoints[c].z;
        }

        // calculate diagonal (it is a vector from min to max point)
        pDiagonal.x = pMax.x - pMin.x;
        pDiagonal.y = pMax.y - pMin.y;
        pDiagonal.z = pMax.z - pMin.z;

        // diagonal power of 2
        fDiagonal = pDiagonal.x * pDiagonal.x + pDiagonal.y * pDiagonal.y + pDiagonal.z * pDiagonal.z;

        // Pick colors at extreme points
        if (fDiagonal < float.Epsilon)    // To avoid divide by 0
        {
            pX.x = pMin.x;
            pX.y = pMin.y;
            pX.z = pMin.z;

            pY.x = pMax.x;
            pY.y = pMax.y;
            pY.z = pMax.z;

            return;
        }

        // normalize diagonal (dividing by square root of diagonal)
        // widthdiagonal normalized widthdiagonal is scale for diagonal
        fDistance = (1f / fDiagonal);
        pStep.x = pDiagonal.x * fDistance;
        pStep.y = pDiagonal.y * fDistance;
        pStep.z = pDiagonal.z * fDistance;

        // get average of points
        pMiddle.x = (pMin.x + pMax.x) / 2;
        pMiddle.y = (pMin.y + pMax.y) / 2;
        pMiddle.z = (pMin.z + pMax.z) / 2;

        pMSE[0] = pMSE[1] = pMSE[2] = pMSE[3] = 0.0f;

        //iterate around the entire 16 pixels
        for (int i = 0; i < 16; ++i)
        {
            // get the relative distance to the diagonal
            // that is: (current - average) * | normalized diagonal |
            pDiagonal.x = (pPoints[i].x - pMiddle.x) * pStep.x;
            pDiagonal.y = (pPoints[i].y - pMiddle.y) * pStep.y;
            pDiagonal.z = (pPoints[i].z - pMiddle.z) * pStep.z;

            fDistance = pDiagonal.x + pDiagonal.y + pDiagonal.z;
            pMSE[0] += (fDistance * fDistance);

            fDistance = pDiagonal.x + pDiagonal.y - pDiagonal.z;
            pMSE[1] += (fDistance * fDistance);

            fDistance = pDiagonal.x - pDiagonal.y + pDiagonal.z;
            pMSE[2] += (fDistance * fDistance);

            fDistance = pDiagonal.x - pDiagonal.y - pDiagonal.z;
            pMSE[3] += (fDistance * fDistance);
        }

        iDirection = 0;
        fDistance = pMSE[0];

        // find the direction with the highest MSE
        for (int i = 1; i < 4; ++i)
        {
            // Ge vsf har vi högst MSE. Det är i den riktningen vi ska sträcka ut oss
            if (pMSE[i] > fDistance)
            {
                fDistance = pMSE[i];
                iDirection = i;
            }
        }


        // The four MSE sums test the four box diagonals, which differ in the signs of y and z. Bit
        // 2 of the winning direction swaps the y ends and bit 1 swaps the z ends, so min to max
        // runs along that diagonal.
        if ((iDirection & 2) != 0)
        {
            float temp = pMin.y;
            pMin.y = pMax.y;
            pMax.y = temp;
        }

        if ((iDirection & 1) != 0)
        {
            float temp = pMin.z;
            pMin.z = pMax.z;
            pMax.z = temp;
        }

        // Om vi bara har kolla på en färg
        if (fDiagonal < (1.0f / 4096.0f))
        {
            pX.x = pMin.x;
            pX.y = pMin.y;
            pX.z = pMin.z;
            pY.x = pMax.x;
            pY.y = pMax.y;
            pY.z = pMax.z;

            return;
        }

        for (int i = 0; i < 8; ++i)
        {
            // shorten segment of the pDiagonal from direction point by distance specified in pC4
            Vector3[] cont = new Vector3[4];
            for (int f = 0; f < 4; f++)
            {
                cont[f].x = pMin.x * pC4[f] + pMax.x * pD4[f];
                cont[f].y = pMin.y * pC4[f] + pMax.y * pD4[f];
                cont[f].z = pMin.z * pC4[f] + pMax.z * pD4[f];
            }

            // update diagonal setting it to distance between pMin.y and pMax.y
            pDiagonal.x = pMax.x - pMin.x;
            pDiagonal.y = pMax.y - pMin.y;
            pDiagonal.z = pMax.z - pMin.z;

            // check if distance is less than float epsilon
            fDiagonal = pDiagonal.x * pDiagonal.x + pDiagonal.y * pDiagonal.y + pDiagonal.z * pDiagonal.z;
            if (fDiagonal < (1.0f / 4096.0f))
            {
                break;
            }

            // set new step
            fDistance = 3.0f / fDiagonal;
            pStep.x = pDiagonal.x * fDistance;
            pStep.y = pDiagonal.y * fDistance;
            pStep.z = pDiagonal.z * fDistance;

            float[] pDistance = new float[2];
            pDistance[0] = pDistance[1] = 0;

            Vector3[] fMatrix = new Vector3[2];
            fMatrix[0] = fMatrix[1] = Vector3.zero;

            // update each pixel value
            for (int j = 0; j < 16; ++j)
            {
                // get the distance from pMin.y in pDiagonal.y axis in pStep steps
                fDistance = (pPoints[j].x - pMin.x) * pStep.x + (pPoints[j].y - pMin.y) * pStep.y + (pPoints[j].z - pMin.z) * pStep.z;

                int index;
                // calculate position of the pStep (the 4 values: pMin.y, pMax.y, and 2 addition points in between)
                if (fDistance <= 0)
                {
                    // it was closer to the pMin.y
                    index = 0;
                }
                else if (fDistance >= 3)
                {
                    // it was closer to the end
                    index = 3;
                }
                else
                {
                    // it was closer to one of the pMin.y points
                    index = (int)(fDistance + 0.5f);
                }

                // update the pX and pY
                // calculate the distance
                Vector3 pTempVector;
                pTempVector.x = cont[index].x - pPoints[j].x;
                pTempVector.y = cont[index].y - pPoints[j].y;
                pTempVector.z = cont[index].z - pPoints[j].z;

                // Weights are the palette blend factors times 1/8. pDistance accumulates the
                // squared weights and fMatrix the weighted errors, so each endpoint moves by
                // -error / weight, a least-squares step.
                float fDot1 = pC4[index] * (0.5f / 4.0f);
                float fDot2 = pD4[index] * (0.5f / 4.0f);

                pDistance[0] += pC4[index] * fDot1;
                fMatrix[0].x += fDot1 * pTempVector.x;
                fMatrix[0].y += fDot1 * pTempVector.y;
                fMatrix[0].z += fDot1 * pTempVector.z;

                pDistance[1] += pD4[index] * fDot2;
                fMatrix[1].x += fDot2 * pTempVector.x;
                fMatrix[1].y += fDot2 * pTempVector.y;
                fMatrix[1].z += fDot2 * pTempVector.z;
            }

            // The step is skipped for an endpoint that no pixel weighted, which avoids dividing by
            // zero.
            if (pDistance[0] > 0.0f)
            {
                fDistance = (-1.0f) / pDistance[0];
                pMin.x += fMatrix[0].x * fDistance;
                pMin.y += fMatrix[0].y * fDistance;
                pMin.z += fMatrix[0].z * fDistance;
            }

            if (pDistance[1] > 0.0f)
            {
                fDistance = (-1.0f) / pDistance[1];
                pMax.x += fMatrix[1].x * fDistance;
                pMax.y += fMatrix[1].y * fDistance;
                pMax.z += fMatrix[1].z * fDistance;
            }

            // Stops early once every weighted error component is under one 8-bit step squared.
            if (fMatrix[0].x * fMatrix[0].x < fEpsilon && fMatrix[0].y * fMatrix[0].y < fEpsilon && fMatrix[0].z * fMatrix[0].z < fEpsilon
                && fMatrix[1].x * fMatrix[1].x < fEpsilon && fMatrix[1].y * fMatrix[1].y < fEpsilon && fMatrix[1].z * fMatrix[1].z < fEpsilon)
            {
                break;
            }
        }

        pX.x = pMin.x;
        pX.y = pMin.y;
        pX.z = pMin.z;

        pY.x = pMax.x;
        pY.y = pMax.y;
        pY.z = pMax.z;
    }

    /// <summary>
    /// function to lerp color values
    /// </summary>
    /// <param name="pOut">Output</param>
    /// <param name="pC1">Color 1</param>
    /// <param name="pC2">Color 2</param>
    /// <param name="s">Lerp distance</param>
    /// <returns>The output</returns>
    private static Vector3 ColorALerp(ref Vector4 pOut, Vector4 pC1, Vector4 pC2, float s)
    {
        Vector3 ret;

        // Writes the lerp into pOut and also returns its xyz. The callers use only pOut.
        pOut.x = pC1.x + s * (pC2.x - pC1.x);
        pOut.y = pC1.y + s * (pC2.y - pC1.y);
        pOut.z = pC1.z + s * (pC2.z - pC1.z);
        pOut.w = pC1.w + s * (pC2.w - pC1.w);

        ret = pOut;

        return ret;
    }


    /// <summary>
    /// Save RGB Color to a RGB565 format
    /// </summary>
    /// <param name="pColor"></param>
    /// <returns></returns>
    private static byte[] Encode565DUDV(Vector4 pColor)
    {
        Vector3 pOutNormal;
        pOutNormal.x = pColor.x < 0.0f ? 0.0f : pColor.x > 1.0f ? 1.0f : pColor.x;
        pOutNormal.y = pColor.y < 0.0f ? 0.0f : pColor.y > 1.0f ? 1.0f : pColor.y;
        pOutNormal.z = pColor.z < 0.0f ? 0.0f : pColor.z > 1.0f ? 1.0f : pColor.z;

        // Worked numbers: an x of 1 gives (261120 - 528) / 8415 = 30.97, which rounds to 31. A
        // y of 1 gives (1044480 - 2080) / 16575 = 62.9, which rounds to 63. An input of 0 gives
        // a small negative value that rounds to 0.
        ushort w1 = (ushort)(
            (((int)(((pOutNormal.x * 261120f) - 528f) / 8415f + 0.5f)) << 11) |
            (((int)(((pOutNormal.y * 1044480f) - 2080f) / 16575f + 0.5f)) << 5) |
            (((int)(((pOutNormal.z * 261120f) - 528f) / 8415f + 0.5f)) << 0)
        );


        return BitConverter.GetBytes(w1);
    }

    private static void Decode565DUDV(ref Vector4 pColor, byte[] w565)
    {
        ushort v = BitConverter.ToUInt16(w565, 0);

        // This uses the same integer 5:6:5 expansion as the block decoder, so the endpoints match
        // what the decoder will produce.
        int temp = (v >> 11) * 255 + 16;
        byte r0 = (byte)((temp / 32 + temp) / 32);

        temp = ((v & 0x07E0) >> 5) * 255 + 32;
        byte g0 = (byte)((temp / 64 + temp) / 64);

        temp = (v & 0x001F) * 255 + 16;
        byte b0 = (byte)((temp / 32 + temp) / 32);


        pColor.x = (float)r0 / 255f;
        pColor.y = (float)g0 / 255f;
        pColor.z = (float)b0 / 255f;
        pColor.w = 1.0f;
    }

    /// <summary>
    /// encoding of DXT5 DUDV see NVCompressedImage for specification
    /// </summary>
    /// <param name="output">output 4x4 pixels</param>
    /// <param name="pixels">Incoming 4x4 pixels</param>
    private static void EncodeDUDV(byte[] output, Color[] pixels)
    {
        // declarations
        Vector4[] data = new Vector4[16];

        for (int i = 0; i < 16; i++)
        {
            data[i].x = pixels[i].a;
            data[i].y = pixels[i].b;
            data[i].z = 1.0f;
            data[i].w = 1.0f;
        }

        Vector3 start;
        Vector3 end;
        Vector4 LS;
        Vector4 HS;

        start = new Vector3();
        end = new Vector3();

        LS = new Vector4();
        HS = new Vector4();

        // optimize the data Giving us a start and a stop point beinbg the cluster with smallest & highest value
        OptimizeDUDV(ref start, ref end, data);

        LS.x = start.x;
        LS.y = start.y;
        LS.z = start.z;

        HS.x = end.x;
        HS.y = end.y;
        HS.z = end.z;

        byte[] w565_0 = Encode565DUDV(LS);
        byte[] w565_1 = Encode565DUDV(HS);

        // Lite extra ? borde kanske vara ovan
        if(w565_0 == w565_1)
        {
            output[0] = w565_0[0];
            output[1] = w565_0[1];
            output[2] = w565_1[0];
            output[3] = w565_1[1];

            return;
        }



        // decode and check that calculations were right
        Decode565DUDV(ref LS, w565_0);
        Decode565DUDV(ref HS, w565_1);

        bool sameEndpoints = w565_0[0] == w565_1[0] && w565_0[1] == w565_1[1];

        // now dxt buffer must be filled and can not be zero as in the non-optimized version
        start.x = LS.x;
        start.y = LS.y;
        start.z = LS.z;

        end.x = HS.x;
        end.y = HS.y;
        end.z = HS.z;




        Vector4[] cont = new Vector4[4];

        // The larger 16-bit endpoint goes first so the decoder's colour0 > colour1 test selects
        // four-colour mode.
        if (BitConverter.ToUInt16(w565_0, 0) > BitConverter.ToUInt16(w565_1, 0))
        {
            //swap colors: but in DXT5, color0 has to be max(v) than color1 always
            output[0] = w565_0[0];
            output[1] = w565_0[1];
            output[2] = w565_1[0];
            output[3] = w565_1[1];

            cont[0] = start;
            cont[1] = end;
        }
        else
        {
            //swap colors: but in DXT5, color0 has to be max(v) than color1 always
            output[0] = w565_1[0];
            output[1] = w565_1[1];
            output[2] = w565_0[0];
            output[3] = w565_0[1];

            cont[0] = end;
            cont[1] = start;
        }

        // Create 4 spread color sequences
        ColorALerp(ref cont[2], cont[0], cont[1], 1.0f / 3);
        ColorALerp(ref cont[3], cont[0], cont[1], 2.0f / 3);


        Vector3 advance;    // 'direction' vector

        // calculate position of 'direction' vector
        advance.x = cont[1].x - cont[0].x;
        advance.y = cont[1].y - cont[0].y;
        advance.z = cont[1].z - cont[0].z;

        // set a distance if there is ... 3/
        float fDistance = sameEndpoints ? 0 : 3f / (advance.x * advance.x + advance.y * advance.y + advance.z * advance.z);

        // set step for each pixel (which will then be 3, 6, 9, 12)
        advance.x *= fDistance;
        advance.y *= fDistance;
        advance.z *= fDistance;

        // update each pixel
        uint index = 0;
        for (int i = 0; i < 16; ++i)
        {
            int j;

            // count distance from the first color in the vector towards the second
            float fScalar = (pixels[i].a - cont[0].x) * advance.x + (pixels[i].b - cont[0].y) * advance.y + (1 - cont[0].z) * advance.z;

            if (fScalar <= 0)
            {
                // it was closer to the first color in the vector. 'static_cast<int>' is irrelevant here as it is 0
                j = 0;
            }
            else if (fScalar >= 3)
            {
                // it was closer to the end (second color in the vector)
                j = 1;
            }
            else
            {
                // a number in between 0 - 3 (excluded)
                j = Steps4[(int)(fScalar + 0.5F)];
            }

            // push the new index to the beginning of the 32 bite
            index = (uint)((j << 30) | (index >> 2));
        }

        // copy index values into dxt[4-7]
        byte[] indexBytes = BitConverter.GetBytes(index);
        // The index word is written most significant byte first.
        output[4] = indexBytes[3];
        output[5] = indexBytes[2];
        output[6] = indexBytes[1];
        output[7] = indexBytes[0];
    }






    /// <summary>
    /// Optimalisera origindata som anges i pPoints.
    /// </summary>
    /// <param name="range"></param>
    /// <param name="pX">Cluster</param>
    /// <param name="pY"></param>
    /// <param name="pPoints"></param>
    /// <param name="cSteps"></param>
    private static void OptimizeAlpha(bool range, out float pX, out float pY, float[] pPoints, int cSteps)
    {
        // declarations
        float[] pC = (cSteps == 6) ? pC6 : pC8;
        float[] pD = (cSteps == 6) ? pD6 : pD8;
        float fStart = 1;
        float fStop = range ? -1.0f : 0.0f ;
        float fMin = fStart;
        float fMax = fStop;

        // get min and max
        if (cSteps == 8)
        {
            for (int i = 0; i < 16; ++i)
            {
                if (pPoints[i] < fMin) fMin = pPoints[i];
                if (pPoints[i] > fMax) fMax = pPoints[i];
            }
        }
        else
        {
            // In six-value mode, values exactly at the limits are left out of the range because
            // codes 6 and 7 cover them. If nothing remains, fMax is set to fStart.
            for (int i = 0; i < 16; ++i)
            {
                if (pPoints[i] < fMin && pPoints[i] > fStop) fMin = pPoints[i];
                if (pPoints[i] > fMax && pPoints[i] < fStart) fMax = pPoints[i];
            }

            if (fMin == fMax)
            {
                fMax = fStart;
            }
        }

        float pSteps = (cSteps - 1);    // 7 or 5
        for (int i = 0; i < 8; ++i)
        {
            // This obviously done too prevent us from dividing by zero
            if (fMax - fMin < 1.0f / 256.0f) break;

            float fStepScale = pSteps / (fMax - fMin);

            // shorten segment of the pDiagonal from direction point by distance specified in pC
            float[] fSteps = new float[8];

            for (int f = 0; f < cSteps; f++)
            {
                fSteps[f] = pC[f] * fMin + pD[f] * fMax;
            }

            // Slots 6 and 7 hold the literal ends so they line up with codes 6 and 7. They never
            // enter the sums because index < cSteps filters them out.
            if (cSteps == 6)
            {
                fSteps[6] = fStop;
                fSteps[7] = fStart;
            }

            float[] pSum = new float[2]{0,0};
            float[] pMat = new float[2]{0,0};

            // update each pixel value
            for (int j = 0; j < 16; ++j)
            {
                // get the distance from min in diagonal in pStep steps
                float fDistance = (pPoints[j] - fMin) * fStepScale;

                int index = 0;

                // calculate position of the pStep (the 4 values: min, max, and 2 addition points in between)
                if (fDistance < 0)
                {
                    // it was closer to the min
                    index = (cSteps == 6 && pPoints[j] <= fMin * 0.5f) ? 6 : 0;
                }
                else if (fDistance >= pSteps)
                {
                    // it was closer to the end
                    index = (cSteps == 6 && pPoints[j] >= ((fMax + 1) * 0.5f)) ? 7 : (cSteps - 1);
                }
                else
                {
                    // it was closer to one of the min points
                    index = (int)(fDistance + 0.5f);
                }

                // update the x and y
                // we only need to do the actual calculus if index is valid (other than 6 or 7)
                if (index < cSteps)
                {
                    // calculate the distance
                    float fMatrix = fSteps[index] - pPoints[j];

                    pSum[0] += pC[index] * fMatrix;
                    pMat[0] += pC[index] * pC[index];

                    pSum[1] += pD[index] * fMatrix;
                    pMat[1] += pD[index] * pD[index];
                }
            }

            // This is a Newton step on each endpoint. It is skipped when no pixel gave that
            // endpoint weight.
            if (pMat[0] > 0)
            {
                fMin -= pSum[0] / pMat[0];
            }

            if (pMat[1] > 0)
            {
                fMax -= pSum[1] / pMat[1];
            }

            // sort'em
            if (fMin > fMax)
            {
                float fTemp = fMin;
                fMin = fMax;
                fMax = fTemp;
            }

            // Stops once both residual sums are under 1/8.
            if (pSum[0] * pSum[0] < 0.125f * 0.125f && pSum[1] * pSum[1] < 0.125f * 0.125f)
            {
                break;
            }
        }

        // The results are clamped to the representable range [fStop, fStart].
        pX = (fMin < fStop) ? (fStop) : ((fMin > fStart) ? fStart : fMin);
        pY = (fMax < fStop) ? (fStop) : ((fMax > fStart) ? fStart : fMax);
    }

    /// <summary>
    /// Encode 16 pixels of Source to Target
    /// </summary>
    /// <param name="output">One slot from from the output array in EncodeRGB() im Encoder</param>
    /// <param name="pixels">Color array for the to be manipulated piece of color</param>
    private static void EncodeRGB(byte[] output, Color[] pixels)
    {
        // declarations
        Vector4[] pData = new Vector4[16];

        for (int i = 0; i < 16; i++)
        {
            Vector3 vector;
            vector.x = pixels[i].r;
            vector.y = pixels[i].g;
            vector.z = pixels[i].b;

            // round the values towards 5:6:5 precision
            pData[i].x = (float)((int)(vector.x * 31.0f + 0.5f) * 1.0f / 31.0f);
            pData[i].y = (float)((int)(vector.y * 63.0f + 0.5f) * 1.0f / 63.0f);
            pData[i].z = (float)((int)(vector.z * 31.0f + 0.5f) * 1.0f / 31.0f);
            pData[i].w = 1.0f;
        }


        Vector3 start;
        Vector3 end;
        Vector4 pOut;
        Vector4 pInp;

        start = new Vector3();
        end = new Vector3();

        pOut = new Vector4();
        pInp = new Vector4();

        // optimize the data Giving us a start and a stop point beinbg the cluster with smallest & highest value
        OptimizeRGB(ref start, ref end, pData);

        Vector4 pMin = pOut;
        pMin.x = start.x;
        pMin.y = start.y;
        pMin.z = start.z;

        Vector4 pMax = pInp;
        pMax.x = end.x;
        pMax.y = end.y;
        pMax.z = end.z;




        byte[] w565_0 = Encode565(pMin);
        byte[] w565_1 = Encode565(pMax);

        // Lite extra ? borde kanske vara ovan
        if (w565_0 == w565_1)
        {
            output[8] = w565_0[0];
            output[9] = w565_0[1];
            output[10] = w565_1[0];
            output[11] = w565_1[1];

            return;
        }



        // decode and check that calculations were right
        Decode565(ref pOut, w565_0);
        Decode565(ref pInp, w565_1);

        // When both endpoints encode the same, the step is set to 0 and every pixel gets code 0,
        // which avoids dividing by a zero length.
        bool sameEndpoints = w565_0[0] == w565_1[0] && w565_0[1] == w565_1[1];

        // now dxt buffer must be filled and can not be zero as in the non-optimized version
        start.x = pOut.x;
        start.y = pOut.y;
        start.z = pOut.z;

        end.x = pInp.x;
        end.y = pInp.y;
        end.z = pInp.z;




        Vector4[] cont = new Vector4[4];

        // The larger 16-bit endpoint must come first so the decoder uses four-colour mode. cont[0]
        // always follows the endpoint written first.
        if (BitConverter.ToUInt16(w565_0, 0) > BitConverter.ToUInt16(w565_1, 0))
        {
            //swap colors: but in DXT5, color0 has to be max(v) than color1 always
            output[8] = w565_0[0];
            output[9] = w565_0[1];
            output[10] = w565_1[0];
            output[11] = w565_1[1];

            cont[0] = start;
            cont[1] = end;
        }
        else
        {
            //swap colors
            output[8] = w565_1[0];
            output[9] = w565_1[1];
            output[10] = w565_0[0];
            output[11] = w565_0[1];

            cont[0] = end;
            cont[1] = start;
        }
        
        // Create 4 spread color sequences
        ColorALerp(ref cont[2], cont[0], cont[1], 1.0f / 3);
        ColorALerp(ref cont[3], cont[0], cont[1], 2.0f / 3);


        Vector3 advance;    // 'direction' vector

        // calculate position of 'direction' vector
        advance.x = cont[1].x - cont[0].x;
        advance.y = cont[1].y - cont[0].y;
        advance.z = cont[1].z - cont[0].z;
        
        // set a distance if there is ... 3/
        float fDistance = sameEndpoints ? 0 : 3f / (advance.x * advance.x + advance.y * advance.y + advance.z * advance.z);

        // set step for each pixel (which will then be 3, 6, 9, 12)
        advance.x *= fDistance;
        advance.y *= fDistance;
        advance.z *= fDistance;

        // update each pixel
        uint index = 0;
        for (int i = 0; i < 16; ++i)
        {
            int j;

            // get the pixel values
            Vector3 pTemp;
            pTemp.x = pixels[i].r;
            pTemp.y = pixels[i].g;
            pTemp.z = pixels[i].b;

            // count distance from the first color in the vector towards the second
            float fScalar = (pTemp.x - cont[0].x) * advance.x + (pTemp.y - cont[0].y) * advance.y + (pTemp.z - cont[0].z) * advance.z;

            if (fScalar <= 0)
            {
                // it was closer to the first color in the vector. 'static_cast<int>' is irrelevant here as it is 0
                j = 0;
            }
            else if (fScalar >= 3)
            {
                // it was closer to the end (second color in the vector)
                j = 1;
            }
            else
            {
                // a number in between 0 - 3 (excluded)
                j = Steps4[(int)(fScalar + 0.5F)];
            }

            // push the new index to the beginning of the 32 bite
            index = (uint)((j << 30) | (index >> 2));
        }

        // copy index values into dxt[12-15]
        byte[] indexBytes = BitConverter.GetBytes(index);
        output[12] = indexBytes[3];
        output[13] = indexBytes[2];
        output[14] = indexBytes[1];
        output[15] = indexBytes[0];
    }

    

    /// <summary>
    /// Save RGB Color to a RGB565 format
    /// </summary>
    /// <param name="pColor"></param>
    /// <returns></returns>
    private static byte[] Encode565(Vector4 pColor)
    {
        Vector3 pOutNormal;
        pOutNormal.x = pColor.x < 0.0f ? 0.0f : pColor.x > 1.0f ? 1.0f : pColor.x;
        pOutNormal.y = pColor.y < 0.0f ? 0.0f : pColor.y > 1.0f ? 1.0f : pColor.y;
        pOutNormal.z = pColor.z < 0.0f ? 0.0f : pColor.z > 1.0f ? 1.0f : pColor.z;

        // Rounds each clamped channel to the nearest 5- or 6-bit step. Example: 1.0 gives 31 (or
        // 63 for green), and 0.5 gives 16 for red.
        ushort w1 = (ushort)(
            (((int)((pOutNormal.x * 31.0F) + 0.5F)) << 11) |
            (((int)((pOutNormal.y * 63.0F) + 0.5F)) << 5) |
            ((int)((pOutNormal.z * 31.0F) + 0.5F))
        );


        return BitConverter.GetBytes(w1);
    }

    private static void Decode565(ref Vector4 pColor, byte[] w565)
    {
        ushort v = BitConverter.ToUInt16(w565, 0);

        // Decodes the 5:6:5 fields back to 0..1 by exact division. Example: 16 gives 0.516.
        pColor.x = (float)((v >> 11) & 0x1F) * (1.0f / 31.0f);
        pColor.y = (float)((v >> 5) & 0x3F) * (1.0f / 63.0f);
        pColor.z = (float)((v >> 0) & 0x1F) * (1.0f / 31.0f);
        pColor.w = 1.0f;
    }









    /// <summary>
    /// Serializes the texture as the bytes of a DDS file
    /// </summary>
    /// <param name="texture"></param>
    /// <param name="format"></param>
    /// <returns></returns>
    public static byte[] GetSerializingBytes(Texture2D texture, PixelFormat format)
    {
        using (System.IO.MemoryStream sw = new System.IO.MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(sw))
            {
                writer.Write(Signature);    // Signature

                writer.Write(124);          // Header size

                bool generateMipMaps = true;

                DDSD flags = DDSD.DDSD_CAPS_DONOTUSE | DDSD.DDSD_HEIGHT | DDSD.DDSD_WIDTH | DDSD.DDSD_PIXELFORMAT_DONOTUSE | DDSD.DDSD_MIPMAPCOUNT_DONOTUSE;
                // generateMipMaps is always true here, so the header always marks a linear size
                // and a fourCC pixel format.
                flags |= generateMipMaps ? DDSD.DDSD_LINEARSIZE : DDSD.DDSD_PITCH;

                writer.Write((int)flags);
                writer.Write(texture.height);
                writer.Write(texture.width);
                // The linear size is written as width * height.
                writer.Write(texture.height * texture.width);   // linear size
                writer.Write(0);    // mDepth

                int width = texture.width;
                int height = texture.height;

                int faceCount = 0;
                bool singleLevel = true;

                // First determine mipcount
                if (singleLevel)
                {
                    // Only one level is written, so the mip count field is 1.
                    faceCount = 1;
                }
                else
                {
                    while (width >= 4 && height >= 4)
                    {
                        faceCount++;
                        width /= 2;
                        height /= 2;
                    }
                }

                writer.Write(faceCount);  // Texture->Mipcount

                // These 11 reserved DWORDs (44 bytes) are the ones the parser skips before the
                // pixel-format size.
                for (int i = 0; i < 11; i++)
                {
                    writer.Write(0); // Empty Space
                }

                // Pixelformat
                writer.Write(32);     // Size
                DDPF ddpfFlags = DDPF.DDPF_ALPHAPIXELS;
                ddpfFlags |= generateMipMaps ? DDPF.DDPF_FOURCC : DDPF.DDPF_RGB;

                writer.Write((int)ddpfFlags);     // Flags

                if (format == PixelFormat.RGBA)
                {
                    // RGBA is written as DXT5. Every other format is tagged DXT1 and holds the
                    // 8-byte two-channel blocks.
                    writer.Write(Encoding.ASCII.GetBytes(FourCC_DXT5));    // fourCC
                }
                else
                {
                    writer.Write(Encoding.ASCII.GetBytes(FourCC_DXT1));    // fourCC
                }

                writer.Write((int)0);    // Texture->Platform
                writer.Write((int)0);    // Texture->Platform
                writer.Write((int)0);    // Texture->Platform
                writer.Write((int)0);    // Texture->Platform
                writer.Write((int)0);    // Texture->Platform


                // Capabilities
                DDSCAPS dwflags = DDSCAPS.DDSCAPS_COMPLEX|DDSCAPS.DDSCAPS_TEXTURE|DDSCAPS.DDSCAPS_MIPMAP;
                writer.Write((int)dwflags);

                int caps2 = 0;
                writer.Write(caps2);

                // Not used
                int caps3 = 0;
                writer.Write(caps3);

                int caps4 = 0;
                writer.Write(caps4);

                writer.Write(0);    // Texture->Platform

                int levelWidth = Math.Max(1, texture.width);
                int levelHeight = Math.Max(1, texture.height);
                // Each 4x4 block is 16 bytes for DXT5 (RGBA) and 8 bytes for the two-channel
                // format. This must agree with the fourCC written in the header.
                int divisor = (format == PixelFormat._U_V) ? 8 : 16;

                for (int iface = 0; iface < faceCount; iface++)
                {
                    int blockWidth = (levelWidth + 3) / 4;
                    int blockHeight = (levelHeight + 3) / 4;

                    long offset = writer.BaseStream.Position;
                    long size = blockWidth * divisor * blockHeight;

                    int rowSize = blockWidth * divisor;
                    for (int y = 0; y < blockHeight; ++y)
                    {
                        // Block rows are written from the end of the level backward, so the bottom
                        // row of the Unity texture lands last, giving top-down file order.
                        // Example: an 8x8 RGBA level has rowSize 32 and size 64; y = 0 writes at
                        // offset + 32 and y = 1 at offset.
                        long start = offset + size - (y + 1) * rowSize;
                        for (int x = 0; x < blockWidth; ++x)
                        {
                            writer.BaseStream.Position = start + (x * divisor);

                            try
                            {
                                // GetPixels needs the whole 4x4 region inside the texture, and the
                                // texture must be readable. Other sizes throw, and the catch logs
                                // the block position before rethrowing.
                                Color[] pixels = texture.GetPixels(x * 4, y * 4, 4, 4, 0);

                                // Kärnan i programmet.
                                CompressBlockDXT5(format, pixels, writer);
                            } catch
                            {
                                Debug.Log(string.Format("Exception: x={0}, y={1}", x, y));
                                throw;
                            }

                        }
                    }
                    // The position is moved past the whole level because the row loop leaves it
                    // inside the level.
                    writer.BaseStream.Position = (offset + size);
                    levelWidth = Math.Max(1, (levelWidth / 2));
                    levelHeight = Math.Max(1, (levelHeight / 2));
                }
                return sw.ToArray();
            }
        }
    }



    /// <summary>
    /// Encodes one 4x4 block (pixels in GetPixels order, bottom row first) and writes 16 bytes for
    /// RGBA or 8 bytes otherwise at the writer's current position.
    /// </summary>
    private static void CompressBlockDXT5(PixelFormat format, Color[] pixels, BinaryWriter writer)
    {
        if (format == PixelFormat.RGBA)
        {
            byte[] dxt = new byte[16];


            float alpha_min = pixels[0].a;  // 0 to 255
            float alpha_max = pixels[0].a;  // 0 to 255

            float[] ld = new float[16];
            for (int k = 0; k < 16; k++)
            {
                Color pos = pixels[k];


                float alpha = pos.a;
                // Alpha is rounded to the 8-bit grid the block stores. Example: 0.5 gives (127.5 +
                // 0.5) / 255 = 0.502.
                ld[k] = ((alpha * 255f + 0.5f) * (1f / 255f));


                // Find min and max value of alpha (furthest away from each other)
                if (ld[k] < alpha_min) alpha_min = ld[k];
                if (ld[k] > alpha_max) alpha_max = ld[k];
            }

            // Convert data to an area of 2 color
            EncodeRGB(dxt, pixels);


            // Byte här är oftast inte 255. Det måste vara det i DXT kodningen för att DDS filen ska se bra ut.
            // Men varför de det? .. Det betyder ioftast att det igenom en omständighet finns svart i bilden
            if (alpha_min == 1.0f)
            {
                dxt[0] = 255;
                dxt[1] = 255;
            }



            // Six-value mode is used when the block holds exact 0 or 1 alpha, because that mode
            // has the literal codes 6 and 7 for those values. Otherwise all eight codes are
            // interpolated.
            int cSteps = (alpha_min == 0 || alpha_max == 1) ? 6 : 8;

            float fStart;
            float fStop;
            OptimizeAlpha(false, out fStart, out fStop, ld, cSteps);

            byte alpha_1 = (byte)(fStart * 255.0f + 0.5f);
            byte alpha_2 = (byte)(fStop * 255.0f + 0.5f);

            float startStep = alpha_1 * 1f / 255f;
            float stopStep = alpha_2 * 1f / 255f;

            // I dessa specialare händer det fel när bilden ska byggas upp. Blir svart och transparent
            if (cSteps == 8 && alpha_1 == alpha_2)
            {
                dxt[0] = alpha_1;
                dxt[1] = alpha_2;
            }

            byte[] pSteps;
            float[] pAlpha = new float[8];
            if (cSteps == 6)
            {
                // In six-value mode the smaller alpha goes first (dxt[0] <= dxt[1]), which is what
                // makes the decoder choose the six-value branch.
                dxt[0] = alpha_1;
                dxt[1] = alpha_2;

                pAlpha[0] = startStep;
                pAlpha[1] = stopStep;
                for (int i = 1; i < 5; ++i)
                {
                    // This matches the decoder's six-value formula. Example: i = 1 gives (4 * a0 +
                    // 1 * a1) / 5, which is what code 2 decodes to.
                    pAlpha[i + 1] = (pAlpha[0] * (5 - i) + pAlpha[1] * i) * 1f / 5f;
                }
                pAlpha[6] = 0.0f;
                pAlpha[7] = 1.0f;

                pSteps = Steps6;
            }
            else
            {
                // In eight-value mode the larger alpha goes first, so the decoder sees alpha0 >
                // alpha1. pAlpha[0] must match dxt[0] so that the codes agree with the decoder's
                // interpolation.
                dxt[0] = alpha_2;
                dxt[1] = alpha_1;

                pAlpha[0] = stopStep;
                pAlpha[1] = startStep;
                for (int i = 1; i < 7; i++)
                {
                    // This matches the decoder's eight-value formula. Example: i = 1 gives (6 * a0
                    // + a1) / 7 for code 2.
                    pAlpha[i + 1] = (pAlpha[0] * (7 - i) + pAlpha[1] * i) * 1f / 7f;
                }

                pSteps = Steps8;
            }

            int stepCount = cSteps - 1;
            // With equal endpoints the scale is 0, so every distance is 0 and each pixel gets code
            // 0 (or 6 in six-value mode when the pixel is at most half the endpoint).
            float stepScale = pAlpha[0] != pAlpha[1] ? stepCount / (pAlpha[1] - pAlpha[0]) : 0f;

            // calculate indices
            // Solving for 16 bits with the rest set to 0
            for (int k = 0; k < 2; k++)
            {
                uint dw = 0;
                int base1 = k * 8;
                for (int i = base1; i < (base1 + 8); i++)
                {
                    float a = pixels[AlphaWriteOrder[i]].a;

                    float distance = (a - pAlpha[0]) * stepScale;

                    uint steps = 0;
                    if (distance <= 0)
                    {
                        // A pixel at or below half of the lower endpoint is closer to literal 0
                        // than to the endpoint, so six-value mode uses code 6.
                        steps = (uint) ( (cSteps == 6 && a <= pAlpha[0] * 0.5f) ? 6 : 0);
                    }
                    else if (distance >= stepCount)
                    {
                        // A pixel at or above the midpoint between the upper endpoint and 1 takes
                        // literal 255 (code 7) in six-value mode.
                        steps = (uint)((cSteps == 6 && a >= (pAlpha[1] + 1) * 0.5f) ? 7 : 1);
                    }
                    else
                    {
                        steps = pSteps[(int)(distance + 0.5f)];
                    }

                    // Each 3-bit code is pushed in from bit 21. After eight pixels, the first one
                    // is at bits 0-2 and all eight fill the low 24 bits of dw.
                    dw = (steps << 21) + (dw >> 3);


                }

                byte[] indexBytes = BitConverter.GetBytes(dw);

                // Only the low three bytes of dw hold indices. The first eight pixels go to
                // dxt[2..4] and the next eight to dxt[5..7], least significant byte first.
                dxt[2 + k * 3] = indexBytes[0];
                dxt[3 + k * 3] = indexBytes[1];
                dxt[4 + k * 3] = indexBytes[2];
            }

            writer.Write(dxt);
        }
        else
        {
            byte[] dxt = new byte[8];
            EncodeDUDV(dxt, pixels);
            writer.Write(dxt);
        }
    }












    #region Enums

    /// <summary>
    /// Bit values of the DDS pixel-format flags field.
    /// </summary>
    [Flags]
    private enum DDPF : int
    {
        DDPF_ALPHAPIXELS = 0x00000001,
        DDPF_ALPHA = 0x00000002,
        DDPF_FOURCC = 0x00000004,
        DDPF_RGB = 0x00000040,
        DDPF_YUV = 0x00000200,
        DDPF_LUMINANCE = 0x00020000
    }

    [Flags]
    private enum DDSCAPS : int
    {
        DDSCAPS_COMPLEX = 0x00000008,
        DDSCAPS_TEXTURE = 0x00001000,
        DDSCAPS_MIPMAP = 0x00400000
    }

    [Flags]
    private enum DDSCAPS2 : int
    {
        DDSCAPS2_CUBEMAP = 0x00000200,
        DDSCAPS2_CUBEMAP_POSITIVEX = 0x00000400,
        DDSCAPS2_CUBEMAP_NEGATIVEX = 0x00000800,
        DDSCAPS2_CUBEMAP_POSITIVEY = 0x00001000,
        DDSCAPS2_CUBEMAP_NEGATIVEY = 0x00002000,
        DDSCAPS2_CUBEMAP_POSITIVEZ = 0x00004000,
        DDSCAPS2_CUBEMAP_NEGATIVEZ = 0x00008000,
        DDSCAPS2_VOLUME = 0x00200000
    }

    /// <summary>
    /// Bit values of the DDS header flags field. GetSerializingBytes combines them into the second
    /// header DWORD.
    /// </summary>
    [Flags]
    private enum DDSD : int
    {
        DDSD_CAPS_DONOTUSE = 0x00000001,
        DDSD_HEIGHT = 0x00000002,
        DDSD_WIDTH = 0x00000004,
        DDSD_PITCH = 0x00000008,
        DDSD_PIXELFORMAT_DONOTUSE = 0x00001000,
        DDSD_MIPMAPCOUNT_DONOTUSE = 0x00020000,
        DDSD_LINEARSIZE = 0x00080000,
        DDSD_DEPTH = 0x00800000
    }

    /// <summary>
    /// RGBA is read and written as full colour (written as DXT5). _U_V is the two-channel mapping
    /// in PackRGBA and the 8-byte block format when writing.
    /// </summary>
    public enum PixelFormat : int
    {
        RGBA = 0,
        _U_V = 1
    }

    #endregion
}
