// Stand-in for MiscUtil's NonClosingStreamWrapper: passes everything to the wrapped stream, but
// closing or disposing the wrapper leaves the wrapped stream open.
using System;
using System.IO;

public class NonClosingStreamWrapper : Stream
{
    private readonly Stream _stream;
    private bool _closed;

    public NonClosingStreamWrapper(Stream stream)
    {
        if (stream == null)
            throw new ArgumentNullException("stream");
        _stream = stream;
    }

    private Stream Open
    {
        get
        {
            // Use after closing throws ObjectDisposedException here; MiscUtil's wrapper throws
            // InvalidOperationException.
            if (_closed)
                throw new ObjectDisposedException(GetType().Name);
            return _stream;
        }
    }

    public override bool CanRead { get { return !_closed && _stream.CanRead; } }
    public override bool CanSeek { get { return !_closed && _stream.CanSeek; } }
    public override bool CanWrite { get { return !_closed && _stream.CanWrite; } }
    public override long Length { get { return Open.Length; } }
    public override long Position { get { return Open.Position; } set { Open.Position = value; } }

    public override void Flush() { Open.Flush(); }
    public override int Read(byte[] buffer, int offset, int count) { return Open.Read(buffer, offset, count); }
    public override int ReadByte() { return Open.ReadByte(); }
    public override long Seek(long offset, SeekOrigin origin) { return Open.Seek(offset, origin); }
    public override void SetLength(long value) { Open.SetLength(value); }
    public override void Write(byte[] buffer, int offset, int count) { Open.Write(buffer, offset, count); }
    public override void WriteByte(byte value) { Open.WriteByte(value); }

    protected override void Dispose(bool disposing)
    {
        // Only the wrapper closes; the wrapped stream stays open.
        _closed = true;
        base.Dispose(disposing);
    }
}
