/*
 * Builds a single-part archive for weapon and protector replacements when a project is exported.
 * Serialize looks up the user's mesh and texture files for the entry's file name through
 * UserDataService. It packs them with BndBuilder into one .partsbnd file under basePath and
 * returns a map from the in-archive path to that temp file. UserWeaponEntryInfo only fixes the
 * entry type to Weapon.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// An entry containing single PARTSBND parts, i.e. Weapons and Protectors
/// </summary>
internal class UserSinglePartEntryInfo : UserEntryInfo
{
    /// <summary>
    /// Prefix for the internal names of the packed files; the identifier folder and file name are
    /// appended to it.
    /// </summary>
    private const string Interroot = @"N:\FRPG\data\INTERROOT_win32\parts\";
    
    internal UserSinglePartEntryInfo(UserEntryType type, string dsPath,
                                       string fullPath)
        : base(type, dsPath, fullPath)
    {
    }

    /// <summary>
    /// Example: identifier "abc" gives the key "/parts/abc.partsbnd.dcx", mapped to
    /// basePath\abc.partsbnd.
    /// </summary>
    internal override Dictionary<string, string> Serialize(string basePath, string identifier)
    {
        string filename = Path.GetFileName(FullPath);
        UserPartPaths paths = UserDataService.Instance.GetUserPartPaths(filename);

        Dictionary<string, string> files = new Dictionary<string, string>();

        string partDsPath = string.Format("/parts/{0}.partsbnd.dcx", identifier);
        // Path.GetFileName strips any directory part of identifier, so the temp file lands
        // directly in basePath while the key keeps the identifier as given.
        string partPath = Path.Combine(basePath, Path.GetFileName(identifier) + ".partsbnd");
        files.Add(partDsPath, partPath);

        using (FileStream stream = new FileStream(partPath, FileMode.Create, FileAccess.Write))
        {
            bool hasTextures = !string.IsNullOrEmpty(paths.TexturesPath);
            if (string.IsNullOrEmpty(paths.MeshPath) || !hasTextures)
            {
                // Mesh and textures are both required; if either is missing, this throws before
                // any bytes are written.
                throw new MissingComponentException("Cannot create PARTSBND: Missing required component");
            }

            string interroot = Path.Combine(Interroot, identifier);
            BndBuilder bnd = new BndBuilder();
            // Each file is stored as interroot\identifier\identifier.ext under its numeric ID.
            bnd.Add(0xC8, Path.Combine(interroot, string.Format("{0}.flver", identifier)), paths.MeshPath);
            if (hasTextures)
            {
                bnd.Add(0x64, Path.Combine(interroot, string.Format("{0}.tpf", identifier)), paths.TexturesPath);
            }

            // The whole archive is built in memory and then written in one call.
            byte[] bytes = bnd.GetBytes();
            stream.Write(bytes, 0, bytes.Length);
        }

        return files;
    }
}

/// <summary>
/// An entry containing weapon parts.
/// </summary>
internal class UserWeaponEntryInfo : UserSinglePartEntryInfo
{
    internal UserWeaponEntryInfo(string dsPath, string fullPath)
        : base(UserEntryType.Weapon, dsPath, fullPath)
    {
    }
}
