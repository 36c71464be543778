/*
 * Holds one texture either as raw DDS bytes from a parsed archive or as a ready Texture2D. The
 * Texture getter decodes the bytes with the stored format on first access, caches the result and
 * drops the bytes.
 */
using System;
using System.IO;
using UnityEngine;

public class Tpf_Entry
{
    public string Name;

    private Byte[] _bytes;
    private Texture2D _texture;

    internal Tpf_Entry(string name, Byte[] bytes, Dds.PixelFormat pixelFormat)
    {
        this.Name = name;
        this._bytes = bytes;
        this.PixelFormat = pixelFormat;
    }

    internal Tpf_Entry(string name, Texture2D texture, Dds.PixelFormat pixelFormat)
    {
        this.Name = name;
        this._texture = texture;
        this.PixelFormat = pixelFormat;
    }

    public Texture2D Texture
    {
        get
        {
            // If Texture was set to null after the bytes were dropped, this read passes null to
            // MemoryStream, which throws.
            if(_texture == null) {
                using (MemoryStream ms = new MemoryStream(_bytes))
                {
                    _texture = Dds.ParseStream(ms, PixelFormat).Texture;
                    _bytes = null;
                }
            }

            return _texture;
        }
        set
        {
            _texture = value;
        }
    }

    public Dds.PixelFormat PixelFormat { get; private set; }
}
