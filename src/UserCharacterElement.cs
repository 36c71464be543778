/*
 * Represents a user-saved character. It loads the saved chr files by display name, caches the core
 * texture archive and bundle plus the external lists, and shows the mesh under EntitiesRoot. It
 * can instead take over the files and scene object of a loaded CharacterElement, and it writes the
 * files through the user data service. Scene edits are not folded back into the files.
 */
using System.Collections;
using UnityEngine;
using UObject = UnityEngine.Object;
using DSMapLoader;

public class UserCharacterElement : UserElement
{
    private ChrFiles _files;

    public UserCharacterElement(string path, string displayName,
        ClearDynamicDataHandler clearDynamicData)
        : base(path, displayName, clearDynamicData)
    {
    }

    internal override void Select(System.Action<Element> elementLoadCompleteCallback)
    {
        Workspace.Instance.StartCoroutine(SelectCharacter(elementLoadCompleteCallback));
    }

    internal IEnumerator SelectCharacter(System.Action<Element> elementLoadCompleteCallback)
    {
        _files = DSFiles.Instance.GetChrUser(DisplayName);

        // Core textures come from two optional sources, each cached only when present; the
        // external lists are always read.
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

        var go = new GameObject ();
        go.name = DisplayName;
        go.transform.parent = Workspace.Instance.EntitiesRoot;
        go.transform.position = Vector3.zero;
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        yield return Workspace.Instance.StartCoroutine(Workspace.Instance.MeshInterop.LoadUnityMesh(_files.Mesh, Workspace.Instance.RootArchives, go, null, true, false));
        // Cleared after the awaited load, so textures stay cached for the whole mesh load.
        TextureCache.Instance.ClearCache();

        Workspace.Instance.FocusCameraOn(go.transform);
        DynamicData = go;

        if (elementLoadCompleteCallback != null)
        {
            elementLoadCompleteCallback(this);
        }
    }

    /// <summary>
    /// Determine if we need to modify an unskinned mesh to prepare for an animation skeleton.
    /// </summary>
    /// <param name="loadedMeshRoot">The parent transform object of the mesh.</param>
    /// <param name="filesChr">The Chr files loaded by the workspace.</param>
    /// <returns>The swappable animation and skeleton.</returns>
    private UnityAnimation PrepareSkeleton(ChrFiles filesChr, GameObject loadedMeshRoot)
    {
        // For these model names no animation component is added and null is returned.
        if (loadedMeshRoot.name == "c3290" ||
            loadedMeshRoot.name == "c2511" ||
            loadedMeshRoot.name == "c2861" ||
            loadedMeshRoot.name == "c2921" ||
            loadedMeshRoot.name == "c4095" ||
            loadedMeshRoot.name == "c4145" ||
            loadedMeshRoot.name == "c4115" ||
            loadedMeshRoot.name == "c4530" ||
            loadedMeshRoot.name == "c5362"
            )
        {
            return null;
        }

        UnityAnimation uAnim = null;
        // Without a skeleton nothing is added and the result is null. Otherwise the animations are
        // assigned before the skeleton is generated.
        if (filesChr.Skeleton != null)
        {
            uAnim = loadedMeshRoot.AddComponent<UnityAnimation>();
            uAnim.SetAnimations(filesChr.Anims);
            uAnim.GenerateSkeleton(filesChr.Skeleton.Skeleton);
        }

        return uAnim;
    }

    /// <summary>
    /// _files is dropped before the base clears the scene data.
    /// </summary>
    internal override void ClearDynamicData()
    {
        _files = null;
        base.ClearDynamicData();
    }

    internal override void ApplyChanges()
    {
        // This method is intentionally left blank.
    }

    internal override void HydrateLoadedDataFrom(ConcreteElement concreteElement)
    {
        var elementAsCharacter = concreteElement as CharacterElement;
        if (elementAsCharacter == null)
        {
            throw new System.InvalidOperationException("Cannot Hydrate UserCharacterElement from non-CharacterElement");
        }

        _files = elementAsCharacter.Files;

        _dynamicData = elementAsCharacter.DynamicData;
        // The adopted scene object takes this element's display name.
        _dynamicData.name = DisplayName;
    }

    internal override void SerializeFiles(string customName)
    {
        // ApplyChanges leaves _files untouched, so this writes the files as loaded or hydrated.
        UnitySingleton<UserDataService>.Instance.SerializeUserChr(customName, _files);
    }
}
