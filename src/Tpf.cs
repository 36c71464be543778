/*
 * Holds the textures of a TPF archive by name, parses them from a stream and writes them back.
 * FromStream checks the four-byte signature and reads a table of entries whose data and name
 * offsets are relative to the archive start. The raw DDS bytes are kept and decoded only when a
 * texture is first requested. Lookups try the exact name, then an alias set through
 * SetTextureAlias, then a case-insensitive match. Serialize writes the header, entry table, names
 * and DDS data in that order, leaving zeros for offsets and sizes and filling each in once known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class Tpf
{
    public int TextureCount { get { return _textures.Count; } }

    /// <summary>
    /// Keys are the exact names from the file or from SetTexture; _aliases maps an alias to one of
    /// those keys.
    /// </summary>
    private readonly Dictionary<string, Tpf_Entry> _textures = new Dictionary<string, Tpf_Entry>();
    private readonly Dictionary<string, string> _aliases = new Dictionary<string, string>();

    private static readonly byte[] Signature = new ASCIIEncoding().GetBytes("TPF\0");

    public Tpf()
    {
    }

    internal bool HasTexture(string textureName)
    {
        return _textures.ContainsKey(textureName);
    }

    public bool TryGetTexture(string textureName, out Texture2D texture)
    {
        // Check if texture is actually loaded
        if (_textures.ContainsKey(textureName))
        {
            texture = _textures[textureName].Texture;
            return true;
        }

        // Otherwise, check if texture is in map of aliases.
        if (_aliases.ContainsKey(textureName)) {
            var newTextureName = _aliases[textureName];

            if (_textures.ContainsKey(newTextureName)) {
                texture = _textures[newTextureName].Texture;
                return true;
            }
        }

        // Else, check if there is a texture in any case
        var lowerTexName = textureName.ToLower();
        // Returns the first key in dictionary order whose lowercase form matches, so with both
        // "Foo" and "FOO" loaded either may be chosen for "foo".
        foreach(KeyValuePair<string, Tpf_Entry> kv in _textures)
        {
            if(kv.Key.ToLower() == lowerTexName) {
                texture = kv.Value.Texture;
                return true;
            }
        }

        texture = null;
        return false;
    }

    public bool TryGetTexture(string textureName, out Texture2D texture, out Dds.PixelFormat pixelFormat)
    {
        // Check if texture is actually loaded
        if (_textures.ContainsKey(textureName))
        {
            var entry = _textures[textureName];
            texture = entry.Texture;
            pixelFormat = entry.PixelFormat;
            return true;
        }

        // Otherwise, check if texture is in map of aliases.
        if (_aliases.ContainsKey(textureName))
        {
            var newTextureName = _aliases[textureName];

            if (_textures.ContainsKey(newTextureName))
            {
                var entry = _textures[newTextureName];
                texture = entry.Texture;
                pixelFormat = entry.PixelFormat;
                return true;
            }
        }

        // Else, check if there is a texture in any case
        var lowerTexName = textureName.ToLower();
        foreach (KeyValuePair<string, Tpf_Entry> kv in _textures)
        {
            if (kv.Key.ToLower() == lowerTexName)
            {
                texture = kv.Value.Texture;
                pixelFormat = kv.Value.PixelFormat;
                return true;
            }
        }

        // On a miss the format comes back as RGBA, so callers must check the return value rather
        // than the format.
        texture = null;
        pixelFormat = Dds.PixelFormat.RGBA;
        return false;
    }

    /// <summary>
    /// Both checks compare exact case, and the target texture does not need to exist yet.
    /// </summary>
    internal void SetTextureAlias(string textureName, string alias)
    {
        if (_textures.ContainsKey(alias)) {
            Debug.LogWarning(String.Format("Alias '{0}' cannot be used for texture '{1}' because of a naming conflict", alias, textureName));
            return;
        }

        if (_aliases.ContainsKey(alias)) {
            Debug.LogWarning(String.Format("Alias '{0}' cannot be used for texture '{1}' because it is already in use", alias, textureName));
            return;
        }

        _aliases[alias] = textureName;
    }

    /// <summary>
    /// Sets the texture with the provided name to the texture provided. Returns true if the texture
    /// was set, otherwise returns false if the texture is being added.
    /// 
    /// </summary>
    internal bool SetTexture(string textureName, Texture2D texture, Dds.PixelFormat pixelFormat)
    {
        // A replaced entry keeps its old PixelFormat; pixelFormat is used only when the name is
        // new.
        var existed = _textures.ContainsKey(textureName);

        if (!existed)
        {
            _textures[textureName] = new Tpf_Entry(textureName, texture, pixelFormat);
        } else {
            _textures[textureName].Texture = texture;
        }
        return existed;
    }
    
    /// <summary>
    /// Only a missing file is caught and gives null; a bad signature or any other IO error
    /// propagates to the caller.
    /// </summary>
    public static Tpf FromFile(string filename)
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
            Debug.LogError(String.Format("Tpf: File not found: \"{0}\"", filename));
        }

        return null;
    }

    public static Tpf FromStream(Stream stream, int size)
    {
        using (NonClosingStreamWrapper wrapper = new NonClosingStreamWrapper(stream))
        using (BinaryReader reader = new BinaryReader(wrapper))
        {
            long thisPos = stream.Position;

            Tpf ret = new Tpf();

            byte[] sigBytes = reader.ReadBytes(Signature.Length);
            for (int i = 0; i < sigBytes.Length; i++)
            {
                if (sigBytes[i] != Signature[i])
                {
                    throw new IOException("Invalid Signature for TPF File");
                }
            }

            // The header is 16 bytes: signature, size, count and four skipped bytes, so the entry
            // table starts at offset 0x10.
            int filesize = reader.ReadInt32();

            int fileCount = reader.ReadInt32();
            reader.BaseStream.Seek(0x4, SeekOrigin.Current);

            ParseTextures(ret, fileCount, reader, thisPos);

            return ret;
        }
    }

    private static void ParseTextures(Tpf ret, int textureCount, BinaryReader reader, long thisPos)
    {
        for (int i = 0; i < textureCount; i++)
        {
            UInt32 dataStaticOffset = reader.ReadUInt32();
            int dataSize = reader.ReadInt32();
            UInt16 pixelFormatVal = reader.ReadUInt16();
            // Format 0x18 means _U_V and any other value means RGBA. Serialize writes 5 for RGBA,
            // so an unknown value comes back as 5 after a round trip.
            Dds.PixelFormat pixelFormat = (pixelFormatVal == 0x18) ? Dds.PixelFormat._U_V : Dds.PixelFormat.RGBA;

            reader.BaseStream.Seek(0x2, SeekOrigin.Current);
            string name = reader.ReadStrFromAddress(thisPos);
            reader.BaseStream.Seek(0x4, SeekOrigin.Current);

            // The data is fetched from elsewhere in the stream and the position restored, so the
            // next entry is read right after this one.
            long prevPos = reader.BaseStream.Position;
            reader.BaseStream.Position = thisPos + dataStaticOffset;
            byte[] ddsBytes = reader.ReadBytes(dataSize);
            reader.BaseStream.Position = prevPos;

             Tpf_Entry newEntry = new Tpf_Entry(name, ddsBytes, pixelFormat);

            // A duplicate name makes Add throw, which abandons the whole parse.
            ret._textures.Add(name, newEntry);
        }
    }

    internal void Serialize(string path)
    {
        // Create truncates, so an existing longer file keeps none of its old trailing bytes.
        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            Serialize(fs);
        }
    }

    internal void Serialize(Stream stream)
    {
        // Disposing the BinaryWriter also closes stream, so the caller can't use it afterwards.
        // Offsets are absolute stream positions; they match FromStream's start-relative offsets
        // only when writing begins at position 0.
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            writer.Write(Signature);
            long filesizePos = stream.Position;
            writer.Write(0);
            writer.Write(_textures.Count);
            writer.Write((byte)0);

            byte[] bytes = new byte[] { 0x03, 0x02, 0x00 };
            writer.Write(bytes);

            List<Offsets> offsetsList = new List<Offsets>();
            // This is part of the table that we need to backfill once we have actual data.
            // In addition, the name data will be in this table, so that needs to be backfilled as well.
            foreach (KeyValuePair<string, Tpf_Entry> kv in _textures)
            {
                // Each entry takes 20 bytes: data offset, data size, a two-byte format with two
                // zero bytes, the name offset and a zero word. The three placeholder positions are
                // kept in offsets.
                Offsets offset = new Offsets();
                offsetsList.Add(offset);
                offset.Entry = kv.Value;

                offset.DataOffsetOffset = stream.Position;
                writer.Write(0);
                offset.DataSizeOffset = stream.Position;
                writer.Write(0);
                writer.Write((short)(kv.Value.PixelFormat == Dds.PixelFormat._U_V ? 0x18 : 0x5));
                writer.Write((short)0);
                offset.NameOffset = stream.Position;
                writer.Write(0);
                writer.Write(0);
            }

            for (int i = 0; i < offsetsList.Count; i++)
            {
                Offsets offset = offsetsList[i];

                // Backfilling the Name.
                int strOffset = (int)stream.Position;
                // Names are packed one after another right after the table, each as ASCII with a
                // trailing zero; characters outside ASCII are written as '?'.
                stream.Position = offset.NameOffset;
                writer.Write(strOffset);

                stream.Position = strOffset;
                writer.Write(Encoding.ASCII.GetBytes(offset.Entry.Name));
                writer.Write((byte)0x00);
            }

            // padding
            writer.Write(new byte[0x10]);

            // dataOffset marks where texture data begins, after the 16 padding bytes, and is used
            // only for the size field below.
            int dataOffset = (int)stream.Position;
            for (int i = 0; i < offsetsList.Count; i++)
            {
                Offsets offset = offsetsList[i];

                // Backfill the Data Offset
                int currentDataOffset = (int)stream.Position;
                stream.Position = offset.DataOffsetOffset;
                writer.Write(currentDataOffset);

                stream.Position = currentDataOffset;

                long startDataPos = stream.Position;
                // Reading Entry.Texture decodes any entry still held as raw bytes before it is
                // encoded again.
                byte[] ddsBytes = Dds.GetSerializingBytes(offset.Entry.Texture, offset.Entry.PixelFormat);

                writer.Write(ddsBytes);

                long dataSize = stream.Position - startDataPos;

                // Backfill Size of Data
                currentDataOffset = (int)stream.Position;
                stream.Position = offset.DataSizeOffset;
                writer.Write((int)dataSize);
                stream.Position = currentDataOffset;
            }

            // Backfill the filesize
            long eofPos = stream.Position;
            // The size field holds the length of the data section only. Example: one texture "a"
            // gives 16 + 20 + 2 + 16 = 54 as dataOffset, and 1000 DDS bytes end at 1054, so 1000
            // is written.
            int filesize = (int)stream.Position - dataOffset;
            stream.Position = filesizePos;
            writer.Write(filesize);
            stream.Position = eofPos;
        }
    }

    /// <summary>
    /// Remembers where an entry's three placeholder ints were written, so the later passes can seek
    /// back and fill them.
    /// </summary>
    private class Offsets
    {
        internal long DataOffsetOffset;
        internal long DataSizeOffset;
        internal long NameOffset;

        internal Tpf_Entry Entry;
    }
}
