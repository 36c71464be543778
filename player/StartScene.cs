/*
 * Builds the start scene's roots through SceneRoots, which keeps them inactive until Activate at
 * the end, so each Awake sees its fields already set. The Dialog and YesNo roots get hidden Window
 * children for their message boxes, and CommandLine gets ReadCommandLineArgs. The UI root gets a
 * camera, a disabled InitEnvironment and the update check's widgets. VersionCheck's completion
 * then hides the check group and enables InitEnvironment. Its addresses are built from
 * Player.ServerUrl, so Player.Start must set that value before Build runs.
 */
using UnityEngine;

/// <summary>
/// The start scene: the update check (VersionCheck), which then enables InitEnvironment to find the
/// game's DATA folder and load "Workspace"; the message boxes it may show; the command line.
/// </summary>
internal static class StartScene
{
    /// <summary>
    /// The full install needs all four archives; the unpatched case needs only the first two (see
    /// the two required-file lists below).
    /// </summary>
    internal static readonly string[] RootArchives = { "dvdbnd0", "dvdbnd1", "dvdbnd2", "dvdbnd3" };

    internal static void Build()
    {
        var scene = new SceneRoots();
        Dialog dialog = scene.Root("Dialog").AddComponent<Dialog>();
        // The window starts inactive; Player.Start polls "Dialog/Window" and "YesNo/Window" with
        // activeSelf to see whether a box was shown.
        dialog.RootOfDialog = Ui.Child(dialog.gameObject, "Window", false);
        dialog.TitleLabel = Ui.Label(dialog.RootOfDialog, "Title");
        dialog.MessageLabel = Ui.Label(dialog.RootOfDialog, "Message");
        dialog.OkButton = Ui.Button(dialog.RootOfDialog, "Ok", "OK").AddComponent<UIButtonCallback>();

        YesNo yesNo = scene.Root("YesNo").AddComponent<YesNo>();
        yesNo.RootOfDialog = Ui.Child(yesNo.gameObject, "Window", false);
        yesNo.TitleLabel = Ui.Label(yesNo.RootOfDialog, "Title");
        yesNo.MessageLabel = Ui.Label(yesNo.RootOfDialog, "Message");
        yesNo.YesButton = Ui.Button(yesNo.RootOfDialog, "Yes", "Yes").AddComponent<UIButtonCallback>();
        yesNo.NoButton = Ui.Button(yesNo.RootOfDialog, "No", "No").AddComponent<UIButtonCallback>();

        scene.Root("CommandLine").AddComponent<ReadCommandLineArgs>();

        GameObject ui = scene.Root("UI");
        Ui.Add<Camera>(ui, "Camera").gameObject.AddComponent<UICamera>();

        GameObject init = Ui.Child(ui, "InitEnvironment");
        var initEnvironment = init.AddComponent<InitEnvironment>();
        // It stays off until VersionCheck enables it through EnableOnComplete, so the DATA folder
        // is looked for only after the update check.
        initEnvironment.enabled = false;
        initEnvironment.ErrorMessageLabel = Ui.Label(init, "Error");
        // Files turns the four archive names into eight file names, two per archive.
        initEnvironment.RequiredFiles = Files(RootArchives);
        initEnvironment.RequiredFilesUnpatched = Files(RootArchives[0], RootArchives[1]);

        GameObject check = Ui.Child(ui, "VersionCheck");
        // On the UI root, which stays active: the corner menu and the bug report find it after the check.
        var versionCheck = ui.AddComponent<VersionCheck>();
        versionCheck.CurrentVersion = "1.0";
        versionCheck.VersionUrl = Player.ServerUrl + "version.txt";
        versionCheck.ChangelogUrl = Player.ServerUrl + "changelog.txt";
        versionCheck.UpdateLocationUrl = Player.ServerUrl + "update.txt";
        // The check group is turned off when the check completes, but VersionCheck itself sits on
        // the UI root and stays active.
        versionCheck.DisableOnComplete = new[] { check };
        versionCheck.EnableOnComplete = initEnvironment;
        var info = Ui.Label(check, "Info").gameObject.AddComponent<SetInfoLabel>();
        info.VersionChecker = versionCheck;
        info.InfoLabel = info.GetComponent<UILabel>();
        info.Format = "Version {0}";
        GameObject changelog = Ui.Child(check, "Changelog", false);
        versionCheck.ShowForChangelog = new[] { changelog };
        versionCheck.Changelog = Ui.Label(changelog, "Text");
        Ui.Button(changelog, "Continue", "Continue").AddComponent<ContinueButton>().VersionChecker = versionCheck;
        versionCheck.LoadingBar = Ui.Bar<UIProgressBar>(check, "Download", 0f);
        // The download bar and the "Update downloaded" label start hidden, and VersionCheck shows
        // them only during or after a download.
        versionCheck.LoadingBar.gameObject.SetActive(false);
        versionCheck.ShowOnDownloadComplete = new[] { Ui.Label(check, "Downloaded", "Update downloaded").gameObject };
        versionCheck.ShowOnDownloadComplete[0].SetActive(false);

        // Activation comes last, after every field above has been set.
        scene.Activate();
    }

    /// <summary>The .bhd5 and .bdt file of each archive.</summary>
    static string[] Files(params string[] archives)
    {
        // There are two slots per archive: ("dvdbnd0", "dvdbnd1") gives dvdbnd0.bhd5, dvdbnd0.bdt,
        // dvdbnd1.bhd5, dvdbnd1.bdt.
        var files = new string[archives.Length * 2];
        for (int i = 0; i < archives.Length; i++)
        {
            files[2 * i] = archives[i] + ".bhd5";
            files[2 * i + 1] = archives[i] + ".bdt";
        }
        return files;
    }
}
