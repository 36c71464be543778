/*
 * Base for texture sources that locate texture containers, apply name aliases to them and extract
 * them to a directory. Subclasses store aliases through AddTextureAlias first. GetTextures then
 * applies those aliases in memory, while ExtractToDir uses ExtractAliases to write a separate
 * aliases_ copy of each changed container. Aliases map alias name to original name, so one
 * original can feed many aliases.
 */
using System.Collections.Generic;

public abstract class ExceptionTexture
{
    internal abstract List<ExceptionTextureEntry> GetTextures();

    internal abstract void ExtractToDir(string dir);

    // For replacing textures.
    protected Dictionary<string, string> Aliases = new Dictionary<string, string>();

    protected class AliasInfo
    {
        internal string OriginalName, AliasName;
    }

    internal virtual void AddTextureAlias(string originalName, string aliasName)
    {
        // The dictionary is keyed by alias, so a second call with the same alias name is ignored
        // and the first original wins.
        if (!Aliases.ContainsKey(aliasName))
            Aliases.Add(aliasName, originalName);
    }

    protected IEnumerable<AliasInfo> GetTextureAliases()
    {
        List<AliasInfo> aliases = new List<AliasInfo>();

        foreach (KeyValuePair<string, string> entry in Aliases)
        {
            aliases.Add(new AliasInfo { AliasName = entry.Key, OriginalName = entry.Value });
        }

        return aliases;
    }

    // Making alias modifications is destructive, so only do it when extracting textures.
    protected void ExtractAliases(Tpf tpf, string tpfEntryName, string dir)
    {
        IEnumerable<AliasInfo> aliases = GetTextureAliases();
        bool anyChanged = false;
        foreach (AliasInfo alias in aliases)
        {
            UnityEngine.Texture2D tex = null;
            Dds.PixelFormat format = Dds.PixelFormat.RGBA;
            // Only aliases whose original texture exists in the container are copied; when none
            // match, no file is written.
            if (tpf.TryGetTexture(alias.OriginalName, out tex, out format))
            {
                tpf.SetTexture(alias.AliasName, tex, format);
                anyChanged = true;
            }
        }

        if (anyChanged)
        {
            // Example: an entry name "\x.tpf.dcx" is trimmed to x.tpf.dcx, loses .dcx, and is
            // saved as aliases_x.tpf in dir.
            string filename = System.IO.Path.GetFileName(tpfEntryName.TrimStart('\\'));
            if (filename.ToLower().EndsWith(".dcx"))
                filename = System.IO.Path.GetFileNameWithoutExtension(filename);
            string outputName = System.IO.Path.Combine(dir, string.Format("aliases_{0}", filename));
            using (System.IO.FileStream fs = new System.IO.FileStream(outputName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                tpf.Serialize(fs);
            }
        }
    }
}

// Class for identifying where to add a texture alias associated with an exception texture.
internal class ExceptionTextureEntry
{
    internal Tpf MyTpf;
    internal Bhd MyBhd;
}
