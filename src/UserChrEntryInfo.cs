/*
 * Turns a user-supplied character into game files on disk. Serialize looks up the user's source
 * paths by the entry's file name and packs them with BndBuilder into a .chrbnd and an .anibnd
 * under basePath. When a texture pack is present, it also copies a .chrtpfbdt beside them. It
 * returns a map from each in-game path, built from identifier, to the file it wrote. The character
 * archive is built and checked before the animation archive, and either check can throw
 * MissingComponentException.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

internal class UserChrEntryInfo : UserEntryInfo {
    private const string Interroot = @"N:\FRPG\data\INTERROOT_win32\chr\";
    private const string ChrBndDir = "chr";
    private const string AniBndDir = "ani";

    internal UserChrEntryInfo(string dsPath, string fullPath)
        : base(UserEntryType.Chr, dsPath, fullPath) {
    }

    internal override Dictionary<string, string> Serialize(string basePath, string identifier) {
        string fileName = Path.GetFileName(FullPath);
        // The lookup key is only the file name of FullPath, without its folder.
        UserChrPaths pathStruct = UnitySingleton<UserDataService>.Instance.GetUserChrPaths(fileName);

        Dictionary<string, string> ret = new Dictionary<string, string>();

        // Chr
        string chrPath = Path.Combine(basePath, Path.GetFileName(identifier) + ".chrbnd");
        // The character arranges these files in no discernable pattern
        ret.Add($"/chr/{identifier}.chrbnd.dcx", chrPath);
        // FileMode.Create creates or truncates the file before the checks below, so a throw here
        // leaves it empty.
        using (FileStream chrFs = new FileStream(chrPath, FileMode.Create, FileAccess.Write)) {
            bool hasTpf = !string.IsNullOrEmpty(pathStruct.CoreTpfPath);
            bool hasTpfpack = !string.IsNullOrEmpty(pathStruct.CoreTpfbhdPath)
                && !string.IsNullOrEmpty(pathStruct.CoreTpfbdtPath);
            // Check to make sure we contain all the necessary pieces first
            // The mesh is always needed
            // We need at least a TPF or a TPF Pack
            if (string.IsNullOrEmpty(pathStruct.MeshPath)
                || (!hasTpf && !hasTpfpack)) {
                throw new MissingComponentException($"Cannot create CHRBND: Missing required component");
            }

            // With identifier c0000, the mesh is named
            // N:\FRPG\data\INTERROOT_win32\chr\c0000\c0000.flver inside the archive.
            string intChrPath = Path.Combine(Interroot, identifier);
            BndBuilder chrBuilder = new BndBuilder();
            // IDs fix each part's role: 200 mesh, 300 collision, 500 hkxpwv, 100 tpf, 800
            // texture-pack header, 700 cloth. Records are written in this Add order, not sorted by
            // ID.
            chrBuilder.Add(200, Path.Combine(intChrPath, $"{identifier}.flver"), pathStruct.MeshPath);
            if (!string.IsNullOrEmpty(pathStruct.CollisionHkxPath)) {
                chrBuilder.Add(300, Path.Combine(intChrPath, $"{identifier}.hkx"), pathStruct.CollisionHkxPath);
            }
            if (!string.IsNullOrEmpty(pathStruct.HkxpwvPath)) {
                chrBuilder.Add(500, Path.Combine(intChrPath, $"{identifier}.hkxpwv"), pathStruct.HkxpwvPath);
            }
            if (hasTpf) {
                chrBuilder.Add(100, Path.Combine(intChrPath, $"{identifier}.tpf"), pathStruct.CoreTpfPath);
            }
            if (hasTpfpack) {
                chrBuilder.Add(800, Path.Combine(intChrPath, $"{identifier}.chrtpfbhd"), pathStruct.CoreTpfbhdPath);
            }
            if (!string.IsNullOrEmpty(pathStruct.ClothHkxPath)) {
                chrBuilder.Add(700, Path.Combine(intChrPath, $"{identifier}_c.hkx"), pathStruct.ClothHkxPath);
            }

            byte[] bndBytes = chrBuilder.GetBytes();
            chrFs.Write(bndBytes, 0, bndBytes.Length);

            // Only the header file goes into the .chrbnd; the matching .chrtpfbdt is copied next
            // to it, overwriting any existing file.
            if (hasTpfpack) {
                string tpfDtPath = Path.Combine(basePath, Path.GetFileName(identifier) + ".chrtpfbdt");
                ret.Add($"/chr/{identifier}.chrtpfbdt", tpfDtPath);
                File.Copy(pathStruct.CoreTpfbdtPath, tpfDtPath, true);
            }
        }

        // Ani
        string aniPath = Path.Combine(basePath, Path.GetFileName(identifier) + ".anibnd");
        ret.Add($"/chr/{identifier}.anibnd.dcx", aniPath);
        using (FileStream aniFs = new FileStream(aniPath, FileMode.Create, FileAccess.Write)) {
            // Requires AnimListPath, SkeletonPath and at least one entry in AnimPaths.
            if (string.IsNullOrEmpty(pathStruct.AnimListPath)
                || string.IsNullOrEmpty(pathStruct.SkeletonPath)
                || pathStruct.AnimPaths.Count == 0) {
                throw new MissingComponentException($"Cannot create ANIBND: Missing required component");
            }

            BndBuilder aniBuilder = new BndBuilder();
            foreach (KeyValuePair<int, string> kvp in pathStruct.AnimPaths) {
                string fullAnimPath = kvp.Value;
                string animFileName = Path.GetFileNameWithoutExtension(fullAnimPath);
                // For a file named a01_2345, the two digits are 01 and the four are 2345, giving
                // ID int.Parse("012345") = 12345 and the name a01_2345.hkx. Names shorter than
                // eight characters make Substring throw.
                string first2 = animFileName.Substring(1, 2);
                string second4 = animFileName.Substring(4, 4);
                int id = int.Parse(first2 + second4);
                aniBuilder.Add(id, $@"N:\FRPG\data\Model\chr\{identifier}\hkxwin32\a{first2}_{second4}.hkx", fullAnimPath);
            }
            // The skeleton and the .tae take fixed IDs above the animation range, since six-digit
            // animation IDs stay at or below 999999.
            aniBuilder.Add(1000000, $@"N:\FRPG\data\Model\chr\{identifier}\hkxwin32\Skeleton.hkx", pathStruct.SkeletonPath);
            aniBuilder.Add(3000000, $@"N:\FRPG\data\Model\chr\{identifier}\taeNew\win32\{identifier}.tae", pathStruct.AnimListPath);

            byte[] bndBytes = aniBuilder.GetBytes();
            aniFs.Write(bndBytes, 0, bndBytes.Length);
        }

        return ret;
    }
}

/// <summary>
/// Source file paths for one user character, as returned by UserDataService.GetUserChrPaths;
/// Serialize treats a null or empty string as absent.
/// </summary>
internal class UserChrPaths {
    internal string MeshPath;
    internal string CoreTpfPath;
    internal string CoreTpfbhdPath;
    internal string CoreTpfbdtPath;
    internal string SkeletonPath;
    internal string AnimListPath;
    internal string CollisionHkxPath;
    internal string ClothHkxPath;
    internal string HkxpwvPath;
    internal List<string> ExtTpfPaths = new List<string>();
    internal List<string> ExtTpfbhdPaths = new List<string>();
    internal List<string> ExtTpfbdtPaths = new List<string>();
    internal Dictionary<int, string> AnimPaths = new Dictionary<int, string>();
}
