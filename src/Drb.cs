/*
 * Parses a DRB resource read from a stream into a list of named dialog objects, each linked to one
 * shape and its shape parameters. The constructor checks the signature, then reads a fixed
 * sequence of 16-byte-aligned blocks. It keeps the string, texture, shape-parameter, shape and
 * dialog blocks and seeks past the rest. Later blocks refer to earlier ones by byte offset. The
 * string block is a dictionary keyed by offset. The shape block is also keyed by entry offset, and
 * a shape's offset into the raw shape-parameter bytes selects which parameter object is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Drb
{
    /// <summary>
    /// One entry per record of the dialog block, in file order, each resolved to its name string
    /// and its shape.
    /// </summary>
    internal DlgoData[] Dlgos;

    private static readonly byte[] Signature = { 0x44, 0x52, 0x42, 0x00 }; // DRB\0

    internal class TexiData
    {
        internal string Name;
        internal string Path;
    }

    internal class ShprData
    {
        internal ShprType Type;
    }

    internal class ShprData_Null : ShprData
    {
        internal ShprData_Null(BinaryReader reader)
        {
            Type = ShprType.Null;
        }
    }

    internal class ShprData_Dialog : ShprData
    {
        internal ShprData_Dialog(BinaryReader reader)
        {
            Type = ShprType.Dialog;
        }
    }

    internal class ShprData_ScrollText : ShprData
    {
        internal ShprData_ScrollText(BinaryReader reader)
        {
            Type = ShprType.ScrollText;
        }
    }

    internal class ShprData_Text : ShprData
    {
        internal ShprData_Text(BinaryReader reader)
        {
            Type = ShprType.Text;
        }
    }

    internal class ShprData_Sprite : ShprData
    {
        /// <summary>
        /// Rectangle in texture coordinates, built from two corner points read from the file.
        /// </summary>
        internal Rect SourceRect;
        internal string TextureName;
        internal OrientationFlags Flags;

        [Flags]
        internal enum OrientationFlags
        {
            RotCW = 0x10,
            Rot180 = 0x20,
            FlipV = 0x40,
            FlipH = 0x80,
        }

        /// <summary>
        /// Expects the reader to be at this record's start: 8 skipped bytes, four Int16 corner
        /// coordinates, an Int16 texture index and one flag byte.
        /// </summary>
        internal ShprData_Sprite(BinaryReader reader, TexiData[] texi)
        {
            Type = ShprType.Sprite;
            reader.BaseStream.Seek(8, SeekOrigin.Current);
            short neX = reader.ReadInt16(),
                neY = reader.ReadInt16();
            short paX = reader.ReadInt16(),
                paY = reader.ReadInt16();
            // Width and height are the corner differences, e.g. corners (10,20) and (42,52) give a
            // 32x32 rect at (10,20).
            SourceRect = new Rect(neX, neY, paX - neX, paY - neY);
            short texiIndex = reader.ReadInt16();
            // Index values -1 and 1000 give an empty texture name; any other value must be a valid
            // index into the texture array, or indexing throws.
            TextureName = texiIndex == -1 || texiIndex == 1000 ? string.Empty : texi[texiIndex].Name;
            byte flags = reader.ReadByte();
            // The whole byte is cast, so bits outside the four named flags are kept in the value.
            Flags = (OrientationFlags) flags;
        }
    }

    internal class ShprData_MonoRect : ShprData
    {
        internal ShprData_MonoRect(BinaryReader reader)
        {
            Type = ShprType.MonoRect;
        }
    }

    internal class ShprData_GouraudRect : ShprData
    {
        internal ShprData_GouraudRect(BinaryReader reader)
        {
            Type = ShprType.GouraudRect;
        }
    }

    internal class ShprData_MonoFrame : ShprData
    {
        internal ShprData_MonoFrame(BinaryReader reader)
        {
            Type = ShprType.MonoFrame;
        }
    }

    internal class ShprData_GouraudSprite : ShprData
    {
        internal ShprData_GouraudSprite(BinaryReader reader)
        {
            Type = ShprType.GouraudSprite;
        }
    }

    internal class ShprData_Mask : ShprData
    {
        internal ShprData_Mask(BinaryReader reader)
        {
            Type = ShprType.Mask;
        }
    }

    /// <summary>
    /// Each constructor sets this value; ReadShprAt chooses the subclass from the type string, not
    /// from these numbers.
    /// </summary>
    internal enum ShprType
    {
        Null = 0,
        Dialog = 1,
        ScrollText = 2,
        Text = 3,
        Sprite = 4,
        MonoRect = 5,
        GouraudRect = 6,
        MonoFrame = 7,
        GouraudSprite = 8,
        Mask = 9,
    }

    internal class ShapData
    {
        internal string Type;
        internal ShprData Shpr;
    }

    internal class DlgoData
    {
        internal string Name;
        internal ShapData Shap;
    }

    /// <summary>
    /// Block order is fixed by the file layout. Each block read begins by aligning the stream, so
    /// skipping a block must consume exactly its data size or every following block is misread.
    /// </summary>
    protected Drb(BinaryReader reader, long thisPos)
    {
        {
            // Header
            {
                // A stream shorter than the signature returns fewer bytes; the loop then compares
                // only those.
                byte[] sig = reader.ReadBytes(Signature.Length);
                for (int i = 0; i < sig.Length; ++i)
                {
                    if (sig[i] != Signature[i])
                    {
                        throw new IOException("Invalid Signature for DRB File");
                    }
                }
                reader.BaseStream.Seek(12, SeekOrigin.Current); // Rest of file header
            }

            // =========== DRB Data ===========
            Dictionary<int, string> str = ReadStr(reader, thisPos);
            // The string block must come first because the texture, shape and dialog entries look
            // up names by string offset.
            TexiData[] texi = ReadTexi(reader, thisPos, str);
            // Shape parameters are kept as raw bytes because shape entries later address them by
            // offset.
            byte[] shpr = ReadShpr(reader, thisPos);
            SkipBlock(reader); // Xact
            SkipBlock(reader); // Maze
            SkipBlock(reader); // Ctdf
            SkipBlock(reader); // Crct
            // Needs the raw parameter bytes and the texture array, so it must run after both are
            // read.
            Dictionary<int, ShapData> shap = ReadShap(reader, thisPos, str, texi, shpr);
            SkipBlock(reader); // Shgd
            SkipBlock(reader); // Lolt
            SkipBlock(reader); // Lbid
            SkipBlock(reader); // Alif
            SkipBlock(reader); // Mesh
            SkipBlock(reader); // Gotm
            SkipBlock(reader); // Jma
            // Dialog entries refer to shapes by entry offset, so the shape dictionary must already
            // be built.
            Dlgos = ReadDlgo(reader, thisPos, str, shap);
            SkipBlock(reader); // Lpid
            SkipBlock(reader); // Ptdf
        }
    }

    public static Drb FromStream(Stream stream, int size)
    {
        using (NonClosingStreamWrapper wrapper = new NonClosingStreamWrapper(stream))
        using (BinaryReader reader = new BinaryReader(wrapper))
        {
            // The start position is taken before parsing; the reader wraps the same stream, so
            // parsing begins here.
            long thisPos = stream.Position;
            Drb drb = new Drb(reader, thisPos);
            return drb;
        }
    }

    class BlockData
    {
        internal int EntryCount;
        internal int DataSize;
    }

    /// <summary>
    /// Block headers start at the next multiple of 16 bytes, e.g. position 37 has remainder 5, so
    /// 11 bytes are skipped to reach 48.
    /// </summary>
    BlockData ReadBlockHeader(BinaryReader reader)
    {
        // Align to 16 bytes
        long align = reader.BaseStream.Position % 16;
        long align2 = 0;
        if (align != 0)
        {
            align2 = 16 - align;
        }
        reader.BaseStream.Seek(align2, SeekOrigin.Current);

        BlockData bd = new BlockData();
        // The header is 16 bytes: 4 skipped, data size, entry count, 4 skipped; the reader ends at
        // the first data byte.
        reader.BaseStream.Seek(4, SeekOrigin.Current);
        bd.DataSize = reader.ReadInt32();
        bd.EntryCount = reader.ReadInt32();
        reader.BaseStream.Seek(4, SeekOrigin.Current);
        return bd;
    }
    void SkipBlock(BinaryReader reader)
    {
        var bd = ReadBlockHeader(reader);
        reader.BaseStream.Seek(bd.DataSize, SeekOrigin.Current);
    }

    /// <summary>
    /// Keys are each string's byte offset from the block's data start, which is how other blocks
    /// name a string.
    /// </summary>
    Dictionary<int, string> ReadStr(BinaryReader reader, long thisPos)
    {
        var bd = ReadBlockHeader(reader);
        long basePos = reader.BaseStream.Position;
        var ret = new Dictionary<int, string>();
        for (int i = 0; i < bd.EntryCount; ++i)
        {
            int name0 = (int)(reader.BaseStream.Position - basePos);
            string name1 = reader.ReadWStrFromHere();
            ret.Add(name0, name1);
        }
        return ret;
    }
    TexiData[] ReadTexi(BinaryReader reader, long thisPos, Dictionary<int, string> str)
    {
        var bd = ReadBlockHeader(reader);
        // Each texture entry is 16 bytes: name offset, path offset and 8 skipped bytes.
        TexiData[] texi = new TexiData[bd.EntryCount];
        for (int i = 0; i < bd.EntryCount; ++i)
        {
            int name0 = reader.ReadInt32();
            int path0 = reader.ReadInt32();
            reader.BaseStream.Seek(8, SeekOrigin.Current);
            // An offset that does not mark the start of a string makes the dictionary lookup throw
            // KeyNotFoundException.
            var name = str[name0];
            var path = str[path0];
            texi[i] = new TexiData
            {
                Name = name,
                Path = path,
            };
        }
        return texi;
    }
    byte[] ReadShpr(BinaryReader reader, long thisPos)
    {
        var bd = ReadBlockHeader(reader);
        // Reads the whole data area so the main reader moves past the block.
        byte[] bin = reader.ReadBytes(bd.DataSize);
        return bin;
    }
    ShprData ReadShprAt(BinaryReader reader, int offset, string type, TexiData[] texi)
    {
        // Offsets are relative to the start of the shape-parameter byte array, since this reader
        // wraps that array's stream.
        reader.BaseStream.Position = offset;
        ShprData shpr;
        switch (type)
        {
            case "Null":
                shpr = new ShprData_Null(reader);
                break;
            case "Dialog":
                shpr = new ShprData_Dialog(reader);
                break;
            case "ScrollText":
                shpr = new ShprData_ScrollText(reader);
                break;
            case "Text":
                shpr = new ShprData_Text(reader);
                break;
            case "Sprite":
                shpr = new ShprData_Sprite(reader, texi);
                break;
            case "MonoRect":
                shpr = new ShprData_MonoRect(reader);
                break;
            case "GouraudRect":
                shpr = new ShprData_GouraudRect(reader);
                break;
            case "MonoFrame":
                shpr = new ShprData_MonoFrame(reader);
                break;
            case "GouraudSprite":
                shpr = new ShprData_GouraudSprite(reader);
                break;
            case "Mask":
                shpr = new ShprData_Mask(reader);
                break;
            // An unrecognised type string leaves the shape with no parameter object.
            default:
                shpr = null;
                break;
        }
        return shpr;
    }
    Dictionary<int, ShapData> ReadShap(BinaryReader reader, long thisPos, Dictionary<int, string> str, TexiData[] texi,
        byte[] shpr)
    {
        var bd = ReadBlockHeader(reader);
        long basePos = reader.BaseStream.Position;
        var ret = new Dictionary<int, ShapData>();
        using (MemoryStream shprStream = new MemoryStream(shpr))
        using (BinaryReader shprReader = new BinaryReader(shprStream))
            for (int i = 0; i < bd.EntryCount; ++i)
            {
                // Keyed by the entry's byte offset within the block, matching the shape references
                // in dialog entries.
                int name0 = (int)(reader.BaseStream.Position - basePos);
                int shapType = reader.ReadInt32();
                // Each shape entry is 8 bytes: a string offset giving the type name, then an
                // offset into the shape-parameter bytes.
                int shapOffsetInShpr = reader.ReadInt32();
                var shapTypeStr = str[shapType];
                ShprData shapCont = ReadShprAt(shprReader, shapOffsetInShpr, shapTypeStr, texi);
                ret.Add(name0, new ShapData
                {
                    Type = shapTypeStr,
                    Shpr = shapCont,
                });
            }
        return ret;
    }
    DlgoData[] ReadDlgo(BinaryReader reader, long thisPos, Dictionary<int, string> str, Dictionary<int, ShapData> shap)
    {
        var bd = ReadBlockHeader(reader);
        // Each dialog entry is 32 bytes: name string offset, shape entry offset and 24 skipped
        // bytes.
        DlgoData[] dlgo = new DlgoData[bd.EntryCount];
        for (int i = 0; i < bd.EntryCount; ++i)
        {
            int name0 = reader.ReadInt32();
            int shap0 = reader.ReadInt32();
            reader.BaseStream.Seek(24, SeekOrigin.Current);
            var name = str[name0];
            // A shape offset not present in the dictionary throws KeyNotFoundException, so the
            // whole parse fails.
            var s = shap[shap0];
            dlgo[i] = new DlgoData
            {
                Name = name,
                Shap = s,
            };
        }
        return dlgo;
    }
}
