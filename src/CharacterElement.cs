/*
 * Loads a game character into the scene for viewing. SelectCharacter, started by Select, resolves
 * the character id from the file path and fetches its files. It caches any core and external
 * textures, then creates a root object under the entities root. A skeleton and animations are
 * prepared on that root, unless the character is excluded or has no skeleton, before the mesh is
 * loaded against it. Afterwards the skeleton is reparented and the animation list is filled.
 * ClearDynamicData drops the fetched files as well as the scene object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = System.Object;
using DSMapLoader;

/// <summary>
/// Represents an in-game character.
/// </summary>
public class CharacterElement : ConcreteElement
{
    /// <summary>
    /// Set by SelectCharacter and reset to null by ClearDynamicData.
    /// </summary>
    private ChrFiles _files;

    public CharacterElement(string path, string displayName, ClearDynamicDataHandler clearDynamicData) : base(path, displayName, clearDynamicData)
    {
    }

    internal ChrFiles Files
    {
        get { return _files; }
    }

    internal override bool AllowEdit
    {
        get { return false; }
    }

    internal override void Select(Action<Element> elementLoadCompleteCallback)
    {
        Workspace.Instance.StartCoroutine(SelectCharacter(elementLoadCompleteCallback));
    }

    /// <summary>
    /// Selects this Character element - loads its mesh data into the workspace and
    /// out to the Unity scene, and then calls back with itself.
    /// </summary>
    internal IEnumerator SelectCharacter(Action<Element> elementLoadCompleteCallback)
    {
        string format = Localization.Get("Feedback_Loading_Character");
        yield return Workspace.Instance.Feedback(string.Format(format, FilePath));

        // "c1234.chrbnd.dcx" would give "c1234"; an unpacked name loses only its single extension.
        string ext = Path.GetExtension(FilePath).ToLower();
        string chrId;
        if (ext == ".dcx")
        {
            chrId = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(FilePath));
        }
        else
        {
            chrId = Path.GetFileNameWithoutExtension(FilePath);
        }

        _files = DSFiles.Instance.GetChrDS(chrId);
        // cache textures
        if (_files.CoreTpf != null)
        {
            TextureCache.Instance.CacheTpf(_files.CoreTpf);
        }
        if (_files.CoreTpfbhd != null)
        {
            TextureCache.Instance.CacheTpfs(_files.CoreTpfbhd);
        }
        TextureCache.Instance.CacheTpfs(_files.ExtTpfs.ToArray());
        TextureCache.Instance.CacheTpfs(_files.ExtTpfbhds.ToArray());

        var go = new GameObject();
        go.name = chrId;
        // The object's name is the character id, which PrepareSkeleton compares against its
        // exclusion list.
        go.transform.parent = Workspace.Instance.EntitiesRoot;
        go.transform.position = Vector3.zero;
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        // The skeleton is built before the mesh so the loader can bind to it; ReparentSkeleton
        // runs only after the mesh exists and only when a skeleton was made.
        var animation = PrepareSkeleton(_files, go);
        yield return Workspace.Instance.StartCoroutine(Workspace.Instance.MeshInterop.LoadUnityMesh(_files.Mesh, Workspace.Instance.RootArchives, go, animation, true, false));
        if (animation != null)
        {
            animation.ReparentSkeleton();
        }
        // Textures are needed only during the mesh load, so the cache is emptied once it
        // completes.
        TextureCache.Instance.ClearCache();

        Workspace.Instance.AnimationController.PopulateAnimationList(animation);
        Workspace.Instance.FocusCameraOn(go.transform);
        DynamicData = go;

        if (elementLoadCompleteCallback != null)
        {
            elementLoadCompleteCallback(this);
        }
    }

    /// <summary>
    /// Returns null for excluded ids or when the files have no skeleton. Otherwise it adds a
    /// UnityAnimation to the root, gives it the animations and then builds the bones from the
    /// skeleton file.
    /// </summary>
    private UnityAnimation PrepareSkeleton(ChrFiles filesChr, GameObject loadedMeshRoot)
    {
        // Character models and Ride HKX files are out of phase somehow.
        // No animations are displayed for these characters.
        if (loadedMeshRoot.name == "c3290" ||
            loadedMeshRoot.name == "c2511" ||
            loadedMeshRoot.name == "c2861" ||
            loadedMeshRoot.name == "c2921" ||
            loadedMeshRoot.name == "c4095" ||
            loadedMeshRoot.name == "c4145" ||
            loadedMeshRoot.name == "c4115" ||
            loadedMeshRoot.name == "c4530" ||
            loadedMeshRoot.name == "c5362")
        {
            return null;
        }

        UnityAnimation animation = null;
        if (filesChr.Skeleton != null)
        {
            animation = loadedMeshRoot.AddComponent<UnityAnimation>();
            animation.SetAnimations(filesChr.Anims);
            animation.GenerateSkeleton(filesChr.Skeleton.Skeleton);
        }
        return animation;
    }

    /// <summary>
    /// Files are dropped before the base call clears DynamicData and runs the cleanup handler.
    /// </summary>
    internal override void ClearDynamicData()
    {
        _files = null;
        base.ClearDynamicData();
    }

    internal override void ExtractFiles(string customName)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Runs two passes over the chrbnd. The first takes the name of entry 200 minus its extension
    /// as baseName, stripping one more when that leaves ".dcx"; a later entry 200 overrides an
    /// earlier one. The second copies .tpf and .chrtpfbhd entries, renamed through nameFormat.
    /// </summary>
    private void ExtractTextures(ChrPath path, string chrId, string nameFormat, string outDir)
    {
        var chrBnd = Workspace.Instance.RootArchives[path.RootArchive].GetFile<Bnd>(path.BasePath + chrId + ".chrbnd");
        if (chrBnd == null)
        {
            return;
        }

        string baseName = string.Empty;
        for (int i = 0; i < chrBnd.Entries.Count; i++)
        {
            var entry = chrBnd.Entries[i];
            if (entry.Id == 200)
            {
                baseName = Path.GetFileNameWithoutExtension(entry.Name);
                if (Path.GetExtension(baseName).ToLower() == ".dcx")
                {
                    baseName = Path.GetFileNameWithoutExtension(baseName);
                }
            }
        }
        string chrName = string.Format(nameFormat, baseName);
        string bdtName = string.Empty;
        for (int i = 0; i < chrBnd.Entries.Count; i++)
        {
            var entry = chrBnd.Entries[i];
            string name = Path.GetFileName(entry.Name);
            if (Path.GetExtension(name).ToLower() == ".dcx")
            {
                name = Path.GetFileNameWithoutExtension(name);
            }
            string nameExt = Path.GetExtension(name).ToLower();
            if (nameExt != ".tpf" && nameExt != ".chrtpfbhd")
            {
                continue;
            }
            // A texture header means its paired .chrtpfbdt data file lives beside the chrbnd in
            // the same root archive, so its path is noted for copying once the loop ends.
            if (nameExt == ".chrtpfbhd")
            {
                bdtName = path.BasePath + chrId + ".chrtpfbdt";
            }
            using (var stream = new FileStream(Path.Combine(outDir, name.Replace(baseName, chrName)), FileMode.Create, FileAccess.Write))
            {
                chrBnd.SerializeEntry(entry.Id, stream);
            }
        }
        // The data file is saved under the new character name, e.g. chrName "x_new" gives
        // "x_new.chrtpfbdt".
        if (!string.IsNullOrEmpty(bdtName))
        {
            var bdtEntry = Workspace.Instance.RootArchives[path.RootArchive].GetEntry(bdtName);
            var bdtBytes = bdtEntry.Serialize();
            using (var bdtStream = new FileStream(Path.Combine(outDir, chrName + ".chrtpfbdt"), FileMode.Create, FileAccess.Write))
            {
                bdtStream.Write(bdtBytes, 0, bdtBytes.Length);
            }
        }
    }

    internal override void ApplyChanges()
    {
        throw new NotImplementedException();
    }
}
