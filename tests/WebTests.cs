using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

/// <summary>
/// The update check (J25) and the bug report (J24) against the web server stand-in on a free loopback port.
/// </summary>
public class WebTests : IClassFixture<PlayerFixture>, IDisposable
{
    const string Corner = "UI/Menus/CornerBox/Corner";
    readonly string _dir = Directory.CreateTempSubdirectory("web").FullName;
    readonly string _url;
    readonly WebServer _server;
    readonly PlayerFixture _data;

    public WebTests(PlayerFixture data)
    {
        _data = data;
        // Environment variables are process-wide, so this setting stays in place for every later
        // test in the same process.
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
        // The trailing slash lets Serve and the tests append a file name straight onto the URL.
        _url = "http://127.0.0.1:" + FreePort() + "/";
        _server = new WebServer(new Uri(_url).Port, _dir);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(_dir, true);
    }

    static int FreePort()
    {
        // Binding port 0 makes the OS choose an unused port. Stop releases it so the server, or
        // nothing at all, can bind it next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    void Serve(string version, string updateName = "update.zip")
    {
        // The version line ends in a newline, and the checks still expect "1.0" as the version the
        // player shows.
        File.WriteAllText(Path.Combine(_dir, "version.txt"), version + "\n");
        File.WriteAllText(Path.Combine(_dir, "changelog.txt"), "Fixed the fake bug\n");
        // Points the update at a file on the same server, under the name the test chooses.
        File.WriteAllText(Path.Combine(_dir, "update.txt"), _url + updateName);
        File.WriteAllBytes(Path.Combine(_dir, updateName), new byte[] { 1, 2, 3, 250 });
    }

    /// <summary>Runs frames until the version check has finished and the start goes on to InitEnvironment.</summary>
    static bool CheckFinished()
    {
        // A dump of this path that contains the marker is taken as proof the start moved past the
        // check.
        return Player.FramesUntil(() => Player.Command("dump UI/InitEnvironment").Contains("[InitEnvironment]"));
    }

    [Fact]
    public void SameVersionFinishesTheCheck()
    {
        Serve("1.0");
        Player.Start(new[] { "-server", _url });
        Assert.Equal("Version 1.0", Player.FindPath("UI/VersionCheck/Info").GetComponent<UILabel>().text);
        Assert.True(CheckFinished());
        Assert.False(Player.FindPath("UI/VersionCheck/Changelog").activeSelf);
    }

    [Fact]
    public void NoServerFinishesTheCheck()
    {
        // A freshly freed port with nothing listening, so every request fails and the check must
        // still finish.
        Player.Start(new[] { "-server", "http://127.0.0.1:" + FreePort() + "/" });
        Assert.True(CheckFinished());
    }

    [Fact]
    public void NewerVersionShowsTheChangelogAndDownloadsOnYes()
    {
        // A unique name keeps this download in the shared temp folder apart from files left by
        // earlier runs.
        string name = "Tool-" + Guid.NewGuid().ToString("N") + ".zip", downloaded = Path.Combine(Path.GetTempPath(), name);
        Serve("1.1", name);
        Player.Start(new[] { "-server", _url });
        Assert.True(Player.FramesUntil(() => Player.FindPath("YesNo/Window").activeInHierarchy));
        // The changelog downloads beside the update location and may show a frame or more after the window.
        Assert.True(Player.FramesUntil(() => Player.FindPath("UI/VersionCheck/Changelog/Text").GetComponent<UILabel>().text.Contains("Fixed the fake bug")));
        Player.Command("click YesNo/Window/Yes");
        // The download then opens Windows' file manager: here that throws, which ends the check.
        Assert.True(CheckFinished());
        Assert.Equal(new byte[] { 1, 2, 3, 250 }, File.ReadAllBytes(downloaded));
        File.Delete(downloaded);
    }

    [Fact]
    public void NewerVersionNoFinishesTheCheck()
    {
        Serve("1.1");
        Player.Start(new[] { "-server", _url });
        Assert.True(Player.FramesUntil(() => Player.FindPath("YesNo/Window").activeInHierarchy));
        Player.Command("click YesNo/Window/No");
        Assert.True(CheckFinished());
    }

    [Fact]
    public void BugReportArrivesAtTheServer()
    {
        Serve("1.0");
        PlayerFixture.ClearWorkspace();
        Player.Start(new[] { "-server", _url });
        // Points the player at the fake DATA folder so the menus, and the corner menu with them,
        // come up.
        Player.Command("browse " + _data.Data);
        PlayerFixture.WaitForMenus(60);
        const string form = "UI/Menus/BugReport/Form";
        Player.Command("select " + Corner + " Menu_ReportBug");
        Player.Command("type " + form + "/Attempting open a map");
        Player.Command("type " + form + "/Expected it shows");
        Player.Command("type " + form + "/Actually nothing");

        // A report the server cannot store is answered 0: the form stays with the error.
        Directory.CreateDirectory(Path.Combine(_dir, "reports.txt"));
        Player.Command("click " + form + "/Send");
        Assert.True(Player.FramesUntil(() => Player.Command("dump UI/Menus/FeedbackBox").Contains("Internal Error")));
        Assert.True(Player.FindPath(form).activeInHierarchy);

        // With the directory gone, the server can create reports.txt as a file on the second send.
        Directory.Delete(Path.Combine(_dir, "reports.txt"));
        Player.Command("click " + form + "/Send");
        Assert.True(Player.FramesUntil(() => !Player.FindPath(form).activeInHierarchy));
        Assert.Contains("\"Done\"", Player.Command("dump UI/Menus/FeedbackBox"));
        // One record per report: the three answers with their prefixes stripped, the served
        // version "1.0", an empty lg field and a closing "--".
        Assert.Equal("at: open a map\nex: it shows\nac: nothing\nvr: 1.0\nlg: \n--\n", File.ReadAllText(Path.Combine(_dir, "reports.txt")));

        Player.Command("select " + Corner + " Menu_ReportBug");
        // The Attempting input is empty again, so a report that was sent clears the form for the
        // next one.
        Assert.Contains("Attempting [BoxCollider] [UIInput \"\"]", Player.Command("dump " + form));
        Player.Command("click " + form + "/Cancel");
        Assert.False(Player.FindPath(form).activeInHierarchy);
    }
}
