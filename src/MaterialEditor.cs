/*
 * Shows and edits the texture slots of the selected submesh. Messages drive it: a submesh
 * selection rebuilds one TextureDrop per texture property on the submesh's shared materials, and
 * _dropper2Slot records which material property each drop writes to. Mode changes and mesh file
 * drops clear the grid. A file dragged onto a slot is loaded through DevILDLL, converted for bump
 * slots, and shown and set on the material. Picking a material in MaterialSelect rebuilds the
 * submesh material from its MTD, keeping existing textures where both agree, then forces a
 * refresh.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using com.ootii.Messages;

public class MaterialEditor : MonoBehaviour
{
    /// <summary>
    /// Shader property names of the five texture slots; the switches in UpdateTextureOnSubmesh and
    /// HandleDragDrop compare against these values.
    /// </summary>
    internal const string SlotName_Main = "_MainTex";
    internal const string SlotName_Bump = "_BumpMap";
    internal const string SlotName_BumpDetail = "_BumpDetail";
    internal const string SlotName_Specular = "_SpecMap";
    internal const string SlotName_Light = "_LightMap";


    public GameObject TextureDropTemplate; // should have a UIGrid and UITable
    public UIGrid Grid; 

    [SerializeField]
    private MaterialSelect _materialSelect;

    [SerializeField]
    private MenusFSM _menusFSM;


    /// <summary>
    /// Lowercase extensions accepted by HandleDragDrop, filled in Awake and compared against the
    /// lowercased extension of the first dropped file.
    /// </summary>
    readonly List<string> _supportedFiletypes = new List<string>();

    /// <summary>
    /// Maps each live drop widget to the material slot it edits; cleared together with the widgets,
    /// so only drops created since the last clear can be looked up.
    /// </summary>
    readonly Dictionary<TextureDrop, TextureSlot> _dropper2Slot = new Dictionary<TextureDrop, TextureSlot>();
    /// <summary>
    /// Submesh the grid currently shows. A refresh rebuilds only when the selection differs from
    /// it, unless forced, and drag-drops are ignored while it is null.
    /// </summary>
    SkinnedMeshRenderer _lastSelectedSubmesh;

    Transform _gridTrans;
    float _gridOriginalX;

    public void Awake()
    {
		MessageDispatcher.AddListener("SubmeshSelected", HandleSubmeshSelected);
        MessageDispatcher.AddListener("ElementModeChanged", HandleElementModeChanged);
        MessageDispatcher.AddListener("MeshFileDropping", HandleMeshFileDropping);

        _gridTrans = Grid.transform;
        // Captured once, before any refresh moves the grid, so each re-centring starts from this x
        // rather than adding offsets onto the last one.
        _gridOriginalX = _gridTrans.localPosition.x;

        _supportedFiletypes.Add(".bmp");
        _supportedFiletypes.Add(".dds");
        _supportedFiletypes.Add(".jpg");
        _supportedFiletypes.Add(".jpe");
        _supportedFiletypes.Add(".jpeg");
        _supportedFiletypes.Add(".jp2");
        _supportedFiletypes.Add(".pcx");
        _supportedFiletypes.Add(".png");
        _supportedFiletypes.Add(".psd");
        _supportedFiletypes.Add(".tga");
        _supportedFiletypes.Add(".tif");
    }

    public void OnDestroy()
    {
        MessageDispatcher.RemoveListener("SubmeshSelected", HandleSubmeshSelected);
        MessageDispatcher.RemoveListener("ElementModeChanged", HandleElementModeChanged);
        MessageDispatcher.RemoveListener("MeshFileDropping", HandleMeshFileDropping);
    }

    public void Start()
    {
        // hook directly to this spot, so we save framework code and offer us more low-level control
        UnitySingleton<DragAndDropHookManager>.Instance.OnDragDrop += HandleDragDrop;

        // _materialSelect's dependencies aren't created yet, so wait to hook up this event
        _materialSelect.OnMaterialSelect += HandleMaterialSelect;
    }

    void HandleElementModeChanged(IMessage message)
    {
        ClearPreviousSubmesh();
        // Nulled so that the next selection, even of the same submesh, counts as a change and
        // rebuilds the grid.
        _lastSelectedSubmesh = null;
    }

    internal void Hide()
    {
        UnitySingleton<InteractionManager>.Instance.Unpick();

        // The forced refresh rebuilds from whatever CurrentOutline is after unpicking; a null
        // outline clears the grid and hides the material selector.
        RefreshTextureDroppersFromLiveData(true);
    }

    /// <summary>
    /// Rebuilds the selected submesh's material from the MTD named by the popup choice and stores
    /// the ".mtd" file name on its TexturedMesh. The detail bumpmap is only resolved when the
    /// bumpmap is non-null; otherwise null is passed to GetMaterial.
    /// </summary>
    void HandleMaterialSelect(string name)
    {
        var subMesh = UnitySingleton<InteractionManager>.Instance.CurrentOutline;
        if (subMesh == null)
        {
            Debug.LogError("HandleMaterialSelect called without current submesh selection");
            return;
        }

        string fileName = name + ".mtd";

        TexturedMesh tMesh = subMesh.GetComponent<TexturedMesh>();
        tMesh.MaterialPath = fileName;

        Material existingMaterial = subMesh.sharedMaterial;
        Mtd mtd = Workspace.LoadMtd(fileName);

        Texture2D diffuse = UpdateTextureOnSubmesh(existingMaterial, mtd, tMesh, SlotName_Main, "g_Diffuse", UnitySingleton<TextureCache>.Instance.DefaultTexture);
        Texture2D bump = UpdateTextureOnSubmesh(existingMaterial, mtd, tMesh, SlotName_Bump, "g_Bumpmap", UnitySingleton<TextureCache>.Instance.DefaultBumpmapTexture);
        Texture2D bumpDetail = null;
        if (bump != null)
        {
            bumpDetail = UpdateTextureOnSubmesh(existingMaterial, mtd, tMesh, SlotName_BumpDetail, "g_DetailBumpmap", UnitySingleton<TextureCache>.Instance.DefaultBumpmapTexture);
        }
        Texture2D specular = UpdateTextureOnSubmesh(existingMaterial, mtd, tMesh, SlotName_Specular, "g_Specular", UnitySingleton<TextureCache>.Instance.DefaultTexture);
        Texture2D lightmap = UpdateTextureOnSubmesh(existingMaterial, mtd, tMesh, SlotName_Light, "g_Lightmap", UnitySingleton<TextureCache>.Instance.DefaultTexture);

        // Read from the old material before it is replaced below, so the back-face culling choice
        // carries over to the new material.
        bool isCullBack = subMesh.sharedMaterial.shader.name.EndsWith("_Cul");
        Material material = mtd.GetMaterial(diffuse, bump, bumpDetail,specular,lightmap, isCullBack);
        subMesh.sharedMaterial = material;

        RefreshTextureDroppersFromLiveData(true);
    }

    /// <summary>
    /// Decides each slot's texture from whether the old material has one and whether the MTD
    /// declares the parameter. Both: the existing texture is kept. Neither: null. Only the MTD:
    /// blankTexture. Only the material: null. A slot name outside the five constants gives null.
    /// </summary>
    Texture2D UpdateTextureOnSubmesh(Material mat, Mtd mtd, TexturedMesh texMesh, string materialTextureName, string parameterName, Texture2D blankTexture)
    {
        Texture2D texToUse = null;
        // False when the property is missing or holds a texture that is not a Texture2D.
        var hasTex = mat.HasProperty(materialTextureName) && mat.GetTexture(materialTextureName) as Texture2D != null;
        var hasParam = mtd.HasParameter(parameterName);

        if (hasTex != hasParam) // logical XOR
        {
            switch (materialTextureName)
            {
                case SlotName_Main:
                    texToUse = hasParam ? blankTexture : null;
                    break;
                case SlotName_Bump:
                    texToUse = hasParam ? blankTexture : null;
                    break;
                case SlotName_BumpDetail:
                    texToUse = hasParam ? blankTexture : null;
                    break;
                case SlotName_Specular:
                    texToUse = hasParam ? blankTexture : null;
                    break;
                case SlotName_Light:
                    texToUse = hasParam ? blankTexture : null;
                    break;
            }
        }
        else
        {
            texToUse = hasTex ? mat.GetTexture(materialTextureName) as Texture2D : null;
        }

        return texToUse;
    }

    void HandleSubmeshSelected(IMessage message)
    {
        // Not forced, so re-selecting the submesh already shown keeps its drops and any textures
        // dropped on them.
        RefreshTextureDroppersFromLiveData(false);

        // if a mesh wasn't selected (and hence nothing was), then we want to close the left menu
        if (UnitySingleton<InteractionManager>.Instance.CurrentOutline != null)
        {
            if (_menusFSM.IsLeftMenuOpen())
                _menusFSM.CloseLeftMenu();

            if (_menusFSM.IsRightMenuOpen())
                _menusFSM.CloseRightMenu();
        }
    }

    /// <summary>
    /// Rebuilds the drop grid when the outlined submesh changed or forceRefresh is set. With
    /// several shared materials, drops for all of them accumulate in the one grid. Main appears
    /// only when it holds a texture. Bump, Specular and Lightmap appear whenever the property
    /// exists.
    /// </summary>
    void RefreshTextureDroppersFromLiveData(bool forceRefresh)
    {
        // find out what the current material is
        var subMesh = UnitySingleton<InteractionManager>.Instance.CurrentOutline;

        if (subMesh != _lastSelectedSubmesh || forceRefresh)
        {
            if (subMesh == null)
            {
                ClearPreviousSubmesh();
                _lastSelectedSubmesh = null;
                _materialSelect.gameObject.SetActive(false);
            }
            else
            {
                _materialSelect.gameObject.SetActive(true);
                var matname = Path.GetFileNameWithoutExtension(subMesh.GetComponent<TexturedMesh>().MaterialPath);
                _materialSelect.SetMaterialName(matname);

                // clean up existing ones
                if (_lastSelectedSubmesh != null)
                    ClearPreviousSubmesh();

                // get material        
                var tMesh = subMesh.GetComponent<TexturedMesh>();
                for (int i = 0; i < subMesh.sharedMaterials.Length; i++)
                {
                    var mat = subMesh.sharedMaterials[i];

                    if (mat.HasProperty(SlotName_Main) && mat.GetTexture(SlotName_Main) != null)
                    {
                        AddTextureDrop("Main", SlotName_Main, mat, tMesh, false);
                    }

                    if (mat.HasProperty(SlotName_Bump))
                    {
                        AddTextureDrop("Bump", SlotName_Bump, mat, tMesh, true);
                        if (mat.HasProperty(SlotName_BumpDetail))
                        {
                            var bumpMap = mat.GetTexture(SlotName_Bump);
                            var detailBumpMap = mat.GetTexture(SlotName_BumpDetail);
                            // A detail bumpmap sharing the bumpmap's texture gets no slot of its
                            // own; HandleDragDrop then copies a dropped bumpmap into the detail
                            // property so both stay the same.
                            if (bumpMap != detailBumpMap)
                                AddTextureDrop("Bump Detail", SlotName_BumpDetail, mat, tMesh, true);
                        }
                    }

                    if (mat.HasProperty(SlotName_Specular))
                    {
                        AddTextureDrop("Specular", SlotName_Specular, mat, tMesh, false);
                    }

                    if (mat.HasProperty(SlotName_Light))
                    {
                        AddTextureDrop("Lightmap", SlotName_Light, mat, tMesh, false);
                    }
                }

                _lastSelectedSubmesh = subMesh;
            }

            // StartCoroutine runs DoReposition's first Reposition immediately, so the bounds
            // measured below already reflect the new layout.
            StartCoroutine(DoReposition());

            // reposition
            // nudge the grid manually so that it is centred horizontally
            Bounds local_bounds = NGUIMath.CalculateRelativeWidgetBounds(_gridTrans);
            var width_new = local_bounds.size.x;

            // Shifts the grid left by half its measured width; with an original x of 0 and a width
            // of 300 the grid lands at x = -150.
            _gridTrans.localPosition = new Vector3(_gridOriginalX - (width_new / 2f), _gridTrans.localPosition.y, _gridTrans.localPosition.z);
        }
    }

    void HandleMeshFileDropping(IMessage message)
    {
        ClearPreviousSubmesh();
    }

    /// <summary>
    /// Removes all drops and their slot records. Children are collected first so the transform is
    /// not changed while being enumerated. DestroyImmediate removes them at once, so a rebuild in
    /// the same frame measures and lays out only the new drops.
    /// </summary>
    internal void ClearPreviousSubmesh()
    {
        _dropper2Slot.Clear();

        var toBeRemoved = new List<Transform>();
        foreach (Transform t in _gridTrans.transform)
        {
            toBeRemoved.Add(t);
        }
        for (int i = 0; i < toBeRemoved.Count; i++)
        {
            DestroyImmediate(toBeRemoved[i].gameObject);
        }
    }

    /// <summary>
    /// Creates one drop under the grid, shows the material's current texture in it and records its
    /// target. Bump slots are tagged with the _U_V pixel format and all others with RGBA.
    /// </summary>
    void AddTextureDrop(string slotName, string materialPropertyName, Material mat, TexturedMesh tMesh, bool isBump)
    {
        var go = TextureDropTemplate.InstantiateWithoutRoot(_gridTrans, Vector3.zero, Quaternion.identity);
        go.name = slotName;

        var td = go.GetComponent<TextureDrop>();
        var tex = mat.GetTexture(materialPropertyName) as Texture2D;
        td.Hydrate(slotName, tex);

        _dropper2Slot[td] = new TextureSlot
        {
            Material = mat,
            TMesh = tMesh,
            SlotName = materialPropertyName,
            PixelFormat = isBump ? Dds.PixelFormat._U_V : Dds.PixelFormat.RGBA
        };
    }

    /// <summary>
    /// Lays the grid out now and again at the end of the frame, after the new drops have existed
    /// for a frame.
    /// </summary>
    IEnumerator DoReposition()
    {
        Grid.Reposition();
        yield return new WaitForEndOfFrame();
        Grid.Reposition();
    }


    /// <summary>
    /// Checks run in order: unsupported extension of the first file (silent), not in Edit mode
    /// (feedback), no submesh shown (silent), more than one file, and not hovering a drop. The
    /// hovered drop is looked up in _dropper2Slot, so it has to be one created since the last
    /// clear.
    /// </summary>
    void HandleDragDrop(string[] files)
    {
        // ignore unsupported file types
        var ext = Path.GetExtension(files[0]).ToLower();
        if (_supportedFiletypes.Contains(ext) == false)
        {
            return;
        }

        // can't replace stuff if we have no model loaded
        if (UnitySingleton<Workspace>.Instance.Mode != Workspace.ElementMode.Edit)
        {
            Messages.SendFeedback(Localization.Get("TextureDropper_NeedEditMode"));

            return;                
        }

        // it could just be that the user hasn't picked a submesh yet
        if (_lastSelectedSubmesh == null)
            return;

        // at this stage, you can drop elsewhere
        if (files.Length > 1)
        {
            Messages.SendFeedback(Localization.Get("TextureDropper_OneFileOnly"));
            return;
        }

        // but you can't load a texture unless you're hovering over the correct slot
        if (UICamera.hoveredObject == null)
        {
            Messages.SendFeedback(Localization.Get("TextureDropper_DropOnSlot"));
            return;
        }

        TextureDrop dropper = UICamera.hoveredObject.GetComponent<TextureDrop>();
        if (dropper == null)
        {
            Messages.SendFeedback(Localization.Get("TextureDropper_DropOnSlot"));
            return;
        }

        TextureSlot slot = _dropper2Slot[dropper];

        Debug.Log(string.Format("Texture {0} dropped onto {1}", files[0], slot.SlotName));

        // Main and Lightmap use the diffuse size limits; Bump, Bump Detail and Specular use the
        // bump/specular limits.
        int horiz = DevILDLL.DiffuseMaxWidth;
        int vert = DevILDLL.DiffuseMaxHeight;
        switch (slot.SlotName)
        {
            case SlotName_Bump:
            case SlotName_BumpDetail:
            case SlotName_Specular:
                horiz = DevILDLL.BumpSpecMaxWidth;
                vert = DevILDLL.BumpSpecMaxHeight;
                break;
        }
        var tex = DevILDLL.LoadImage(files[0], horiz, vert);

        // DDOTs (etc.) are normally saved as compressed bumpmap textures
        if (slot.SlotName == SlotName_Bump || slot.SlotName == SlotName_BumpDetail)
        {
            tex = tex.ToBumpmap();
        }

        // Keeps the slot's existing label text and swaps in the loaded texture, resizing the
        // preview.
        dropper.Hydrate(dropper.NameLabel.text, tex); // rename dropper label to filename

        // Some files only have a single bumpmap. If that's just been added,
        // we should replicate it onto the empty DDOT slot to be good.
        if (slot.SlotName == SlotName_Bump)
        {
            // The absence of a Bump Detail drop means the material either lacks the property or
            // shares one texture between bumpmap and detail, so the detail property is set to
            // match.
            bool hasDBump = false;
            foreach (var kvp in _dropper2Slot)
            {
                if (kvp.Value.SlotName == SlotName_BumpDetail)
                {
                    hasDBump = true;
                    break;
                }
            }

            if (hasDBump == false && slot.Material.HasProperty(SlotName_BumpDetail))
            {
                slot.Material.SetTexture(SlotName_BumpDetail, tex);
            }
        }

        // Set last, after any detail copy, so both bumpmap properties receive the same converted
        // texture.
        slot.Material.SetTexture(slot.SlotName, tex);
    }

    /// <summary>
    /// Per-drop record of the material, mesh and shader property a dropped texture is written to.
    /// </summary>
    class TextureSlot
    {
        internal string SlotName;
        internal Material Material;
        internal TexturedMesh TMesh;
        internal Dds.PixelFormat PixelFormat;
    }
}
