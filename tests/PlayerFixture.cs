using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// A test class's temp folder with the fake DATA folder written once (patched/DATA; unpatched/DATA is
/// the place for an unpatched one), and the steps that start the player on it and find its rows.
/// </summary>
public class PlayerFixture : IDisposable
{
    public const string NoServer = "http://127.0.0.1:1/", Category = "UI/Menus/Right/CategoryBox/Category", Rows = "UI/Menus/Right/List/Grid/Entry#";
    public readonly string Dir = Directory.CreateTempSubdirectory("player").FullName;
    public string Data { get { return Path.Combine(Dir, "patched", "DATA"); } }
    public string Unpatched { get { return Path.Combine(Dir, "unpatched", "DATA"); } }

    public PlayerFixture()
    {
        FakeGameData.Write(Data);
    }

    public void Dispose()
    {
        Directory.Delete(Dir, true);
    }

    /// <summary>A new folder under Dir (a test's own settings or files).</summary>
    public string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Dir, Guid.NewGuid().ToString())).FullName;
    }

    /// <summary>The workspace folder of the tool: three folders above its assembly.</summary>
    public static string WorkspaceDir
    {
        get { return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(typeof(Workspace).Assembly.Location))), "Workspace"); }
    }

    /// <summary>Deletes the workspace folder: it keeps the root archives it backed up before, so that
    /// the next start copies the ones of the DATA folder it is given.</summary>
    public static void ClearWorkspace()
    {
        if (Directory.Exists(WorkspaceDir))
            Directory.Delete(WorkspaceDir, true);
    }

    /// <summary>Starts the player with its settings in the folder config and the web server at server.</summary>
    public static void Start(string config, string server = NoServer)
    {
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Player.Start(new[] { "-server", server });
    }

    public static void WaitForMenus(double seconds = 10)
    {
        Assert.True(Player.FramesUntil(() => Player.FindPath("UI/Menus")?.activeInHierarchy == true, seconds));
    }

    /// <summary>Starts and waits for the workspace: with data, on a fresh workspace, answering the folder
    /// window with data; without, a restart that finds the folder in the settings.</summary>
    public static void Open(string config, string data = null)
    {
        if (data != null)
            ClearWorkspace();
        Start(config);
        if (data != null)
            Player.Command("browse " + data);
        WaitForMenus();
    }

    /// <summary>Scrolls the list down until one of its ten rows shows an element that is; returns that row's path.</summary>
    public static string Row(Func<Element, bool> isIt)
    {
        int row;
        for (int scrolls = 0; (row = Enumerable.Range(0, 10).FirstOrDefault(i => Player.FindPath(Rows + i).GetComponent<EntitySelectButton>().MyElement is Element e && isIt(e), -1)) < 0; scrolls++)
        {
            Assert.True(scrolls < 100, "no such row");
            Player.Command("scroll UI/Menus/Right/List/Wheel -1");
        }
        return Rows + row;
    }

    public static Element Loaded { get { return UnitySingleton<Workspace>.Instance.LoadedElement; } }

    public static string Text(string path)
    {
        return Player.FindPath(path).GetComponent<UILabel>().text;
    }

    /// <summary>What run writes to the console's error stream.</summary>
    public static string Errors(Action run)
    {
        var errors = new StringWriter();
        TextWriter stderr = Console.Error;
        Console.SetError(errors);
        try
        {
            run();
        }
        finally
        {
            Console.SetError(stderr);
        }
        return errors.ToString();
    }
}
