/*
 * Assembles the Workspace scene in code: Build creates the service roots, the progress and
 * text-input dialogs, the camera, the Workspace and the menus, then activates the scene. The
 * static fields hold objects that later Build steps in the other WorkspaceScene files reach, so
 * call order matters. BuildWorkspace must run before BuildLoading, which fills the first
 * initializer's labels. Menus and Fsm must be set before the panels and sub-builders that hang
 * objects under them. FileLookup's static initializer is rerun first so each start reads the game
 * folder anew.
 */
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The "Workspace" scene that InitEnvironment loads additively: the services, the camera, the
/// Workspace with its initializer, loading screen and content roots, and the menus with the lists.
/// Areas of later jobs add their objects in WorkspaceScene.*.cs files.
/// </summary>
internal static partial class WorkspaceScene
{
    internal static Workspace Workspace;
    internal static MenusFSM Fsm;
    internal static GameObject Templates, Menus, Left, Right, View, Edit;
    internal static EntityListPopulator List;

    internal static void Build()
    {
        // FileLookup reads the game folder and version in its static initializer; a test process
        // starts the tool more than once, so the initializer runs again for this start.
        RuntimeHelpers.RunClassConstructor(typeof(DSMapLoader.FileLookup).TypeHandle);
        // RunClassConstructor runs the initializer only if the runtime has not done so yet, so a
        // second start needs a direct call. The dynamic method is owned by FileLookup with
        // visibility checks skipped, which lets it call the type initializer. On the first start
        // the initializer therefore runs twice.
        var rerun = new DynamicMethod("RerunFileLookupInitializer", null, null, typeof(DSMapLoader.FileLookup), true);
        rerun.GetILGenerator().Emit(OpCodes.Call, typeof(DSMapLoader.FileLookup).TypeInitializer);
        // GetILGenerator returns the same generator on each call, so the body is the initializer
        // call followed by ret.
        rerun.GetILGenerator().Emit(OpCodes.Ret);
        rerun.Invoke(null, null);

        var scene = new SceneRoots();
        scene.Root("NoEnvironmentCheck").AddComponent<NoEnvironmentCheck>().LevelName = Player.StartSceneName;
        scene.Root("HavokGlobal").AddComponent<HavokGlobal>();
        scene.Root("DevILGlobal").AddComponent<DevILGlobal>();
        var interop = scene.Root("UnityMeshInterop").AddComponent<UnityMeshInterop>();
        var cache = scene.Root("TextureCache").AddComponent<TextureCache>();
        Ui.Set(cache, "_defaultTexture", Flat("DefaultTexture", new Color(0.5f, 0.5f, 0.5f, 1f)));
        cache._defaultBumpmapTexture = Flat("DefaultBumpmap", new Color(0.5f, 0.5f, 1f, 1f));
        scene.Root("CameraManager").AddComponent<CameraManager>();
        var userData = scene.Root("UserDataService").AddComponent<UserDataService>();

        var progress = scene.Root("ProgressBar").AddComponent<ProgressBar>();
        progress.RootOfProgressBar = Ui.Child(progress.gameObject, "Window", false);
        progress.ProgressLabel = Ui.Label(progress.RootOfProgressBar, "Label");
        progress.MyProgressBar = Ui.Bar<UIProgressBar>(progress.RootOfProgressBar, "Bar", 0f);

        var textInput = scene.Root("TextInput").AddComponent<TextInput>();
        textInput.RootOfDialog = Ui.Child(textInput.gameObject, "Window", false);
        textInput.TitleLabel = Ui.Label(textInput.RootOfDialog, "Title");
        textInput.MessageLabel = Ui.Label(textInput.RootOfDialog, "Message");
        textInput.InputField = Ui.Input(textInput.RootOfDialog, "Input");
        textInput.OkButton = Ui.Button(textInput.RootOfDialog, "Ok", "OK").AddComponent<UIButtonCallback>();
        textInput.CancelButton = Ui.Button(textInput.RootOfDialog, "Cancel", "Cancel").AddComponent<UIButtonCallback>();

        GameObject cam = scene.Root("Main Camera");
        // Tagged MainCamera so that Camera.main returns this camera.
        cam.tag = "MainCamera";
        cam.transform.position = new Vector3(0f, 1f, -5f);
        cam.AddComponent<Camera>();
        cam.AddComponent<EditorCameraController>();
        // Only the orbit controller starts enabled; the WASD controller and both orbit tweens
        // start disabled, and an NGUI tweener advances only while enabled. The tweens look up
        // EditorCameraController with GetComponent on their own object, so they must sit on this
        // same camera.
        cam.AddComponent<WASDCameraController>().enabled = false;
        cam.AddComponent<TweenOrbitCameraOffset>().enabled = false;
        cam.AddComponent<TweenOrbitCameraRotate>().enabled = false;

        BuildWorkspace(scene.Root("Workspace"));
        // Workspace exists only once BuildWorkspace has run, so the mesh interop is attached after
        // that call.
        Workspace.MeshInterop = interop;

        GameObject ui = scene.Root("UI");
        BuildLoading(Ui.Child(ui, "Loading"));
        Menus = Ui.Child(ui, "Menus", false);
        // Finds the loading object by the name given to the child call two lines up; renaming one
        // means renaming both.
        Workspace.DisableOnInitialized = new[] { ui.transform.Find("Loading").gameObject };
        Workspace.EnableOnInitialized = new[] { Menus };
        BuildMenus();
        // List is read here, after BuildMenus has run BuildLists.
        userData.EntityPopulator = List;
        BuildMap(scene);
        BuildMenuParts(scene, cam);
        BuildEdit(scene);

        scene.Activate();
    }

    static Texture2D Flat(string name, Color color)
    {
        // Four by four pixels in ARGB32 without mipmaps. The array holds 4 * 4 = 16 entries, one
        // per pixel and all the same colour, and Apply uploads them so the texture can be sampled.
        var tex = new Texture2D(4, 4, TextureFormat.ARGB32, false);
        tex.name = name;
        var pixels = new Color[16];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = color;
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>The Workspace, its root archive initializer, the roots loaded content goes under, and the templates.</summary>
    static void BuildWorkspace(GameObject root)
    {
        Workspace = root.AddComponent<Workspace>();
        Ui.Set(Workspace, "CustomDataDirectory", "UserData");
        Ui.Set(Workspace, "_rootArchiveNames", StartScene.RootArchives);
        Workspace.LoadingDataArchiveName = "dvdbnd1";
        // There is a single initializer, and BuildLoading writes its output labels through
        // Initializers[0], so this entry has to stay first.
        Workspace.Initializers = new[]
        {
            new Workspace.InitializerEntry { Initializer = Ui.Add<RootArchiveInitializer>(root, "RootArchiveInitializer") },
        };
        Workspace.CollisionsRoot = Ui.Child(root, "Collisions").transform;
        Workspace.EntitiesRoot = Ui.Child(root, "Entities").transform;
        Workspace.MapPiecesRoot = Ui.Child(root, "MapPieces").transform;
        Workspace.ObjectsRoot = Ui.Child(root, "Objects").transform;
        Workspace.WeaponsRoot = Ui.Child(root, "Weapons").transform;
        Workspace.ArmourRoot = Ui.Child(root, "Armour").transform;
        Workspace.UnknownsRoot = Ui.Child(root, "Unknowns").transform;
        GameObject cosplay = Ui.Child(root, "Cosplay");
        Workspace.CosplayRoot = cosplay.transform;
        Workspace.CosplayAMRoot = Ui.Child(cosplay, "AM").transform;
        Workspace.CosplayBDRoot = Ui.Child(cosplay, "BD").transform;
        Workspace.CosplayFCRoot = Ui.Child(cosplay, "FC").transform;
        Workspace.CosplayFGRoot = Ui.Child(cosplay, "FG").transform;
        Workspace.CosplayHDRoot = Ui.Child(cosplay, "HD").transform;
        Workspace.CosplayHRRoot = Ui.Child(cosplay, "HR").transform;
        Workspace.CosplayLGRoot = Ui.Child(cosplay, "LG").transform;
        Workspace.CosplayWPRightRoot = Ui.Child(cosplay, "WPRight").transform;
        Workspace.CosplayWPLeftRoot = Ui.Child(cosplay, "WPLeft").transform;
        GameObject icons = Ui.Child(root, "Icons");
        Workspace.AudioIconsRoot = Ui.Child(icons, "Audio").transform;
        Workspace.EntityIconsRoot = Ui.Child(icons, "Entity").transform;
        Workspace.LightIconsRoot = Ui.Child(icons, "Light").transform;
        Workspace.ObjectIconsRoot = Ui.Child(icons, "Object").transform;
        Workspace.OtherIconsRoot = Ui.Child(icons, "Other").transform;
        Workspace.ParticlesIconsRoot = Ui.Child(icons, "Particles").transform;
        Workspace.PointIconsRoot = Ui.Child(icons, "Point").transform;
        // Templates is the parent that later builders such as BuildProjects take prototypes from,
        // for example ModalEntity.
        Templates = Ui.Child(root, "Templates", false);
    }

    /// <summary>The loading screen: the title and progress labels get the game's font, the lines and the bonfire their atlases.</summary>
    static void BuildLoading(GameObject loading)
    {
        Workspace.LinesBgSprite = Ui.Sprite(loading, "Lines");
        Workspace.LoadingAnimSprite = Ui.Sprite(Ui.At(Ui.Child(loading, "Bonfire"), 560f, -280f), "Bonfire");
        Workspace.LoadingTitleLabel = Ui.Label(Ui.At(Ui.Child(loading, "TitleBox"), -300f, 100f), "Title");
        UILabel percent = Ui.Label(loading, "Percent");
        UILabel text = Ui.Label(loading, "Progress");
        Ui.At(percent.gameObject, -300f, 40f);
        Ui.At(text.gameObject, -300f, 0f);
        Workspace.LabelsRequiringLoadedFont = new[] { Workspace.LoadingTitleLabel, percent, text };
        Workspace.Initializers[0].OutputPercentLabel = percent;
        Workspace.Initializers[0].OutputTextLabel = text;
    }

    /// <summary>The menus shown once the workspace is loaded: four sliding panels, their buttons and the feedback line.</summary>
    static void BuildMenus()
    {
        Fsm = Menus.AddComponent<MenusFSM>();
        // _startState is a non-public field whose enum type is not named here, so its type is read
        // by reflection and 2 is converted to that enum's member with underlying value 2.
        Ui.Set(Fsm, "_startState", System.Enum.ToObject(typeof(MenusFSM).GetField("_startState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).FieldType, 2));
        Ui.Set(Menus.AddComponent<AddTweenForOrbitCamera>(), "_fsm", Fsm);
        // The feedback line stays below the screen while it is empty and moves up onto it with a text.
        GameObject feedbackBox = Ui.At(Ui.Child(Menus, "FeedbackBox"), 0f, -390f);
        UILabel feedback = Ui.Label(feedbackBox, "Feedback");
        var visibility = feedbackBox.AddComponent<FeedbackLabelVisibility>();
        visibility.WatchLabel = feedback;
        // With the box at y = -390, the 60-unit move brings the feedback line up to -330 while it
        // shows a text.
        visibility.RelativeMovement = new Vector3(0f, 60f, 0f);
        var listener = feedback.gameObject.AddComponent<FeedbackListener>();
        listener.Label = feedback;
        listener.FeedbackTimeout = 5f;
        Workspace.FeedbackLabel = feedback;
        Ui.Set(Ui.Button(Ui.At(Ui.Child(Menus, "Buttons"), 0f, 330f), "Left", "Menu_Options").AddComponent<LeftMenuButton>(), "_menusFsm", Fsm);
        // Finds by name the Buttons object created on the line above, so both menu buttons share
        // it at y = 330.
        Ui.Set(Ui.Button(Menus.transform.Find("Buttons").gameObject, "Right", "Menu_Browse").AddComponent<RightMenuButton>(), "_menusFsm", Fsm);
        // Left slides from -1000 to -400, while Right, View and Edit all slide from 1000 to 400;
        // each panel's tween goes with its own MenusFSM field name.
        Left = Panel("Left", -1000f, -400f, "_leftMenuTween");
        Right = Panel("Right", 1000f, 400f, "_rightMenuTween");
        View = Panel("View", 1000f, 400f, "_viewMenuTween");
        View.AddComponent<ViewingPanel>();
        Edit = Panel("Edit", 1000f, 400f, "_editMenuTween");
        BuildOptions();
        BuildLists();
        BuildDoll();
        BuildAnim();
        BuildModels();
        BuildWeb();
        // BuildProjects comes last because it places objects under Menus, its parent, View, Edit
        // and Templates, all of which are set by this point.
        BuildProjects();
    }

    /// <summary>A menu panel that slides in from x = hidden to x = shown.</summary>
    static GameObject Panel(string name, float hidden, float shown, string fsmField)
    {
        GameObject panel = Ui.At(Ui.Child(Menus, name), hidden, 0f);
        // The tween's from and to differ only in x. For Left this is (-1000, 0, 0) to (-400, 0,
        // 0), which matches the x the panel was just placed at. The tween is passed with the
        // MenusFSM field named by fsmField.
        Ui.Set(Fsm, fsmField, Ui.Slide(panel, new Vector3(hidden, 0f, 0f), new Vector3(shown, 0f, 0f)));
        return panel;
    }
}
