/*
 * Builds the NGUI assets for the equipment doll screen from the game archives once a workspace
 * loads. Awake hooks HandleWorkspaceLoaded to the Workspace singleton's load event. The handler
 * then builds, in turn, a bitmap font, one atlas of cut-out frame graphics, and one atlas per icon
 * texture. Each atlas and font is added as a component on _uiDataStorage, and the serialized
 * sprites and labels are pointed at them. Icons is refilled on each load so other code can fetch
 * an icon's atlas and sprite name by item ID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using DSMapLoader;

public class PartsDollUiGraphics : UnitySingleton<PartsDollUiGraphics> {
    private const string _armourSpriteName = "Armour Inv Slot";
    private const string _highlightSpriteName = "Highlight";
    private const string _smallHighlightSpriteName = "Small Highlight";
    private const string _platterSpriteName = "Platter";
    private const string _textBoxSpriteName = "Text Box";

    /// <summary>
    /// These four names tie each SetRect entry in LoadUiGraphics to the sprites that display it;
    /// the sprite data and the assignments must use the same field.
    /// </summary>
    private string _leftEquipSpriteName = "Left Blank Inv Slot";
    private string _rightEquipSpriteName = "Right Blank Inv Slot";
    private string _leftWeaponSpriteName = "Left Weapon Inv Slot";
    private string _rightWeaponSpriteName = "Right Weapon Inv Slot";

    [SerializeField] private GameObject _uiDataStorage;
    [SerializeField] private UILabel[] _fontLabels;

    [SerializeField] private UISprite[] _leftEquipLocationSprites;
    [SerializeField] private UISprite[] _rightEquipLocationSprites;
    [SerializeField] private UISprite _leftWeaponLabel;
    [SerializeField] private UISprite _rightWeaponLabel;
    [SerializeField] private UISprite _armourLabel;

    [SerializeField] private ButtonSpriteData[] _highlights;
    [SerializeField] private ButtonSpriteData[] _smallHighlights;
    [SerializeField] private UISprite[] _platters;
    [SerializeField] private UISprite[] _textBoxes;

    /// <summary>
    /// Maps the number after "EquIcon_" in a menu element's name to its atlas and sprite; each
    /// LoadItemIcons call replaces it with a new dictionary.
    /// </summary>
    internal Dictionary<int, IconData> Icons;

    public override void Awake() {
        base.Awake();
        // Every later workspace load runs the handler again, adding further atlas and font
        // components to _uiDataStorage.
        UnitySingleton<Workspace>.Instance.OnWorkspaceLoaded += HandleWorkspaceLoaded;
    }

    public void HandleWorkspaceLoaded() {
        Debug.Log("Loading Doll Assets");
        LoadUiFont();
        LoadUiGraphics();
        LoadItemIcons();
    }

    private void LoadUiFont() {
        int index;
        // Lookup returns the folder path and, through index, which root archive holds it; both the
        // .ccm and the .tpf are read from that same archive.
        string path = FileLookup.Lookup("font", out index);

        string language = "english";
        string fontName = "DSFont24";

        string ccmPath = $"{path}{language}/{fontName}.ccm";
        string tpfPath = $"{path}{language}/{fontName}.tpf";
        Ccm ccm = UnitySingleton<Workspace>.Instance.RootArchives[index].GetFile<Ccm>(ccmPath);
        Tpf tpf = UnitySingleton<Workspace>.Instance.RootArchives[index].GetFile<Tpf>(tpfPath);

        tpf.TryGetTexture($"{fontName}_0000", out Texture2D tex1);
        tpf.TryGetTexture($"{fontName}_0001", out Texture2D tex2);
        tpf.TryGetTexture($"{fontName}_1000", out Texture2D tex0);
        // Array order decides where each 512-pixel page lands in the 1024 by 1024 texture, through
        // the offsets ToFractalCoordinate gives for 0, 1 and 2.
        Texture2D[] texture2Ds = new[] { tex1, tex2, tex0 };

        int texWidth = 512;
        int texHeight = 512;

        int cx = 2 * texWidth;
        int cy = 2 * texHeight;

        Texture2D compiled = new Texture2D(cx, cy, TextureFormat.ARGB32, true);
        for (int i = 0; i < texture2Ds.Length; i++) {
            int margX;
            int margY;
            (i).ToFractalCoordinate(out margX, out margY);
            // SetPixels counts y from the bottom, so a page's y start is 512 minus margY times
            // 512.
            compiled.SetPixels(margX * texWidth, texHeight - margY * texHeight, texWidth, texHeight, texture2Ds[i].GetPixels(0, 0, texWidth, texHeight));
        }

        // Uploads the pixels and rebuilds the mip levels the texture was created with.
        compiled.Apply(true);

        Material mat = new Material(Shader.Find("Unlit/Transparent Colored"));
        mat.mainTexture = compiled;

        UIAtlas atlas = _uiDataStorage.AddComponent<UIAtlas>();
        atlas.spriteMaterial = mat;

        UISpriteData data = new UISpriteData();
        data.name = "DSFont24";
        // One sprite covers the whole 1024 by 1024 texture; bmFont.spriteName below must match its
        // name for the font to find it.
        data.SetRect(0, 0, cx, cy);
        atlas.spriteList.Add(data);

        UIFont comp = _uiDataStorage.AddComponent<UIFont>();
        comp.atlas = atlas;
        comp.bmFont.charSize = 20;
        comp.bmFont.baseOffset = 17;
        comp.bmFont.texWidth = cx;
        comp.bmFont.texHeight = cy;
        comp.bmFont.spriteName = "DSFont24";

        // The font's size and texture fields are set before the glyph data from the .ccm is passed
        // in.
        ccm.HydrateBmFont(comp.bmFont);

        for (int i = 0; i < _fontLabels.Length; i++) {
            UILabel label = _fontLabels[i];
            Vector3 startPos = label.transform.localPosition;
            label.transform.localPosition = startPos;
            label.bitmapFont = comp;
        }
    }

    private void LoadUiGraphics() {
        int index;
        string path = FileLookup.Lookup("menutexture", out index);
        Tpf tpf3 = UnitySingleton<Workspace>.Instance.RootArchives[index].GetFile<Tpf>(path + "menu_3.tpf.dcx");
        tpf3.TryGetTexture("Menu07_7", out Texture2D tpf3Tex7);
        tpf3.TryGetTexture("Menu07_5", out Texture2D tpf3Tex5);
        Tpf tpf1 = UnitySingleton<Workspace>.Instance.RootArchives[index].GetFile<Tpf>(path + "menu_1.tpf.dcx");
        tpf1.TryGetTexture("Menu12", out Texture2D tpf1Tex12);
        tpf1.TryGetTexture("Menu13", out Texture2D tpf1Tex13);

        // Source rectangles use Unity's bottom-left origin; each one is copied whole into the
        // packed texture below.
        Color[] leftBlank = tpf3Tex7.GetPixels(704, 186, 115, 128);
        Color[] rightBlank = tpf3Tex7.GetPixels(819, 186, 115, 128);

        Color[] rightWeapon = tpf1Tex12.GetPixels(0, 13 * 7, 83, 80);
        Color[] leftWeapon = tpf1Tex12.GetPixels(83, 13 * 7, 74, 80);
        Color[] armour = tpf1Tex12.GetPixels(239, 13 * 7, 75, 80);

        Color[] highlight = tpf3Tex5.GetPixels(613, 193, 81, 92);

        Color[] smallHighlight = tpf3Tex5.GetPixels(0, 382, 307, 36);

        Color[] platter = tpf3Tex7.GetPixels(934, 273, 90, 46);

        Color[] textBox = tpf1Tex13.GetPixels(724, 189, 160, 36);

        // At 543 by 164, the texture is exactly as wide as the two blank slots plus the four later
        // pieces (230 + 83 + 74 + 75 + 81). The blocks placed below touch but do not overlap.
        Texture2D compiled = new Texture2D((115 * 4) + 83, 128 + 36);

        // Armour
        compiled.SetPixels(0, 36, 115, 128, leftBlank);
        compiled.SetPixels(115, 36, 115, 128, rightBlank);
        compiled.SetPixels(230, 12 * 7, 83, 80, rightWeapon);
        compiled.SetPixels(313, 12 * 7, 74, 80, leftWeapon);
        compiled.SetPixels(387, 12 * 7, 75, 80, armour);
        compiled.SetPixels(462, 12 * 6, 81, 92, highlight);

        compiled.SetPixels(0, 0, 307, 36, smallHighlight);
        compiled.SetPixels(230, 46 - 8, 90, 46, platter);
        compiled.SetPixels(383, 36, 160, 36, textBox);
        compiled.Apply();

        Material mat = new Material(Shader.Find("Unlit/Transparent Colored"));
        mat.mainTexture = compiled;

        UIAtlas atlas = _uiDataStorage.AddComponent<UIAtlas>();
        atlas.spriteMaterial = mat;

        // Sprite rects count y from the top, so a block placed with SetPixels at bottom y and
        // height h gets rect y = 164 - (y + h). For example, the text box at y 36 with height 36
        // gives 92, and the small highlight at y 0 gives 128.
        UISpriteData leftBlankData = new UISpriteData();
        leftBlankData.name = _leftEquipSpriteName;
        // Starts one pixel right of the block placed at x 0 while keeping the 115 width.
        leftBlankData.SetRect(0 + 1, 0, 115, 128);
        UISpriteData rightBlankData = new UISpriteData();
        rightBlankData.name = _rightEquipSpriteName;
        rightBlankData.SetRect(0 + (115), 0, 115, 128);
        UISpriteData rightWeaponData = new UISpriteData();
        rightWeaponData.name = _rightWeaponSpriteName;
        rightWeaponData.SetRect(0 + 115 * 2, 0, 83, 80);
        UISpriteData leftWeaponData = new UISpriteData();
        leftWeaponData.name = _leftWeaponSpriteName;
        leftWeaponData.SetRect(83 + 115 * 2, 0, 74, 80);
        UISpriteData armourData = new UISpriteData();
        armourData.name = _armourSpriteName;
        armourData.SetRect(83 + 74 + 115 * 2, 0, 75, 80);
        UISpriteData highlightData = new UISpriteData();
        highlightData.name = _highlightSpriteName;
        highlightData.SetRect(83 + 74 + 75 + 115 * 2, 0, 81, 92);
        UISpriteData smallHighlightData = new UISpriteData();
        smallHighlightData.name = _smallHighlightSpriteName;
        smallHighlightData.SetRect(0, 128, 307, 36);
        UISpriteData platterData = new UISpriteData();
        platterData.name = _platterSpriteName;
        // The platter block spans x 230 to 320 and rect y 80 to 126; this rect drops its first
        // column and row but keeps the same right and bottom edges.
        platterData.SetRect(115 * 2 + 1, 81, 89, 45);
        UISpriteData textBoxData = new UISpriteData();
        textBoxData.name = _textBoxSpriteName;
        textBoxData.SetRect(383, 92, 160, 36);
        atlas.spriteList.Add(leftBlankData);
        atlas.spriteList.Add(rightBlankData);
        atlas.spriteList.Add(rightWeaponData);
        atlas.spriteList.Add(leftWeaponData);
        atlas.spriteList.Add(armourData);
        atlas.spriteList.Add(highlightData);
        atlas.spriteList.Add(smallHighlightData);
        atlas.spriteList.Add(platterData);
        atlas.spriteList.Add(textBoxData);

        _rightWeaponLabel.atlas = atlas;
        _rightWeaponLabel.spriteName = _rightWeaponSpriteName;
        // Each widget's size is set to its sprite's rect size, 83 by 80 here.
        _rightWeaponLabel.width = 83;
        _rightWeaponLabel.height = 80;

        _leftWeaponLabel.atlas = atlas;
        _leftWeaponLabel.spriteName = _leftWeaponSpriteName;
        _leftWeaponLabel.width = 74;
        _leftWeaponLabel.height = 80;

        _armourLabel.atlas = atlas;
        _armourLabel.spriteName = _armourSpriteName;
        _armourLabel.width = 75;
        _armourLabel.height = 80;

        for (int i = 0; i < _leftEquipLocationSprites.Length; i++) {
            _leftEquipLocationSprites[i].atlas = atlas;
            _leftEquipLocationSprites[i].spriteName = _leftEquipSpriteName;
            _leftEquipLocationSprites[i].width = 115;
            _leftEquipLocationSprites[i].height = 128;
        }

        for (int i = 0; i < _rightEquipLocationSprites.Length; i++) {
            _rightEquipLocationSprites[i].atlas = atlas;
            _rightEquipLocationSprites[i].spriteName = _rightEquipSpriteName;
            _rightEquipLocationSprites[i].width = 115;
            _rightEquipLocationSprites[i].height = 128;
        }

        // Highlights use the same sprite for the base image and the hover state.
        for (int i = 0; i < _highlights.Length; i++) {
            _highlights[i].Sprite.atlas = atlas;
            _highlights[i].Sprite.spriteName = _highlightSpriteName;

            _highlights[i].ButtonSprites.Atlas = atlas;
            _highlights[i].ButtonSprites.Hover = _highlightSpriteName;
        }

        for (int i = 0; i < _smallHighlights.Length; i++) {
            _smallHighlights[i].Sprite.atlas = atlas;
            _smallHighlights[i].Sprite.spriteName = _smallHighlightSpriteName;

            _smallHighlights[i].ButtonSprites.Atlas = atlas;
            _smallHighlights[i].ButtonSprites.Hover = _smallHighlightSpriteName;
        }

        // Platters and text boxes get only an atlas and a sprite name; their widths and heights
        // are not changed here.
        for (int i = 0; i < _platters.Length; i++) {
            _platters[i].atlas = atlas;
            _platters[i].spriteName = _platterSpriteName;
        }

        for (int i = 0; i < _textBoxes.Length; i++) {
            _textBoxes[i].atlas = atlas;
            _textBoxes[i].spriteName = _textBoxSpriteName;
        }

        atlas.MarkAsChanged();
    }

    private void LoadItemIcons() {
        int drbIndex;
        string drbPath = FileLookup.Lookup("menu", out drbIndex);
        // menu.drb elements give each icon's name, texture name and source rectangle; the textures
        // come from three menu tpf files found through a separate lookup.
        Drb drb = UnitySingleton<Workspace>.Instance.RootArchives[drbIndex].GetFile<Drb>(drbPath + "menu.drb");

        int tpfIndex;
        string tpfFolder = FileLookup.Lookup("menutexture", out tpfIndex);
        Tpf tpfs0 = UnitySingleton<Workspace>.Instance.RootArchives[tpfIndex].GetFile<Tpf>(tpfFolder + "menu_0.tpf.dcx");
        Tpf tpfs4 = UnitySingleton<Workspace>.Instance.RootArchives[tpfIndex].GetFile<Tpf>(tpfFolder + "menu_4.tpf.dcx");
        Tpf tpfs1 = UnitySingleton<Workspace>.Instance.RootArchives[tpfIndex].GetFile<Tpf>(tpfFolder + "menu_1.tpf.dcx");

        Dictionary<string, UIAtlas> iconAtlases = new Dictionary<string, UIAtlas>();
        Icons = new Dictionary<int, IconData>();
        for (int i = 0; i < drb.Dlgos.Length; i++) {
            Drb.DlgoData dlgo = drb.Dlgos[i];
            // Only sprite-shaped elements whose name contains "EquIcon_" and that name a texture
            // become icons.
            if (dlgo.Shap.Type != "Sprite") {
                continue;
            }
            if (!dlgo.Name.Contains("EquIcon_")) {
                continue;
            }
            Drb.ShprData_Sprite sprite = dlgo.Shap.Shpr as Drb.ShprData_Sprite;

            if (string.IsNullOrEmpty(sprite.TextureName)) {
                continue;
            }
            UIAtlas iconAtlas;
            // We make a new atlas image for each new texture
            if (!iconAtlases.TryGetValue(sprite.TextureName, out iconAtlas)) {
                // Searches menu_0, then menu_4, then menu_1; short-circuiting stops at the first
                // that has the texture, and an error is logged when none does.
                if (!tpfs0.TryGetTexture(sprite.TextureName, out Texture2D tex)
                    && !tpfs4.TryGetTexture(sprite.TextureName, out tex)
                    && !tpfs1.TryGetTexture(sprite.TextureName, out tex)) {
                    Debug.LogError($"Cannot load icon texture \"{sprite.TextureName}\"");
                }

                Material mat = new Material(Shader.Find("Unlit/Transparent Colored"));
                mat.mainTexture = tex;

                iconAtlas = _uiDataStorage.AddComponent<UIAtlas>();
                iconAtlas.spriteMaterial = mat;
                iconAtlases.Add(sprite.TextureName, iconAtlas);
            }
            UISpriteData spriteData = new UISpriteData();
            spriteData.name = dlgo.Name;
            // SourceRect floats are truncated to ints for the sprite rect.
            spriteData.SetRect(
                (int)sprite.SourceRect.x,
                (int)sprite.SourceRect.y,
                (int)sprite.SourceRect.width,
                (int)sprite.SourceRect.height);
            iconAtlas.spriteList.Add(spriteData);

            string idStr = dlgo.Name.Substring("EquIcon_".Length);
            // For "EquIcon_1234" the ID is 1234; int.Parse throws on a non-numeric remainder, and
            // Icons.Add throws if two elements give the same ID.
            int id = int.Parse(idStr);

            IconData iconData = new IconData {
                Atlas = iconAtlas,
                SpriteName = dlgo.Name
            };

            Icons.Add(id, iconData);
        }
    }

    /// <summary>
    /// Pairs an icon's atlas with its sprite name for lookups through Icons.
    /// </summary>
    internal class IconData {
        internal UIAtlas Atlas;
        internal string SpriteName;
    }

    /// <summary>
    /// Serializable so the inspector can fill each entry's sprite and hover-sprite set.
    /// </summary>
    [Serializable]
    private class ButtonSpriteData {
        public UISprite Sprite;
        public UIButtonSprites ButtonSprites;
    }
}
