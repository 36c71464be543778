/*
 * Represents a user-saved object. It loads the saved obj files by display name, caches its Tpf and
 * external texture lists, and shows the mesh under ObjectsRoot, or takes over a loaded
 * ObjectElement's files and scene object. Scene edits are folded back into the Flver and Tpf, and
 * the files are written through the user data service.
 */
using System.Collections;
using UnityEngine;
using UObject = UnityEngine.Object;
using DSMapLoader;

public class UserObjectElement : UserElement
{
    private ObjFiles _files;

    public UserObjectElement(string path, string displayName,
        ClearDynamicDataHandler clearDynamicData)
        : base(path, displayName, clearDynamicData)
    {
    }

    internal override void Select(System.Action<Element> elementLoadCompleteCallback)
    {
        Workspace.Instance.StartCoroutine(SelectObject(elementLoadCompleteCallback));
    }

    internal IEnumerator SelectObject(System.Action<Element> elementLoadCompleteCallback)
    {
        _files = DSFiles.Instance.GetObjUser(DisplayName);

        // The object's own Tpf is optional; the external lists are cached either way.
        if (_files.Textures != null)
        {
            TextureCache.Instance.CacheTpf(_files.Textures);
        }
        TextureCache.Instance.CacheTpfs(_files.ExtTpfs.ToArray());
        TextureCache.Instance.CacheTpfs(_files.ExtTpfbhds.ToArray());

        var go = new GameObject();
        go.name = DisplayName;
        go.transform.parent = Workspace.Instance.ObjectsRoot;
        go.transform.position = Vector3.zero;
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        yield return UnitySingleton<Workspace>.Instance.StartCoroutine(UnitySingleton<Workspace>.Instance.MeshInterop.LoadUnityMesh(_files.Mesh, Workspace.Instance.RootArchives, go, null, true, false));
        // Cleared only after the awaited load, so textures stay cached throughout it.
        TextureCache.Instance.ClearCache();

        Workspace.Instance.FocusCameraOn(go.transform);
        DynamicData = go;

        if (elementLoadCompleteCallback != null)
        {
            elementLoadCompleteCallback(this);
        }
    }

    internal override void ClearDynamicData()
    {
        // Drops the file set before the base clears the scene data, so ApplyChanges needs a fresh
        // select or hydrate afterward.
        _files = null;
        base.ClearDynamicData();
    }

    internal override void ApplyChanges()
    {
        object[] results;
        // results[0] is read as the rebuilt Flver and results[1] as its Tpf, each null if of
        // another type; emptying the external lists leaves only that Tpf.
        UnitySingleton<UnityMeshInterop>.Instance.ApplyUnityMeshToFlver(_dynamicData, _files.Mesh, out results);
        _files.Mesh = results[0] as Flver;
        _files.Textures = results[1] as Tpf;
        _files.ExtTpfbhds.Clear();
        _files.ExtTpfs.Clear();
    }

    internal override void HydrateLoadedDataFrom(ConcreteElement concreteElement)
    {
        var elementAsObject = concreteElement as ObjectElement;
        if (elementAsObject == null)
        {
            throw new System.InvalidOperationException("Cannot Hydrate UserObjectElement from non-ObjectElement");
        }

        _files = elementAsObject.Files;

        _dynamicData = elementAsObject.DynamicData;
        // The adopted object takes this element's display name.
        _dynamicData.name = DisplayName;
    }

    internal override void SerializeFiles(string customName)
    {
        UnitySingleton<UserDataService>.Instance.SerializeUserObj(customName, _files);
    }
}
