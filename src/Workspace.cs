/*
 * Starts up the editor workspace and then handles element selection, clearing and saving. Awake
 * finds the Workspace folder three levels above the executing assembly. It then reads a loading
 * archive, from the workspace or else the game data directory, to build the loading screen's font,
 * background lines and animated spinner, and starts the configured initializers. Update copies
 * their progress to labels each frame until the counter fed by their Complete callbacks reaches
 * the initializer count. Then the loading screen is swapped out, the root archives are parsed and
 * OnWorkspaceLoaded fires; afterwards LoadedElement drives Mode, and both broadcast through
 * MessageDispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

using Object = UnityEngine.Object;
using DSMapLoader;
using com.ootii.Messages;

/// <summary>
/// Handles the loading of a Workspace at program startup and serves as middle for interacting with the workspace once loaded
/// </summary>
public class Workspace : UnitySingleton<Workspace>
{
    #region Private Members

    /// <summary>
    /// Set in Awake; every archive and custom-data path below is combined from it.
    /// </summary>
    internal string WorkspacePath;
    public static string WorkspaceDirName = "Workspace";

    [SerializeField]
    private string CustomDataDirectory;

    /// <summary>
    /// Recombined on every read from the workspace folder and the inspector-set
    /// CustomDataDirectory.
    /// </summary>
    internal string WorkspaceCustomDataPath
    {
        get { return Path.Combine(WorkspacePath, CustomDataDirectory); }
    }

    /// <summary>
    /// Each entry pairs an initializer with the labels its progress is copied into; the array
    /// length is the completion target that Update waits for.
    /// </summary>
    public InitializerEntry[] Initializers;
    public GameObject[] DisableOnInitialized;
    public GameObject[] EnableOnInitialized;

    /// <summary>
    /// Holds the font and lines atlases built during Awake; it is destroyed in
    /// AllInitializersComplete.
    /// </summary>
    private GameObject _tempLoadingAssets = null;

    private bool _initialized = false;
    /// <summary>
    /// Incremented by each initializer's Complete callback and compared with Initializers.Length in
    /// Update.
    /// </summary>
    private int _finishedInitializers = 0;

    /// <summary>
    /// The inspector list must hold at least four names for the patched game and two for the
    /// unpatched one; only that many are read.
    /// </summary>
    [SerializeField]
    private string[] _rootArchiveNames = null;

    private string[] _rootArchiveNamesBackingStore = null;

    /// <summary>
    /// Gets the file names of all root archives, which may vary between the Unpatched and Patched Game
    /// </summary>
    internal string[] RootArchiveNames
    {
        // Built on first read and cached, so a later change to the unpatched flag is not picked
        // up. Example: unpatched gives names 0 and 1, patched gives names 0 to 3.
        get
        {
            if (_rootArchiveNamesBackingStore == null)
            {
                bool unpatched = Environment.Instance.DarkSoulsUnpatched;
                string[] names = new string[unpatched ? 2 : 4];
                names[0] = _rootArchiveNames[0];
                names[1] = _rootArchiveNames[1];
                if (!unpatched)
                {
                    names[2] = _rootArchiveNames[2];
                    names[3] = _rootArchiveNames[3];
                }
                _rootArchiveNamesBackingStore = names;
            }            
            return _rootArchiveNamesBackingStore;
        }
    }

    /// <summary>
    /// Filled in AllInitializersComplete in RootArchiveNames order, so the archive index from
    /// FileLookup.Lookup selects the matching archive; it is null until then.
    /// </summary>
    internal Bhd5[] RootArchives = null;

    public string LoadingDataArchiveName;
    /// <summary>
    /// Only set between InitializeTempLoadingData and CleanupTempLoadingData in Awake; the three
    /// loading-screen loaders read from it.
    /// </summary>
    private Bhd5 _loadingBhd5 = null;

    public UILabel LoadingTitleLabel;
    public UILabel[] LabelsRequiringLoadedFont;
    public UISprite LinesBgSprite;
    public UISprite LoadingAnimSprite;

    #endregion Private Members

    #region Serialized Fields

    [SerializeField]
    private MenusFSM _menusFsm;

    [SerializeField]
    private UIToggle _clearCheckbox;
    [SerializeField]
    internal EnableRegionDrawCheckbox MapRegionCheckboxMonitor;

    public Transform CollisionsRoot;
    public Transform EntitiesRoot;
    public Transform MapPiecesRoot;
    public Transform ObjectsRoot;
    public Transform WeaponsRoot;
    public Transform ArmourRoot;

    public Transform UnknownsRoot;

    public Transform CosplayRoot;

    public Transform CosplayAMRoot;
    public Transform CosplayBDRoot;
    public Transform CosplayFCRoot;
    public Transform CosplayFGRoot;
    public Transform CosplayHDRoot;
    public Transform CosplayHRRoot;
    public Transform CosplayLGRoot;
    public Transform CosplayWPRightRoot;
    public Transform CosplayWPLeftRoot;

    public Transform AudioIconsRoot;
    public Transform EntityIconsRoot;
    public Transform LightIconsRoot;
    public Transform ObjectIconsRoot;
    public Transform OtherIconsRoot;
    public Transform ParticlesIconsRoot;
    public Transform PointIconsRoot;

    // Templates for the dynamically loaded icons
    public GameObject EntityIconTemplate;
    public GameObject ObjectIconTemplate;
    public GameObject AudioIconTemplate;
    public GameObject ParticlesIconTemplate;
    public GameObject LightIconTemplate;
    public GameObject OtherIconTemplate;
    public GameObject PointIconTemplate;
    public Light MovingLight;

    public UILabel FeedbackLabel;
    public UnityMeshInterop MeshInterop;
    public AnimationListController AnimationController;

    #endregion Serialized Fields

    #region Element Selection
    private Element _loadedElement = null;
    /// <summary>
    /// Assigning a different element clears the previous one's dynamic data and Unity connections,
    /// derives Mode from the new value and sends "ElementLoaded"; assigning the current element
    /// does nothing.
    /// </summary>
    internal Element LoadedElement
    {
        get { return _loadedElement; }
        set
        {
            if (value != _loadedElement)
            {
                if (_loadedElement != null)
                {
                    // Clear Dynamic Data
                    _loadedElement.DynamicData = null;

                    // Clear Event Handlers
                    _loadedElement.ClearUnityConnections();
                }
                _loadedElement = value;
                ElementMode newMode;
                // null maps to None, a UserElement to Edit, and any other element to View.
                if (value == null)
                {
                    newMode = ElementMode.None;
                }
                else if (value is UserElement)
                {
                    newMode = ElementMode.Edit;
                }
                else
                {
                    newMode = ElementMode.View;
                }

                // Mode is only reassigned when it changes, so moving between two elements of the
                // same kind sends "ElementLoaded" but not "ElementModeChanged".
                if (newMode != Mode)
                {
                    Mode = newMode;
                }

                MessageDispatcher.SendMessage("ElementLoaded");
            }
        }
    } 
    
    #endregion Element Selection

    #region Element Mode

    public enum ElementMode
    {
        None, View, Edit
    }

    internal delegate void WorkspaceLoadedDelegate();
    internal event WorkspaceLoadedDelegate OnWorkspaceLoaded;

    private ElementMode _mode;
    /// <summary>
    /// Every assignment logs and sends "ElementModeChanged", even when the value is unchanged;
    /// IsSwitchingModes is true only for the duration of that SendMessage call.
    /// </summary>
    internal ElementMode Mode
    {
        get
        {
            return _mode;
        }
        set
        {
            Debug.Log(string.Format("Mode set to {0}", value));
            _mode = value;
            IsSwitchingModes = true;
            MessageDispatcher.SendMessage("ElementModeChanged");
            IsSwitchingModes = false;
        }
    }
    internal bool IsSwitchingModes = false;
    #endregion Element Mode


    #region Global Lookups

    /// <summary>
    /// Reads Mtd.mtdbnd from the root archive chosen by the "mtd" lookup and returns the entry at
    /// path, so this needs RootArchives, which are only loaded once the workspace has finished
    /// initializing.
    /// </summary>
    internal static Mtd LoadMtd(string path)
    {
        Bnd mtds = LoadFile<Bnd>("mtd", "Mtd.mtdbnd");
        return mtds.GetFile<Mtd>(path);
    }

    /// <summary>
    /// Loads a file from the specified archive index at the specified path
    /// </summary>
    private static T LoadFile<T>(string lookupConst, string path) where T : class
    {
        int archiveIndex;
        // Lookup returns the folder prefix inside the archive and the index of the root archive
        // holding it; path is appended to that prefix by plain concatenation.
        string archivePath = FileLookup.Lookup(lookupConst, out archiveIndex);
        T file = UnitySingleton<Workspace>.Instance.RootArchives[archiveIndex].GetFile<T>(archivePath + path);

        return file;
    }

    #endregion Global Lookups

    #region MonoBehaviour Overrides

    public override void Awake()
    {
        base.Awake();

        // Determine Workspace Path
        string assemblyPath = Assembly.GetExecutingAssembly().Location;
        // Three GetDirectoryName calls step up from the assembly file: C:\P\A\B\x.dll gives C:\P,
        // so the workspace becomes C:\P\Workspace.
        string projectPath = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(assemblyPath)));
        WorkspacePath = Path.Combine(projectPath, WorkspaceDirName);

        Debug.Log("Preparing temp loading data");
        // The loaders need _loadingBhd5 and _tempLoadingAssets, so InitializeTempLoadingData must
        // come first and CleanupTempLoadingData last.
        InitializeTempLoadingData();
        LoadFont();
        LoadLines();
        LoadBonfireAnimation();
        CleanupTempLoadingData();

        Debug.Log(string.Format("Running {0} initializers", Initializers.Length));
        // With no initializers the workspace completes right here, and Update skips its polling
        // because _initialized is already true.
        if (Initializers.Length == 0)
        {
            _initialized = true;
            AllInitializersComplete();
        }
        else
        {
            // The coroutine waits for two end-of-frame points before starting any initializer, so
            // the loading screen built above gets drawn first.
            StartCoroutine(StartInitializers());
        }
    }

    private IEnumerator StartInitializers()
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        // Reset before any Run call, since an initializer may call Complete from inside Run.
        _finishedInitializers = 0;

        // Start each initializer and run them 1 by 1
        foreach (var entry in Initializers)
        {
            Debug.Log(string.Format("Initializer: {0}", entry.Initializer.GetType()));
            entry.Initializer.Complete = InitializerComplete;
            entry.Initializer.Run();
        }
    }

    private void InitializeTempLoadingData()
    {
        string loadingArchivePath = Path.Combine(WorkspacePath, LoadingDataArchiveName);
        // Both the .bhd5 header and the .bdt data file must exist in the workspace; otherwise the
        // same archive name is read from the game's data directory.
        if (File.Exists(loadingArchivePath + ".bhd5") && File.Exists(loadingArchivePath + ".bdt"))
        {
            Bhd5.FromFile(loadingArchivePath, out _loadingBhd5);
        }
        else
        {
            string patchedArchivePath = Path.Combine(Environment.Instance.DarkSoulsDataDir, LoadingDataArchiveName);
            Bhd5.FromFile(patchedArchivePath, out _loadingBhd5);
        }
        _tempLoadingAssets = new GameObject("Loading Assets");
        _tempLoadingAssets.transform.parent = transform;
    }
    private void CleanupTempLoadingData()
    {
        // Only the archive reference is dropped; the textures, materials and atlases made from it
        // stay in use.
        _loadingBhd5 = null;
    }
    private void LoadFont()
    {
        int archiveIndex;
        string path = FileLookup.Lookup("font", out archiveIndex);
        string language = "english";
        string fontName = "DSFont24";
        // Example: a lookup prefix "p/" gives "p/english/DSFont24.ccm" and
        // "p/english/DSFont24.tpf".
        string ccmPath = string.Format("{0}{1}/{2}.ccm", path, language, fontName);
        string tpfPath = string.Format("{0}{1}/{2}.tpf", path, language, fontName);

        var ccm = _loadingBhd5.GetFile<Ccm>(ccmPath);
        var tpf = _loadingBhd5.GetFile<Tpf>(tpfPath);

        // 0000
        Texture2D tex0000;
        tpf.TryGetTexture(string.Format("{0}_0000", fontName), out tex0000);
        // 0001
        Texture2D tex0001;
        tpf.TryGetTexture(string.Format("{0}_0001", fontName), out tex0001);
        // 1000
        Texture2D tex1000;
        tpf.TryGetTexture(string.Format("{0}_1000", fontName), out tex1000);

        var texs = new Texture2D[] { tex0000, tex0001, tex1000 };

        // Three 512×512 pages go into a 2×2 grid, giving a 1024×1024 sheet with one cell left
        // empty.
        int singleCellImgWidth = 512;
        int singleCellImgHeight = 512;
        int texCols = 2;
        int texRows = 2;

        int fullImgWidth = singleCellImgWidth * texCols;
        int fullImgHeight = singleCellImgHeight * texRows;

        Texture2D fullFontSheet = new Texture2D(fullImgWidth, fullImgHeight, TextureFormat.ARGB32, true);

        for (int i = 0; i < texs.Length; i++)
        {
            int col, row;
            // ToFractalCoordinate gives the grid cell for page index i.
            IntExtensions.ToFractalCoordinate(i, out col, out row);
            fullFontSheet.SetPixels(col * singleCellImgWidth,
                                    singleCellImgHeight - row * singleCellImgHeight, // Flip textures
                                    singleCellImgWidth, singleCellImgHeight,
                                    texs[i].GetPixels(0, 0, singleCellImgWidth, singleCellImgHeight));
        }
        // Uploads the composed pixels and rebuilds the mipmaps.
        fullFontSheet.Apply(true);

        Material fontMat = new Material(Shader.Find("Unlit/Transparent Colored"));
        fontMat.mainTexture = fullFontSheet;

        UIAtlas fontAtlas = _tempLoadingAssets.AddComponent<UIAtlas>();
        fontAtlas.spriteMaterial = fontMat;
        var uisd = new UISpriteData();
        uisd.name = "DSFont24";
        // The whole sheet is a single sprite, so the glyph rectangles from the ccm are placed
        // within the full 1024×1024 texture.
        uisd.SetRect(0, 0, fullImgWidth, fullImgHeight);
        fontAtlas.spriteList.Add(uisd);

        UIFont font = _tempLoadingAssets.AddComponent<UIFont>();
        font.atlas = fontAtlas;
        font.bmFont.charSize = 20;
        font.bmFont.baseOffset = 17;
        font.bmFont.texWidth = fullImgWidth;
        font.bmFont.texHeight = fullImgHeight;
        font.bmFont.spriteName = "DSFont24";

        // The glyph data comes from the ccm; the texture size set above matches the composed
        // sheet.
        ccm.HydrateBmFont(font.bmFont);

        foreach (var x in LabelsRequiringLoadedFont)
        {
            // Changing the pivot would move the label, so its local position is saved first and
            // restored afterwards.
            Vector3 pos = x.transform.localPosition;
            x.pivot = UIWidget.Pivot.TopLeft;
            x.transform.localPosition = pos;
            x.font = font;
        }

        LoadingTitleLabel.text = Localization.Get("Init_GeneratingWorkspace");
    }
    private void LoadLines()
    {
        int archiveIndex;
        string path = FileLookup.Lookup("menutexture", out archiveIndex);
        string linesPath = string.Format("{0}{1}.tpf", path, "menu_3");
        Tpf lines = _loadingBhd5.GetFile<Tpf>(linesPath);

        Texture2D linesBg;
        lines.TryGetTexture("Menu07_5", out linesBg);

        Material linesBgMat = new Material(Shader.Find("Unlit/Transparent Colored"));
        linesBgMat.mainTexture = linesBg;

        UIAtlas linesBgAtlas = _tempLoadingAssets.AddComponent<UIAtlas>();
        linesBgAtlas.spriteMaterial = linesBgMat;
        var sd = new UISpriteData();
        sd.name = "LinesBG";
        // Only the 604×360 region of Menu07_5 starting at (0,152) becomes the LinesBG sprite.
        sd.SetRect(0, 152, 604, 360);
        linesBgAtlas.spriteList.Add(sd);

        LinesBgSprite.atlas = linesBgAtlas;
        LinesBgSprite.spriteName = "LinesBG";
    }

    private void LoadBonfireAnimation()
    {
        int archiveIndex;
        string path = FileLookup.Lookup("menutexture", out archiveIndex);
        string loadingPath = string.Format("{0}{1}.tpf", path, "nowloading");
        Tpf loading = _loadingBhd5.GetFile<Tpf>(loadingPath);

        Texture2D loadingTexObj;
        loading.TryGetTexture("soul_sequence", out loadingTexObj);

        Material loadingMat = new Material(Shader.Find("Unlit/Transparent Colored"));
        loadingMat.mainTexture = loadingTexObj;

        // This atlas sits on the sprite's own object rather than under _tempLoadingAssets, so the
        // Destroy in AllInitializersComplete does not remove it.
        UIAtlas loadingAtlas = LoadingAnimSprite.gameObject.AddComponent<UIAtlas>();
        loadingAtlas.spriteMaterial = loadingMat;

        int sprN = 0;
        int cellWidth = 128;
        int cellHeight = 128;
        // Cutting a 1024×512 sheet into 128×128 cells, row by row, gives 8×4 = 32 frames named
        // soul_00 to soul_31.
        for (int y = 0; y < 512; y += cellHeight)
            for (int x = 0; x < 1024; x += cellWidth)
            {
                var newSD = new UISpriteData();
                newSD.name = string.Format("soul_{0:00}", sprN);
                newSD.SetRect(x, y, cellWidth, cellHeight);
                loadingAtlas.spriteList.Add(newSD);
                sprN++;
            }

        LoadingAnimSprite.atlas = loadingAtlas;
        var loadingAnim = LoadingAnimSprite.gameObject.AddComponent<UISpriteAnimation>();
        loadingAnim.framesPerSecond = 15;
        // The animation cycles through every atlas sprite whose name starts with "soul_", at 15
        // frames per second.
        loadingAnim.namePrefix = "soul_";
        loadingAtlas.MarkAsChanged();
    }

    private void InitializerComplete()
    {
        _finishedInitializers++;
    }

    public void Update()
    {
        if (!_initialized)
        {
            // Until every initializer has reported, each entry's labels are refreshed from its
            // progress strings every frame.
            if (_finishedInitializers == Initializers.Length)
            {
                _initialized = true;
                AllInitializersComplete();
            }
            else
            {
                for (int i = 0; i < Initializers.Length; i++)
                {
                    var init = Initializers[i];
                    init.OutputPercentLabel.text = init.Initializer.ProgressPercent;
                    init.OutputTextLabel.text = init.Initializer.ProgressText;
                }
            }
        }
    }

    private void AllInitializersComplete()
    {
        // Removes the object holding the font and lines atlases, then swaps the loading-screen
        // objects for the main ones.
        Destroy(_tempLoadingAssets);

        foreach (var go in DisableOnInitialized)
        {
            go.SetActive(false);
        }
        foreach (var go in EnableOnInitialized)
        {
            go.SetActive(true);
        }

        Debug.Log("Parsing Root Archives");
        // Each root archive is read from the workspace folder, in RootArchiveNames order, and
        // stored at the matching index.
        RootArchives = new Bhd5[RootArchiveNames.Length];
        for (int i = 0; i < RootArchiveNames.Length; i++)
        {
            string loadPath = Path.Combine(WorkspacePath, RootArchiveNames[i]);
            Bhd5 bhd;
            Bhd5.FromFile(loadPath, out bhd);
            RootArchives[i] = bhd;
        }

        Debug.Log("Workspace Loaded");

        if (OnWorkspaceLoaded != null)
        {
            OnWorkspaceLoaded();
        }
    }
    #endregion MonoBehaviour Overrides

    #region Select and Clean

    /// <summary>
    /// Unless isSubSelection is set, the current element is unloaded first; the new one only
    /// becomes LoadedElement once its Select calls ElementLoadComplete back.
    /// </summary>
    internal void Select(Element element, bool isSubSelection = false)
    {
        if (element != null)
        {
            Debug.Log(string.Format("Select: {0}", element.FilePath));
        }
        else
        {
            Debug.Log("Select: null");
        }

        if (!isSubSelection)
        {
            LoadedElement = null;
        }

        // So a null element with isSubSelection false acts as a plain deselect.
        if (element == null) { return; } // Do nothing if no choice is made

        // Load the element then fire the callback
        element.Select(ElementLoadComplete);

        if (element.CloseMenuOnSelect)
        {
            _menusFsm.CloseRightMenu();
        }
    }

    private void ElementLoadComplete(Element loadedElement)
    {
        Debug.Log("Workspace: Element Load Complete");
        LoadedElement = loadedElement;
        // Shows the done message, then blanks the label two seconds later.
        ClearFeedback(Localization.Get("Feedback_Done"), 2f);
    }

    internal YieldInstruction Feedback(string text)
    {
        if (FeedbackLabel != null)
        {
            FeedbackLabel.text = text;
        }
        else
        {
            Debug.LogWarning(string.Format("Unable to send feedback: {0}", text));
        }
        // Callers yield this so the new label text is drawn before longer work continues.
        return new WaitForEndOfFrame();
    }

    internal void ClearFeedback(string msg, float time)
    {
        StartCoroutine(InternalClearFeedback(msg, time));
    }

    private IEnumerator InternalClearFeedback(string msg, float time)
    {
        yield return Feedback(msg);
        // After the wait the label is blanked whatever text it holds by then.
        yield return new WaitForSeconds(time);
        if (FeedbackLabel != null)
        {
            FeedbackLabel.text = string.Empty;
        }
    }

    internal void FocusCameraOn(Renderer rend)
    {
        var cam = CameraManager.Instance.CameraController;
        if (cam != null)
        {
            cam.FocusOn(rend);
        }
    }

    internal void FocusCameraOn(Transform trans)
    {
        var cam = CameraManager.Instance.CameraController;
        if (cam != null)
        {
            cam.FocusOn(trans);
        }
    }

    /// <summary>
    /// Gets rid of any element currently loaded
    /// </summary>
    internal void ForceClearDynamicData()
    {
        InternalClearDynamicData(true);
    }
    /// <summary>
    /// Gets rid of any element currently loaded or just queued for destruction
    /// </summary>
    internal void ClearDynamicDataAndUnload()
    {
        Debug.Log("Clearing LoadedElement");
        LoadedElement = null;
        InternalClearDynamicData(false);
    }
    /// <summary>
    /// Gets rid of any element just queued for destruction
    /// </summary>
    internal void ClearDynamicData()
    {
        InternalClearDynamicData(false);
    }

    private void InternalClearDynamicData(bool force)
    {
        Debug.Log((force ? "Force-Clearing Dynamic Data" : "Clearing Dynamic Data"));
        // Without force, clearing only happens while the clear checkbox is ticked;
        // ClearDynamicDataAndUnload still unloads the element even when the scene objects stay.
        if (_clearCheckbox.value || force)
        {
            ClearChildrenUnder(CollisionsRoot);
            ClearChildrenUnder(EntitiesRoot);
            ClearChildrenUnder(MapPiecesRoot);
            ClearChildrenUnder(ObjectsRoot);
            ClearChildrenUnder(WeaponsRoot);
            ClearChildrenUnder(ArmourRoot);
            ClearChildrenUnder(UnknownsRoot);

            // CosplayRoot is not cleared itself, only these nine sub-roots under it.
            ClearChildrenUnder(CosplayAMRoot);
            ClearChildrenUnder(CosplayBDRoot);
            ClearChildrenUnder(CosplayFCRoot);
            ClearChildrenUnder(CosplayFGRoot);
            ClearChildrenUnder(CosplayHDRoot);
            ClearChildrenUnder(CosplayHRRoot);
            ClearChildrenUnder(CosplayLGRoot);
            ClearChildrenUnder(CosplayWPRightRoot);
            ClearChildrenUnder(CosplayWPLeftRoot);

            ClearChildrenUnder(AudioIconsRoot);
            ClearChildrenUnder(EntityIconsRoot);
            ClearChildrenUnder(LightIconsRoot);
            ClearChildrenUnder(ObjectIconsRoot);
            ClearChildrenUnder(OtherIconsRoot);
            ClearChildrenUnder(ParticlesIconsRoot);
            ClearChildrenUnder(PointIconsRoot);

            Resources.UnloadUnusedAssets();
        }
    }

    private void ClearChildrenUnder(Transform parent)
    {
        // All children are collected first, and only then is Destroy called on each of them.
        var children = new List<Transform>();
        foreach (Transform child in parent)
        {
            children.Add(child);
        }
        for (int i = 0; i < children.Count; i++)
        {
            Destroy(children[i].gameObject);
        }
    }

    internal void ClearDynamicData(ModalPartListPopulator.ElementListType partListType, bool? right = null)
    {
        switch (partListType)
        {
            case ModalPartListPopulator.ElementListType.Arms:
                ClearChildrenUnder(CosplayAMRoot);
                break;
            case ModalPartListPopulator.ElementListType.Body:
                ClearChildrenUnder(CosplayBDRoot);
                break;
            case ModalPartListPopulator.ElementListType.Face:
                ClearChildrenUnder(CosplayFCRoot);
                break;
            case ModalPartListPopulator.ElementListType.FaceGen:
                ClearChildrenUnder(CosplayFGRoot);
                break;
            case ModalPartListPopulator.ElementListType.Head:
                ClearChildrenUnder(CosplayHDRoot);
                break;
            case ModalPartListPopulator.ElementListType.Hair:
                ClearChildrenUnder(CosplayHRRoot);
                break;
            case ModalPartListPopulator.ElementListType.Legs:
                ClearChildrenUnder(CosplayLGRoot);
                break;
            case ModalPartListPopulator.ElementListType.Weapon:
                // For weapons, right picks a single hand; null clears both hands.
                if (right != null)
                {
                    if (right.Value)
                    {
                        ClearChildrenUnder(CosplayWPRightRoot);
                    }
                    else
                    {
                        ClearChildrenUnder(CosplayWPLeftRoot);
                    }
                }
                else
                {
                    ClearChildrenUnder(CosplayWPRightRoot);
                    ClearChildrenUnder(CosplayWPLeftRoot);
                }
                break;
            // Any other list type only logs an error and clears nothing.
            default:
                Debug.LogError("Invalid part type for clearing dynamic data!");
                break;
        }
    }
    #endregion Select and Clean

    #region Save on Check
    internal delegate void CheckSaveHandler(bool saved, object arg);
    /// <summary>
    /// Returns true when a save prompt is shown, in which case handler runs later with the user's
    /// answer; otherwise handler runs at once with saved = true and false is returned.
    /// </summary>
    internal bool CheckForSavingCurrentElement(CheckSaveHandler handler, object arg = null)
    {
        if (Mode == ElementMode.Edit &&
            LoadedElement != null &&
            LoadedElement is UserElement)
        {
            var yna = new YesNoArg { Handler = handler, Arg = arg };
            YesNo.Instance.Show(HandleSaveChanges,
                                Localization.Get("Select_SaveChangesMessage"),
                                Localization.Get("Select_SaveChangesTitle"),
                                yna);
            return true;
        }

        if (handler != null)
            handler(true, arg);
        return false;
    }

    /// <summary>
    /// Carries the caller's handler and argument through the single argument object that YesNo
    /// passes back.
    /// </summary>
    private class YesNoArg
    {
        internal CheckSaveHandler Handler;
        internal object Arg;
    }

    private void HandleSaveChanges(bool yesNo, object arg)
    {
        StartCoroutine(PerformSaveThenCallHandler(yesNo, arg));
    }

    /// <summary>
    /// On yes, changes are applied and then serialized under the element's DisplayName while a
    /// progress bar is shown; either way the caller's handler gets the answer, after any saving has
    /// finished.
    /// </summary>
    private IEnumerator PerformSaveThenCallHandler(bool save, object arg)
    {
        var yna = arg as YesNoArg;
        if (save)
        {
            Debug.Log("Apply: Yes");
            ProgressBar.Instance.Show(Localization.Get("Progress_ApplyingChanges"));
            // Each end-of-frame wait lets the progress bar redraw before the blocking step that
            // follows.
            yield return new WaitForEndOfFrame();

            Instance.LoadedElement.ApplyChanges();
            string customName = Instance.LoadedElement.DisplayName;

            ProgressBar.Instance.MyProgressBar.value = 0.05f;
            ProgressBar.Instance.ProgressLabel.text = string.Format("Saving Custom Data: {0}", customName);
            yield return new WaitForEndOfFrame();

            Debug.Log("Serializing Element Files");
            (Instance.LoadedElement as UserElement).SerializeFiles(customName);
            ProgressBar.Instance.MyProgressBar.value = 1;
            ProgressBar.Instance.Hide();
        }
        else
        {
            Debug.Log("Apply: No");
        }

        if (yna.Handler != null)
            yna.Handler(save, yna.Arg);
    }
    #endregion Save on Check

    #region Serialized Types

    /// <summary>
    /// Set up in the inspector; both labels must be assigned, since Update writes to them on every
    /// loading frame.
    /// </summary>
    [Serializable]
    public class InitializerEntry
    {
        public WorkspaceInitializer Initializer = null;
        public UILabel OutputPercentLabel = null;
        public UILabel OutputTextLabel = null;
    }
    #endregion Serialized Types
}
