/*
 * Parses a BND3 container from a stream, keeping its entry table and an in-memory copy of the
 * header and the packed entry bytes. Each entry record gives an id, a name, a size and an offset
 * relative to the start of the container. GetFile looks entries up by name or id and passes a
 * MemoryStream over the kept bytes, positioned at the entry, to the target type's static
 * FromStream together with the entry size. SerializeEntry copies an entry's raw bytes out of the
 * same buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using UnityEngine;
using Object = UnityEngine.Object;

public class Bnd
{
    public enum ChrIdToDataType
    {
        Tpf = 100,
        Flver = 200,
        Flver_Supplement = 201,
        Hkx = 300,
        Hkx_Supplement = 301,
        Ani = 400,
        HkxPwv = 500,
        BsiPwv = 600,
        HkxCloth = 700,
        TpfBhd = 800,
    }

    public enum ObjIdToDataType
    {
        Tpf = 100,
        Flver = 200,
        Flver_Supplement = 201,
        Hkx = 300,
        Hkx_Supplement = 301,
        Ani = 400,
    }

    public enum PartIdToDataType
    {
        Tpf = 100,
        Flver = 200,
    }

    public enum AniIdToDataType
    {
        Skeleton = 1000000,
        Tae = 3000000,
        PlayerSkeleton = 4000000,
        PlayerTae = 5000000,
        PlayerTxt = 6000000,
    }


    // Undetermined flags
    public int Flags;

    private byte[] _bytes;

    /// <summary>
    /// _bytes starts at the container's first byte, so entry offsets index it directly.
    /// </summary>
    protected Bnd(byte[] bytes)
    {
        _bytes = bytes;
    }

    private static readonly byte[] Signature = Encoding.ASCII.GetBytes("BND3");


    public List<Bnd_EntryBase> Entries { get; set; }

    #region Parsing

    /// <summary>
    /// Only a missing file is caught and turned into null; other I/O or format errors propagate.
    /// </summary>
    public static Bnd Parse(string filename)
    {
        Debug.Log((string.Format("Parsing {0}", filename)));

        try
        {
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return FromStream(stream, (int)(new FileInfo(filename).Length));
            }
        }
        catch (FileNotFoundException)
        {
            Debug.LogError((string.Format("Bnd: File not found: \"{0}\"", filename)));
        }

        return null;
    }

    /// <summary>
    /// Reads a 4-byte signature, skips 8 bytes, reads flags, entry count and header size, skips 8
    /// more bytes, then reads entryCount records.
    /// </summary>
    public static Bnd FromStream(Stream stream, int size)
    {
        // Handle being given a stream positioned away from the start of the Bnd
        var rootPos = stream.Position;

        // Wrap stream so it can't be disposed by BinaryReader
        using (var sr = new NonClosingStreamWrapper(stream))
            using (var reader = new BinaryReader(sr))
        {
            var localSig = reader.ReadBytes(Signature.Length);
            for (var index = 0; index < localSig.Length; index++)
            {
                if (localSig[index] != Signature[index])
                {
                    throw new IOException("Invalid Signature for BND File");
                }
            }

            reader.BaseStream.Seek(8, SeekOrigin.Current);

            var flags = reader.ReadInt32();
            var entryCount = reader.ReadInt32();
            var headerSize = reader.ReadInt32();

            reader.BaseStream.Seek(8, SeekOrigin.Current);

            var entrySizeAccumulation = 0;
            var entries = new List<Bnd_EntryBase>();
            // Flag bit 4 means each record carries an extra int after the name offset, 24 bytes
            // per record instead of 20.
            var longHeader = ((flags & 4) != 0);
            for (var index = 0; index < entryCount; index++)
            {
                var entry = new Bnd_StreamEntry();
                entry.Deserialize(reader, rootPos, longHeader);
                entrySizeAccumulation += entry.Size;

                // Adds 16 minus the remainder: size 20 adds 12, and size 32 adds a full 16.
                var padding = 16 - entry.Size%16;
                entrySizeAccumulation += padding;

                entries.Add(entry);
            }

            // The read starts back at rootPos so _bytes lines up with the entry offsets, then the
            // reader returns to the end of the table. ReadBytes stops early at the end of the
            // stream, so the copy may be shorter than requested.
            var oldPos = reader.BaseStream.Position;
            reader.BaseStream.Position = rootPos;
            // Copies the header plus entry data; this assumes entries lie packed after the header
            // in order, the first after up to 16 bytes of padding.
            var bytes = reader.ReadBytes(headerSize + 16 + entrySizeAccumulation);
            reader.BaseStream.Position = oldPos;

            return new Bnd(bytes)
            {
                Flags = flags,
                Entries = entries,
            };
        }
    }

    #endregion

    internal string GetEntryName(int id)
    {
        var entry = GetEntry(id);
        return (entry == null ? null : entry.Name);
    }

    /// <summary>
    /// GetEntry(string) throws KeyNotFoundException instead of returning null, so the null branch
    /// is reached only for an entry that is not a Bnd_StreamEntry.
    /// </summary>
    public T GetFile<T>(string filename) where T : class
    {
        var entry = GetEntry(filename);
        return (entry == null ? null : entry.GetData<T>(_bytes));
    }

    #region Entry Retrieval

    /// <summary>
    /// Compares case-insensitively through ToLower. For each entry, name + ".dcx" is checked before
    /// the bare name, and the first match in table order wins, so requesting "a.flver" matches an
    /// entry named "A.flver.dcx".
    /// </summary>
    private Bnd_StreamEntry GetEntry(string filename)
    {
        var strippedFilename = filename.ToLower();
        var dcxExpected = strippedFilename + ".dcx";

        for (var i = 0; i < Entries.Count; i++)
        {
            var entryName = Entries[i].Name.ToLower();

            // DCX
            if (entryName == dcxExpected)
            {
                return Entries[i] as Bnd_StreamEntry;
            }

            // Non-DCX or full name
            if (entryName == strippedFilename || Entries[i].Name == filename)
            {
                return Entries[i] as Bnd_StreamEntry;
            }
        }

        throw new KeyNotFoundException(string.Format("Requested BND entry not found: {0}", filename));
    }

    /// <summary>
    /// Returns null when no entry has the id.
    /// </summary>
    public T GetFile<T>(int id) where T : class
    {
        var entry = GetEntry(id);
        return (entry == null ? null : entry.GetData<T>(_bytes));
    }

    /// <summary>
    /// Retrieve an Entry (aka File) from the archive, looked up by the numeric ID saved in the archive
    /// </summary>
    /// <param name="id">Integer ID assigned to the archived file when compiled</param>
    /// <returns>Instantiated Bnd_StreamEntry when successful, else <see langword="null"/></returns>
    private Bnd_StreamEntry GetEntry(int id)
    {
        for (var i = 0; i < Entries.Count; i++)
        {
            if (Entries[i].Id == id)
            {
                return Entries[i] as Bnd_StreamEntry;
            }
        }

        return null;
    }

    #endregion

    #region Serialization

    /// <summary>
    /// The id must exist; the entry's bytes are written straight from the buffer at Offset, without
    /// inflating.
    /// </summary>
    internal void SerializeEntry(int id, Stream stream)
    {
        var entry = GetEntry(id);

        stream.Write(_bytes, entry.Offset, entry.Size);
    }

    #endregion
}

#region Entry Classes

public abstract class Bnd_EntryBase
{
    public int Id;
    public string Name;
}

/// <summary>
/// One entry record: Size and Offset locate its bytes within the container buffer.
/// </summary>
internal class Bnd_StreamEntry : Bnd_EntryBase
{
    // ReSharper disable InconsistentNaming
    public bool IsLong;

    public int Size;
    public int Offset;
    public int Size2;

    /// <summary>
    /// Follows the same reflection rules as Bhd5_FileStreamEntry.GetData. FromStream gets a stream
    /// over the whole buffer, so it must use Size to know where the entry ends.
    /// </summary>
    internal T GetData<T>(byte[] bytes) where T : class
    {
        object result = null;

        using (var dataStream = GetDataStream(bytes))
        {
            var type = typeof(T);

            // Try to construct new file from stream
            var mi = type.GetMethod("FromStream", BindingFlags.Static | BindingFlags.Public);
            if (mi != null && mi.ReturnType.IsAssignableFrom(type))
            {
                try
                {
                    result = mi.Invoke(null, new object[]
                    {
                        dataStream, Size,
                    });
                }
                catch (Exception e)
                {
                    if (e is TargetInvocationException)
                    {
                        throw (e.InnerException);
                    }
                    throw;
                }
            }
            else
            {
                throw new InvalidOperationException(string.Format("FromStream method not found for type {0}", type));
            }
        }

        return (result as T);
    }

    /// <summary>
    /// MemoryStream wraps the array without copying it, so every entry stream shares the one
    /// buffer.
    /// </summary>
    private Stream GetDataStream(byte[] bytes)
    {
        return new MemoryStream(bytes)
        {
            Position = Offset
        };
    }

    /// <summary>
    /// Reads one record at the reader's position: the first 4 bytes are skipped, and Size2 is -1
    /// for short records.
    /// </summary>
    public void Deserialize(BinaryReader reader, long rootPos, bool isLong)
    {
        IsLong = isLong;

        reader.BaseStream.Seek(4, SeekOrigin.Current);
        Size = reader.ReadInt32();
        Offset = reader.ReadInt32();
        Id = reader.ReadInt32();
        Name = reader.ReadStrFromAddress(rootPos); // Name offset is relative to file start
        Size2 = (IsLong ? reader.ReadInt32() : -1);
    }
}

#endregion
// ReSharper restore InconsistentNaming
