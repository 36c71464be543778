/*
 * Texture source for containers stored as numbered entries inside one bnd archive, found through a
 * lookup constant and a file name. GetTextures applies stored aliases in memory to each listed
 * entry. ExtractToDir writes each entry to dir, preceded by its aliases_ copy when aliases match.
 */
using System.Collections.Generic;
using DSMapLoader;

internal class ExceptionTexture_Bnd : ExceptionTexture
{
    private readonly string _lookupConst;
    private readonly string _filename;
    /// <summary>
    /// Entry ids inside the bnd; each id yields one container and one entry, in the order given.
    /// </summary>
    private readonly int[] _ids;

    internal ExceptionTexture_Bnd(string lookupConst, string filename, params int[] ids)
    {
        _lookupConst = lookupConst;
        _filename = filename;
        _ids = ids;
    }

    internal override List<ExceptionTextureEntry> GetTextures()
    {
        List<ExceptionTextureEntry> entries = new List<ExceptionTextureEntry>();

        int index;
        string lookup = FileLookup.Lookup(_lookupConst, out index);

        Bnd _bnd = Workspace.Instance.RootArchives[index].GetFile<Bnd>(lookup + _filename);
        IEnumerable<AliasInfo> aliases = GetTextureAliases();
        for (int i = 0; i < _ids.Length; i++)
        {
            int id = _ids[i];
            Tpf tpf = _bnd.GetFile<Tpf>(id);
            foreach (AliasInfo alias in aliases)
            {
                if (tpf.HasTexture(alias.OriginalName))
                {
                    tpf.SetTextureAlias(alias.OriginalName, alias.AliasName);
                }
            }
            entries.Add(new ExceptionTextureEntry { MyTpf = tpf });
        }

        return entries;
    }

    internal override void ExtractToDir(string dir)
    {
        int index;
        string lookup = FileLookup.Lookup(_lookupConst, out index);

        Bnd _bnd = Workspace.Instance.RootArchives[index].GetFile<Bnd>(lookup + _filename);
        for (int i = 0; i < _ids.Length; i++)
        {
            int id = _ids[i];
            // Only the last path segment of the entry name is kept, so entries whose names end in
            // the same file name write to the same output file.
            string tpfName = System.IO.Path.GetFileName(_bnd.GetEntryName(id));
            Tpf tpf = _bnd.GetFile<Tpf>(id);

            ExtractAliases(tpf, tpfName, dir);

            // Example: x.tpf.dcx is written as x.tpf.
            if (System.IO.Path.GetExtension(tpfName).ToLower() == ".dcx")
                tpfName = System.IO.Path.GetFileNameWithoutExtension(tpfName);
            using (System.IO.FileStream fs = new System.IO.FileStream(System.IO.Path.Combine(dir, tpfName), System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                _bnd.SerializeEntry(id, fs);
            }
        }
    }
}
