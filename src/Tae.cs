/*
 * Parses a TAE file to find its skeleton file name and a map from animation id to animation file
 * name, then resolves those names to files that exist in a directory. Every pointer in the file is
 * an offset from where the TAE data begins, so FromStream keeps jumping away from its table and
 * back. FromFile wraps FromStream and turns a missing file into a logged error and a null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class Tae
{
    // Animation ID, Filename
    public Dictionary<int, String> AnimIds2Filenames;
    public String SkeletonFilename { get; private set; }

    private static readonly byte[] Signature = new ASCIIEncoding().GetBytes("TAE ");

    public Tae()
    {
    }

    public static Tae FromFile(string filename)
    {
        Debug.Log(String.Format("Parsing {0}", filename));

        try
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return FromStream(fs, (int)new FileInfo(filename).Length);
            }
        }
        catch (FileNotFoundException)
        {
            Debug.LogError(String.Format("Tae: File not found: \"{0}\"", filename));
        }

        return null;
    }

    public static Tae FromStream(Stream stream, int size)
    {
        long thisPos = stream.Position;

        using (NonClosingStreamWrapper wrapper = new NonClosingStreamWrapper(stream))
        using (BinaryReader reader = new BinaryReader(wrapper))
        {
            Tae ret = new Tae();

            byte[] sigBytes = reader.ReadBytes(Signature.Length);
            for (int i = 0; i < sigBytes.Length; i++)
            {
                if (sigBytes[i] != Signature[i])
                {
                    throw new IOException("Invalid Signature for TAE File");
                }
            }

            // Counted from the start, the animation count sits at 0x54, the table pointer at 0x58
            // and the skeleton name offset at 0x94.
            reader.BaseStream.Seek(0x8, SeekOrigin.Current);
            // FileSize
            reader.BaseStream.Seek(0x4, SeekOrigin.Current);
            reader.BaseStream.Seek(0x44, SeekOrigin.Current);

            // PossibleAnimCount
            int numAnimationsPossible = reader.ReadInt32();
            // ptrAnimInfoTable
            int animInfoTablePtr = reader.ReadInt32();

            reader.BaseStream.Seek(0x8, SeekOrigin.Current);

            // PossibleAnimCount (again)
            reader.BaseStream.Seek(0x30, SeekOrigin.Current);

            // ptrSkeletonFileNameOffset
            int skeletonFilenameOffset = reader.ReadInt32();

            reader.BaseStream.Position = thisPos + skeletonFilenameOffset;

            var tempStr = reader.ReadWStrFromAddress(thisPos);
            // The last three characters are dropped; a name shorter than three characters throws.
            ret.SkeletonFilename = tempStr.Remove(tempStr.Length - 3);

            reader.BaseStream.Seek(0x4, SeekOrigin.Current);

            reader.BaseStream.Position = thisPos + animInfoTablePtr;

            // A negative count read from bad data makes this capacity argument throw.
            ret.AnimIds2Filenames = new Dictionary<int, string>(numAnimationsPossible);

            // Each table entry is eight bytes, an id and an address. prevPos lets the loop return
            // to the next entry after following the chain of pointers.
            for (int i = 0; i < numAnimationsPossible; i++) {
                int animId = reader.ReadInt32();
                int addr = reader.ReadInt32();

                long prevPos = reader.BaseStream.Position;
                reader.BaseStream.Position = thisPos + addr;

                reader.BaseStream.Seek(0x18, SeekOrigin.Current);

                int ptrToAnimFilename = reader.ReadInt32();

                reader.BaseStream.Position = thisPos + ptrToAnimFilename;

                int shouldBeZero = reader.ReadInt32();
                string filename = String.Empty;

                // Only records whose first word is zero add their id; other ids stay absent, while
                // names that are empty or start with 0x01 map to an empty string.
                if (shouldBeZero == 0)
                {
                    int realAnimFilenamePtr = reader.ReadInt32();

                    reader.BaseStream.Position = thisPos + realAnimFilenamePtr;

                    tempStr = reader.ReadWStrFromAddress(thisPos);

                    if (!String.IsNullOrEmpty(tempStr) && tempStr[0] != 0x01)
                    {
                        filename = tempStr.Remove(tempStr.Length - 3);
                    }

                    // A repeated id overwrites the earlier name, so the last entry wins.
                    ret.AnimIds2Filenames[animId] = filename;
                }

                reader.BaseStream.Position = prevPos;
            }

            return ret;
        }
    }

    /// <summary>
    /// Needs AnimIds2Filenames set by FromStream. Ids with empty names are skipped, and listed
    /// files missing on disk are logged and left out.
    /// </summary>
    public String[] GetValidFilenames(string directory)
    {
        List<String> files = new List<string>();
        foreach (var pair in AnimIds2Filenames)
        {
            if (String.IsNullOrEmpty(pair.Value)) continue;
            String path = Path.Combine(directory, pair.Value);
            if (!File.Exists(path))
            {
                Debug.LogWarning(String.Format("TAE lists file \"{0}\", which doesn't exist in the filesystem", path));
                continue;
            }

            files.Add(path);
        }

        return files.ToArray();
    }
}
