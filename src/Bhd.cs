/*
 * Reads and writes a paired header/data archive: the header holds a 32-byte fixed block, then one
 * 24-byte record per entry, then a table of null-terminated names, while entry bytes live in a
 * separate data file. Bhd parses the header into Bhd_StreamEntry records, and PairWithBinary must
 * be called with the data location before GetFile or Serialize reads any entry bytes. A lookup
 * resolves a name to an entry and decides whether it is DCX-compressed. The entry then opens the
 * data file at its offset, inflates the data if needed, and hands it to the requested type's
 * static FromStream. Bhd_BytesEntry adds entries held in memory, compressed on construction when
 * named .dcx.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using UnityEngine;

using Debug = UnityEngine.Debug;

public class Bhd {
    /// <summary>
    /// The prefix goes before the extension; for example, prefix "x" gives ".xbhd". Serialize
    /// appends these extensions to a base file name.
    /// </summary>
    public const string HeaderExtFormat = ".{0}bhd";
    public const string DataExtFormat = ".{0}bdt";

    /// <summary>
    /// Compared byte by byte with the first 12 bytes of a header, and written first by Serialize.
    /// </summary>
    private static readonly byte[] Signature = new ASCIIEncoding().GetBytes("BHF307D7R6\0\0");
    /// <summary>
    /// Written at the head of the data file, followed by a zero int, so entry data starts at offset
    /// 16.
    /// </summary>
    private static readonly byte[] Signature_Bdt = new ASCIIEncoding().GetBytes("BDF307D7R6\0\0");

    /// <summary>
    /// Read from the header and written back unchanged, so a round trip keeps them.
    /// </summary>
    private int _flags, _unknown1, _unknown2, _unknown3;
    /// <summary>
    /// Set only by PairWithBinary; gives the data file and the base offset that each entry Offset
    /// is added to.
    /// </summary>
    private Bhd5_FileStreamEntry _bdt;
    /// <summary>
    /// Filled in header order; that order fixes each entry's record, data and name position when
    /// writing.
    /// </summary>
    private readonly List<Bhd_EntryBase> _files = new List<Bhd_EntryBase>();

    public List<Bhd_EntryBase> Files {
        get { return _files; }
    }

    /// <summary>
    /// Returns null, after logging, only when the file is missing; a bad signature or count still
    /// throws IOException.
    /// </summary>
    public static Bhd FromFile(string bhdFilename) {
        Debug.Log(String.Format("Parsing {0}", bhdFilename));

        try {
            using(var stream = new FileStream(bhdFilename, FileMode.Open, FileAccess.Read)) {
                return FromStream(stream, (int)new FileInfo(bhdFilename).Length);
            }
        } catch (FileNotFoundException) {
            Debug.LogError(string.Format("Bhd: File not found: \"{0}\"", bhdFilename));
        }

        return null;
    }

    /// <summary>
    /// The stream must be seekable and positioned at the header start, since Deserialize uses its
    /// Position and Length.
    /// </summary>
    public static Bhd FromStream(Stream stream, int size) {
        var bhd = new Bhd();

        bhd.Deserialize(stream);

        return bhd;
    }

    internal void Deserialize(Stream stream) {
        // Name offsets are relative to where the header starts, so a header inside a larger stream
        // still resolves its names.
        var startPos = stream.Position;
        using (var nonCloseStream = new NonClosingStreamWrapper(stream)) {
            using (var reader = new BinaryReader(nonCloseStream)) {
                var sig = reader.ReadBytes(Bhd.Signature.Length);

                for (int i = 0; i < Bhd.Signature.Length; i++) {
                    if (Bhd.Signature[i] != sig[i])
                        throw new IOException("Invalid signature for BHD file");
                }

                _flags = reader.ReadInt32();
                var fileCount = reader.ReadInt32();
                _unknown1 = reader.ReadInt32();
                _unknown2 = reader.ReadInt32();
                _unknown3 = reader.ReadInt32();

                // Each record takes 24 bytes, so the count can't exceed the remaining bytes
                // divided by 24; for example, 250 bytes left allow at most 10 entries.
                if (fileCount < 0 || fileCount > (stream.Length - stream.Position) / 24)
                    throw new IOException("Invalid file count for BHD file");

                // Every parsed record becomes a Bhd_StreamEntry; other entry types can only enter
                // through the Files list.
                for (int i = 0; i < fileCount; i++) {
                    var file = new Bhd_StreamEntry();
                    file.Deserialize(reader, startPos);
                    _files.Add(file);
                }
            }
        }
    }

    public void PairWithBinary(Bhd5_FileStreamEntry bdtEntry) {
        _bdt = bdtEntry;
    }

    /// <summary>
    /// Accepts the name with or without .dcx; a match on the .dcx form means the data is inflated
    /// before T is built. Returns null when nothing matches.
    /// </summary>
    public T GetFile<T>(string filename) where T : class {
        if (_bdt == null) {
            throw new InvalidOperationException("Binary pairing incomplete!");
        }

        Bhd_StreamEntry file;
        var compressed = GetEntry(filename, out file);

        if (file == null)
            return null;

        return file.GetData<T>(compressed, _bdt);
    }

    /// <summary>
    /// Compression is decided from the entry's own extension, ignoring case, so "a.DCX" is
    /// inflated.
    /// </summary>
    public T GetFile<T>(Bhd_EntryBase entry) where T : class {
        if (_bdt == null) {
            throw new InvalidOperationException("Binary pairing incomplete!");
        }

        if (entry == null) {
            throw new ArgumentNullException("entry");
        }

        // Rejects in-memory entries here; only the lookup by name reads their held bytes.
        if (entry is Bhd_BytesEntry) {
            throw new NotImplementedException("BytesEntry data retrieval unsupported at this time");
        }

        var ext = Path.GetExtension(entry.Name).ToLower();
        var compressed = ext == ".dcx";
        
        return (entry as Bhd_StreamEntry).GetData<T>(compressed, _bdt);
    }

    /// <summary>
    /// True when a stream entry with the name or its .dcx twin exists; the compression flag is
    /// dropped.
    /// </summary>
    internal bool TryGetEntry(string filename, out Bhd_EntryBase entry) {
        Bhd_StreamEntry streamEntry;
        GetEntry(filename, out streamEntry);
        entry = streamEntry;
        return entry != null;
    }

    /// <summary>
    /// Searches for the name and its .dcx counterpart and returns true only when the .dcx form
    /// matched. For example, "a.tpf" searches "a.tpf" and "a.tpf.dcx", and "b.DCX" searches "b" and
    /// "b.DCX". The extension test ignores case, but names compare exactly, and the first entry in
    /// list order matching either form wins.
    /// </summary>
    private bool GetEntry(string filename, out Bhd_StreamEntry entry) {
        var filename2 = string.Empty;
        var ext = Path.GetExtension(filename).ToLower();
        if (ext == ".dcx") {
            var nonDcxFilename = filename.Substring(0, filename.Length - ".dcx".Length);
            filename2 = filename;
            filename = nonDcxFilename;
        } else {
            filename2 = filename + ".dcx";
        }

        for (int i = 0; i < Files.Count; i++) {
            if (Files[i].Name == filename) {
                entry = Files[i] as Bhd_StreamEntry;
                return false;
            }
            if (Files[i].Name == filename2) {
                entry = Files[i] as Bhd_StreamEntry;
                return true;
            }
        }
        entry = null;
        return false;
    }

    /// <summary>
    /// FileMode.CreateNew makes the call throw if either file already exists. Records are written
    /// with zero placeholders, then patched with data and name offsets as each entry's size becomes
    /// known. The data file is written last from the collected arrays.
    /// </summary>
    internal void Serialize(string filename, string extPrefix) {
        var bhdFilename = filename + string.Format(Bhd.HeaderExtFormat, extPrefix);
        var bdtFilename = filename + string.Format(Bhd.DataExtFormat, extPrefix);
        // Data begins after the data file's 12-byte signature and 4-byte zero.
        var dataOffset = 16;
        var bytes = new List<byte[]>();

        using (var stream = new FileStream(bhdFilename, FileMode.CreateNew, FileAccess.Write)) {
            using (var writer = new BinaryWriter(stream)) {
                writer.Write(Bhd.Signature);
                writer.Write(_flags);
                writer.Write(_files.Count);
                writer.Write(_unknown1);
                writer.Write(_unknown2);
                writer.Write(_unknown3);

                // Names follow the 32-byte block and the 24-byte records; for example, 3 entries
                // put the first name at offset 104.
                var fileNameTableOffset = 32 + _files.Count * 24;

                for (int i = 0; i < _files.Count; i++) {
                    Bhd_StreamEntry entry;
                    GetEntry(_files[i].Name, out entry);

                    // Entries are written as stored, a ".dcx" one still compressed, to match its name and size.
                    var writerBytes = entry.Serialize(writer, i, false, _bdt);
                    bytes.Add(writerBytes);

                    var curPos = stream.Position;
                    // Steps back from the record end (offset 24) to its third int (offset 8), the
                    // data offset placeholder.
                    stream.Position -= 16;
                    writer.Write(dataOffset);
                    dataOffset += writerBytes.Length;

                    // Pads each entry to a 16-byte boundary: 16 + 100 = 116, and 116 % 16 = 4, so
                    // 12 zero bytes reach 128. An aligned offset gives 16, which becomes no
                    // padding.
                    var padding = 16 - (dataOffset % 16);
                    var writePadding = new byte[padding == 16 ? 0 : padding];
                    dataOffset += writePadding.Length;
                    bytes.Add(writePadding);

                    // Skips the id field to the fifth int, the name offset, then advances that
                    // offset by the name length plus its terminator.
                    stream.Position += 4;
                    writer.Write(fileNameTableOffset);
                    fileNameTableOffset += entry.Name.Length + 1;
                    stream.Position = curPos;
                }

                // ASCII gives one byte per char, so names written in record order land at the
                // offsets computed above.
                for (int i = 0; i < _files.Count; ++i) {
                    Bhd_EntryBase file = _files[i];
                    writer.Write(Encoding.ASCII.GetBytes(file.Name));
                    writer.Write((byte)0);
                }
            }
        }

        using (var stream = new FileStream(bdtFilename, FileMode.CreateNew, FileAccess.Write)) {
            using (var writer = new BinaryWriter(stream)) {
                writer.Write(Signature_Bdt);
                writer.Write((int)0);

                // Entry bytes and their padding go out in record order, matching the patched data
                // offsets.
                for (int i = 0; i < bytes.Count; i++) {
                    writer.Write(bytes[i]);
                }
            }
        }
    }

    /// <summary>
    /// The flag comes from the name, so a .dcx stream entry is written inflated, while a
    /// Bhd_BytesEntry writes its stored compressed bytes.
    /// </summary>
    internal void SerializeEntry(Bhd_EntryBase entry, Stream stream) {
        var bytes = entry.Serialize(entry.Name.ToLower().EndsWith(".dcx"), _bdt);
        stream.Write(bytes, 0, bytes.Length);
    }
}

/// <summary>
/// Reads use the uncompressed bytes; writes use the stored form, which is DCX-compressed when the
/// name ends in .dcx.
/// </summary>
internal class Bhd_BytesEntry : Bhd_StreamEntry {
    private byte[] _data;
    private readonly byte[] _uncompressedData;

    internal Bhd_BytesEntry(string dsPath, byte[] data) {
        Name = dsPath;
        _uncompressedData = data;
        if (Path.GetExtension(dsPath).ToLower() == ".dcx") {
            _data = Compress(data);
        } else {
            _data = data;
        }
    }

    /// <summary>
    /// Writes header constants, big-endian uncompressed and compressed sizes, and the deflated
    /// payload. The compressed size is unknown until deflation ends, so a zero placeholder is
    /// written and patched afterward.
    /// </summary>
    private byte[] Compress(byte[] data) {
        using (var msBytes = new MemoryStream()) {
            using (var writer = new BinaryWriter(msBytes)) {

                //Header
                writer.Write(Dcx.Dcx_Signature);
                writer.Write(Dcx.Dcx_Ver);
                writer.Write(Dcx.Dcx_HeaderSize);
                writer.Write(Dcx.Dcx_Unknowns);
                
                //DCS
                writer.Write(Dcx.Dcs_Sig);
                // Most significant byte first; for example, a length of 0x00012345 yields 00 01 23
                // 45.
                var data_Length = new byte[] {
                    (byte)(data.Length >> 24 & 0xFF),
                    (byte)(data.Length >> 16 & 0xFF),
                    (byte)(data.Length >> 8 & 0xFF),
                    (byte)(data.Length & 0xFF)
                };
                writer.Write(data_Length);
                var compDataSize_Loc = msBytes.Position;
                writer.Write((int)0);

                //DCP
                writer.Write(Dcx.Dcp_Sig);
                writer.Write(Dcx.ZlibCompSig);
                writer.Write(Dcx.Dcp_Size);
                writer.Write(Dcx.Dcp_Lvl);
                writer.Write(Dcx.Dcp_Unknowns);
                writer.Write(Dcx.Dcp_Flags);

                //DCA
                writer.Write(Dcx.Dca_Sig);
                writer.Write(Dcx.Dca_Size);
                // Payload starts here; its compressed size is measured from this position.
                var dcaSizeLoc = msBytes.Position;

                // msBytes must stay usable after the deflate stream is disposed, since its
                // Position and ToArray are used below; disposing the deflate stream completes the
                // compressed output.
                using (var nonCloseStream = new NonClosingStreamWrapper(msBytes)) {
                    using (var deflateStream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(nonCloseStream, new ICSharpCode.SharpZipLib.Zip.Compression.Deflater(ICSharpCode.SharpZipLib.Zip.Compression.Deflater.BEST_COMPRESSION))) {
                        deflateStream.Write(data, 0, data.Length);
                    }
                }
                //Size values
                long comp_Size = (msBytes.Position - dcaSizeLoc);
                msBytes.Position = compDataSize_Loc;
                var corrCompSize_Pad = new byte[] {
                    (byte)(comp_Size >> 24 & 0xFF),
                    (byte)(comp_Size >> 16 & 0xFF),
                    (byte)(comp_Size >> 8 & 0xFF),
                    (byte)(comp_Size & 0xFF)
                };
                writer.Write(corrCompSize_Pad);
                // ToArray returns the whole buffer regardless of Position, so jumping back for the
                // patch doesn't truncate it.
                return msBytes.ToArray();
            }
        }
    }

    /// <summary>
    /// Ignores both arguments: reads always see the original uncompressed bytes.
    /// </summary>
    protected override Stream GetDataStream(bool isCompressed, Bhd5_FileStreamEntry bdt, out int dataLength) {
        dataLength = _uncompressedData.Length;
        return new MemoryStream(_uncompressedData);
    }

    /// <summary>
    /// Same six-int record layout as a stream entry, with 64 first, the stored length as both sizes
    /// and the index as id; offset fields stay zero for Bhd.Serialize to patch.
    /// </summary>
    internal override byte[] Serialize(BinaryWriter bhdWriter, int idx, bool isCompressed, Bhd5_FileStreamEntry bdt) {
        bhdWriter.Write((int)64);
        bhdWriter.Write(_data.Length);
        bhdWriter.Write((int)0);
        bhdWriter.Write(idx);
        bhdWriter.Write((int)0); //data offset set later
        bhdWriter.Write(_data.Length);
        return _data;
    }

    internal override byte[] Serialize(bool isCompressed, Bhd5_FileStreamEntry bdt) {
        return _data;
    }
}

/// <summary>
/// The writer overload also emits the 24-byte record; both overloads return the bytes destined for
/// the data file.
/// </summary>
public abstract class Bhd_EntryBase {
    public string Name;
    internal abstract byte[] Serialize(BinaryWriter bhdWriter, int idx, bool isCompressed, Bhd5_FileStreamEntry bdt);

    internal abstract byte[] Serialize(bool isCompressed, Bhd5_FileStreamEntry bdt);
}

internal class Bhd_StreamEntry : Bhd_EntryBase {
    /// <summary>
    /// Record fields in file order are _unknown1, _size1, Offset, _id, name offset, _size2. _size1
    /// is the length read for uncompressed data.
    /// </summary>
    private int _unknown1, _id;
    internal int _size1, _size2;
    public int Offset;

    /// <summary>
    /// T must expose a public static FromStream(Stream, int). It is given the length of the data
    /// in the stream, decompressed if need be.
    /// </summary>
    public T GetData<T>(bool isCompressed, Bhd5_FileStreamEntry bdt) where T : class {
        object ret = null;

        int dataLength;
        // The stream is disposed once FromStream returns, so T must read everything it needs
        // during that call.
        using (Stream dataStream = GetDataStream(isCompressed, bdt, out dataLength)) {
            var type = typeof(T);

            var method = type.GetMethod("FromStream", BindingFlags.Static | BindingFlags.Public);

            // Also accepts a FromStream returning a base type of T; the result is then cast with
            // as, giving null if it isn't a T.
            if (method != null && method.ReturnType.IsAssignableFrom(type)) {
                try {
                    ret = method.Invoke(null, new object[] { dataStream, dataLength });
                } catch (Exception ex) {
                    // Reflection wraps exceptions thrown inside FromStream; the inner one is
                    // rethrown so callers see the parser's own error.
                    if (ex is TargetInvocationException) {
                        throw ex.InnerException;
                    } else {
                        throw;
                    }
                }
            } else {
                throw new InvalidOperationException(string.Format("FromStream method not found for type {0}", type));
            }
        }
        return ret as T;
    }

    /// <summary>
    /// Opens a new handle on the data file at the paired base offset plus Offset; the caller owns
    /// and disposes the returned stream.
    /// </summary>
    protected virtual Stream GetDataStream(bool isCompressed, Bhd5_FileStreamEntry bdt, out int dataLength) {
        var bdtFile = new FileStream(bdt.SourceDataFile, FileMode.Open, FileAccess.Read) {
            Position = bdt.SourceDataOffset + Offset
        };
        if (!isCompressed) {
            dataLength = _size1;
            return bdtFile;
        }
        // The big-endian uncompressed size is read 28 bytes into the DCX block.
        bdtFile.Position += 28;

        var decompSize = (bdtFile.ReadByte() << 24) | (bdtFile.ReadByte() << 16) | (bdtFile.ReadByte() << 8) | bdtFile.ReadByte();

        if (decompSize < 0) {
            bdtFile.Dispose();
            throw new IOException("Invalid decompressed size for DCX entry");
        }

        // Inflation starts 76 bytes into the block.
        bdtFile.Position = bdt.SourceDataOffset + Offset + 76;

        var output = new MemoryStream();
        using (var deflateStream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(bdtFile)) {
            var buffer = new byte[40000];
            var remaining = decompSize;
            // Stops at decompSize bytes or when input runs out, so truncated data yields fewer
            // bytes, and dataLength reports what was produced.
            while (remaining > 0) {
                int read = deflateStream.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                if (read <= 0)
                    break;
                output.Write(buffer, 0, read);
                remaining -= read;
            }
        }
        dataLength = (int)output.Length;
        output.Position = 0;
        return output;
    }

    /// <summary>
    /// Reads one 24-byte record; the name comes from an offset relative to rootPos, between the id
    /// and _size2 fields.
    /// </summary>
    public void Deserialize(BinaryReader reader, long rootPos) {
        _unknown1 = reader.ReadInt32();
        _size1 = reader.ReadInt32();
        Offset = reader.ReadInt32();
        _id = reader.ReadInt32();
        Name = reader.ReadStrFromAddress(rootPos);
        _size2 = reader.ReadInt32();
    }

    internal override byte[] Serialize(BinaryWriter bhdWriter, int idx, bool isCompressed, Bhd5_FileStreamEntry bdt) {
        bhdWriter.Write(_unknown1);
        bhdWriter.Write(_size1);
        bhdWriter.Write((int)0); //data offset set later
        bhdWriter.Write(_id);
        bhdWriter.Write((int)0); //name offset set later
        bhdWriter.Write(_size2);
        return Serialize(isCompressed, bdt);
    }

    /// <summary>
    /// Returns dataLength bytes: _size1 raw bytes, or the inflated bytes when isCompressed is true.
    /// </summary>
    internal override byte[] Serialize(bool isCompressed, Bhd5_FileStreamEntry bdt) {
        int dataLength;
        using (var stream = GetDataStream(isCompressed, bdt, out dataLength))
        using (var reader = new BinaryReader(stream)) {
            var bytes = reader.ReadBytes(dataLength);
            return bytes;
        }
    }
}
