using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static ArchiveTests;
using static PlayerFixture;

/// <summary>
/// J17, J18, J19 through the player on a copy of the fake DATA folder: Save and Quick Save write the
/// user's weapon copy into the game's archives, Restore copies the workspace's archives back, Launch
/// hands the game's URL on; and the faults they rest on.
/// </summary>
public class SaveTests : IClassFixture<SaveTests.Games>, IDisposable
{
    /// <summary>The fake DATA folder, patched and unpatched, each with an unlisted entry.</summary>
    public class Games : PlayerFixture
    {
        public Games()
        {
            string file = Path.Combine(Dir, "unlisted");
            File.WriteAllBytes(file, FakeGameData.Bnd(Dir, (1, "a", new byte[] { 1, 2, 3 })));
            FakeGameData.Write(Unpatched, false);
            foreach (string data in new[] { Data, Unpatched })
            {
                // A compressed entry whose name the name table doesn't know: the tool reads its name
                // as its decimal hash.
                Bhd5 archive = Mount(data, 1);
                archive.Entries.Add(new Bhd5_UserFileStreamEntry(Unlisted) { SourceFile = file });
                for (var save = archive.Serialize(Path.Combine(Dir, "dvdbnd1"), (m, p, e) => null); save.MoveNext();)
                {
                }
                foreach (string ext in new[] { ".bhd5", ".bdt" })
                    File.Move(Path.Combine(Dir, "dvdbnd1" + ext), Path.Combine(data, "dvdbnd1" + ext), true);
            }
        }
    }

    const string Unlisted = "/unlisted/save.bnd.dcx", Corner = "select UI/Menus/CornerBox/Corner ";
    readonly Games _gold;
    readonly string _dir = Directory.CreateTempSubdirectory("save").FullName, _data, _workspace = WorkspaceDir;
    int _archives;

    public SaveTests(Games data)
    {
        _gold = data;
        _data = Path.Combine(_dir, "DATA");
    }

    /// <summary>Starts the player on a fresh copy of the fake DATA folder and a fresh workspace.</summary>
    void Start(bool patched = true)
    {
        _archives = patched ? 4 : 2;
        Directory.CreateDirectory(_data);
        foreach (string file in Directory.GetFiles(patched ? _gold.Data : _gold.Unpatched))
            File.Copy(file, Path.Combine(_data, Path.GetFileName(file)));
        Open(Path.Combine(_dir, "config"), _data);
        Player.Command("frames 5");
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    static UILabel Feedback { get { return Player.FindPath("UI/Menus/FeedbackBox/Feedback").GetComponent<UILabel>(); } }
    static bool Busy { get { return Player.FindPath("ProgressBar/Window").activeSelf; } }

    /// <summary>Loads the fake weapon, presses Edit and takes the offered name; marks the copy's FLVER
    /// so that it differs from the game's and returns its path.</summary>
    static string CopyWeapon()
    {
        Player.Command("select UI/Menus/Right/CategoryBox/Category Popup_Display_Weapons");
        Player.Command("click " + Row(e => e.FilePath == FakeModels.WeaponBnd));
        Assert.True(Player.FramesUntil(() => UnitySingleton<Workspace>.Instance.LoadedElement?.DynamicData != null));
        Player.Command("click UI/Menus/View/EditBox/Edit");
        Player.Command("click TextInput/Window/Ok");
        string name = UnitySingleton<Workspace>.Instance.LoadedElement.DisplayName;
        string flver = Path.Combine(UnitySingleton<Workspace>.Instance.WorkspaceCustomDataPath, "part", name, "part", name + ".flver");
        File.AppendAllText(flver, "user");
        return flver;
    }

    /// <summary>Picks a corner menu item, answers the save-changes question, waits for the bar to go;
    /// returns the feedback line.</summary>
    static string Run(string item)
    {
        Feedback.text = string.Empty;
        Player.Command(Corner + item);
        if (Player.FindPath("YesNo/Window").activeSelf)
            Player.Command("click YesNo/Window/No");
        // A save shows the bar for some frames.
        Assert.True(Busy || !item.EndsWith("Save"));
        Assert.True(Player.FramesUntil(() => !Busy, 30));
        Player.Command("frames 2");
        return Feedback.text;
    }

    /// <summary>The game's archives hold the user's FLVER in the weapon's BND, every other entry as the
    /// workspace has it, the unlisted one under its own hash.</summary>
    void AssertSaved(string flver)
    {
        for (int i = 0; i < _archives; i++)
        {
            Bhd5 saved = Mount(_data, i), original = Mount(_workspace, i);
            Assert.Equal(original.Entries.Select(e => e.Hash).OrderBy(h => h), saved.Entries.Select(e => e.Hash).OrderBy(h => h));
            foreach (Bhd5_FileStreamEntry e in original.Entries)
                if (e.Name != FakeModels.WeaponBnd)
                    Assert.Equal(e.Serialize(), ((Bhd5_FileStreamEntry)saved.Entries.First(s => s.Hash == e.Hash)).Serialize());
        }
        Assert.Equal(File.ReadAllBytes(flver), Entry(Mount(_data, 1), FakeModels.WeaponBnd));
        // Named inside the BND as the game names its files.
        Assert.Equal(@"N:\FRPG\data\INTERROOT_win32\parts\WP_A_0100\WP_A_0100.flver", Mount(_data, 1).GetFile<Bnd>(FakeModels.WeaponBnd).GetEntryName(200));
    }

    static byte[] Entry(Bhd5 archive, string bnd)
    {
        var stream = new MemoryStream();
        archive.GetFile<Bnd>(bnd).SerializeEntry(bnd == Unlisted ? 1 : 200, stream);
        return stream.ToArray();
    }

    bool Restored(string file)
    {
        return File.ReadAllBytes(Path.Combine(_data, file)).SequenceEqual(File.ReadAllBytes(Path.Combine(_workspace, file)));
    }

    [Fact]
    public void J17_SaveWritesTheUserWeaponIntoTheGamesArchives()
    {
        Start();
        string flver = CopyWeapon();
        Assert.Equal(string.Empty, Run("Menu_Save"));
        AssertSaved(flver);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void J17_QuickSaveAppendsTheUserWeaponToTheGamesArchives(bool patched)
    {
        Start(patched);
        string flver = CopyWeapon();
        long length = new FileInfo(Path.Combine(_data, "dvdbnd1.bdt")).Length;
        Assert.Equal(string.Empty, Run("Menu_QuickSave"));
        AssertSaved(flver);
        // The data file keeps its bytes and grows by the user's files only.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_workspace, "dvdbnd1.bdt")), File.ReadAllBytes(Path.Combine(_data, "dvdbnd1.bdt")).Take((int)length));
    }

    [Fact]
    public void J18_RestoreCopiesTheWorkspacesArchivesBack()
    {
        Start();
        CopyWeapon();
        Run("Menu_Save");
        Assert.False(Restored("dvdbnd1.bdt"));
        // The pick as `select` makes it, before its frame: the bar shows. The copy may end before the next
        // frame (a slow frame): the bar goes all the same.
        Player.FindPath("UI/Menus/CornerBox/Corner").GetComponent<UIPopupList>().value = "Menu_RestoreRootArchives";
        Assert.True(Busy);
        Assert.Equal("Restoring the game's archives", Player.FindPath("ProgressBar/Window/Label").GetComponent<UILabel>().text);
        System.Threading.Thread.Sleep(300);
        Assert.True(Player.FramesUntil(() => !Busy, 30));
        Assert.All(Directory.GetFiles(_workspace, "dvdbnd*"), f => Assert.True(Restored(Path.GetFileName(f)), f));
    }

    [Fact]
    public void J19_LaunchHandsTheGamesStoreUrlToTheDesktopsOpener()
    {
        Start();
        // The game is not here: a stand-in opener on PATH records what it is given.
        string opener = Path.Combine(_dir, "xdg-open"), path = System.Environment.GetEnvironmentVariable("PATH");
        File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > \"$0.url\"\n");
        System.Diagnostics.Process.Start("chmod", "+x " + opener).WaitForExit();
        System.Environment.SetEnvironmentVariable("PATH", _dir + ":" + path);
        try
        {
            Assert.StartsWith("Starting ", Run("Menu_LaunchGame"));
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("PATH", path);
        }
        Assert.True(Player.FramesUntil(() => File.Exists(opener + ".url")));
        Assert.StartsWith("steam://rungameid/", File.ReadAllText(opener + ".url"));
    }

    [Fact]
    public void ARestoreThatCannotWriteReportsTheErrorAndTheNextRestoreWorks()
    {
        Start();
        CopyWeapon();
        Run("Menu_Save");
        // The game holds the file open: the copy cannot write it.
        using (new FileStream(Path.Combine(_data, "dvdbnd1.bdt"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Equal(Localization.Get("Feedback_Error_CannotAccessFile"), Run("Menu_RestoreRootArchives"));
        Assert.False(Restored("dvdbnd1.bdt"));
        Assert.True(Player.FramesUntil(() => Restored("dvdbnd3.bdt")));
        // The game's folder has gone: the restore stops with the error too.
        Directory.Move(_data, _data + "_");
        Assert.Equal(Localization.Get("Feedback_Error_CannotAccessFile"), Run("Menu_RestoreRootArchives"));
        Directory.Move(_data + "_", _data);
        Assert.Equal(string.Empty, Run("Menu_RestoreRootArchives"));
        Assert.All(Directory.GetFiles(_workspace, "dvdbnd*"), f => Assert.True(Restored(Path.GetFileName(f)), f));
    }

    [Theory]
    [InlineData("Menu_Save")]
    [InlineData("Menu_QuickSave")]
    public void ASaveThatCouldNotWriteReportsOutOfSyncAndTheNextSaveDoesNot(string item)
    {
        Start();
        string flver = CopyWeapon();
        using (new FileStream(Path.Combine(_data, "dvdbnd0.bdt"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Equal(Localization.Get("Feedback_Error_ArchivesOutOfSync"), Run(item));
        // The failed write left the archive broken: a full save rewrites it, then a save of either kind is clean.
        Run("Menu_Save");
        Assert.Equal(string.Empty, Run(item));
        AssertSaved(flver);
    }

    [Theory]
    [InlineData("Menu_Save")]
    [InlineData("Menu_QuickSave")]
    public void AnArbFileReplacingAnUnlistedEntryIsSavedUnderItsNameCompressed(string item)
    {
        Start();
        CopyWeapon();
        string arb = Path.Combine(UnitySingleton<Workspace>.Instance.WorkspaceCustomDataPath, "arb");
        Directory.CreateDirectory(arb);
        File.WriteAllBytes(Path.Combine(arb, "save.bnd"), FakeGameData.Bnd(_dir, (1, "a", new byte[] { 9, 9 })));
        File.WriteAllText(Path.Combine(arb, "arb.toc"), Unlisted + " save.bnd\n");
        Run(item);
        Assert.Equal(new byte[] { 9, 9 }, Entry(Mount(_data, 1), Unlisted));
    }
}
