/*
 * Reads and writes a hashed archive split into a header file (.bhd5), which lists a hash, size and
 * offset for each entry, and a data file (.bdt), which holds the entry bytes. Loading fills
 * Entries with Bhd5_FileStreamEntry records that point back into the data file. A lookup hashes
 * the requested name both with and without a .dcx suffix, and GetData inflates DCX payloads before
 * handing the stream to the target type's static FromStream. Saving runs as a Unity coroutine:
 * ModSortEntries groups entries into hash buckets, then the bucket tables, entry records and data
 * are written in bucket order. Serialize rewrites both files, while Serialize_Quick keeps the
 * existing data file and appends only Bhd5_UserFileStreamEntry payloads to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using UnityEngine;

/// <summary>
/// Holds the entry list of one archive pair; FromFile or Deserialize fills it, GetFile reads from
/// it, and the Serialize coroutines write it back out.
/// </summary>
[Serializable]
public class Bhd5
{
    /// <summary>
    /// Loading appends these to a path given without an extension, while both save coroutines
    /// substitute them with Path.ChangeExtension, so any extension on the save path is replaced.
    /// </summary>
    public const string HeaderExt = ".bhd5";
    public const string DataExt = ".bdt";

    /// <summary>
    /// Length of the fixed .bhd5 header written by the save coroutines: six 4-byte fields
    /// (signature, 255, version, file size, bucket count, this value), which is also where the
    /// bucket table starts.
    /// </summary>
    private const int MainHeaderSize = 0x18;
    /// <summary>
    /// Each bucket table record is an entry count and an absolute header offset, 4 bytes each.
    /// </summary>
    private const int TableSize = 0x8;
    /// <summary>
    /// Each entry record is a uint hash, an int size and a long data offset, the same layout
    /// Bhd5_FileStreamEntry.Deserialize reads.
    /// </summary>
    private const int EntrySize = 0x10;

    public static readonly byte[] Signature = Encoding.ASCII.GetBytes("BHD5");
    /// <summary>
    /// Ten characters plus two zero bytes make the 12-byte prefix of a fully saved .bdt.
    /// </summary>
    public static readonly byte[] Signature_Bdt = Encoding.ASCII.GetBytes("BDF307D7R6\x0\x0");

    /// <summary>
    /// Holds loaded entries and any added user entries; a failed Deserialize can leave here the
    /// entries parsed before the error.
    /// </summary>
    public readonly List<Bhd5_EntryBase> Entries = new List<Bhd5_EntryBase>();

    /// <summary>
    /// Returns false and a null archive when loading fails; absolutePath is the shared path of both
    /// files without extension.
    /// </summary>
    public static bool FromFile(string absolutePath, out Bhd5 bhd5)
    {
        var didParse = true;
        var archive = new Bhd5();

        if (!archive.Deserialize(absolutePath))
        {
            bhd5 = null;
            didParse = false;
        }
        else
        {
            bhd5 = archive;
        }

        return didParse;
    }

    /// <summary>
    /// Returns null when no entry matches, or when the matching entry is not a
    /// Bhd5_FileStreamEntry; the returned flag tells GetData whether to inflate the stored bytes
    /// first.
    /// </summary>
    public T GetFile<T>(string filename) where T : class
    {
        Bhd5_FileStreamEntry entry;
        var isCompressed = GetEntry(filename, out entry);

        return entry == null ? null : entry.GetData<T>(isCompressed);
    }

    /// <summary>
    /// Same lookup, discarding whether the .dcx form matched.
    /// </summary>
    public Bhd5_FileStreamEntry GetEntry(string filename)
    {
        Bhd5_FileStreamEntry entry;
        GetEntry(filename, out entry);
        return entry;
    }

    /// <summary>
    /// Hashes the name in both its plain and .dcx form and returns true only when the .dcx hash
    /// matched. For "a.tpf" it looks for the hashes of "a.tpf" and "a.tpf.dcx"; for "a.tpf.dcx" it
    /// strips the suffix and gets the same pair. The first entry in list order that matches either
    /// hash wins.
    /// </summary>
    private bool GetEntry(string filename, out Bhd5_FileStreamEntry entry)
    {
        uint myHash;
        uint compHash;
        // Lower-casing makes ".DCX" count as compressed too; the suffix is then cut off by length,
        // so the original casing of the rest is kept for hashing.
        var ext = Path.GetExtension(filename).ToLower();
        if (ext == ".dcx")
        {
            var uncompFilename = filename.Substring(0, filename.Length - ".dcx".Length);
            myHash = uncompFilename.GetHash();
            compHash = filename.GetHash();
        }
        else
        {
            myHash = filename.GetHash();
            compHash = (filename + ".dcx").GetHash();
        }

        for (var index = 0; index < Entries.Count; index++)
        {
            if (Entries[index].Hash == myHash)
            {
                // The as cast yields null for a matching Bhd5_UserFileStreamEntry, so callers then
                // see no entry.
                entry = Entries[index] as Bhd5_FileStreamEntry;
                return false;
            }

            if (Entries[index].Hash == compHash)
            {
                entry = Entries[index] as Bhd5_FileStreamEntry;
                return true;
            }
        }

        entry = null;
        return false;
    }

    /// <summary>
    /// Opens absolutePath + ".bhd5" and records absolutePath + ".bdt" as every entry's data file.
    /// Any exception from parsing becomes a false result. Only a missing directory or file gets a
    /// logged error; other exceptions from opening the header propagate.
    /// </summary>
    public bool Deserialize(string absolutePath)
    {
        Debug.Log((string.Format("Parsing {0}", absolutePath)));

        try
        {
            using (var headerFileStream = new FileStream(absolutePath + HeaderExt, FileMode.Open, FileAccess.Read))
            {
                var success = true;

                try
                {
                    ParseStream(headerFileStream, absolutePath + DataExt);
                }
                catch
                {
                    success = false;
                }

                return success;
            }
        }
        catch (DirectoryNotFoundException)
        {
            Debug.LogError((string.Format("Bhd5: Directory not found for \"{0}\"", absolutePath)));
        }
        catch (FileNotFoundException)
        {
            Debug.LogError((string.Format("Bhd5: File not found: \"{0}\"", absolutePath)));
        }

        return false;
    }

    /// <summary>
    /// Validates the signature and version, then walks the table records. Each record gives an
    /// entry count and an absolute offset in the header, and that many 16-byte entry records are
    /// read from there. Any bad field throws, which Deserialize turns into false.
    /// </summary>
    private void ParseStream(Stream stream, string sourceFile)
    {
        // Check Signature
        var localSig = new byte[Signature.Length];
        // Stream.Read may return fewer bytes than requested; a short read here is treated as end
        // of file.
        var sigLenRead = stream.Read(localSig, 0, Signature.Length);
        if (sigLenRead != Signature.Length)
        {
            throw new EndOfStreamException("EOF during signature");
        }

        for (var index = 0; index < localSig.Length; index++)
        {
            if (localSig[index] != Signature[index])
            {
                throw new IOException("Invalid Signature for BHD5 File");
            }
        }

        // Parse Endianness
        var endiannessBytes = new byte[4];
        var endianReadLength = stream.Read(endiannessBytes, 0, 4);
        if (endianReadLength != 4)
        {
            throw new EndOfStreamException("EOF during endian check");
        }

        var endianness = (endiannessBytes[0] << 0x18) |
                         (endiannessBytes[1] << 0x10) |
                         (endiannessBytes[2] << 0x8) |
                         (endiannessBytes[3]);

        using (var sr = new NonClosingStreamWrapper(stream))
        using (var reader = new BinaryReader(sr))
        {
            // Verify Version
            var version = reader.ReadUInt32();
            // Only version 1 is accepted.
            if (version != 1)
            {
                throw new IOException("Invalid Version for BHD5 File");
            }

            // Verify 'size'
            var size = reader.ReadUInt32();

            // Parse Table Count
            var tableCount = reader.ReadUInt32();
            // An archive with no tables is rejected before any entries are read.
            if (tableCount == 0)
            {
                throw new IOException("Archive reporting zero tables");
            }

            // Unknown (0x1)
            var unknown = reader.ReadUInt32();

            // Each table record is 8 bytes (count, offset). The reader jumps to the offset, reads
            // the entries, then returns to the saved position, so the next table record is read
            // from where this one ended.
            for (var index = 0; index < tableCount; index++)
            {
                var entryCount = reader.ReadInt32();
                var entryOffset = reader.ReadInt32();

                // Jump to start of entry
                var prevPosition = reader.BaseStream.Position;
                reader.BaseStream.Position = entryOffset;

                for (var i = 0; i < entryCount; i++)
                {
                    var entry = new Bhd5_FileStreamEntry();

                    entry.Deserialize(reader, sourceFile);
                    Entries.Add(entry);
                }

                // Restore position
                reader.BaseStream.Position = prevPosition;
            }
        }
    }

    /// <summary>
    /// Unity coroutine that writes fresh .bhd5 and .bdt files. feedbackCallback receives a message,
    /// a progress value from 0 to 1 and an abort flag. Whenever the callback returns a non-null
    /// YieldInstruction, the coroutine yields it before going on.
    /// </summary>
    internal IEnumerator Serialize(string path, Func<string, float, bool, YieldInstruction> feedbackCallback)
    {
        var bhdPath = Path.ChangeExtension(path, HeaderExt);
        var bdtPath = Path.ChangeExtension(path, DataExt);

        Debug.Log((string.Format("Saving {0} & {1}", bhdPath, bdtPath)));

        // Start
        var yr = feedbackCallback(string.Format("Saving {0} & {1}...", Path.GetFileName(bhdPath), Path.GetFileName(bdtPath)), 0.0f, false);
        if (yr != null)
        {
            yield return yr;
        }

        // Buckets are computed before any file is created, so an empty Entries list still produces
        // a valid header with zero tables.
        var buckets = ModSortEntries();

        FileStream bhd5Stream = null;
        BinaryWriter bhd5Writer = null;

        FileStream dataStream = null;
        BinaryWriter dataWriter = null;

        var tryError = false;

        // C# forbids yield return inside a try block that has a catch clause, and inside a catch
        // clause, so the files are only opened here and the abort report comes after the try.
        try
        {
            // Create .bhd5
            bhd5Stream = new FileStream(bhdPath, FileMode.Create, FileAccess.Write);
            bhd5Writer = new BinaryWriter(bhd5Stream);

            // Create .bdt
            dataStream = new FileStream(bdtPath, FileMode.Create, FileAccess.Write);
            dataWriter = new BinaryWriter(dataStream);
        }
        catch (Exception e)
        {
            Debug.LogError((string.Format("Exception while saving:\n{0}\n{1}", e.Message, e.StackTrace)));

            // Disposes whatever was created before the failure; the flag carries the outcome out
            // of the catch.
            if (dataWriter != null)
            {
                dataWriter.Dispose();
            }

            if (dataStream != null)
            {
                dataStream.Dispose();
            }

            if (bhd5Writer != null)
            {
                bhd5Writer.Dispose();
            }

            if (bhd5Stream != null)
            {
                bhd5Stream.Dispose();
            }

            tryError = true;
        }

        // Something about doing feedback callbacks in a catch is a problem, so we do it outside the try
        if (tryError)
        {
            // The abort report sends progress 1 with the flag set, and nothing more is written.
            yr = feedbackCallback("Aborting...", 1, true);
            if (yr != null)
            {
                yield return yr;
            }

            yield break;
        }


        using (bhd5Stream)
            using (bhd5Writer)
                using (dataStream)
                    using (dataWriter)
        {
            // Write signature and zeroes to fill the initial 16 bytes of .bdt
            dataWriter.Write(Signature_Bdt);
            // The int 0 completes a 16-byte prefix, which is why data offsets start at 0x10.
            dataWriter.Write(0);

            // Write first 16 bytes into .bhd5
            bhd5Writer.Write(Signature); // Magic
            bhd5Writer.Write(255); // Endianness
            bhd5Writer.Write(1); // Version?

            // Next 4 bytes are file size, so skip now and write later
            var fileSizeOffset = bhd5Stream.Position;
            bhd5Writer.Write(0); // Dummy

            // Write tables
            bhd5Writer.Write(buckets.Count);

            // Write data offset
            bhd5Writer.Write(MainHeaderSize);

            // Write tables
            var tableHeaderLength = buckets.Count * TableSize;
            // Each bucket's entries start after the header, the whole table array and all earlier
            // buckets' entries. With 3 buckets holding 2, 0 and 5 entries, the table is 24 bytes
            // and the offsets are 24+24+0 = 48, then 48+32 = 80 twice, because an empty bucket
            // takes no space.
            var runningEntryCount = 0;
            for (var index = 0; index < buckets.Count; index++)
            {
                var bucket = buckets[index];
                bhd5Writer.Write(bucket.Entries.Count);
                bhd5Writer.Write(MainHeaderSize + tableHeaderLength + (runningEntryCount * EntrySize));

                // After this loop runningEntryCount equals the total entry count, which the
                // progress fraction below divides by.
                runningEntryCount += bucket.Entries.Count;
            }

            // Pack all files in
            float writtenEntries = 0;
            // Tracks where the next entry's bytes will land in the .bdt.
            var runningEntryOffset = 0x10L;
            for (var bucketIndex = 0; bucketIndex < buckets.Count; bucketIndex++)
            {
                var bucket = buckets[bucketIndex];
                // Entry records are written in the same bucket order as the table offsets above,
                // so each table offset lands on its bucket's first record.
                for (var fileIndex = 0; fileIndex < bucket.Entries.Count; fileIndex++)
                {
                    var entry = bucket.Entries[fileIndex];
                    var percent = writtenEntries / runningEntryCount;
                    yr = feedbackCallback(string.Format("Writing {0}..", entry.Name), percent, false);
                    if (yr != null)
                    {
                        yield return yr;
                    }

                    var entryData = entry.Serialize();

                    // Hash
                    bhd5Writer.Write(entry.Hash);

                    // Remaining
                    bhd5Writer.Write(entryData.Length);
                    // Written as an 8-byte long, which completes the 16-byte record.
                    bhd5Writer.Write(runningEntryOffset);

                    // Calc padding
                    var mod = (runningEntryOffset + entryData.Length) % 0x10;
                    var padding = mod == 0 ? 0 : 0x10 - mod;

                    // Increment bdt RunningOffset
                    runningEntryOffset += entryData.Length + padding;


                    // Write remaining to .bdt
                    dataWriter.Write(entryData);
                    dataWriter.Write(new byte[padding]);

                    writtenEntries++;
                }
            }

            // Record filesize at end of header
            yr = feedbackCallback("Finishing up...", 1, false);
            if (yr != null)
            {
                yield return yr;
            }

            // The header's total length is patched into the placeholder at offset 12, as an int.
            var fileSize = bhd5Stream.Position;
            bhd5Stream.Position = fileSizeOffset;
            bhd5Writer.Write((int) fileSize);

            // All done!
        }
    }

    /// <summary>
    /// Groups entries by hash modulo a bucket count. The count starts at a sixth of the entry count
    /// (at least 1) and rises by one until no bucket holds more than 17 entries; for 120 entries it
    /// first tries 20 buckets, and if some remainder collects 18 entries it retries with 21.
    /// Missing indices below the highest used one get empty buckets and the result is sorted, so
    /// list position equals bucket index and the list holds highestIndex + 1 buckets.
    /// </summary>
    private List<Bhd5_Bucket> ModSortEntries()
    {
        var bucketThreshold = Entries.Count / 6;

        var buckets = new List<Bhd5_Bucket>();
        if (Entries.Count == 0)
        {
            return buckets;
        }

        var highestCount = 0;
        var highestIndex = -1;

        var bucketsUsed = new List<int>();

        var modulus = Math.Max(1, bucketThreshold);
        // buckets.Count == 0 forces the first pass; each pass rebuilds every bucket and counter
        // from scratch.
        while (buckets.Count == 0 || highestCount > 17)
        {
            // Reset counters, lists
            buckets.Clear();
            highestCount = 0;
            highestIndex = -1;

            bucketsUsed.Clear();

            // Fill buckets
            foreach (var entry in Entries)
            {
                // Both operands are uint, so the remainder is non-negative and below modulus even
                // for hashes above int.MaxValue.
                var bucketIndex = (int)(entry.Hash%(uint) modulus);
                var bucket = GetOrCreateBucketByIndex(bucketIndex, buckets);

                // Add entry and record bucket's indexes
                bucket.Entries.Add(entry);
                highestCount = Math.Max(highestCount, bucket.Entries.Count);
                highestIndex = Math.Max(highestIndex, bucketIndex);
                bucketsUsed.Add(bucketIndex);
            }

            // Increment modulus
            modulus++;
        }

        // Make sure we make null bucket entries
        for (var i = 0; i < highestIndex; i++)
        {
            if (bucketsUsed.Contains(i))
            {
                continue;
            }

            GetOrCreateBucketByIndex(i, buckets);
        }

        // Sorts by Index through Bhd5_Bucket.CompareTo.
        buckets.Sort();

        return buckets;
    }

    /// <summary>
    /// Linear search by Index; when the bucket is absent it is created and appended, so the list is
    /// in creation order until sorted.
    /// </summary>
    private Bhd5_Bucket GetOrCreateBucketByIndex(int index, List<Bhd5_Bucket> buckets)
    {
        Bhd5_Bucket bucket = null;
        for (var i = 0; i < buckets.Count; i++)
        {
            // Get bucket
            if (buckets[i].Index == index)
            {
                bucket = buckets[i];
                break;
            }
        }

        // Create
        if (bucket == null)
        {
            bucket = new Bhd5_Bucket(index);
            buckets.Add(bucket);
        }

        return bucket;
    }

    /// <summary>
    /// One hash bucket: Index is the remainder of the hash by the chosen bucket count, and Entries
    /// keep the order they were added in.
    /// </summary>
    private class Bhd5_Bucket : IComparable<Bhd5_Bucket>
    {
        internal readonly int Index;


        internal readonly List<Bhd5_EntryBase> Entries = new List<Bhd5_EntryBase>();

        internal Bhd5_Bucket(int index)
        {
            Index = index;
        }

        public int CompareTo(Bhd5_Bucket other)
        {
            return Index.CompareTo(other.Index);
        }
    }

    #region Quick Save

    /// <summary>
    /// Rewrites the .bhd5 but reuses the existing .bdt: stored entries keep their original size and
    /// offset, and only Bhd5_UserFileStreamEntry data is appended at the end of the data file. The
    /// .bdt is opened with FileMode.Open, so a missing data file takes the abort path.
    /// </summary>
    internal IEnumerator Serialize_Quick(string path, Func<string, float, bool, YieldInstruction> feedbackCallback)
    {

        var bhdPath = Path.ChangeExtension(path, HeaderExt);
        var bdtPath = Path.ChangeExtension(path, DataExt);

        Debug.Log((string.Format("Quick Saving {0} & {1}", bhdPath, bdtPath)));

        // Start
        var yr = feedbackCallback(string.Format("Quick Saving {0} & {1}...", Path.GetFileName(bhdPath), Path.GetFileName(bdtPath)), 0.0f, false);
        if (yr != null)
        {
            yield return yr;
        }

        // Bucketing and table layout match Serialize, so the header has the same shape and only
        // the data offsets differ.
        var buckets = ModSortEntries();

        FileStream bhd5Stream = null;
        BinaryWriter bhd5Writer = null;

        FileStream dataStream = null;
        BinaryWriter dataWriter = null;

        var tryError = false;

        try
        {
            // Create .bhd5
            bhd5Stream = new FileStream(bhdPath, FileMode.Create, FileAccess.Write);
            bhd5Writer = new BinaryWriter(bhd5Stream);

            // Open existing .bdt
            dataStream = new FileStream(bdtPath, FileMode.Open, FileAccess.Write);
            dataWriter = new BinaryWriter(dataStream);
        }
        catch (Exception e)
        {
            Debug.LogError((string.Format("Exception while quick saving:\n{0}\n{1}", e.Message, e.StackTrace)));

            if (dataWriter != null)
            {
                dataWriter.Dispose();
            }

            if (dataStream != null)
            {
                dataStream.Dispose();
            }

            if (bhd5Writer != null)
            {
                bhd5Writer.Dispose();
            }

            if (bhd5Stream != null)
            {
                bhd5Stream.Dispose();
            }

            tryError = true;
        }

        // Something about doing feedback callbacks in a catch is a problem, so we do it outside the try
        if (tryError)
        {
            yr = feedbackCallback("Aborting...", 1, true);
            if (yr != null)
            {
                yield return yr;
            }

            yield break;
        }


        using (bhd5Stream)
            using (bhd5Writer)
                using (dataStream)
                    using (dataWriter)
        {
            // Seek .bdt to end
            dataStream.Position = dataStream.Length;

            // Write first 16 bytes into .bhd5
            bhd5Writer.Write(Signature); // Magic
            bhd5Writer.Write(255); // Endianness
            bhd5Writer.Write(1); // Version?

            // Next 4 bytes are file size, so skip now and write later
            var fileSizeOffset = bhd5Stream.Position;
            bhd5Writer.Write(0); // Dummy

            // Write tables
            bhd5Writer.Write(buckets.Count);

            // Write data offset
            bhd5Writer.Write(MainHeaderSize);

            // Write tables
            var tableHeaderLength = buckets.Count*TableSize;
            var runningEntryCount = 0;
            for (var index = 0; index < buckets.Count; index++)
            {
                var bucket = buckets[index];
                bhd5Writer.Write(bucket.Entries.Count);
                bhd5Writer.Write(MainHeaderSize + (tableHeaderLength) + (runningEntryCount*EntrySize));

                runningEntryCount += bucket.Entries.Count;
            }

            // Determine amount of entries to write
            var entriesToWrite = 0;
            for (var index = 0; index < Entries.Count; index++)
            {
                var entry = Entries[index] as Bhd5_UserFileStreamEntry;
                if (entry != null)
                {
                    entriesToWrite++;
                }
            }

            // Pack all files in
            float writtenEntries = 0;
            for (var bucketIndex = 0; bucketIndex < buckets.Count; bucketIndex++)
            {
                var bucket = buckets[bucketIndex];
                for (var fileIndex = 0; fileIndex < bucket.Entries.Count; fileIndex++)
                {
                    var entry = bucket.Entries[fileIndex];
                    var percent = writtenEntries / entriesToWrite;
                    yr = feedbackCallback(string.Format("Writing {0}..", entry.Name), percent, false);
                    if (yr != null)
                    {
                        yield return yr;
                    }

                    // Each entry is handled by its runtime type; both branches write an int and a
                    // long after the hash, so every record stays 16 bytes.
                    var normalEntry = entry as Bhd5_FileStreamEntry;
                    var userEntry = entry as Bhd5_UserFileStreamEntry;

                    // Hash
                    bhd5Writer.Write(entry.Hash);

                    // Stored entries point at their existing bytes in the .bdt, using the size and
                    // offset as loaded.
                    if (normalEntry != null)
                    {
                        // Write same information as vanilla file
                        bhd5Writer.Write(normalEntry.SourceDataSize);
                        bhd5Writer.Write(normalEntry.SourceDataOffset);
                    }
                    if (userEntry != null)
                    {
                        // Write to end of .bdt
                        var entryData = userEntry.Serialize();
                        bhd5Writer.Write(entryData.Length);

                        // Alignment - entries in the .bdt are aligned to 0x10 bytes
                        var mod = dataStream.Length % 0x10;
                        var prePadding = mod == 0 ? 0 : 0x10 - mod;

                        dataWriter.Write(new byte[prePadding]);

                        // Write complete at aligned position
                        bhd5Writer.Write(dataStream.Length); 
                        dataWriter.Write(entryData);

                        // Calc post-padding (after write)
                        mod = dataStream.Length%0x10;
                        var postPadding = mod == 0 ? 0 : 0x10 - mod;

                        // Write padding
                        dataWriter.Write(new byte[postPadding]);

                        // Count written files
                        writtenEntries++;
                    }
                }
            }

            // Record filesize at end of header
            yr = feedbackCallback("Finishing up...", 1, false);
            if (yr != null)
            {
                yield return yr;
            }

            // The same file-size patch as Serialize, at offset 12.
            var fileSize = bhd5Stream.Position;
            bhd5Stream.Position = fileSizeOffset;
            bhd5Writer.Write((int)fileSize);

            // All done!
        }
    }

    #endregion
}

#region Entry Classes

/// <summary>
/// Base of archive entries. Hash is what lookups and bucketing compare; Name appears in progress
/// messages and decides DCX wrapping for user entries.
/// </summary>
public abstract class Bhd5_EntryBase
{
    public abstract string Name { get; protected set; }

    // Hash will be calculated when Name is set
    public uint Hash { get; protected set; }

    /// <summary>
    /// Serialize all implemented data to byte[].
    /// </summary>
    /// <returns>Entire entry.</returns>
    public abstract byte[] Serialize();
}

/// <summary>
/// Entry loaded from a .bhd5 record; it points at a byte range in the .bdt named by SourceDataFile.
/// </summary>
public class Bhd5_FileStreamEntry : Bhd5_EntryBase
{
    private string _name;

    /// <summary>
    /// When no name was set, falls back first to Bhd5HashLookup and caches a non-empty result in
    /// _name, then to the hash in decimal, which is not cached and so is looked up again on each
    /// read.
    /// </summary>
    public override string Name
    {
        get
        {
            if (!string.IsNullOrEmpty(_name))
            {
                return _name;
            }

            var humanReadableName = Bhd5HashLookup.GetHumanReadableName(Hash);
            if (!string.IsNullOrEmpty(humanReadableName))
            {
                _name = humanReadableName;
                return humanReadableName;
            }

            return Hash.ToString();
        }

        // Setting the name also recomputes Hash from it.
        protected set
        {
            _name = value;
            Hash = value.GetHash();
        }
    }

    // Source File (enough to serialize)
    internal string SourceDataFile { get; set; }
    /// <summary>
    /// Size and offset as read from the record; Serialize copies exactly this range, and
    /// Serialize_Quick writes both back unchanged.
    /// </summary>
    internal int SourceDataSize { get; private set; }
    internal long SourceDataOffset { get; private set; }

    /// <summary>
    /// T must expose a public static FromStream(Stream, int) returning a type T can be assigned to.
    /// The size passed is the length of the data in the stream, inflated if need be.
    /// </summary>
    internal T GetData<T>(bool isCompressed) where T : class
    {
        object result = null;

        using (var dataStream = GetDataStream(isCompressed))
        {
            var type = typeof(T);

            // Try to construct new file from stream
            var mi = type.GetMethod("FromStream", BindingFlags.Static | BindingFlags.Public);
            if (mi != null && mi.ReturnType.IsAssignableFrom(type))
            {
                try
                {
                    // Compressed entries pass the inflated stream's actual length. Stored entries
                    // pass the recorded size, because their stream is the whole .bdt positioned at
                    // the entry and does not end where the entry does.
                    result = mi.Invoke(null, new object[]
                    {
                        dataStream, isCompressed ? (int)dataStream.Length : SourceDataSize,
                    });
                }
                catch (Exception e)
                {
                    // Invoke wraps any exception thrown by FromStream in
                    // TargetInvocationException; rethrowing the inner one lets callers catch the
                    // parser's own exception types.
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
    /// For stored data, returns the open .bdt FileStream positioned at the entry, and the caller
    /// disposes it. For compressed data, inflates into a MemoryStream rewound to 0.
    /// </summary>
    private Stream GetDataStream(bool isCompressed)
    {
        var sourceStream = new FileStream(SourceDataFile, FileMode.Open, FileAccess.Read);
        sourceStream.Position = SourceDataOffset;

        // Decompress before creating file if necessary
        if (isCompressed)
        {
            // 4 * 7 is 28, so the size is read from entry offset + 0x1C.
            sourceStream.Position += (4 * 7); // skip to size of orig

            // Big-endian: bytes 00 01 00 00 give 65536. ReadByte returns -1 at end of file, which
            // turns the whole OR into -1 and trips the check below, as does a first byte of 0x80
            // or more.
            var uncompSize = (sourceStream.ReadByte() << 24) |
                             (sourceStream.ReadByte() << 16) |
                             (sourceStream.ReadByte() << 8) |
                             sourceStream.ReadByte();

            if (uncompSize < 0)
            {
                sourceStream.Dispose();
                throw new IOException(string.Format("0x{0:X4}: Invalid decompressed size", SourceDataOffset));
            }

            // Move to 0x4C in stream and read zlib stuff
            sourceStream.Position = SourceDataOffset + 0x4C;

            var uncompStream = new MemoryStream();

            using (InflaterInputStream zlibStream = new InflaterInputStream(sourceStream))
            {
                var chunk = new byte[4096];
                var remaining = uncompSize;
                // Reads in 4 KB chunks and never past the declared size. If the inflater runs dry
                // first, the loop stops and the stream is simply shorter, which GetData's use of
                // the stream length accounts for.
                while (remaining > 0)
                {
                    var read = zlibStream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (read <= 0)
                    {
                        break;
                    }

                    uncompStream.Write(chunk, 0, read);
                    remaining -= read;
                }
            }

            uncompStream.Position = 0;
            return uncompStream;
        }

        // Not compressed; return raw entry stream
        return sourceStream;
    }

    /// <summary>
    /// Reads one 16-byte record at the reader's position. A zero hash or zero size throws, which
    /// aborts the whole archive load; the message gives the header offset of the offending field.
    /// </summary>
    public void Deserialize(BinaryReader reader, string sourceFile)
    {
        SourceDataFile = sourceFile;

        // Read from BHD
        Hash = reader.ReadUInt32();
        if (Hash == 0)
        {
            throw new IOException(string.Format("0x{0:X4}: Empty hash", (reader.BaseStream.Position - 4)));
        }

        SourceDataSize = reader.ReadInt32();
        if (SourceDataSize == 0)
        {
            throw new IOException(string.Format("0x{0:X4}: Zero size", (reader.BaseStream.Position - 4)));
        }

        SourceDataOffset = reader.ReadInt64();
    }

    /// <summary>
    /// Returns the stored bytes unchanged, including any DCX container, so compressed entries are
    /// copied without inflating.
    /// </summary>
    public override byte[] Serialize()
    {
        using (var sourceStream = new FileStream(SourceDataFile, FileMode.Open, FileAccess.Read))
            using (var reader = new BinaryReader(sourceStream))
        {
            sourceStream.Position = SourceDataOffset;

            byte[] fileData = reader.ReadBytes(SourceDataSize);
            return fileData;
        }
    }
}

/// <summary>
/// Entry added from a loose file on disk. SourceFile must be set before Serialize, which reads the
/// whole file and, for a name ending in .dcx, wraps it in a DCX container.
/// </summary>
internal class Bhd5_UserFileStreamEntry : Bhd5_EntryBase
{
    public override string Name { get; protected set; }

    internal Bhd5_UserFileStreamEntry(string name)
    {
        // Name is a plain auto-property here, so Hash is set separately from the same name.
        Name = name;
        Hash = name.GetHash();
    }
    internal string SourceFile;

    /// <summary>
    /// Non-BHD file, not expected to use this.
    /// </summary>
    internal T GetData<T>(bool isCompressed) where T : class
    {
        return null;
    }

    public void Deserialize(BinaryReader reader, string sourceFile)
    {
        return;
    }

    public override byte[] Serialize()
    {
        using (var sourceStream = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
            using (var reader = new BinaryReader(sourceStream))
        {
            byte[] fileData = reader.ReadBytes((int) sourceStream.Length);

            // Handle DCX compression
            if (Path.GetExtension(Name).ToLower() == ".dcx")
            {
                using (MemoryStream ms = new MemoryStream())
                    using (BinaryWriter msWriter = new BinaryWriter(ms))
                {
                    var src = fileData;

                    // Write common signature
                    msWriter.Write(Dcx.Dcx_Signature); // "DCX\0"
                    msWriter.Write(Dcx.Dcx_Ver);
                    msWriter.Write(Dcx.Dcx_HeaderSize);
                    msWriter.Write(Dcx.Dcx_Unknowns);
                    msWriter.Write(Dcx.Dcs_Sig); // "DCS\0"
                    {
                        // Write decompressed size
                        byte[] decompSize = new[]
                        {
                            (byte) ((src.Length >> 24) & 0xFF), (byte) ((src.Length >> 16) & 0xFF),
                            (byte) ((src.Length >> 8) & 0xFF), (byte) (src.Length & 0xFF),
                        };
                        // Decompressed size in big-endian, the order GetDataStream reads it back:
                        // a 65536-byte file gives 00 01 00 00.
                        msWriter.Write(decompSize);
                    }

                    {
                        // Leave space for compressed size for now
                        var compSizePlaceholderOffset = ms.Position;
                        // Placeholder filled in once the deflated length is known; its position is
                        // kept so it can be patched.
                        msWriter.Write(0); // Dummy

                        msWriter.Write(Dcx.Dcp_Sig); // "DCP\0"

                        msWriter.Write(Dcx.ZlibCompSig);

                        msWriter.Write(Dcx.Dcp_Size);
                        msWriter.Write(Dcx.Dcp_Lvl);
                        msWriter.Write(Dcx.Dcp_Unknowns);
                        msWriter.Write(Dcx.Dcp_Flags);

                        msWriter.Write(Dcx.Dca_Sig); // DCA\0
                        msWriter.Write(Dcx.Dca_Size);

                        // Position before compression
                        var prePosition = ms.Position;

                        // Write actual data at 0x4C
                        using (var sr = new NonClosingStreamWrapper(ms))
                            using (DeflaterOutputStream zlibStream = new DeflaterOutputStream(sr, new ICSharpCode.SharpZipLib.Zip.Compression.Deflater(ICSharpCode.SharpZipLib.Zip.Compression.Deflater.BEST_COMPRESSION)))
                        {
                            // The deflater is disposed at the end of this block, which finishes
                            // the stream so every compressed byte is in ms before its position is
                            // measured.
                            zlibStream.Write(src, 0, src.Length);
                        }

                        // Calculate compressed data size
                        var postPosition = ms.Position;
                        // Counts only the deflated bytes written after the DCA block, not the
                        // headers.
                        var compSize = postPosition - prePosition;

                        // Write compressed size at earlier placeholder
                        ms.Position = compSizePlaceholderOffset;
                        var compBe = new byte[] { (byte)((compSize >> 24) & 0xFF), (byte)((compSize >> 16) & 0xFF), (byte)((compSize >> 8) & 0xFF), (byte)(compSize & 0xFF), };
                        // Big-endian like the decompressed size; ToArray below returns the whole
                        // buffer even though the position was moved back here.
                        msWriter.Write(compBe);
                    }

                    // Return array ref
                    fileData = ms.ToArray();
                }
            }

            // For names without .dcx, the raw file bytes are returned unchanged.
            return fileData;
        }
    }
}

#endregion
