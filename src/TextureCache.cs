using System.Collections.Generic;
using UnityEngine;
public class TextureCache : UnitySingleton<TextureCache>
{
    // The default texture for models if a texture in one of the material slots cannot be loaded
    [SerializeField] private Texture2D _defaultTexture;
    // Default bump map texture for models
    [SerializeField] internal Texture2D _defaultBumpmapTexture;

    // Keeps track of which texture archives are open so that they are not opened multiple times
    private readonly object _padlock = new object();
    /// <summary>
    /// Searched in insertion order, so the first pack holding a name wins.
    /// </summary>
    private readonly List<Tpf> _cachedTpfs = new List<Tpf>();

    internal Texture2D DefaultTexture
    {
        get
        {
            return this._defaultTexture;
        }
    }

    internal Texture2D DefaultBumpmapTexture
    {
        get
        {
            return this._defaultBumpmapTexture;
        }
    }

    internal void CacheTpf(Tpf tpf)
    {
        if (tpf == null) return;

        lock (this._padlock)
        {
            if (!this._cachedTpfs.Contains(tpf))
            {
                this._cachedTpfs.Add(tpf);
            }
        }
    }

    internal void CacheTpfs(Tpf[] tpfs)
    {
        if (tpfs == null) return;
        for (var i = 0; i < tpfs.Length; i++)
        {
            this.CacheTpf(tpfs[i]);
        }
    }

    /// <summary>
    /// No null check here, unlike the Tpf overloads; a null archive or null array element throws.
    /// </summary>
    internal void CacheTpfs(Bhd tpfArchive)
    {
        for (var i = 0; i < tpfArchive.Files.Count; i++)
        {
            var archiveFile = tpfArchive.Files[i];
            var tpf = tpfArchive.GetFile<Tpf>(archiveFile.Name);
            this.CacheTpf(tpf);
        }
    }

    internal void CacheTpfs(Bhd[] tpfArchives)
    {
        for (var i = 0; i < tpfArchives.Length; i++)
        {
            var tpfArchive = tpfArchives[i];
            this.CacheTpfs(tpfArchive);
        }
    }

    internal void ClearCache()
    {
        lock (this._padlock)
        {
            this._cachedTpfs.Clear();
        }
    }

    internal Texture2D GetTexture(string textureName)
    {
        if (string.IsNullOrEmpty(textureName)) return null;

        lock (this._padlock)
        {
            for (var i = 0; i < this._cachedTpfs.Count; i++)
            {
                var tpf = this._cachedTpfs[i];
                Texture2D tex;
                if (tpf.TryGetTexture(textureName, out tex))
                {
                    return tex;
                }
            }
        }

        // At this point, no texture archive contained the passed in texture name
        Debug.LogWarning(string.Format("Unable to find texture: \"{0}\", mesh may not render correctly", textureName));

        // Return a default texture so that the mesh doesn't render completely white
        return textureName.EndsWith("_n") ? _defaultBumpmapTexture : _defaultTexture;
    }
}
