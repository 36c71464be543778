/*
 * Represents one weapon part in the workspace. Selecting it loads the part's files, caches their
 * textures, builds the mesh under the workspace's weapon root and keeps the result as DynamicData.
 * Loading runs as a coroutine on the Workspace singleton, and the callback fires only after the
 * mesh coroutine has finished. ExtractFiles copies the part's archive entries into user
 * directories under a new name. It must follow a load, because it reads the part id from the
 * loaded GameObject's name.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using System.IO;
using DSMapLoader;

public class WeaponElement : ConcreteElement
{

    /// <summary>
    /// Null until SelectWeapon runs, and null again after ClearUnityConnections.
    /// </summary>
    private PartFiles _files;
    public WeaponElement(string path, string displayName, Element.ClearDynamicDataHandler clearDynamicData) : base(path, displayName, clearDynamicData)
    {
    }
    
    internal PartFiles Files { 
        get { 
            return this._files; 
        } 
    }

    internal override void ClearUnityConnections()
    {
        this._files = null;
    }

    internal override void Select(Action<Element> elementLoadCompleteCallback)
    {
        UnitySingleton<Workspace>.Instance.StartCoroutine(this.SelectWeapon(elementLoadCompleteCallback));
    }

    internal IEnumerator SelectWeapon(Action<Element> elementLoadCompleteCallback)
    {
        
        var format = Localization.Get("Feedback_Loading_Weapon");
		yield return UnitySingleton<Workspace>.Instance.Feedback(string.Format(format, FilePath));

        // Compressed files carry two extensions, so both are stripped. Both "abc.partsbnd.dcx" and
        // "abc.partsbnd" give "abc".
        var ext = Path.GetExtension(FilePath).ToLower();
        
        string partId;
        if (ext == ".dcx")
            partId = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(FilePath));
        else
            partId = Path.GetFileNameWithoutExtension(FilePath);

        this._files = DSFiles.Instance.GetPartDS(partId);
        // Textures are cached before the mesh loads so its texture lookups find them. They are
        // cleared once it is built, so later loads do not search this weapon's archives.
        UnitySingleton<TextureCache>.Instance.CacheTpf(this._files.Textures);
        UnitySingleton<TextureCache>.Instance.CacheTpfs(this._files.ExtTpfs.ToArray());
        UnitySingleton<TextureCache>.Instance.CacheTpfs(this._files.ExtTpfbhds.ToArray());
        var loadingGameobject = new GameObject();
        loadingGameobject.name = partId;
        loadingGameobject.transform.parent = UnitySingleton<Workspace>.Instance.WeaponsRoot;
        loadingGameobject.transform.position = Vector3.zero;
        loadingGameobject.transform.rotation = Quaternion.identity;
        loadingGameobject.transform.localScale = Vector3.one;
        
        // Asynchronous Fun!
        yield return UnitySingleton<Workspace>.Instance.StartCoroutine(UnitySingleton<Workspace>.Instance.MeshInterop.LoadUnityMesh(this._files.Mesh, UnitySingleton<Workspace>.Instance.RootArchives, loadingGameobject, null, true, false));
        UnitySingleton<TextureCache>.Instance.ClearCache();
        UnitySingleton<Workspace>.Instance.AnimationController.PopulateAnimationList(null);
        UnitySingleton<Workspace>.Instance.FocusCameraOn(loadingGameobject.transform);
        this.DynamicData = loadingGameobject;

        elementLoadCompleteCallback?.Invoke(this);
    }

    internal override void ExtractFiles(string customName)
    {
        UnitySingleton<UserDataService>.Instance.PrepareDirectoriesForUserPart(customName, out var commonDir, out var outDir);

        var gameObject = DynamicData;
        // SelectWeapon named the GameObject after the part id, and that id is reused here to find
        // the archive.
        var partId = gameObject.name;

        var archiveType = FileLookup.Lookup("parts", out var archiveId);
        var partsRoot = UnitySingleton<Workspace>.Instance.RootArchives[archiveId];
        var partsBnd = partsRoot.GetFile<Bnd>(archiveType + partId + ".partsbnd"); 

        var baseName = string.Empty;

        // retrieve original basename from ID 200 file
        for (var i = 0; i < partsBnd.Entries.Count; i++)
        {
            var entry = partsBnd.Entries[i];
            if (entry.Id == 200)
            {
                baseName = Path.GetFileNameWithoutExtension(entry.Name);
                var extension = Path.GetExtension(entry.Name).ToLower();
                if (extension == ".dcx")
                {
                    baseName = Path.GetFileNameWithoutExtension(baseName);
                    break;
                }
            }
        }

        Flver flver = null;
        //save all files (except textures)
        for (var i = 0; i < partsBnd.Entries.Count; i++)
        {
            var entry = partsBnd.Entries[i];
            var entryName = Path.GetFileName(entry.Name);
            if (Path.GetExtension(entryName).ToLower() == ".dcx")
            {
                entryName = Path.GetFileNameWithoutExtension(entryName);
            }

            if (entry.Id == 200)
            {
                flver = partsBnd.GetFile<Flver>(entry.Id);
            }
            var ext = Path.GetExtension(entryName).ToLower();
            // Texture archives are left to ExtractTextures.
            if (ext == ".tpf") continue;

            // Output names swap the base name for customName, and FileMode.Create overwrites
            // existing files.
            using (var stream = new FileStream(Path.Combine(commonDir, entryName.Replace(baseName, customName)), FileMode.Create, FileAccess.Write))
            {
                partsBnd.SerializeEntry(entry.Id, stream);
            }
        }

        // Textures go to commonDir as well, passed as the last argument.
        ExtractTextures(archiveId, archiveType, baseName, partId, customName, commonDir);
    }

    private void ExtractTextures(int rootArchive, string basePath, string baseName, string partId, string nameFormat, string outDir)
    {
        //save texture files
        var partsBnd = UnitySingleton<Workspace>.Instance.RootArchives[rootArchive].GetFile<Bnd>(basePath + partId + ".partsbnd");
        if (partsBnd == null)
        {
            return;
        }
        // nameFormat is used as a format string, with baseName as its argument, to build the
        // replacement name.
        var newName = string.Format(nameFormat, baseName);

        for (var i = 0; i < partsBnd.Entries.Count; i++)
        {
            var entry = partsBnd.Entries[i];
            var entryName = Path.GetFileName(entry.Name);
            if (Path.GetExtension(entryName).ToLower() == ".dcx")
            {
                entryName = Path.GetFileNameWithoutExtension(entryName);
            }

            var ext = Path.GetExtension(entryName).ToLower();
            // Only texture archives are written here, the reverse of the filter in ExtractFiles.
            if (ext != ".tpf") continue;

            using (var stream = new FileStream(Path.Combine(outDir, entryName.Replace(baseName, newName)), FileMode.Create, FileAccess.Write))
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
