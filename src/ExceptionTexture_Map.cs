/*
 * Texture source for map textures, working in one of two modes chosen by the constructor. With
 * only a zone id it uses the zone's single _9999.tpf. With a map id and texture names it opens
 * that map's tpfbhd/tpfbdt pair and takes each named container. GetTextures applies stored aliases
 * in memory, and ExtractToDir writes each container and its aliases_ copy to dir.
 */
using System.Collections.Generic;
using System.IO;
using DSMapLoader;

public class ExceptionTexture_Map : ExceptionTexture
{
    private readonly string _zoneId;
    private readonly string _mapId;
    /// <summary>
    /// Null when built from a zone id alone; _mapId is null then too, which selects the _9999 mode.
    /// </summary>
    private readonly string[] _textureNames;

    internal ExceptionTexture_Map(string zoneId)
    {
        _zoneId = zoneId;
    }

    internal ExceptionTexture_Map(string mapId, params string[] textureNames)
    {
        // The zone id is the first three characters of the map id, e.g. m10_00_00_00 gives m10.
        _zoneId = mapId.Substring(0, 3);
        _mapId = mapId;
        _textureNames = textureNames;
    }

    internal override List<ExceptionTextureEntry> GetTextures()
    {
        List<ExceptionTextureEntry> entries = new List<ExceptionTextureEntry>();
        IEnumerable<AliasInfo> aliases = GetTextureAliases();

        int index;
        string lookup = FileLookup.Lookup("maptpf", out index);

        // A null map id selects the zone-wide container; e.g. zone m10 reads m10/m10_9999.tpf
        // under the maptpf lookup path.
        if (_mapId == null)
        {
            // standard _9999 behavior:
            Tpf _9999 = Workspace.Instance.RootArchives[index].GetFile<Tpf>(string.Format("{0}{1}/{1}_9999.tpf", lookup, _zoneId));
            foreach (AliasInfo alias in aliases)
            {
                if (_9999.HasTexture(alias.OriginalName))
                {
                    _9999.SetTextureAlias(alias.OriginalName, alias.AliasName);
                }
            }
            entries.Add(new ExceptionTextureEntry { MyTpf = _9999 });
        }
        else
        {
            string mapPrefix = string.Format("{0}{1}/{2}", lookup, _zoneId, _mapId);
            Bhd mapTpf = Workspace.Instance.RootArchives[index].GetFile<Bhd>(mapPrefix + ".tpfbhd");
            Bhd5_FileStreamEntry mapTpfBdt = Workspace.Instance.RootArchives[index].GetEntry(mapPrefix + ".tpfbdt");
            // The header is paired with its data file before containers are fetched from it, and
            // one entry is added per requested name, in order.
            mapTpf.PairWithBinary(mapTpfBdt);
            for (int i = 0; i < _textureNames.Length; i++)
            {
                Tpf t = mapTpf.GetFile<Tpf>(_textureNames[i]);
                foreach (AliasInfo alias in aliases)
                {
                    if (t.HasTexture(alias.OriginalName))
                    {
                        t.SetTextureAlias(alias.OriginalName, alias.AliasName);
                    }
                }
                entries.Add(new ExceptionTextureEntry { MyTpf = t });
            }
        }

        return entries;
    }

    internal override void ExtractToDir(string dir)
    {
        int index;
        string lookup = FileLookup.Lookup("maptpf", out index);

        // for now, massive assumptions for when tpfbhd exists and when its a single tpf...
        if (_mapId == null)
        {
            string tpfName = string.Format("{0}_9999.tpf", _zoneId);
            Tpf _9999 = Workspace.Instance.RootArchives[index].GetFile<Tpf>(string.Format("{0}{1}/{2}", lookup, _zoneId, tpfName));
            // The name passed here is the bare file name, so the alias copy is named aliases_
            // followed by the zone id and _9999.tpf.
            ExtractAliases(_9999, tpfName, dir);
            // ExtractAliases changes this same Tpf object before this call, so the main file also
            // carries any alias textures it added.
            _9999.Serialize(System.IO.Path.Combine(dir, string.Format("{0}_9999.tpf", _zoneId)));
        }
        else
        {
            string mapPrefix = string.Format("{0}{1}/{2}", lookup, _zoneId, _mapId);
            Bhd mapTpf = Workspace.Instance.RootArchives[index].GetFile<Bhd>(mapPrefix + ".tpfbhd");
            Bhd5_FileStreamEntry mapTpfBdt = Workspace.Instance.RootArchives[index].GetEntry(mapPrefix + ".tpfbdt");
            mapTpf.PairWithBinary(mapTpfBdt);
            for (int i = 0; i < _textureNames.Length; i++)
            {
                Tpf t = mapTpf.GetFile<Tpf>(_textureNames[i]);
                // Only the file name part of the requested name is kept, with a trailing .dcx
                // removed.
                string tFilename = Path.GetFileName(_textureNames[i]);
                if (tFilename.ToLower().EndsWith(".dcx"))
                    tFilename = Path.GetFileNameWithoutExtension(tFilename);
                ExtractAliases(t, tFilename, dir);

                // Saved under the name its alias copy takes after "aliases_", a leading backslash
                // dropped as ExtractAliases drops it.
                t.Serialize(System.IO.Path.Combine(dir, tFilename.TrimStart('\\')));
            }
        }
    }
}
