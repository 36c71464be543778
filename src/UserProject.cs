using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// A user project holding file replacements
/// </summary>
internal class UserProject
{
    internal string Name = null;
    /// <summary>
    /// Keyed by DS path, with at most one replacement per path. ChangeReplacement keeps each key
    /// equal to its info's DSPath.
    /// </summary>
    private readonly Dictionary<string, UserEntryInfo> _replacements = new Dictionary<string, UserEntryInfo>();

    public UserProject() : base() { }

    /// <summary>
    /// Gets each file replacement info in this project
    /// </summary>
    internal IEnumerable<UserEntryInfo> Replacements
    {
        get { return _replacements.Values; }
    }

    /// <summary>
    /// Determines whether this project has user replacement info for the specified entry
    /// </summary>
    internal bool HasReplacement(string dsPath)
    {
        return _replacements.ContainsKey(dsPath);
    }

    /// <summary>
    /// If this project has user replacement info for the specified entry, returns it in entry, otherwise null
    /// </summary>
    internal bool TryGetReplacement(string dsPath, out UserEntryInfo entry)
    {
        return _replacements.TryGetValue(dsPath, out entry);
    }

    /// <summary>
    /// Adds a new file replacement for the specified entry
    /// </summary>
    internal void AddReplacement(UserEntryInfo.UserEntryType entryType, string dsPath, string fullPath)
    {
        // A duplicate path throws instead of overwriting. A stream that lists the same DS path
        // twice therefore makes Deserialize throw partway through.
        if (_replacements.ContainsKey(dsPath))
        {
            throw new System.InvalidOperationException(string.Format("Project {0} already has a replacement for {1}",
                                                                     Name, dsPath));
        }
        switch (entryType)
        {
            case UserEntryInfo.UserEntryType.Chr:
                _replacements[dsPath] = new UserChrEntryInfo(dsPath, fullPath);
                return;
            case UserEntryInfo.UserEntryType.Obj:
                _replacements[dsPath] = new UserObjEntryInfo(dsPath, fullPath);
                return;
            case UserEntryInfo.UserEntryType.Weapon:
                _replacements[dsPath] = new UserWeaponEntryInfo(dsPath, fullPath);
                return;
            case UserEntryInfo.UserEntryType.Armour:
                _replacements[dsPath] = new UserArmourEntryInfo(dsPath, fullPath);
                return;
        }

        // An unhandled entry type only logs an error and adds nothing, so callers get no exception
        // and no replacement.
        Debug.LogError(string.Format("Attempted to add unimplemented UserEntry replacement: {0}", entryType));
    }

    /// <summary>
    /// Changes a replacement to a newly specified DS path, default or user-added path replaced with user-added path
    /// </summary>
    /// <param name="existingDsPath">The default or current user-added path that the replacement info should be found under</param>
    /// <param name="newDsPath">The new user-added path to re-assign the replacement to</param>
    internal void ChangeReplacement(string existingDsPath, string newDsPath)
    {
        if (!_replacements.ContainsKey(existingDsPath))
            throw new System.ArgumentOutOfRangeException("existingDsPath");

        // The key and DSPath must change together. If newDsPath is already a key, the indexer
        // overwrites that replacement.
        UserEntryInfo info = _replacements[existingDsPath];
        _replacements.Remove(existingDsPath);
        info.DSPath = newDsPath;
        _replacements[newDsPath] = info;
    }

    /// <summary>
    /// Deserializes from the specified stream
    /// </summary>
    internal void Deserialize(Stream stream)
    {
        // Disposing the reader also closes the stream passed in.
        using (BinaryReader reader = new BinaryReader(stream))
        {
            // The layout must match Serialize: an int32 count, then for each entry an int32 type,
            // a length-prefixed DS path and a length-prefixed file name.
            int numEntries = reader.ReadInt32();
            for (int i = 0; i < numEntries; i++)
            {
                UserEntryInfo.UserEntryType entryType = (UserEntryInfo.UserEntryType)reader.ReadInt32();
                string dsPath = reader.ReadString();
                string fileName = reader.ReadString();
                // Only a file name is stored, so the directory of its type is supplied again at load time.
                string path = Path.Combine(entryType == UserEntryInfo.UserEntryType.Chr ? UserDataService.ChrsPath : entryType == UserEntryInfo.UserEntryType.Obj ? UserDataService.ObjsPath : UserDataService.PartsPath, fileName);

                AddReplacement(entryType, dsPath, path);
            }
        }
    }

    /// <summary>
    /// Serializes to the specified stream
    /// </summary>
    internal void Serialize(Stream stream)
    {
        // Disposing the writer also closes the stream passed in.
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            writer.Write(_replacements.Count);

            foreach (KeyValuePair<string, UserEntryInfo> pair in _replacements)
            {
                writer.Write((int)pair.Value.EntryType);
                writer.Write(pair.Key);
                // The directory is dropped. Deserialize rebuilds the path from the
                // name alone.
                writer.Write(Path.GetFileName(pair.Value.FullPath));
            }
        }
    }

    /// <summary>
    /// Copies the user-added replacement files to temporary locations under basePath
    /// </summary>
    internal Dictionary<string, string> SerializeTempFiles(string basePath)
    {
        Dictionary<string, string> temps = new Dictionary<string, string>();
        foreach (KeyValuePair<string, UserEntryInfo> rep in _replacements)
        {
            // For "/x/a.b.dcx" this gives "a.b" with extension ".dcx", and the second strip below
            // leaves "a".
            string identifier = Path.GetFileNameWithoutExtension(rep.Key);
            string ext = Path.GetExtension(rep.Key);
            // Lower-casing lets ".DCX" match as well.
            ext = ext == null ? null : ext.ToLower();
            if (ext == ".dcx")
            {
                identifier = Path.GetFileNameWithoutExtension(identifier);
            }
            Dictionary<string, string> repTemps = rep.Value.Serialize(basePath, identifier);
            foreach (KeyValuePair<string, string> repTemp in repTemps)
            {
                // Add throws if two replacements produce the same game path.
                temps.Add(repTemp.Key, repTemp.Value);
            }
        }

        return temps;
    }
}
