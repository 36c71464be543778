/*
 * Reads and writes a parameter definition. It starts with a 48-byte header holding the total size,
 * the column count and a 32-byte ASCII name. One fixed-size record per ParamdefColumn follows, and
 * each column's Shift-JIS description is stored after all the records, located by an offset.
 * ReadStream walks the header and then hands the shared reader to each column in turn.
 * GetSerializingBytes writes the same layout into memory and fills in the description offsets and
 * the total size once their values are known.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class Paramdef
{
    public string Name;
    public ParamdefColumn[] Columns;

    public Paramdef()
    {
    }

    public static Paramdef FromStream(Stream stream, int size)
    {
        Paramdef paramdef = new Paramdef();
        paramdef.ReadStream(stream);

        return paramdef;
    }

    protected void ReadStream(Stream stream)
    {
        using (NonClosingStreamWrapper wrapper = new NonClosingStreamWrapper(stream))
        using (BinaryReader reader = new BinaryReader(wrapper))
        {
            // Column description offsets are counted from this start position, so a definition
            // embedded inside a larger stream still resolves its descriptions.
            long thisPos = stream.Position;

            int fileSize = reader.ReadInt32();
            short version = reader.ReadInt16();
            reader.BaseStream.Seek(0x2, SeekOrigin.Current);
            short columnCount = reader.ReadInt16();
            reader.BaseStream.Seek(0x2, SeekOrigin.Current);
            this.Name = this.ReadFixedLengthString(reader, 0x20, Encoding.ASCII);
            reader.BaseStream.Seek(0x4, SeekOrigin.Current);

            // A negative count read from bad data makes this array allocation throw.
            this.Columns = new ParamdefColumn[columnCount];

            for (int i = 0; i < columnCount; i++) {
                ParamdefColumn column = new ParamdefColumn();
                column.Read(reader, thisPos);
                this.Columns[i] = column;
            }
        }
    }

    private string ReadFixedLengthString(BinaryReader reader, int length, Encoding encoding)
    {
        byte[] bytes = reader.ReadBytes(length);
        // The string ends at its first zero byte; a buffer with no zero byte keeps all of its
        // bytes.
        int strEnd = Array.IndexOf(bytes, (byte)0);
        if (strEnd < 0) strEnd = bytes.Length;

        return encoding.GetString(bytes, 0, strEnd);
    }

    public byte[] GetSerializingBytes()
    {
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(ms))
        {
            writer.Write(0); // filled out at the end
            writer.Write((short)0x30);
            writer.Write((short)2);
            writer.Write((short)this.Columns.Length);
            // Here 0x30 equals the 48-byte header this method writes, and 176 equals the bytes
            // each ParamdefColumn.Write emits.
            writer.Write((short)176);
            writer.Write(GetFixedLengthBytes(this.Name, 0x20));
            writer.Write(6815744);

            long[] descriptionPosOffsets = new long[this.Columns.Length];
            for (int i = 0; i < this.Columns.Length; i++)
            {
                ParamdefColumn column = this.Columns[i];
                descriptionPosOffsets[i] = column.Write(writer);
            }

            // Descriptions follow every column record. Each pass jumps back to that column's
            // placeholder, writes the current end as its offset, then returns to append the
            // string.
            for (int i = 0; i < descriptionPosOffsets.Length; i++)
            {
                long posOffset = descriptionPosOffsets[i];
                long dataStart = writer.BaseStream.Position;
                writer.BaseStream.Position = posOffset;
                writer.Write((int)dataStart);
                writer.BaseStream.Position = dataStart;
                writer.Write(GetNullTerminatedBytes(this.Columns[i].Description));
            }

            // Example: one column with a two-byte description gives 48 + 176 + 3 = 227, so the
            // leading int becomes 227 and that column's offset becomes 224.
            long eof = writer.BaseStream.Position;
            writer.BaseStream.Position = 0;
            writer.Write((int)eof);

            writer.BaseStream.Position = eof;

            return ms.ToArray();
        }
    }

    private byte[] GetFixedLengthBytes(string str, int length)
    {
        byte[] bytes = new byte[length];
        var valBytes = Encoding.ASCII.GetBytes(str);
        Array.Copy(valBytes, bytes, valBytes.Length);

        return bytes;
    }

    /// <summary>
    /// Writes str in Shift-JIS, as ParamdefColumn reads descriptions, with a trailing zero; a null
    /// str throws.
    /// </summary>
    private byte[] GetNullTerminatedBytes(string str)
    {
        byte[] bytes = new byte[Encoding.GetEncoding(932).GetByteCount(str) + 1];
        var valBytes = Encoding.GetEncoding(932).GetBytes(str);
        Array.Copy(valBytes, bytes, valBytes.Length);
        bytes[bytes.Length - 1] = 0;

        return bytes;
    }
}
