/*
 * Checks the player's start-up: finding and remembering the DATA folder, the loading screen and
 * the workspace copy of the root archives, then showing each category list and scrolling it. The
 * class fixture writes a patched and an unpatched fake DATA folder once, and all tests start the
 * player on one of them. Start reuses a named settings folder so that a second start sees what the
 * first saved, while Load takes a fresh settings folder and a cleared workspace each time. AllRows
 * reads a whole list by stepping the wheel one row at a time and recording each new bottom row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static PlayerFixture;

/// <summary>
/// J1-J3 through the player: find the DATA folder, load the workspace, browse the lists.
/// </summary>
public class PlayerStartTests : IClassFixture<PlayerStartTests.Both>
{
    public class Both : PlayerFixture
    {
        public string Patched { get { return Data; } }

        public Both()
        {
            // The base constructor has already written the patched folder; this adds the unpatched
            // one beside it.
            FakeGameData.Write(Unpatched, false);
        }
    }

    const string List = "UI/Menus/Right/List/";
    readonly Both _data;

    public PlayerStartTests(Both data)
    {
        _data = data;
    }

    /// <summary>Starts the player with its own settings folder (kept across starts under the same name) and no server.</summary>
    void Start(string settings)
    {
        PlayerFixture.Start(Path.Combine(_data.Dir, settings));
    }

    /// <summary>Starts fresh, answers the folder window with dir and waits until the workspace is loaded.</summary>
    void Load(string dir)
    {
        // A new settings folder each call, and Open clears the workspace when given a folder, so
        // every Load is a first start.
        Open(_data.NewFolder(), dir);
    }

    static string Row(int i)
    {
        return Player.FindPath(List + "Grid/Entry#" + i + "/Name").GetComponent<UILabel>().text;
    }

    static float ScrollBar()
    {
        return Player.FindPath(List + "ScrollBox/ScrollBar").GetComponent<UIScrollBar>().value;
    }

    [Fact]
    public void J1_FindsTheDataFolderAndKeepsIt()
    {
        Start("j1");
        Player.Command("browse " + _data.Patched);
        Assert.Equal(_data.Patched, PlayerPrefs.GetString("DkSInstallDir"));
        Assert.NotNull(Player.FindPath("Workspace"));

        Start("j1");
        Assert.True(Player.FramesUntil(() => Player.FindPath("Workspace") != null));
        Assert.False(FileBrowser.IsOpen);

        Start("j1-empty");
        // The temp folder holds the patched and unpatched folders but is not a DATA folder itself,
        // so the start fails and quits after 100 frames.
        Player.Command("browse " + _data.Dir);
        Assert.Null(Player.FindPath("Workspace"));
        Assert.Equal(Localization.Get("QuitError_InstallDirNotFound"), Player.FindPath("UI/InitEnvironment/Error").GetComponent<UILabel>().text);
        Player.Command("frames 100");
        Assert.True(Host.QuitRequested);
    }

    [Fact]
    public void J2_LoadsTheWorkspace()
    {
        // Cleared so that this start copies the archives of this DATA folder, which the byte
        // comparison at the end checks.
        ClearWorkspace();
        Start("j2");
        Player.Command("browse " + _data.Patched);
        // Read right after browsing, while the loading screen is still shown.
        UIFont font = Player.FindPath("UI/Loading/TitleBox/Title").GetComponent<UILabel>().font;
        Assert.Equal(95, font.bmFont.glyphs.Count);
        Assert.Equal(1024, font.atlas.spriteMaterial.mainTexture.width);
        Assert.Equal(32, Player.FindPath("UI/Loading/Bonfire/Bonfire").GetComponent<UIAtlas>().spriteList.Count);
        Assert.Equal("LinesBG", Player.FindPath("UI/Loading/Lines").GetComponent<UISprite>().spriteName);

        Assert.True(Player.FramesUntil(() => Player.FindPath("UI/Menus").activeInHierarchy));
        Assert.False(Player.FindPath("UI/Loading").activeInHierarchy);
        // The hidden loading screen keeps its last percentage.
        Assert.Equal("100%", Player.FindPath("UI/Loading/Percent").GetComponent<UILabel>().text);
        Assert.Equal(4, UnitySingleton<Workspace>.Instance.RootArchives.Length);
        Assert.All(UnitySingleton<Workspace>.Instance.RootArchives, Assert.NotNull);
        foreach (string file in Directory.GetFiles(_data.Patched))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(WorkspaceDir, Path.GetFileName(file))));
    }

    [Fact]
    public void J2_LoadsAnUnpatchedGame()
    {
        Load(_data.Unpatched);
        // Two root archives here against four for the patched game.
        Assert.Equal(2, UnitySingleton<Workspace>.Instance.RootArchives.Length);
        Assert.All(UnitySingleton<Workspace>.Instance.RootArchives, Assert.NotNull);
        Assert.Equal(new[] { "dvdbnd0.bdt", "dvdbnd0.bhd5", "dvdbnd1.bdt", "dvdbnd1.bhd5" }, Directory.GetFiles(WorkspaceDir).Select(Path.GetFileName).OrderBy(f => f));
        Player.Command("select " + Category + " Popup_Display_Weapons");
        // Every English weapon name must appear; the list may show more.
        Assert.Empty(FakeLists.Weapons.Select(w => w.en).Except(AllRows()));
    }

    /// <summary>Every name of the shown list: the ten rows, then one more for each wheel step down.</summary>
    static List<string> AllRows()
    {
        // A snapshot of the ten visible names joined with '|', used to tell whether a wheel step
        // moved the list.
        Func<string> window = () => string.Join("|", Enumerable.Range(0, 10).Select(Row));
        // Empty labels are dropped so that a list shorter than ten rows counts only its names.
        var names = Enumerable.Range(0, 10).Select(Row).Where(n => n != string.Empty).ToList();
        // Stops when a wheel step leaves the snapshot unchanged; with twelve names, two steps add
        // names 11 and 12 and the third ends the loop.
        for (string before = null; before != window(); )
        {
            before = window();
            Player.Command("scroll " + List + "Wheel -1");
            if (window() != before)
                names.Add(Row(9));
        }
        return names;
    }

    [Fact]
    public void J3_ShowsEachCategoryAndScrolls()
    {
        Load(_data.Patched);
        var expected = new[]
        {
            ("Popup_Display_Maps", FakeLists.Maps.Select(Localization.Get)),
            ("Popup_Display_Characters", FakeLists.Characters.Select(Localization.Get)),
            ("Popup_Display_Objects", FakeLists.Objects.Select(Localization.Get)),
            ("Popup_Display_Weapons", FakeLists.Weapons.Select(w => w.en)),
            ("Popup_Display_Armour", FakeLists.Armour.Select(a => a.en)),
        };
        foreach (var (category, names) in expected)
        {
            Player.Command("select " + Category + " " + category);
            // A newly chosen category starts at the top.
            Assert.Equal(0f, ScrollBar());
            List<string> shown = AllRows();
            // Rows must already be in current-culture order.
            Assert.Equal(shown.OrderBy(n => n, StringComparer.CurrentCulture), shown);
            Assert.Empty(names.Except(shown));
        }

        // Ten characters just fill the rows: the scroll bar stays at the top, a number.
        Player.Command("select " + Category + " Popup_Display_Characters");
        Assert.Equal(10, AllRows().Count);
        Assert.Equal(0f, ScrollBar());

        Player.Command("select " + Category + " Popup_Display_Maps");
        List<string> maps = AllRows();
        // AllRows left the list at its end; selecting Maps again brings it back to the top.
        Player.Command("select " + Category + " Popup_Display_Maps");
        // A wheel step over a row moves the list by one, as over the wheel.
        Player.Command("scroll " + List + "Grid/Entry#3 -1");
        Assert.Equal(maps[1], Row(0));
        // The bar moves steps divided by (count - 10); with 14 maps one step gives 0.25.
        Assert.Equal(1f / (maps.Count - 10), ScrollBar());
        // Sliding the bar to 1 shows the last ten names.
        Player.Command("slide " + List + "ScrollBox/ScrollBar 1");
        Assert.Equal(maps[maps.Count - 10], Row(0));
        Assert.Equal(maps[maps.Count - 1], Row(9));
    }
}
