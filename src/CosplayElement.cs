/*
 * Loads one part onto the cosplay figure. A single shared instance is reconfigured by From before
 * each use. The coroutine started by Select resolves the part id, caches textures and creates an
 * object under the chosen part root. Parts under the weapon roots are pinned to a hand bone, and
 * the mesh is loaded against a c0000 skeleton that is built once and kept on the cosplay root.
 * Afterwards the element hands itself and the Select callback to the stored callback, then becomes
 * the workspace's loaded element.
 */
using UnityEngine;
using System.Collections;
using Object = UnityEngine.Object;
using System.IO;
using System;
using System.Collections.Generic;
using DSMapLoader;

public class CosplayElement : ConcreteElement {
    /// <summary>
    /// Bone names looked up under the cosplay root by MapToBone; the R names serve right-handed
    /// parts and the L names left-handed ones.
    /// </summary>
    private const string RWBoneName = "R_Weapon";
    private const string RSBoneName = "R_Shield";
    private const string LWBoneName = "L_Weapon";
    private const string LSBoneName = "L_Shield";

    /// <summary>
    /// Receives this element together with the callback passed to Select, so the owner decides if
    /// and when that callback runs.
    /// </summary>
    protected Action<Element, Action<Element>> Callback;
    /// <summary>
    /// Shared by every From call, so each new request overwrites the path, root and callback of the
    /// previous one.
    /// </summary>
    private static CosplayElement _instance;

    protected Transform PartRoot;
    /// <summary>
    /// Read only by MapToBone; From never sets it, so the value from the last assignment carries
    /// over between loads.
    /// </summary>
    internal LoadPart.WpHandedness Handedness;

    protected CosplayElement(string path, string displayName) : base(path, displayName, null)
    {
        
    }

    /// <summary>
    /// Picking a cosplay part leaves the menu open so further parts can be chosen.
    /// </summary>
    internal override bool CloseMenuOnSelect {
            get { return false; }
    }

    /// <summary>
    /// The first call creates the instance; every call then replaces FilePath, PartRoot and
    /// Callback and returns that same object.
    /// </summary>
    internal static CosplayElement From(string filePath, Transform partRoot, Action<Element, Action<Element>> loadCompleteCallback)
    {
        if (_instance == null)
        {
            _instance = new CosplayElement(filePath, string.Empty);
        }
        _instance.FilePath = filePath;
        _instance.PartRoot = partRoot;
        _instance.Callback = loadCompleteCallback;
        return _instance;
    }

    internal override bool AllowEdit
    {
        get { return false; }
    }

    internal override void Select(Action<Element> elementLoadCompleteCallback)
    {
        Workspace.Instance.StartCoroutine(InternalSelect(elementLoadCompleteCallback));
    }

    private IEnumerator InternalSelect(Action<Element> elementLoadCompleteCallback)
    {
        string format = Localization.Get("Feedback_Loading_Part");
        yield return Workspace.Instance.Feedback(string.Format(format, FilePath));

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

        // Part textures may be null and are then skipped, while the external lists are cached as
        // given.
        PartFiles files = DSFiles.Instance.GetPartDS(partId);
        // cache textures
        if (files.Textures != null)
        {
            TextureCache.Instance.CacheTpf(files.Textures);
        }
        TextureCache.Instance.CacheTpfs(files.ExtTpfs.ToArray());
        TextureCache.Instance.CacheTpfs(files.ExtTpfbhds.ToArray());

        var go = new GameObject();
        go.name = partId;
        go.transform.parent = PartRoot;
        go.transform.position = Vector3.zero;
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;


        // The skeleton is fetched or built before the mesh load so the loader can bind the part to
        // it.
        UnityAnimation animation = LoadSkeleton();
        // Only parts placed under the right or left weapon roots are attached to a hand bone.
        if (PartRoot == Workspace.Instance.CosplayWPRightRoot || PartRoot == Workspace.Instance.CosplayWPLeftRoot)
        {
            MapToBone(go);
        }
        // The last flag is true only for part ids starting with "WP".
        yield return Workspace.Instance.StartCoroutine(Workspace.Instance.MeshInterop.LoadUnityMesh(files.Mesh, Workspace.Instance.RootArchives, go, animation, true, partId.StartsWith("WP")));
        // LoadSkeleton returns either the existing component or a newly added one, so the result
        // is used without a null check.
        animation.ReparentSkeleton();
        TextureCache.Instance.ClearCache();

        Workspace.Instance.AnimationController.PopulateAnimationList(animation);

        // The stored callback runs before LoadedElement is set.
        if (Callback != null)
        {
            Callback(this, elementLoadCompleteCallback);
        }

        Workspace.Instance.LoadedElement = this;
    }

    /// <summary>
    /// Derives a four-digit model id from the file name and decides shield or weapon from the
    /// weapon param table. It then makes the new object follow the matching hand bone with an extra
    /// rotation. For example, "WP_A_1234.partsbnd.dcx" loses one extension, then a second because a
    /// dot remains, giving "WP_A_1234"; characters 5 to 8 give 1234.
    /// </summary>
    private void MapToBone(GameObject go)
    {
        string partFileId = Path.GetFileNameWithoutExtension(FilePath);
        if (partFileId.IndexOf('.') != -1)
        {
            partFileId = Path.GetFileNameWithoutExtension(partFileId);
        }
        // int.Parse throws if those four characters aren't digits, and Substring throws on names
        // shorter than nine characters.
        int wpId = int.Parse(partFileId.Substring(5, 4));

        int paramArchive;
        string basePath = FileLookup.Lookup("param", out paramArchive);
        var paramBnd = Workspace.Instance.RootArchives[paramArchive].GetFile<Bnd>(basePath + "GameParam/GameParam.parambnd.dcx");

        int paramdefBnd;
        string paramdefBasePath = FileLookup.Lookup("paramdef", out paramdefBnd);
        var paramdefBndFile = Workspace.Instance.RootArchives[paramdefBnd].GetFile<Bnd>(paramdefBasePath + "paramdef.paramdefbnd.dcx");

        var equipWeaponParam = paramBnd.GetFile<Param>(0);
        var equipWeaponParamDef = paramdefBndFile.GetFile<Paramdef>(12);

        // Columns must be read with the paramdef before GetU16 and GetU8 can look fields up by
        // name.
        equipWeaponParam.ReadColumns(equipWeaponParamDef);
        // most of this table includes shield values, but not all.  In particular, the group 4
        // table has daggers, which are not shields.  So find the corresponding model ID
        // and then get the weaponCategory.
        bool? isShield = null;
        // The first row whose equipModelId equals the model id decides; a weaponCategory of 12
        // marks it a shield.
        for (int i = 0; i < equipWeaponParam.Rows.Length; i++)
        {
            var row = equipWeaponParam.Rows[i];
            ushort modelId = equipWeaponParam.GetU16(row, "equipModelId");
            if (modelId == wpId)
            {
                byte weaponCategory = equipWeaponParam.GetU8(row, "weaponCategory");
                isShield = weaponCategory == 12;
                break;
            }
        }
        // Without a matching row, only the listed model ids count as shields and all others as
        // weapons.
        if (!isShield.HasValue)
        {
            if (wpId == 2024 || wpId == 2023 || wpId == 2022 || wpId == 1546 || wpId == 1547 || wpId == 1548 || wpId == 1549)
            {
                isShield = true;
            }
            else
            {
                isShield = false;
            }
        }

        Vector3 additionalRotation = Vector3.zero;
        Transform boneTarget = null;
        if (isShield.Value)
        {
            boneTarget = Handedness == LoadPart.WpHandedness.Right ? GetBoneRoot(RSBoneName) : GetBoneRoot(LSBoneName);
        }
        else
        {
            boneTarget = Handedness == LoadPart.WpHandedness.Right ? GetBoneRoot(RWBoneName) : GetBoneRoot(LWBoneName);
            // weapons need to be rotated so that the part file is oriented correctly on the weapon bone
            additionalRotation = new Vector3(0, 0, 180);
            // For the listed left-handed model ids, a further 180 degrees about X is added, giving
            // (180, 0, 180) in total.
            if (Handedness == LoadPart.WpHandedness.Left)
            {
                if (wpId == 1000 || wpId == 1002 || wpId == 1003)
                {
                    additionalRotation += new Vector3(180, 0, 0);
                }
            }
        }
        // TransformMimic makes the part follow boneTarget, with the extra rotation applied on top.
        var mimic = go.AddComponent<TransformMimic>();
        mimic.Target = boneTarget;
        mimic.AddRotation = Quaternion.Euler(additionalRotation);
    }

    /// <summary>
    /// Searches the whole cosplay hierarchy by name, not just direct children.
    /// </summary>
    private Transform GetBoneRoot(string boneName)
    {
        return Workspace.Instance.CosplayRoot.FindRecursive(boneName);
    }

    /// <summary>
    /// Loads the c0000 character's skeleton for use with Cosplay.
    /// </summary>
    private UnityAnimation LoadSkeleton()
    {
        // A UnityAnimation already on the cosplay root is reused, so the archives are read and the
        // skeleton built only on the first load.
        var animation = Workspace.Instance.CosplayRoot.GetComponent<UnityAnimation>();
        if (animation == null)
        {
            // The main anibnd is opened along with one archive per animation group, and each TAE
            // entry is matched to its group.
            var anims = new Dictionary<int, Hkx>();
            int anibnd;
            string basePath = FileLookup.Lookup("chrhkx", out anibnd);
            var c0000anibnd = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000.anibnd.dcx");

            var a00_lo = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a00_lo.anibnd.dcx");
            var a00_md = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a00_md.anibnd.dcx");
            var a00_hi = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a00_hi.anibnd.dcx");

            var a0x_loco = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a0x.anibnd.dcx");
            var a1x_generic = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a1x.anibnd.dcx");
            var a2x_behavior = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a2x.anibnd.dcx");
            var a3x_pc = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a3x.anibnd.dcx");
            var a4x_canned = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a4x.anibnd.dcx");
            var a5x_event = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a5x.anibnd.dcx");
            var a6x_cutscene_a = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a6x.anibnd.dcx");
            var a7x_cutscene_b = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a7x.anibnd.dcx");
            var a8x_cutscene_c = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a8x.anibnd.dcx");
            var a9x_unused = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000_a9x.anibnd.dcx");

            for (int i = 0; i < c0000anibnd.Entries.Count; i++)
            {
                var entry = c0000anibnd.Entries[i];

                // Entries with ids from 5000000 up to 5999999 are read as TAE files.
                if (entry.Id >= 5000000 && entry.Id < 6000000)
                {
                    // The group number is the entry name without its extension and first
                    // character, so "a03.tae" gives "03", or 3.
                    int animId = int.Parse(Path.GetFileNameWithoutExtension(entry.Name).Substring(1));
                    Bnd[] candidateArchives;
                    // Group 0 searches three archives in order and the first hit wins; groups 1 to
                    // 89 map to one archive per block of ten and 90 or more to the last. A
                    // negative number gets no archives and a warning.
                    if (animId == 0)
                    {
                        candidateArchives = new[] { a00_lo, a00_md, a00_hi };

                    }
                    else if (animId > 0 && animId < 10)
                    {
                        candidateArchives = new[] { a0x_loco };
                    }
                    else if (animId >= 10 && animId < 20)
                    {
                        candidateArchives = new[] { a1x_generic };
                    }
                    else if (animId >= 20 && animId < 30)
                    {
                        candidateArchives = new[] { a2x_behavior };
                    }
                    else if (animId >= 30 && animId < 40)
                    {
                        candidateArchives = new[] { a3x_pc };
                    }
                    else if (animId >= 40 && animId < 50)
                    {
                        candidateArchives = new[] { a4x_canned };
                    }
                    else if (animId >= 50 && animId < 60)
                    {
                        candidateArchives = new[] { a5x_event };
                    }
                    else if (animId >= 60 && animId < 70)
                    {
                        candidateArchives = new[] { a6x_cutscene_a };
                    }
                    else if (animId >= 70 && animId < 80)
                    {
                        candidateArchives = new[] { a7x_cutscene_b };
                    }
                    else if (animId >= 80 && animId < 90)
                    {
                        candidateArchives = new[] { a8x_cutscene_c };
                    }
                    else if (animId >= 90)
                    {
                        candidateArchives = new[] { a9x_unused };
                    }
                    else
                    {
                        candidateArchives = new Bnd[0];
                        Debug.LogWarning(string.Format("No animId found for {0}", entry.Name));
                    }
                    var tae = c0000anibnd.GetFile<Tae>(entry.Id);
                    foreach (var animIdToFilename in tae.AnimIds2Filenames)
                    {
                        // With group 3 and a TAE key of 2000, the id is 3 * 10000 + 2000 = 32000.
                        int fullAnimId = (animId * 10000) + animIdToFilename.Key;
                        Hkx animHkx = null;
                        for (int j = 0; j < candidateArchives.Length; j++)
                        {
                            animHkx = candidateArchives[j].GetFile<Hkx>(fullAnimId);
                            if (animHkx != null)
                            {
                                break;
                            }
                        }
                        if (animHkx != null)
                        {
                            // Ids with no animation found in any candidate archive are left out. A
                            // repeated id keeps the last animation found.
                            anims[fullAnimId] = animHkx;
                        }
                    }
                }
            }

            // The component is stored on the cosplay root, which is what makes later calls take
            // the reuse path above.
            animation = Workspace.Instance.CosplayRoot.gameObject.AddComponent<UnityAnimation>();
            Hkx c0000 = LoadC0000Skeleton();
            animation.GenerateSkeleton(c0000.Skeleton);
            animation.SetAnimations(anims);
        }

        return animation;
    }

    /// <summary>
    /// Reopens the c0000 anibnd and returns its entry 4000000 read as an Hkx whose Skeleton feeds
    /// GenerateSkeleton.
    /// </summary>
    private Hkx LoadC0000Skeleton()
    {
        Debug.Log("Generating c0000 skeleton data");
        int anibnd;
        string basePath = FileLookup.Lookup("chrhkx", out anibnd);
        var c0000anibnd = Workspace.Instance.RootArchives[anibnd].GetFile<Bnd>(basePath + "c0000.anibnd.dcx");
        return c0000anibnd.GetFile<Hkx>(4000000);
    }

    internal override void ApplyChanges()
    {
        throw new System.NotImplementedException();
    }

    internal override void ExtractFiles(string customName)
    {
        throw new System.NotImplementedException();
    }
}
