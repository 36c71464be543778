/*
 * Maps one 176-byte column record of a parameter definition to fields and back. Read consumes the
 * record from the reader's current position. It jumps briefly to the description at an offset from
 * the definition's start and then returns, so the caller's loop stays aligned on the next record.
 * Write emits the same layout with constant filler words and a zero where the description offset
 * goes. It returns that slot's position so Paramdef can fill it in later.
 */
using System;
using System.IO;
using System.Text;

public class ParamdefColumn
{
    public string NameJP;
    public string TypeName;
    public string StrFormat;
    // 4 bytes, padding
    public float DefaultValue;
    public float MaxValue;
    public float MinValue;
    // 4 bytes, value of 1
    public int Size;
    // 4 bytes, description offset
    public string Description;

    public string TypeName2;
    public string NameEN;
    // 4 bytes, value of 1300

    internal void Read(BinaryReader reader, long thisPos)
    {
        this.NameJP = ReadFixedLengthString(reader, 0x40, Encoding.GetEncoding(932)); // shift-jis
        this.TypeName = ReadFixedLengthString(reader, 0x8, Encoding.ASCII);
        this.StrFormat = ReadFixedLengthString(reader, 0x8, Encoding.ASCII);
        reader.BaseStream.Seek(0x4, SeekOrigin.Current);
        this.DefaultValue = reader.ReadSingle();
        this.MaxValue = reader.ReadSingle();
        this.MinValue = reader.ReadSingle();
        reader.BaseStream.Seek(0x4, SeekOrigin.Current);
        this.Size = reader.ReadInt32();
        int descriptionOffset = reader.ReadInt32();
        // The position after the offset is saved so reading resumes at TypeName2 once the
        // description, stored elsewhere, has been read.
        long prevPos = reader.BaseStream.Position;
        reader.BaseStream.Position = thisPos + descriptionOffset;
        this.Description = reader.ReadShiftJisStrFromHere();
        reader.BaseStream.Position = prevPos;
        this.TypeName2 = ReadFixedLengthString(reader, 0x20, Encoding.ASCII);
        this.NameEN = ReadFixedLengthString(reader, 0x20, Encoding.ASCII);
        reader.BaseStream.Seek(0x4, SeekOrigin.Current);
    }
    private string ReadFixedLengthString(BinaryReader reader, int length, Encoding encoding)
    {
        byte[] bytes = reader.ReadBytes(length);
        int strEnd = Array.IndexOf(bytes, (byte)0);
        if (strEnd < 0) strEnd = bytes.Length;

        return encoding.GetString(bytes, 0, strEnd);
    }

    /// <summary>
    /// Description is not written here; the caller appends it, so every record keeps its fixed
    /// size.
    /// </summary>
    internal long Write(BinaryWriter writer)
    {
        writer.Write(GetFixedLengthBytes(NameJP, 0x40));
        writer.Write(GetFixedLengthBytes(TypeName, 0x8));
        writer.Write(GetFixedLengthBytes(StrFormat, 0x8));
        writer.Write(0);
        writer.Write(DefaultValue);
        writer.Write(MaxValue);
        writer.Write(MinValue);
        writer.Write(1);
        writer.Write(Size);
        // This slot stays zero here; Paramdef overwrites it with the description's position after
        // all records are written.
        long pos = writer.BaseStream.Position;
        writer.Write(0);
        writer.Write(GetFixedLengthBytes(TypeName2, 0x20));
        writer.Write(GetFixedLengthBytes(NameEN, 0x20));
        writer.Write(1300);

        return pos;
    }

    /// <summary>
    /// Pads the string with zeros up to length. A string that encodes longer than length makes
    /// Array.Copy throw. Shift-JIS is used, as Read reads NameJP; it keeps ASCII text as it is.
    /// </summary>
    private byte[] GetFixedLengthBytes(string str, int length)
    {
        byte[] bytes = new byte[length];
        var valBytes = Encoding.GetEncoding(932).GetBytes(str);
        Array.Copy(valBytes, bytes, valBytes.Length);

        return bytes;
    }
}
