using System;

/// <summary>
/// Equivalent of System.BitConverter, but with big-endian byte order.
/// </summary>
public sealed class BigEndianBitConverter : EndianBitConverter
{
    /// <summary>
    /// Indicates the byte order ("endianess") in which data is converted using this class.
    /// </summary>
    /// <remarks>
    /// Different computer architectures store data using different byte orders. "Big-endian"
    /// means the most significant byte is on the left end of a word. "Little-endian" means the 
    /// most significant byte is on the right end of a word.
    /// </remarks>
    /// <returns>true if this converter is little-endian, false otherwise.</returns>
    public sealed override bool IsLittleEndian() {
        return false;
    }

    public sealed override Endianness Endianness { get { return Endianness.BigEndian; } }

    protected override void CopyBytesImpl(long value, int bytes, byte[] buffer, int index) {
        // The least significant byte goes to the last index. For example, 0x1234 written in 2
        // bytes at index 0 gives buffer[0]=0x12 and buffer[1]=0x34.
        int endOffset = index + bytes - 1;
        for (int i = 0; i < bytes; i++) {
            buffer[endOffset - i] = (byte) (value & 0xff);
            value >>= 8;
        }
    }

    protected override long FromBytes(byte[] buffer, int startIndex, int bytesToConvert) {
        long ret = 0;
        for (int i = 0; i < bytesToConvert; i++) {
            // Each byte shifts earlier bytes left, so the first byte ends up most significant:
            // {0x12, 0x34} gives 0x1234. Results of fewer than 8 bytes are not sign-extended.
            ret = (ret << 8) | buffer[startIndex + i];
        }
        return ret;
    }
}
