using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Starts the tool the way its executable does (the start scene, then frames) and turns the input
/// commands of a user into engine input. Tests use the same calls.
/// </summary>
public static class Player
{
    /// <summary>The web server's address: `-server URL`, else TOOL_SERVER, else this machine.</summary>
    public static string ServerUrl;

    public const string StartSceneName = "Start";

    static bool _started;
    static string _lastSettings;

    /// <summary>A fresh start: clears the engine and the tool's process-wide state, builds the start scene.</summary>
    public static void Start(string[] args)
    {
        ServerUrl = System.Environment.GetEnvironmentVariable("TOOL_SERVER");
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "-server")
                ServerUrl = args[i + 1];
        if (string.IsNullOrEmpty(ServerUrl))
            ServerUrl = "http://127.0.0.1:8380/";
        if (!ServerUrl.EndsWith("/"))
            ServerUrl += "/";

        // The last run ends first and saves what it keeps to its own settings folder.
        string settings = System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (_started)
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _lastSettings);
        Host.Reset();
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
        _started = true;
        _lastSettings = settings;
        PlayerPrefs.Reload();
        global::Environment.Instance.DarkSoulsDataDir = null;
        global::Environment.Instance.DarkSoulsUnpatched = false;
        Host.RegisterScene(StartSceneName, StartScene.Build);
        Host.RegisterScene("Workspace", WorkspaceScene.Build);
        Host.LoadScene(StartSceneName);
        // The start waits for the update check, as a user does: it ends, or it asks something.
        var check = Object.FindObjectOfType<VersionCheck>();
        FramesUntil(() => !check.enabled || FindPath("YesNo/Window").activeSelf || FindPath("Dialog/Window").activeSelf);
    }

    /// <summary>Runs one input command, then one frame; returns the dump for `dump`, else an error or nothing.</summary>
    public static string Command(string line)
    {
        string output = null;
        // The engine logs what a callback throws and goes on.
        try { output = Run(line.Trim()); }
        catch (System.Exception e) { Debug.LogException(e); }
        Host.Frame();
        return output;
    }

    static string Run(string line)
    {
        if (line.Length == 0 || line.StartsWith("#"))
            return null;
        string[] p = line.Split(' ', 3, System.StringSplitOptions.RemoveEmptyEntries);
        string cmd = p[0], arg = p.Length > 1 ? p[1] : null, rest = p.Length > 2 ? p[2] : null;
        if ((cmd == "axis" || cmd == "button") && rest != null)
        {
            // Their names may hold spaces ("Mouse X", "Camera Increase Speed"): the value is the last word.
            int last = line.LastIndexOf(' ');
            arg = line.Substring(cmd.Length, last - cmd.Length).Trim();
            rest = line.Substring(last + 1);
        }
        switch (cmd)
        {
            case "browse": FramesUntil(() => FileBrowser.IsOpen); FileBrowser.Answer(line.Substring(7).Trim()); return null;
            case "cancel": FramesUntil(() => FileBrowser.IsOpen); FileBrowser.Answer(null); return null;
            case "drop": DragAndDropHookManager.Drop(line.Substring(5).Trim().Split(' ')); return null;
            case "frames": Host.Frames(int.Parse(arg)); return null;
            case "axis": Input.SetAxis(arg, Float(rest)); return null;
            case "mouse": Input.SetMousePosition(new Vector3(Float(arg), Float(rest), 0f)); return null;
            case "button":
                bool down = rest == "down";
                KeyCode key;
                if (arg.StartsWith("mouse") && arg.Length == 6)
                    Input.SetMouseButton(arg[5] - '0', down);
                else if (System.Enum.TryParse(arg, out key))
                    Input.SetKey(key, down);
                else
                    Input.SetButton(arg, down);
                return null;
            case "dump":
                if (arg == null)
                    return Dump.Text(null);
                arg = line.Substring(5).Trim();
                return FindPath(arg) == null ? "no object " + arg + "\n" : Dump.Text(FindPath(arg));
        }
        GameObject go = arg == null ? null : FindPath(arg);
        if (go == null)
            return "no object " + arg + "\n";
        switch (cmd)
        {
            case "click": UICamera.Click(go); break;
            case "hover": UICamera.Hover(go, rest == "on"); break;
            case "press": UICamera.Press(go, rest == "down"); break;
            case "scroll": UICamera.Scroll(go, Float(rest)); break;
            case "select": go.GetComponent<UIPopupList>().value = rest; break;
            case "toggle": go.GetComponent<UIToggle>().value = rest == "on"; break;
            case "slide": go.GetComponent<UIProgressBar>().value = Float(rest); break;
            case "type":
                var input = go.GetComponent<UIInput>();
                input.value = rest ?? string.Empty;
                input.Submit();
                break;
            default: return "unknown command " + cmd + "\n";
        }
        return null;
    }

    /// <summary>Runs frames until done holds, for at most the given seconds of real time (the folder
    /// window, for one, opens once the update check has heard back from the server).</summary>
    public static bool FramesUntil(System.Func<bool> done, double seconds = 10)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds || Host.QuitRequested)
                return false;
            Host.Frame();
            System.Threading.Thread.Sleep(1);
        }
        return true;
    }

    static float Float(string s)
    {
        return float.Parse(s, CultureInfo.InvariantCulture);
    }

    /// <summary>The GameObject at "Root/Child/..." from a scene root; the first match, active ones first;
    /// "Name#N" picks the N-th of several with the same name.</summary>
    public static GameObject FindPath(string path)
    {
        string[] names = path.Trim('/').Split('/');
        var level = new List<Transform>();
        foreach (GameObject root in Host.Roots)
            level.Add(root.transform);
        GameObject found = null;
        for (int i = 0; i < names.Length; i++)
        {
            // "Name#N" is the N-th (from 0) of the objects named Name at this level, e.g. list rows.
            string[] nameIndex = names[i].Split('#');
            int index = nameIndex.Length > 1 ? int.Parse(nameIndex[1]) : -1, seen = 0;
            var next = new List<Transform>();
            foreach (Transform t in level)
                if (t.name == nameIndex[0] && (index < 0 || seen++ == index))
                {
                    if (i == names.Length - 1)
                    {
                        if (t.gameObject.activeInHierarchy)
                            return t.gameObject;
                        found = found ?? t.gameObject;
                    }
                    foreach (Transform c in t)
                        next.Add(c);
                }
            level = next;
        }
        return found;
    }
}
