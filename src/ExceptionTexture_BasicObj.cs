/*
 * Gathers the texture containers referenced by one map object's model materials from the four
 * tpfbhd/tpfbdt archive pairs of a zone. GetTextures and ExtractToDir repeat the same steps: open
 * and pair the four archives, collect texture names from a fixed set of material parameters,
 * reduce each name to a bare stem and look up the stem's .tpf.dcx entry with and without a leading
 * backslash. GetTextures applies stored aliases in memory and keeps the first match per name;
 * ExtractToDir writes every match, plus an aliases_ copy when aliases apply.
 */
using System.Collections.Generic;
using DSMapLoader;

public class ExceptionTexture_BasicObj : ExceptionTexture
{
    private readonly Flver _flver;
    private readonly string _zoneId;

    internal ExceptionTexture_BasicObj(Flver flver, string zoneId)
    {
        _flver = flver;
        _zoneId = zoneId;
    }

    internal override List<ExceptionTextureEntry> GetTextures()
    {
        List<ExceptionTextureEntry> entries = new List<ExceptionTextureEntry>();

        int index;
        string mapTpfArchivePath = FileLookup.Lookup("maptpf", out index);
        // The zone's textures are split across archive pairs numbered _0000 to _0003, and each
        // header is paired with its data file before use; for example, zone m10 gives
        // m10/m10_0000.tpfbhd with m10/m10_0000.tpfbdt.
        Bhd[] bhds = new Bhd[4];
        for (int i = 0; i < 4; i++)
        {
            Bhd tpfBhd = Workspace.Instance.RootArchives[index].GetFile<Bhd>(
                string.Format(
                "{0}{1}/{1}_000{2}.tpfbhd",
                mapTpfArchivePath, _zoneId, i
                ));
            Bhd5_FileStreamEntry tpfBdt = Workspace.Instance.RootArchives[index].GetEntry(
                string.Format(
                "{0}{1}/{1}_000{2}.tpfbdt",
                mapTpfArchivePath, _zoneId, i
                ));
            tpfBhd.PairWithBinary(tpfBdt);
            bhds[i] = tpfBhd;
        }

        List<string> texNames = new List<string>();
        for (int i = 0; i < _flver.MaterialParameters.Length; i++)
        {
            Flver_MaterialParameter mtdParam = _flver.MaterialParameters[i];
            // Only these parameter names hold texture paths; other parameters are skipped, and a
            // texture named by two parameters is listed twice.
            switch (mtdParam.Name)
            {
                case "g_Diffuse":
                case "g_Diffuse_2":
                case "g_DetailDiffuse":
                case "g_Bumpmap":
                case "g_Bumpmap_2":
                case "g_DetailBumpmap":
                case "g_Specular":
                case "g_Lightmap":
                    if (!string.IsNullOrEmpty(mtdParam.Value)) // e.g., g_Lightmap is sometimes empty.
                        texNames.Add(mtdParam.Value);
                    break;
            }
        }

        IEnumerable<AliasInfo> aliases = GetTextureAliases();

        for (int i = 0; i < texNames.Count; i++)
        {
            string texName = texNames[i];

            // Example: a path ending in wall_01.tga.dds loses .dds here and .tga in the second
            // pass, giving wall_01.
            string sanitizedName = System.IO.Path.GetFileNameWithoutExtension(texName);
            if (sanitizedName.IndexOf(".") != -1) // Required because some textures (e.g. m15_00_00_00) don't specify .tga before .dds, so Path.GetFileNameWithoutExtension didn't cover it.
                sanitizedName = System.IO.Path.GetFileNameWithoutExtension(sanitizedName);

            string texArchiveName = sanitizedName + ".tpf.dcx";
            string texArchiveNameBkSlash = "\\" + sanitizedName + ".tpf.dcx";
            // Archives are searched from _0000 to _0003 and the search stops at the first archive
            // holding the container, so a name present in two archives uses the lower-numbered
            // one.
            for (int k = 0; k < bhds.Length; k++)
            {
                Bhd bhd = bhds[k];
                Tpf tpf = bhd.GetFile<Tpf>(texArchiveName);
                if (tpf == null)
                    tpf = bhd.GetFile<Tpf>(texArchiveNameBkSlash);

                if (tpf != null)
                {
                    // Aliases are applied only to textures already in this container, and each
                    // container found adds one entry even when no alias matches.
                    foreach (AliasInfo alias in aliases)
                    {
                        if (tpf.HasTexture(alias.OriginalName))
                        {
                            tpf.SetTextureAlias(alias.OriginalName, alias.AliasName);
                        }
                    }
                    entries.Add(new ExceptionTextureEntry { MyTpf = tpf });
                    break;
                }
            }
        }

        return entries;
    }

    /// <summary>
    /// Repeats the archive pairing and name collection of GetTextures, but writes files instead of
    /// returning entries.
    /// </summary>
    internal override void ExtractToDir(string dir)
    {
        int index;
        string mapTpfArchivePath = FileLookup.Lookup("maptpf", out index);

        Bhd[] bhds = new Bhd[4];
        for (int i = 0; i < 4; i++)
        {
            Bhd tpfBhd = Workspace.Instance.RootArchives[index].GetFile<Bhd>(
                string.Format(
                "{0}{1}/{1}_000{2}.tpfbhd",
                mapTpfArchivePath, _zoneId, i
                ));
            Bhd5_FileStreamEntry tpfBdt = Workspace.Instance.RootArchives[index].GetEntry(
                string.Format(
                "{0}{1}/{1}_000{2}.tpfbdt",
                mapTpfArchivePath, _zoneId, i
                ));
            tpfBhd.PairWithBinary(tpfBdt);
            bhds[i] = tpfBhd;
        }

        List<string> texNames = new List<string>();
        for (int i = 0; i < _flver.MaterialParameters.Length; i++)
        {
            Flver_MaterialParameter mtdParam = _flver.MaterialParameters[i];
            switch (mtdParam.Name)
            {
                case "g_Diffuse":
                case "g_Diffuse_2":
                case "g_DetailDiffuse":
                case "g_Bumpmap":
                case "g_Bumpmap_2":
                case "g_DetailBumpmap":
                case "g_Specular":
                case "g_Lightmap":
                    if (!string.IsNullOrEmpty(mtdParam.Value)) // e.g., g_Lightmap is sometimes empty.
                        texNames.Add(mtdParam.Value);
                    break;
            }
        }

        IEnumerable<AliasInfo> aliases = GetTextureAliases();

        for (int i = 0; i < texNames.Count; i++)
        {
            string texName = texNames[i];

            string sanitizedName = System.IO.Path.GetFileNameWithoutExtension(texName);
            if (sanitizedName.IndexOf(".") != -1) // Required because some textures (e.g. m15_00_00_00) don't specify .tga before .dds, so Path.GetFileNameWithoutExtension didn't cover it.
                sanitizedName = System.IO.Path.GetFileNameWithoutExtension(sanitizedName);

            string texArchiveName = sanitizedName + ".tpf.dcx";
            string texArchiveName2 = "\\" + sanitizedName + ".tpf.dcx";

            // Unlike GetTextures, this loop does not stop at a match, so every archive holding the
            // container writes it, and a later archive overwrites an earlier file of the same name
            // in dir.
            for (int k = 0; k < bhds.Length; k++)
            {
                Bhd bhd = bhds[k];
                Bhd_EntryBase bhdEntry;
                if (!bhd.TryGetEntry(texArchiveName, out bhdEntry))
                    bhd.TryGetEntry(texArchiveName2, out bhdEntry);

                if (bhdEntry == null)
                    continue;

                Tpf tpf = bhd.GetFile<Tpf>(bhdEntry);
                // ExtractAliases writes its modified copy to a separate aliases_ file, while the
                // plain file below comes from bhd.SerializeEntry.
                ExtractAliases(tpf, bhdEntry.Name, dir);
                string tpfName = bhdEntry.Name.TrimStart('\\');
                // Example: entry "\wall_01.tpf.dcx" is saved as wall_01.tpf.
                if (tpfName.ToLower().EndsWith(".dcx"))
                    tpfName = System.IO.Path.GetFileNameWithoutExtension(tpfName);
                string outputPath = System.IO.Path.Combine(dir, tpfName);
                using (System.IO.FileStream fs = new System.IO.FileStream(outputPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    bhd.SerializeEntry(bhdEntry, fs);
                }
            }
        }
    }
}
