using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

public static class BinaryReaderExtensions
{
    public static float ReadFloat(this BinaryReader reader)
    {
        // BitConverter.ToSingle uses the machine's byte order, so this assumes file and host
        // agree.
        byte[] bytes = new byte[4];
        reader.Read(bytes, 0, 4);
        return BitConverter.ToSingle(bytes, 0);
    }

    public static Vector3 ReadVector3(this BinaryReader reader)
    {
        // Arguments are evaluated left to right, so the floats are read in x, y, z order.
        return new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
    }

    public static string ReadWStrFromAddress(this BinaryReader reader, long thisPos)
    {
        // get the offset to the string and move there
        uint offsetToWStr = reader.ReadUInt32();
        // Position is saved after the 4-byte offset, so the caller resumes just past it rather
        // than at the string.
        long saveOffset = reader.BaseStream.Position;
        // The offset is relative to thisPos, not to the stream start; thisPos 0x100 with offset
        // 0x20 reads at 0x120.
        reader.BaseStream.Position = thisPos + offsetToWStr;

        // read the string
        string wstr = reader.ReadWStrFromHere();

        // move back and return
        reader.BaseStream.Position = saveOffset;
        return wstr;
    }

    public static string ReadWStrFromHere(this BinaryReader reader)
    {
        StringBuilder stb = new StringBuilder();
        ushort tempChar;
        // Reads UTF-16 code units until a zero unit; each unit becomes one char, so surrogate
        // pairs pass through unchanged.
        while ((tempChar = reader.ReadUInt16()) != 0)
        {
            stb.Append((char)tempChar);
        }
        return stb.ToString();
    }

    public static string ReadStrFromAddress(this BinaryReader reader, long thisPos)
    {
        // get the offset to the string and move there
        uint offsetToString = reader.ReadUInt32();
        long saveOffset = reader.BaseStream.Position;
        reader.BaseStream.Position = thisPos + offsetToString;

        // read the string
        string str = reader.ReadStrFromHere();

        // move back and return
        reader.BaseStream.Position = saveOffset;
        return str;
    }

    /// <summary>
    /// Read a single-byte string from the current position.
    /// </summary>
    public static string ReadStrFromHere(this BinaryReader reader)
    {
        StringBuilder stb = new StringBuilder();
        byte tempChar;
        while ((tempChar = reader.ReadByte()) > 0)
        {
            // Bytes above 0x7F become a literal text such as "0x8A", so the result is not the raw
            // byte sequence.
            if (tempChar > 0x7F)
                stb.AppendFormat("0x{0:X02}", tempChar);
            else
                stb.Append((char)tempChar);
        }
        return stb.ToString();
    }

    public static string ReadShiftJisStrFromAddress(this BinaryReader reader, long thisPos)
    {
        // Get the offset to the string and move there.
        uint offsetToString = reader.ReadUInt32();
        long saveOffset = reader.BaseStream.Position;
        reader.BaseStream.Position = thisPos + offsetToString;

        // Read the string.
        string shiftJisStr = reader.ReadShiftJisStrFromHere();

        // Move back and return.
        reader.BaseStream.Position = saveOffset;
        return shiftJisStr;
    }

    public static string ReadShiftJisStrFromHere(this BinaryReader reader)
    {
        // ReadStr() reads minimum 8-bit characters, so need to read a byte array first.
        List<byte> bytes = new List<byte>();
        byte tempByte;
        // Bytes are collected first because Shift-JIS characters may span two bytes and must be
        // decoded together.
        while ((tempByte = reader.ReadByte()) > 0)
        {
            bytes.Add(tempByte);
        }
        // 932 = Shift-JIS Code Page.
        string shiftJisStr = Encoding.GetEncoding(932).GetString(bytes.ToArray());
        return shiftJisStr;
    }
}
