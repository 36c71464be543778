using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static PlayerFixture;

/// <summary>
/// J10, J11, J12 and J16 through the player: projects are added, switched and remembered; Edit
/// makes a user copy of the loaded weapon, armour piece or object; the user lists load the copies
/// after a restart; a user weapon's target is changed.
/// </summary>
public class ProjectTests : IClassFixture<PlayerFixture>
{
    const string Popup = "UI/Menus/ProjectBox/Project", Input = "TextInput/Window/Input";
    readonly PlayerFixture _data;
    readonly string _config;

    public ProjectTests(PlayerFixture data)
    {
        _data = data;
        _config = data.NewFolder();
    }

    /// <summary>Starts the player and waits for the workspace; the first start, on a fresh workspace, is told the DATA folder, a restart finds it.</summary>
    void Start(bool first = true)
    {
        Open(_config, first ? _data.Data : null);
        Player.Command("frames 5");
    }

    static UserDataService Service { get { return UnitySingleton<UserDataService>.Instance; } }
    static bool DialogOpen { get { return Player.FindPath("TextInput/Window").activeSelf; } }

    /// <summary>Answers the open name dialog: types the name (none takes the offered one) and clicks OK.</summary>
    static void Answer(string name)
    {
        if (name != null)
            Player.Command("type " + Input + " " + name);
        Player.Command("click TextInput/Window/Ok");
    }

    static void AddProject(string name)
    {
        Player.Command("select " + Popup + " " + Localization.Get("ProjectList_AddNew"));
        Assert.True(DialogOpen);
        Answer(name);
    }

    /// <summary>Shows the category, scrolls to the row of the element that is, clicks it and waits until it is loaded.</summary>
    static void Load(string category, Func<Element, bool> isIt)
    {
        Player.Command("select UI/Menus/Right/CategoryBox/Category " + category);
        // With a user copy loaded, the tool asks whether to save it first.
        if (Player.FindPath("YesNo/Window").activeSelf)
            Player.Command("click YesNo/Window/No");
        Player.Command("click " + Row(isIt));
        if (Player.FindPath("YesNo/Window").activeSelf)
            Player.Command("click YesNo/Window/No");
        Assert.True(Player.FramesUntil(() => Loaded != null && isIt(Loaded) && Loaded.DynamicData != null));
    }

    static Func<Element, bool> Game(string path) { return e => e is ConcreteElement && e.FilePath == path; }

    /// <summary>Loads a game element, presses Edit and gives the name (none accepts the offered one): returns the user copy's name.</summary>
    static string Copy(string category, string path, string name = null)
    {
        Load(category, Game(path));
        return Edit(name);
    }

    /// <summary>Presses Edit and gives the name (none accepts the offered one): returns the user copy's name.</summary>
    static string Edit(string name = null)
    {
        string path = Loaded.FilePath;
        Assert.True(Player.FindPath("UI/Menus/View/EditBox/Edit").activeInHierarchy);
        Player.Command("click UI/Menus/View/EditBox/Edit");
        Assert.True(DialogOpen);
        name = name ?? Text(Input + "/Label");
        Answer(name);
        Assert.False(DialogOpen);
        Assert.True(Loaded is UserElement && Loaded.DisplayName == name && Loaded.FilePath == path);
        return name;
    }

    static string[] Replaced(string name)
    {
        return Service.GetUserEntries().Where(e => Path.GetFileName(e.FullPath) == name).Select(e => e.DSPath).OrderBy(p => p, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void J10_ProjectsAreAddedSwitchedAndRememberedAcrossStarts()
    {
        Start();
        Assert.Equal("Default Project", Text("UI/Menus/ProjectBox/NameBox/Name"));
        AddProject("Alpha");
        AddProject("Beta");
        Assert.Equal("Beta", Text("UI/Menus/ProjectBox/NameBox/Name"));
        Assert.Equal(new[] { "Alpha", "Beta" }, Service.GetAllProjectNames().OrderBy(n => n));

        // A used name and a name with '/' are refused: the dialog stays open.
        foreach (string bad in new[] { "Alpha", "a/b" })
        {
            AddProject(bad);
            Assert.True(DialogOpen);
            Player.Command("click TextInput/Window/Cancel");
        }
        Assert.Equal(2, Service.GetAllProjectNames().Length);

        foreach (string name in new[] { "Alpha", "Beta", "Alpha" })
        {
            Player.Command("select " + Popup + " " + name);
            Assert.Equal(name, Service.ActiveProjectName);
            Assert.Equal(name, Text("UI/Menus/ProjectBox/NameBox/Name"));
            // A restart keeps the active project.
            Start(false);
            Assert.Equal(name, Text("UI/Menus/ProjectBox/NameBox/Name"));
            Assert.Equal(new[] { "Alpha", "Beta", Localization.Get("ProjectList_AddNew") }, Player.FindPath(Popup).GetComponent<UIPopupList>().items.OrderBy(n => n == "Alpha" ? 0 : n == "Beta" ? 1 : 2));
        }
    }

    [Fact]
    public void J11_EditCopiesTheWeaponArmourAndObjectIntoTheProject()
    {
        Start();
        Load("Popup_Display_Weapons", Game(FakeModels.WeaponBnd));
        Player.Command("click UI/Menus/View/EditBox/Edit");
        // Editing in the default project makes a project first; a name with '/' is refused.
        Assert.Equal("MyProject_0", Text("UI/Menus/ProjectBox/NameBox/Name"));
        Assert.Equal("MyData_0", Text(Input + "/Label"));
        Answer("x/y");
        Assert.True(DialogOpen);
        Assert.Equal(Localization.Get("TextInput_InvalidName"), Text("UI/Menus/FeedbackBox/Feedback"));
        Answer("Blade");
        Assert.True(Loaded is UserWeaponElement && Loaded.DisplayName == "Blade");
        Assert.Equal("Blade", UnitySingleton<Workspace>.Instance.WeaponsRoot.GetChild(0).name);
        Assert.Equal(new[] { FakeModels.WeaponBnd, "/parts/WP_A_0100_L.partsbnd.dcx" }, Replaced("Blade"));
        // Armour goes to the part folder too: a name in use there is refused.
        Load("Popup_Display_Armour", Game(FakeModels.ArmourBnd));
        Player.Command("click UI/Menus/View/EditBox/Edit");
        Answer("Blade");
        Assert.Equal(Localization.Get("TextInput_NameInUse"), Text("UI/Menus/FeedbackBox/Feedback"));
        Player.Command("click TextInput/Window/Cancel");
        Assert.Equal(Workspace.ElementMode.View, UnitySingleton<Workspace>.Instance.Mode);
        Assert.Equal("MyData_0", Edit());
        Assert.True(Loaded is UserArmourElement);
        Assert.Equal(new[] { FakeModels.ArmourBnd }, Replaced("MyData_0"));
        Assert.Equal("MyData_0", Copy("Popup_Display_Objects", FakeModels.ObjBnd));
        Assert.True(Loaded is UserObjectElement);
        Assert.Equal(new[] { FakeModels.ObjBnd }, Service.GetUserEntries().Where(e => e.EntryType == UserEntryInfo.UserEntryType.Obj).Select(e => e.DSPath));

        string[] files =
        {
            "part/Blade/part/Blade.flver", "part/Blade/part/Blade.tpf", "part/MyData_0/part/MyData_0.flver", "part/MyData_0/part/MyData_0.tpf",
            "obj/MyData_0/obj/MyData_0.flver", "obj/MyData_0/obj/MyData_0.tpf", "proj/MyProject_0.dsmproj",
        };
        string data = UnitySingleton<Workspace>.Instance.WorkspaceCustomDataPath;
        Assert.All(files, f => Assert.True(File.Exists(Path.Combine(data, f)), f));
        Assert.Equal(4, Service.GetUserEntries().Length);
    }

    [Fact]
    public void J11_CopiesOfPackedModelsAndBorrowedPacksTakePlainNames()
    {
        Start();
        // The axe, the body armour and o2251 name their model "*.flver.dcx"; o2251 borrows two packs
        // of m10_0003 named "\*.tpf".
        Copy("Popup_Display_Weapons", FakeLists.Parts[1], "Axe");
        Copy("Popup_Display_Armour", FakeLists.Parts[3], "Mail");
        Copy("Popup_Display_Objects", FakeLists.Objects[3], "Tools");
        string[] files =
        {
            "part/Axe/part/Axe.flver", "part/Axe/part/Axe.tpf", "part/Mail/part/Mail.flver", "part/Mail/part/Mail.tpf",
            "obj/Tools/obj/Tools.flver", "obj/Tools/obj/Tools.tpf", "obj/Tools/ext/m10_smith_tools_03.tpf", "obj/Tools/ext/m10_smith_tools_03_n.tpf",
        };
        string data = UnitySingleton<Workspace>.Instance.WorkspaceCustomDataPath;
        Assert.All(files, f => Assert.True(File.Exists(Path.Combine(data, f)), f));
    }

    [Fact]
    public void J12_AfterARestartTheUserListsLoadTheCopiesFromTheirFiles()
    {
        Start();
        // A name may hold a dot.
        Copy("Popup_Display_Weapons", FakeModels.WeaponBnd, "Blade.v2");
        Copy("Popup_Display_Armour", FakeModels.ArmourBnd);
        Copy("Popup_Display_Objects", FakeModels.ObjBnd);
        Start(false);
        // Each entry's folder is found again, whatever its kind.
        Assert.All(Service.GetUserEntries(), e => Assert.True(Directory.Exists(e.FullPath), e.FullPath));
        var copies = new (string category, string path, Func<Workspace, Transform> root, FakeModels.MeshSpec[] meshes)[]
        {
            ("Popup_Display_UserWeapons", FakeModels.WeaponBnd, w => w.WeaponsRoot, FakeModels.WeaponMeshes),
            ("Popup_Display_UserArmour", FakeModels.ArmourBnd, w => w.ArmourRoot, FakeModels.ArmourMeshes),
            ("Popup_Display_UserObjects", FakeModels.ObjBnd, w => w.ObjectsRoot, FakeModels.ObjMeshes),
        };
        foreach (var copy in copies)
        {
            Load(copy.category, e => e is UserElement && e.FilePath == copy.path);
            Assert.Equal(copy.path == FakeModels.WeaponBnd ? "Blade.v2" : "MyData_0", Loaded.DisplayName);
            Assert.Equal(Workspace.ElementMode.Edit, UnitySingleton<Workspace>.Instance.Mode);
            Transform go = copy.root(UnitySingleton<Workspace>.Instance).Find(Loaded.DisplayName);
            Assert.Equal(copy.meshes.Select(m => m.VertexCount), go.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.sharedMesh.vertexCount));
        }
    }

    [Fact]
    public void J16_AUserWeaponsTargetChangesToAWeaponNotYetReplaced()
    {
        Start();
        Copy("Popup_Display_Weapons", FakeModels.WeaponBnd);
        Player.Command("click UI/Menus/Edit/TargetBox/ChangeTarget");
        Assert.True(Player.FindPath("UI/ElementSelect/Window").activeSelf);
        // A language change names the weapons from their display data, not by their paths.
        Player.Command("select " + OptionsTests.Options + "LanguageBox/Language 日本語");
        Assert.Contains(FakeLists.Weapons[0].jp, Enumerable.Range(0, 10).Select(i => Text("UI/ElementSelect/Window/List/Grid/Entry#" + i + "/Name")));
        Player.Command("select " + OptionsTests.Options + "LanguageBox/Language English");
        string Row(string path)
        {
            int row = Enumerable.Range(0, 10).First(i => Player.FindPath("UI/ElementSelect/Window/List/Grid/Entry#" + i).GetComponent<ModalEntitySelectButton>().MyElement?.FilePath == path);
            return "click UI/ElementSelect/Window/List/Grid/Entry#" + row;
        }
        // The weapon itself is replaced already: refused, the picker stays open.
        Player.Command(Row(FakeModels.WeaponBnd));
        Assert.True(Player.FindPath("UI/ElementSelect/Window").activeSelf);
        Assert.Equal(string.Format(Localization.Get("ElementSelect_ReplacementExists"), "MyData_0"), Text("UI/Menus/FeedbackBox/Feedback"));
        const string axe = "/parts/WP_A_0200.partsbnd.dcx";
        Player.Command(Row(axe));
        Assert.False(Player.FindPath("UI/ElementSelect/Window").activeSelf);
        Assert.Equal("WP_A_0200", Text("UI/Menus/Edit/TargetBox/TargetBox/Target"));
        Assert.Equal(axe, Loaded.FilePath);
        // The project, also as saved, has the new target and its left-hand twin.
        string[] expected = { axe, "/parts/WP_A_0200_L.partsbnd.dcx" };
        Assert.Equal(expected, Replaced("MyData_0"));
        Start(false);
        Assert.Equal(expected, Replaced("MyData_0"));

        // From the twin row the pair moves too, and both rows show and load the new target at once.
        Load("Popup_Display_UserWeapons", e => e is UserWeaponElement && e.FilePath == expected[1]);
        Player.Command("click UI/Menus/Edit/TargetBox/ChangeTarget");
        Player.Command(Row(FakeModels.WeaponBnd));
        string[] back = { FakeModels.WeaponBnd, "/parts/WP_A_0100_L.partsbnd.dcx" };
        Assert.Equal(back, Replaced("MyData_0"));
        Assert.Equal(back, Enumerable.Range(0, 2).Select(i => Player.FindPath(Rows + i).GetComponent<EntitySelectButton>().MyElement.FilePath).OrderBy(p => p, StringComparer.Ordinal));
        foreach (string path in back)
        {
            Load("Popup_Display_UserWeapons", e => e is UserWeaponElement && e.FilePath == path);
            Assert.Equal(Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(path)), Text("UI/Menus/Edit/TargetBox/TargetBox/Target"));
        }
    }
}
