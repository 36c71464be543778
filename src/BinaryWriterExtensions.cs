/*
 * Writer helpers that pad output to an alignment and patch an earlier reserved 32-bit slot with
 * the current stream position.
 */
using System;
using System.IO;

public static class BinaryWriterExtensions
{
    public static void PadTo(this BinaryWriter writer, int byteCount)
    {
        // Example: position 13 and byteCount 16 give remainder 13, so 3 zero bytes are written.
        long remainder = writer.BaseStream.Position % byteCount;
        if (remainder != 0)
        {
            byte[] nulls = new byte[byteCount - remainder];
            writer.Write(nulls);
        }
    }

    public static void BackwriteOffset(this BinaryWriter writer, long writeToOffset)
    {
        long curPos = writer.BaseStream.Position;
        writer.BaseStream.Position = writeToOffset;
        writer.Write((Int32)curPos);
        writer.BaseStream.Position = curPos;
    }
}
