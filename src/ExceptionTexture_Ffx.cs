/*
 * Texture source for a single container stored at one entry of an effect bnd whose name is
 * FRPG_SfxBnd_ plus a given name. GetTextures applies stored aliases to it in memory and returns
 * it as one entry. ExtractToDir writes it to dir, together with an aliases_ copy when aliases
 * match.
 */
using System.Collections.Generic;
using DSMapLoader;

public class ExceptionTexture_Ffx : ExceptionTexture
{
    private string _bndName;
    private int _entryId;

    internal ExceptionTexture_Ffx(string bndName, int entryId)
    {
        _bndName = bndName;
        _entryId = entryId;
    }

    // Path: \\dvdbnd0.bdt;action/data1/asset/sfx/particle/FRPG_SfxBnd_f011.ffxbnd.dcx;\asset\common\spcA_sfx_lig\#7\spcA_sfx_lig_lp_0760.tpf"
    internal override List<ExceptionTextureEntry> GetTextures()
    {
        List<ExceptionTextureEntry> entries = new List<ExceptionTextureEntry>();

        int index;
        string ffxFolder = FileLookup.Lookup("ffxbnd", out index);

        Bnd ffx = Workspace.Instance.RootArchives[index].GetFile<Bnd>(string.Format("{0}FRPG_SfxBnd_{1}.ffxbnd", ffxFolder, _bndName));
        Tpf tpf = ffx.GetFile<Tpf>(_entryId);
        // Aliases are applied only to textures the container already holds.
        foreach (AliasInfo alias in GetTextureAliases())
        {
            if (tpf.HasTexture(alias.OriginalName))
            {
                tpf.SetTextureAlias(alias.OriginalName, alias.AliasName);
            }
        }

        entries.Add(new ExceptionTextureEntry { MyTpf = tpf });

        return entries;
    }

    internal override void ExtractToDir(string dir)
    {
        int index;
        string ffxFolder = FileLookup.Lookup("ffxbnd", out index);

        Bnd ffx = Workspace.Instance.RootArchives[index].GetFile<Bnd>(string.Format("{0}FRPG_SfxBnd_{1}.ffxbnd", ffxFolder, _bndName));
        Tpf tpf = ffx.GetFile<Tpf>(_entryId);
        // Only extraction checks for a missing container; when it is absent, nothing is written.
        if (tpf != null)
        {
            string tpfName = ffx.GetEntryName(_entryId);
            ExtractAliases(tpf, tpfName, dir);
            // The entry name may hold a path, so only its file name is used, with a trailing .dcx
            // removed; x.tpf.dcx becomes x.tpf.
            string tpfFilename = System.IO.Path.GetFileName(tpfName);
            if (tpfFilename.ToLower().EndsWith(".dcx"))
                tpfFilename = System.IO.Path.GetFileNameWithoutExtension(tpfFilename);
            using (System.IO.FileStream fs = new System.IO.FileStream(System.IO.Path.Combine(dir, tpfFilename), System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                ffx.SerializeEntry(_entryId, fs);
            }
        }
    }
}
