/*
 * Represents a user-saved armour part. It loads the saved files by display name and shows the mesh
 * under ArmourRoot, or takes over the files and scene object of a loaded ArmourElement instead. It
 * folds scene edits back into those files and writes them out through the user data service.
 * ApplyChanges needs both _files and the scene object, set by a select or hydrate first.
 */
using System.Collections;
using UnityEngine;
using UObject = UnityEngine.Object;
using DSMapLoader;

public class UserArmourElement : UserElement
{
    private PartFiles _files;

    public UserArmourElement(string path, string displayName,
        ClearDynamicDataHandler clearDynamicData)
        : base(path, displayName, clearDynamicData)
    {
    }

    internal override void Select(System.Action<Element> elementLoadCompleteCallback)
    {
        Workspace.Instance.StartCoroutine(SelectArmour(elementLoadCompleteCallback));
    }

    internal IEnumerator SelectArmour(System.Action<Element> elementLoadCompleteCallback)
    {
        _files = DSFiles.Instance.GetPartUser(DisplayName);

        // Only the part's own Tpf is cached; no external texture lists are read here.
        if (_files.Textures != null)
        {
            TextureCache.Instance.CacheTpf(_files.Textures);
        }

        var go = new GameObject();
        go.name = DisplayName;
        go.transform.parent = Workspace.Instance.ArmourRoot;
        go.transform.position = Vector3.zero;
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        yield return UnitySingleton<Workspace>.Instance.StartCoroutine(UnitySingleton<Workspace>.Instance.MeshInterop.LoadUnityMesh(_files.Mesh, Workspace.Instance.RootArchives, go, null, true, false));
        TextureCache.Instance.ClearCache();

        Workspace.Instance.FocusCameraOn(go.transform);
        DynamicData = go;

        if (elementLoadCompleteCallback != null)
        {
            elementLoadCompleteCallback(this);
        }
    }

    /// <summary>
    /// Drops the file set before the base clears the scene data, so a later ApplyChanges needs a
    /// fresh select or hydrate.
    /// </summary>
    internal override void ClearDynamicData()
    {
        _files = null;
        base.ClearDynamicData();
    }

    internal override void ApplyChanges()
    {
        object[] results;
        // Converts the scene object back onto the current Flver. results[0] becomes the new Flver
        // and results[1] its Tpf, each null if of another type. The external texture lists are
        // then emptied, so only that Tpf is kept.
        UnitySingleton<UnityMeshInterop>.Instance.ApplyUnityMeshToFlver(_dynamicData, _files.Mesh, out results);
        _files.Mesh = results[0] as Flver;
        _files.Textures = results[1] as Tpf;
        _files.ExtTpfbhds.Clear();
        _files.ExtTpfs.Clear();
    }

    internal override void HydrateLoadedDataFrom(ConcreteElement concreteElement)
    {
        var elementAsArmour = concreteElement as ArmourElement;
        if (elementAsArmour == null)
        {
            throw new System.InvalidOperationException("Cannot Hydrate UserArmourElement from non-ArmourElement");
        }

        _files = elementAsArmour.Files;

        _dynamicData = elementAsArmour.DynamicData;
        _dynamicData.name = DisplayName;
    }

    internal override void SerializeFiles(string customName)
    {
        UnitySingleton<UserDataService>.Instance.SerializeUserPart(customName, _files);
    }
}
