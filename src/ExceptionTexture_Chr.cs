/*
 * Texture source for one character, built from two entries of its chrbnd. Entry 100 holds a
 * container, and entry 800 holds a tpf header that is paired with a separate chrtpfbdt data file
 * found by character id. GetTextures returns up to two entries, one holding a Tpf and one holding
 * a Bhd, and ExtractToDir writes the same pieces as files. Aliases are never stored for
 * characters, so no alias handling applies here.
 */
using System.Collections.Generic;
using UnityEngine;
using DSMapLoader;

public class ExceptionTexture_Chr : ExceptionTexture
{
    private readonly string _chrId;

    internal ExceptionTexture_Chr(string chrId)
    {
        _chrId = chrId;
    }

    internal override List<ExceptionTextureEntry> GetTextures()
    {
        List<ExceptionTextureEntry> entries = new List<ExceptionTextureEntry>();

        int index;
        string lookup = FileLookup.Lookup("chr", out index);
        Bnd chrBnd = Workspace.Instance.RootArchives[index].GetFile<Bnd>(lookup + _chrId + ".chrbnd");
        // A missing chrbnd yields an empty list rather than an error.
        if (chrBnd != null)
        {
            Tpf standardTpf = chrBnd.GetFile<Tpf>(100);
            if (standardTpf != null)
                entries.Add(new ExceptionTextureEntry { MyTpf = standardTpf });

            int index2;
            string lookupTpf = FileLookup.Lookup("chrtpf", out index2);
            Bhd chrTpfBhd = chrBnd.GetFile<Bhd>(800);
            // The entry-800 header is paired with the chrtpfbdt data file located by character id
            // and returned through MyBhd, not MyTpf.
            if (chrTpfBhd != null)
            {
                // can't use Bnd.GetEntryName(), no files... let's cheat and use FileLookup
                Bhd5_FileStreamEntry chrTpfBdt = Workspace.Instance.RootArchives[index2].GetEntry(lookupTpf + _chrId + ".chrtpfbdt");
                chrTpfBhd.PairWithBinary(chrTpfBdt);

                entries.Add(new ExceptionTextureEntry { MyBhd = chrTpfBhd });
            }
        }


        return entries;
    }

    /// <summary>
    /// Logs a warning and stores nothing, so Aliases stays empty for this type.
    /// </summary>
    internal override void AddTextureAlias(string originalName, string aliasName)
    {
        UnityEngine.Debug.LogWarning("AddTextureAlias not supported for ExceptionTexture_Chr!");
    }

    internal override void ExtractToDir(string dir)
    {
        int index;
        string lookup = FileLookup.Lookup("chr", out index);
        Bnd chrBnd = Workspace.Instance.RootArchives[index].GetFile<Bnd>(lookup + _chrId + ".chrbnd");
        if (chrBnd != null)
        {
            Tpf standardTpf = chrBnd.GetFile<Tpf>(100);
            if (standardTpf != null)
            {
                string tpfName = System.IO.Path.GetFileName(chrBnd.GetEntryName(100));
                // Example: an entry named x.tpf.dcx is saved as x.tpf.
                if (System.IO.Path.GetExtension(tpfName).ToLower() == ".dcx")
                    tpfName = System.IO.Path.GetFileNameWithoutExtension(tpfName);
                using (System.IO.FileStream fs = new System.IO.FileStream(System.IO.Path.Combine(dir, tpfName), System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    chrBnd.SerializeEntry(100, fs);
                }
            }

            int index2;
            string lookupTpf = FileLookup.Lookup("chrtpf", out index2);
            Bhd chrTpfBhd = chrBnd.GetFile<Bhd>(800);
            if (chrTpfBhd != null)
            {

                // The header file takes its name from entry 800, while the data file below is
                // named from the character id plus .chrtpfbdt.
                string tpfbhdName = System.IO.Path.GetFileName(chrBnd.GetEntryName(800));
                if (System.IO.Path.GetExtension(tpfbhdName).ToLower() == ".dcx")
                    tpfbhdName = System.IO.Path.GetFileNameWithoutExtension(tpfbhdName);
                using (System.IO.FileStream fs = new System.IO.FileStream(System.IO.Path.Combine(dir, tpfbhdName), System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    chrBnd.SerializeEntry(800, fs);
                }


                // can't use Bnd.GetEntryName(), no files... let's cheat and use FileLookup
                Bhd5_FileStreamEntry chrTpfBdt = Workspace.Instance.RootArchives[index2].GetEntry(lookupTpf + _chrId + ".chrtpfbdt");
                // The data file is serialized into one byte array in memory before being written.
                byte[] chrTpfBdtBytes = chrTpfBdt.Serialize();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, _chrId + ".chrtpfbdt"), chrTpfBdtBytes);
            }
        }
    }
}
