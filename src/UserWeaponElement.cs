/*
 * Represents a user-saved weapon. It loads the saved part files by display name, the same way as
 * user armour, but places the mesh under WeaponsRoot. It can take over a loaded WeaponElement's
 * files and scene object instead. Scene edits are folded back into the Flver and Tpf, and the
 * files are written with the same part serializer as armour.
 */
using System.Collections;
using UnityEngine;
using UObject = UnityEngine.Object;
using DSMapLoader;

public class UserWeaponElement : UserElement
{
    private PartFiles _files;

    public UserWeaponElement(string path, string displayName,
        ClearDynamicDataHandler clearDynamicData)
        : base(path, displayName, clearDynamicData)
    {
    }

    internal override void Select(System.Action<Element> elementLoadCompleteCallback)
    {
        Workspace.Instance.StartCoroutine(SelectWeapon(elementLoadCompleteCallback));
    }

    internal IEnumerator SelectWeapon(System.Action<Element> elementLoadCompleteCallback)
    {
        _files = DSFiles.Instance.GetPartUser(DisplayName);

        // Only the part's own Tpf is cached; no external lists are read.
        if (_files.Textures != null)
        {
            TextureCache.Instance.CacheTpf(_files.Textures);
        }

        var go = new GameObject ();
        go.name = DisplayName;
        go.transform.parent = Workspace.Instance.WeaponsRoot;
        go.transform.position = Vector3.zero;
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        yield return Workspace.Instance.StartCoroutine(Workspace.Instance.MeshInterop.LoadUnityMesh(_files.Mesh, Workspace.Instance.RootArchives, go, null, true, false));
        // Cleared after the awaited load, so textures stay cached during it.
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
        // Drops the file set before the base clears the scene data.
        _files = null;
        base.ClearDynamicData();
    }

    internal override void ApplyChanges()
    {
        object[] results;
        // results[0] is read as the rebuilt Flver and results[1] as its Tpf, each null if of
        // another type; the external lists are emptied so only that Tpf remains.
        UnitySingleton<UnityMeshInterop>.Instance.ApplyUnityMeshToFlver(_dynamicData, _files.Mesh, out results);
        _files.Mesh = results[0] as Flver;
        _files.Textures = results[1] as Tpf;
        _files.ExtTpfbhds.Clear();
        _files.ExtTpfs.Clear();
    }

    internal override void HydrateLoadedDataFrom(ConcreteElement concreteElement)
    {
        var elementAsWeapon = concreteElement as WeaponElement;
        if (elementAsWeapon == null)
        {
            throw new System.InvalidOperationException("Cannot Hydrate UserWeaponElement from non-WeaponElement");
        }

        _files = elementAsWeapon.Files;

        _dynamicData = elementAsWeapon.DynamicData;
        // The adopted scene object takes this element's display name.
        _dynamicData.name = DisplayName;
    }

    internal override void SerializeFiles(string customName)
    {
        UnitySingleton<UserDataService>.Instance.SerializeUserPart(customName, _files);
    }
}
