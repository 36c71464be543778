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

        Host.Reset();
        PlayerPrefs.Reload();
        global::Environment.Instance.DarkSoulsDataDir = null;
        global::Environment.Instance.DarkSoulsUnpatched = false;
        Host.RegisterScene(StartSceneName, StartScene.Build);
        Host.RegisterScene("Workspace", WorkspaceScene.Build);
        Host.LoadScene(StartSceneName);
    }

    /// <summary>Runs one input command, then one frame; returns the dump for `dump`, else an error or nothing.</summary>
    public static string Command(string line)
    {
        string output = Run(line.Trim());
        Host.Frame();
        return output;
    }

    static string Run(string line)
    {
        if (line.Length == 0 || line.StartsWith("#"))
            return null;
        string[] p = line.Split(' ', 3, System.StringSplitOptions.RemoveEmptyEntries);
        string cmd = p[0], arg = p.Length > 1 ? p[1] : null, rest = p.Length > 2 ? p[2] : null;
        switch (cmd)
        {
            case "browse": FileBrowser.Answer(line.Substring(7).Trim()); return null;
            case "cancel": FileBrowser.Answer(null); return null;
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
            case "dump": return Dump.Text(arg == null ? null : FindPath(arg)) ?? "no object " + arg + "\n";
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

    static float Float(string s)
    {
        return float.Parse(s, CultureInfo.InvariantCulture);
    }

    /// <summary>The GameObject at "Root/Child/..." from a scene root; the first match, active ones first.</summary>
    public static GameObject FindPath(string path)
    {
        string[] names = path.Trim('/').Split('/');
        var level = new List<Transform>();
        foreach (GameObject root in Host.Roots)
            level.Add(root.transform);
        GameObject found = null;
        for (int i = 0; i < names.Length; i++)
        {
            var next = new List<Transform>();
            foreach (Transform t in level)
                if (t.name == names[i])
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
