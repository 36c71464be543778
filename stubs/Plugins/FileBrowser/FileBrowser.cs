// Stand-in for the FileBrowser plug-in's folder window: headless, the window stays open until the
// host answers it with a folder (Answer(path)) or a cancel (Answer(null)).
using System;

public class FileBrowser
{
    private static FileBrowser _instance;
    private Action<string> _onSelect;
    private Action _onCancel;

    public static FileBrowser Instance
    {
        get { return _instance ?? (_instance = new FileBrowser()); }
    }

    /// <summary>True while a window waits for the host's answer.</summary>
    public static bool IsOpen
    {
        get { return _instance != null && _instance._onSelect != null; }
    }

    public string Path { get; private set; }
    public string Title { get; private set; }

    public void SetPath(string path)
    {
        Path = path;
    }

    public void SetWindowTitle(string title)
    {
        Title = title;
    }

    public void OpenFolderWindow(bool showFiles, Action<string> onSelect)
    {
        _onSelect = onSelect;
    }

    public void SendWindowCancelMessage(Action onCancel)
    {
        _onCancel = onCancel;
    }

    public void DontSendWindowCancelMessage()
    {
        _onCancel = null;
    }

    /// <summary>Host API: closes the open window with the chosen folder, or cancels it when path is null.</summary>
    public static void Answer(string path)
    {
        if (!IsOpen)
            return;
        var browser = _instance;
        var onSelect = browser._onSelect;
        var onCancel = browser._onCancel;
        browser._onSelect = null;
        if (path != null)
        {
            browser.Path = path;
            onSelect(path);
        }
        else if (onCancel != null)
            onCancel();
    }
}
