/*
 * Drives the player through its options, language, side menus and quit, each test starting it with
 * its own settings folder under the fixture's temp folder. Load sets that folder as
 * XDG_CONFIG_HOME through PlayerFixture.Start, so calling it again with the same name restarts
 * over the options the previous start saved. The J21 tests set values, restart and read them back,
 * then check that Reset and a stale version number bring back the defaults. J22 also runs the
 * player assembly as its own dotnet process, writing commands to its standard input and searching
 * its standard output for the dumped widgets.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;
using static PlayerFixture;

/// <summary>
/// J21, J22 and J26 through the player: options kept between starts and reset, the language, the
/// menus and quit.
/// </summary>
public class OptionsTests : IClassFixture<PlayerFixture>
{
    /// <summary>
    /// Internal so that ProjectTests can reach the language popup through it.
    /// </summary>
    internal const string Options = "UI/Menus/Left/Options/";
    readonly PlayerFixture _data;

    public OptionsTests(PlayerFixture data)
    {
        _data = data;
    }

    /// <summary>Starts (or restarts: the scene before goes, saving the options) with the settings
    /// folder settings under data's folder, answers the folder window if it opens, waits for the workspace.</summary>
    internal static void Load(PlayerFixture data, string settings)
    {
        Start(Path.Combine(data.Dir, settings));
        // The folder window is answered only when the settings hold no install folder yet; on a
        // restart with the same settings name the saved key skips it.
        if (!PlayerPrefs.HasKey("DkSInstallDir"))
            Player.Command("browse " + data.Data);
        WaitForMenus();
        Player.Command("frames 30");
    }

    /// <summary>
    /// J26 reads each side menu's local x to tell whether it is slid in or out.
    /// </summary>
    static float X(string path)
    {
        return Player.FindPath(path).transform.localPosition.x;
    }

    [Fact]
    public void J21_OptionsAreKeptAcrossStartsAndReset()
    {
        Load(_data, "j21");
        Player.Command("select " + Options + "CameraMode Popup_CameraMode_WASD2");
        Player.Command("click " + Options + "LowBox/Low");
        Player.Command("select " + Options + "YAxisBox/YAxis Popup_YAxis_Flipped");
        Player.Command("toggle " + Options + "Display/MovingLightBox/MovingLight off");
        Player.Command("toggle " + Options + "Display/IconsEntityBox/IconsEntity off");
        Player.Command("toggle UI/Menus/Right/ClearBox/Clear off");

        // Same settings name as above, so the options chosen before must come back.
        Load(_data, "j21");
        var orbit = Camera.main.GetComponent<EditorCameraController>();
        var wasd = Camera.main.GetComponent<WASDCameraController>();
        Assert.True(wasd.enabled && !orbit.enabled);
        Assert.Equal(WASDCameraController.WASDMode.Free, wasd.Mode);
        Assert.Equal(1f, wasd.MouseSensitivity);
        Assert.Equal(CameraManager.AxisFlip.Flipped, CameraManager.Instance.YAxisFlipped);
        Assert.False(Player.FindPath("Light").GetComponent<PaceX>().enabled);
        Assert.False(Player.FindPath("Workspace/Icons/Entity").activeSelf);
        Assert.False(Player.FindPath("UI/Menus/Right/ClearBox/Clear").GetComponent<UIToggle>().value);

        // Reset applies at once, with no restart: orbit mode with sensitivity 16, normal axis,
        // light, icons and Clear all back on.
        Player.Command("click " + Options + "ResetBox/Reset");
        Assert.True(orbit.enabled && !wasd.enabled);
        Assert.Equal(16f, orbit.MouseSensitivity);
        Assert.Equal(CameraManager.AxisFlip.Normal, CameraManager.Instance.YAxisFlipped);
        Assert.True(Player.FindPath("Light").GetComponent<PaceX>().enabled);
        Assert.True(Player.FindPath("Workspace/Icons/Entity").activeSelf);
        Assert.True(Player.FindPath("UI/Menus/Right/ClearBox/Clear").GetComponent<UIToggle>().value);
    }

    [Fact]
    public void J21_OptionsSavedUnderAnotherVersionAreIgnored()
    {
        // Set before Load so that Reload reads this folder's prefs and the writes below land in
        // it.
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_data.Dir, "j21-version"));
        PlayerPrefs.Reload();
        // Version 0 marks the WASD1 mode and hidden icons as saved under another version.
        PlayerPrefs.SetInt("Version", 0);
        PlayerPrefs.SetString("CameraMode", "Popup_CameraMode_WASD1");
        PlayerPrefs.SetInt("EntityIcons", 0);

        Load(_data, "j21-version");
        Assert.True(Camera.main.GetComponent<EditorCameraController>().enabled);
        Assert.Equal("Popup_CameraMode_Orbit", Player.FindPath(Options + "CameraMode").GetComponent<UIPopupList>().value);
        Assert.True(Player.FindPath("Workspace/Icons/Entity").activeSelf);
        // After Host.Reset the stored prefs hold Version 1 and the orbit mode, so the stale values
        // were overwritten, not only skipped.
        Host.Reset();
        Assert.Equal(1, PlayerPrefs.GetInt("Version"));
        Assert.Equal("Popup_CameraMode_Orbit", PlayerPrefs.GetString("CameraMode"));
    }

    [Fact]
    public void J22_LanguageRelabelsAndTheCommandLineWins()
    {
        Load(_data, "j22");
        const string Row = "UI/Menus/Right/List/Grid/Entry#0/Name";
        Assert.Equal("Options", Text("UI/Menus/Buttons/Left/Label"));
        Assert.Equal(LanguageManager.GetFor(FakeLists.Maps[0], "English"), Text(Row));
        // Choosing a language relabels the buttons and the list rows without a restart.
        Player.Command("select " + Options + "LanguageBox/Language 日本語");
        Assert.Equal("オプション", Text("UI/Menus/Buttons/Left/Label"));
        Assert.Equal(LanguageManager.GetFor(FakeLists.Maps[0], "日本語"), Text(Row));
        // Armour names come from the parts' display data, as weapon names do.
        Player.Command("select " + Category + " Popup_Display_Armour");
        // Fails after 100 wheel steps if no row shows the armour under its Japanese name.
        PlayerFixture.Row(e => e.DisplayName == FakeLists.Armour[0].jp);

        Load(_data, "j22");
        Assert.Equal("オプション", Text("UI/Menus/Buttons/Left/Label"));
        Assert.Equal("日本語", Text(Options + "LanguageBox/NameBox/Name"));
        Host.Reset();

        // The player's own process, started with -lang en over the saved Japanese (the folder window
        // asked again, so that the input waits for the update check).
        PlayerPrefs.DeleteKey("DkSInstallDir");
        // Both streams are redirected so that commands can be written in and the dumps read back.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { typeof(Player).Assembly.Location, "-lang", "en", "-server", NoServer })
            start.ArgumentList.Add(arg);
        // The j22 folder still holds Japanese from the starts above, so the saved choice and -lang
        // en disagree.
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(_data.Dir, "j22");
        using (Process player = Process.Start(start))
        {
            player.StandardInput.Write("browse " + _data.Data + "\nframes 100\ndump UI/Menus/Buttons/Left\ndump " + Options + "LanguageBox\n");
            player.StandardInput.Close();
            // Reading all output before waiting keeps the child from blocking on a full output
            // pipe.
            string output = player.StandardOutput.ReadToEnd();
            // Waits at most 30000 ms for the process to end.
            Assert.True(player.WaitForExit(30000));
            // English labels and the English popup value show that the command line wins over the
            // saved language.
            Assert.Contains("[UILabel \"Options\"]", output);
            Assert.Contains("[UIPopupList English {", output);
        }
    }

    [Fact]
    public void J26_MenusOpenAndCloseAndQuitEnds()
    {
        Load(_data, "j26");
        const string Left = "UI/Menus/Left", Right = "UI/Menus/Right", Buttons = "UI/Menus/Buttons/";
        // At start the left menu is out at -1000 and the right one in at 400.
        Assert.Equal((-1000f, 400f), (X(Left), X(Right)));
        Player.Command("click " + Buttons + "Left");
        Player.Command("frames 30");
        // Opening the left menu slides it in to -400 and pushes the right one out to 1000.
        Assert.Equal((-400f, 1000f), (X(Left), X(Right)));
        Assert.True(Player.FindPath(Buttons + "Left/Close").GetComponent<UISprite>().enabled);
        Assert.False(Player.FindPath(Buttons + "Left/Open").GetComponent<UISprite>().enabled);
        Player.Command("click " + Buttons + "Right");
        Player.Command("frames 30");
        Assert.Equal((-1000f, 400f), (X(Left), X(Right)));
        // CloseAll puts both out, at -1000 and 1000.
        Player.Command("click " + Buttons + "CloseAll");
        Player.Command("frames 30");
        Assert.Equal((-1000f, 1000f), (X(Left), X(Right)));

        Player.Command("click " + Buttons + "Quit");
        Assert.True(Host.QuitRequested);
    }
}
