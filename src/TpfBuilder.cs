/*
 * Collects named textures with their DDS pixel formats and turns them into a Tpf. Add appends in
 * order, and ToTpf makes a new Tpf and calls SetTexture for each entry in that order.
 */
using System.Collections.Generic;
using UnityEngine;

public class TpfBuilder {
    private List<TextureData> _textures = new List<TextureData>();

    internal void Add(TextureData data) {
        _textures.Add(data);
    }

    internal Tpf ToTpf() {
        Tpf tpf = new Tpf();
        for (int i = 0; i < _textures.Count; i++) {
            TextureData data = _textures[i];
            tpf.SetTexture(data.Name, data.Texture, data.PixelFormat);
        }
        return tpf;
    }

    /// <summary>
    /// One texture, with the name and format that SetTexture receives.
    /// </summary>
    internal class TextureData {
        internal string Name;
        internal Texture2D Texture;
        internal Dds.PixelFormat PixelFormat;

        internal TextureData(string name, Texture2D texture, Dds.PixelFormat pixelFormat) {
            Name = name;
            Texture = texture;
            PixelFormat = pixelFormat;
        }
    }
}
