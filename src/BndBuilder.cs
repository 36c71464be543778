/*
 * Packs a set of files into one in-memory archive. Add records each file's ID, its archive name
 * with slashes turned into backslashes, and its source path. GetBytes writes a fixed header, one
 * record per entry, the names, then the file data. It writes zeros where offsets are not yet
 * known, remembers those positions, and seeks back to fill them once names and data are placed, so
 * the three passes must run in this order. Entries keep the order in which Add was called.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

internal class BndBuilder {
    private List<BndBuilderData> Entries = new List<BndBuilderData>();
    /// <summary>
    /// Twelve bytes written as-is at the start; with the five ints after it the header is 32 bytes,
    /// followed by 24-byte entry records.
    /// </summary>
    private readonly byte[] Signature = Encoding.ASCII.GetBytes("BND307D7R6\0\0");

    internal void Add(int id, string dsPath, string fullPath) {
        // Example: chr\/a/b.flver becomes chr\a\b.flver; the \/ pair is collapsed first so it does
        // not become two backslashes.
        BndBuilderData entry = new BndBuilderData {
            BndID = id,
            DSPath = dsPath.Replace("\\/", "\\").Replace('/', '\\'), // a Windows path, as Path.Combine joins it there
            FullPath = fullPath
        };
        Entries.Add(entry);
    }

    internal byte[] GetBytes() {
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(ms)) {
            writer.Write(Signature);
            writer.Write(0x74);
            writer.Write(Entries.Count);
            // This slot is later filled with the offset where the names end and the data section
            // begins.
            long sizeOffset = ms.Position;
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);

            List<EntryOffsets> offsetsList = new List<EntryOffsets>(Entries.Count);

            // We now write the file metadata.
            // This must be done first so we can retrieve the position that each file will start at
            for (int i = 0; i < Entries.Count; i++) {
                BndBuilderData entry = Entries[i];
                FileInfo info = new FileInfo(entry.FullPath);

                // Each record is six ints (24 bytes); the size appears twice, and the data and
                // name offsets stay zero until later passes patch them.
                writer.Write(0x40);
                writer.Write((int)info.Length);
                long dataOffset = ms.Position;
                writer.Write(0);

                writer.Write(entry.BndID);

                long nameOffset = ms.Position;
                writer.Write(0);
                writer.Write((int)info.Length);

                EntryOffsets offsets = new EntryOffsets {
                    File = info,
                    Entry = entry,
                    DataOffset = (int)dataOffset,
                    NameOffset = (int)nameOffset
                };
                offsetsList.Add(offsets);
            }

            // Now we write all the names into the header
            foreach (EntryOffsets offsets in offsetsList) {
                int dataPos = (int)ms.Position;
                ms.Position = offsets.NameOffset;
                writer.Write(dataPos);

                ms.Position = dataPos;
                // Names are stored as Shift-JIS (code page 932) bytes plus one zero terminator.
                writer.Write(Encoding.GetEncoding(932).GetBytes(offsets.Entry.DSPath));
                writer.Write((byte)0);
            }

            // Now we write all the data
            long totalSizeOffset = ms.Position;
            ms.Position = sizeOffset;
            writer.Write((int)totalSizeOffset);
            ms.Position = totalSizeOffset;
            foreach (EntryOffsets offsets in offsetsList) {
                // Pad to specified alignment
                long paddingLength = 0x10 - (ms.Position % 0x10);
                byte[] padding = new byte[paddingLength];
                writer.Write(padding);

                int dataPos = (int)ms.Position;

                // Write offset into header
                ms.Position = offsets.DataOffset;
                writer.Write(dataPos);

                // Write data
                ms.Position = dataPos;
                using (FileStream fs = offsets.File.OpenRead())
                using (BinaryReader reader = new BinaryReader(fs)) {
                    writer.Write(reader.ReadBytes((int)offsets.File.Length));
                }
            }

            return ms.ToArray();
        }
    }

    private class BndBuilderData {
        internal int BndID;
        internal string DSPath;
        internal string FullPath;
    }

    private class EntryOffsets {
        internal FileInfo File;
        internal BndBuilderData Entry;
        internal int DataOffset;
        internal int NameOffset;
    }
}
