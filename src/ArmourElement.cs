/*
 * Loads an armour part into the scene and can copy its files out under a new name. SelectArmour,
 * started as a coroutine by Select, turns the file path into a part id and fetches that part's
 * files. It caches their textures, builds a GameObject under the armour root and waits for the
 * mesh to load there. It then stores that object as DynamicData and calls back. ExtractFiles later
 * reads the part id back from DynamicData's name, so Select must have finished first. It writes
 * the part's non-texture entries, then its .tpf textures, into the user's output directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Type = System.Type;
using DSMapLoader;

/// <summary>
/// Represents any item of head/body/hand/leg armour.
/// </summary>
public class ArmourElement : ConcreteElement
{
    /// <summary>
    /// Filled by SelectArmour; null until a selection has run.
    /// </summary>
    private PartFiles _files;

    public ArmourElement(string path, string displayName, ClearDynamicDataHandler clearDynamicData) : base(path, displayName, clearDynamicData)
    {
    }

    internal PartFiles Files
    {
        get { return _files; }
    }

    internal override void Select(Action<Element> elementLoadCompleteCallback)
    {
        Workspace.Instance.StartCoroutine(SelectArmour(elementLoadCompleteCallback));
    }

    /// <summary>
    /// Selects this Armour element - loads its mesh data into the workspace and
    /// out to the Unity scene, and then calls back with itself.
    /// </summary>
    internal IEnumerator SelectArmour(Action<Element> elementLoadCompleteCallback)
    {
        string format = Localization.Get("Feedback_Loading_Armour");
        yield return Workspace.Instance.Feedback(string.Format(format, FilePath));

        // A packed name such as "x.partsbnd.dcx" has both extensions stripped to give "x"; any
        // other name loses only its last one.
        string ext = Path.GetExtension(FilePath).ToLower();
        string partId;
        if (ext == ".dcx")
        {
            partId = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(FilePath));
        }
        else
        {
            partId = Path.GetFileNameWithoutExtension(FilePath);
        }

        _files = DSFiles.Instance.GetPartDS(partId);

        // cache textures
        TextureCache.Instance.CacheTpf(_files.Textures);
        TextureCache.Instance.CacheTpfs(_files.ExtTpfs.ToArray());
        TextureCache.Instance.CacheTpfs(_files.ExtTpfbhds.ToArray());

        // The new object's name is the part id, which ExtractFiles later reads back to find the
        // source archive.
        var go = new GameObject();
        go.name = partId;
        go.transform.parent = Workspace.Instance.ArmourRoot;
        go.transform.position = Vector3.zero;
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        // Control resumes only after the mesh coroutine finishes, so the texture cache is still
        // filled while it runs.
        yield return Workspace.Instance.StartCoroutine(Workspace.Instance.MeshInterop.LoadUnityMesh(_files.Mesh, Workspace.Instance.RootArchives, go, null, true, false));
        TextureCache.Instance.ClearCache();

        // Armour carries no skeleton, so the animation list is filled with null.
        Workspace.Instance.AnimationController.PopulateAnimationList(null);
        Workspace.Instance.FocusCameraOn(go.transform);
        // Assigning DynamicData also resets the element's dirty flag, since the setter clears it.
        DynamicData = go;

        // The callback, when given, runs only after the object is built and stored.
        if (elementLoadCompleteCallback != null)
        {
            elementLoadCompleteCallback(this);
        }
    }

    /// <summary>
    /// Relies on DynamicData from an earlier Select, whose name is the part id used to locate
    /// "&lt;id&gt;.partsbnd" in the root archive that FileLookup returns.
    /// </summary>
    internal override void ExtractFiles(string customName)
    {
		string customOutDir;
		string customTmpDir;
		UserDataService.Instance.PrepareDirectoriesForUserPart(customName, out customOutDir, out customTmpDir);
        string sourcePartId = DynamicData.name;
        int rootArchive;
        string basePath = FileLookup.Lookup("parts", out rootArchive);
        var partsBnd = Workspace.Instance.RootArchives[rootArchive].GetFile<Bnd>(basePath + sourcePartId + ".partsbnd");
        string sourceBaseFileId = string.Empty;
        for (int i = 0; i < partsBnd.Entries.Count; i++)
        {
            var entry = partsBnd.Entries[i];
            if (entry.Id == 200)
            {
                sourceBaseFileId = Path.GetFileNameWithoutExtension(entry.Name);
                // A packed name such as "x.flver.dcx" loses both extensions, and the loop breaks;
                // otherwise it keeps scanning and a later entry 200 would overwrite the id.
                if (Path.GetExtension(entry.Name).ToLower() == ".dcx")
                {
                    sourceBaseFileId = Path.GetFileNameWithoutExtension(sourceBaseFileId);
                    break;
                }
            }
        }

        // Writes each non-texture entry with its base id swapped for customName, e.g.
        // "x.flver.dcx" becomes "x.flver" and then "custom.flver"; FileMode.Create overwrites
        // files already there.
        Flver mesh = null;
        for (int i = 0; i < partsBnd.Entries.Count; i++)
        {
            var entry = partsBnd.Entries[i];
            string name = Path.GetFileName(entry.Name);
            if (Path.GetExtension(name).ToLower() == ".dcx")
            {
                name = Path.GetFileNameWithoutExtension(name);
            }
            if (entry.Id == 200)
            {
                mesh = partsBnd.GetFile<Flver>(entry.Id);
            }
            string nameExt = Path.GetExtension(name).ToLower();
            if (nameExt == ".tpf")
            {
                continue;
            }
            using (var stream = new FileStream(Path.Combine(customOutDir, name.Replace(sourceBaseFileId, customName)), FileMode.Create, FileAccess.Write))
            {
                partsBnd.SerializeEntry(entry.Id, stream);
            }
        }

        // Textures are skipped above and written by this separate pass.
        ExtractTextures(rootArchive, basePath, sourceBaseFileId, sourcePartId, customName, customOutDir);
    }

    /// <summary>
    /// Reopens the same partsbnd and returns quietly if it can't be found. Only .tpf entries are
    /// written, each renamed by replacing baseName with nameFormat formatted around baseName.
    /// </summary>
    private void ExtractTextures(int rootArchive, string basePath, string baseName, string partId, string nameFormat, string outDir)
    {
        var partsBnd = Workspace.Instance.RootArchives[rootArchive].GetFile<Bnd>(basePath + partId + ".partsbnd");
        if (partsBnd == null)
        {
            return;
        }

        // With nameFormat "{0}_new" and baseName "x", partName is "x_new".
        string partName = string.Format(nameFormat, baseName);
        for (int i = 0; i < partsBnd.Entries.Count; i++)
        {
            var entry = partsBnd.Entries[i];
            string name = Path.GetFileName(entry.Name);
            if (Path.GetExtension(name).ToLower() == ".dcx")
            {
                name = Path.GetFileNameWithoutExtension(name);
            }
            string nameExt = Path.GetExtension(name).ToLower();
            if (nameExt != ".tpf")
            {
                continue;
            }
            using (var stream = new FileStream(Path.Combine(outDir, name.Replace(baseName, partName)), FileMode.Create, FileAccess.Write))
            {
                partsBnd.SerializeEntry(entry.Id, stream);
            }
        }
    }

    internal override void ApplyChanges()
    {
        throw new NotImplementedException();
    }
}
