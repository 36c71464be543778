/// <summary>
/// Endian converter that writes the least significant byte first and rebuilds values by reading
/// bytes from last to first.
/// </summary>
public sealed class LittleEndianBitConverter : EndianBitConverter
{
    public LittleEndianBitConverter() {}

    public sealed override bool IsLittleEndian()
    {
        return true;
    }

    public sealed override Endianness Endianness
    {
        get { return Endianness.LittleEndian; }
    }

    protected override void CopyBytesImpl(long value, int bytes,
                                          byte[] buffer, int index)
    {
        // LittleEndian means least significant *byte* first.
        for (int i=0; i < bytes; i++)
        {
            buffer[i+index] = unchecked((byte) value);
            value >>= 8;
        }
    }

    protected override long FromBytes(byte[] buffer, int startIndex,
                                      int bytesToConvert)
    {
        long ret = 0;
        for (int i=0; i < bytesToConvert; i++)
        {
            // Example: bytes 0x34 0x12 with bytesToConvert 2 give 0x1234, as the last byte enters
            // first and is shifted left.
            ret = unchecked((ret << 8) | buffer[startIndex+bytesToConvert-1-i]);
        }
        return ret;
    }
}
