using UnityEngine;

internal static partial class WorkspaceScene
{
    internal static CornerMenu Corner;

    /// <summary>
    /// The camera's, the display options' and the menus' remaining parts, built once every menu is:
    /// the corner menu (its buttons come from the jobs that own them), close all, quit, the open and
    /// close arrows of the menu buttons, and last the options' save and restore.
    /// </summary>
    static void BuildMenuParts(SceneRoots scene, GameObject cam)
    {
        BuildCamera(cam);
        BuildDisplay(scene);
        GameObject buttons = Menus.transform.Find("Buttons").gameObject;
        var corner = Ui.Popup(Ui.At(Ui.Child(Menus, "CornerBox"), 560f, 330f), "Corner",
            "Menu_Apply", "Menu_Save", "Menu_QuickSave", "Menu_RestoreRootArchives", "Menu_LaunchGame", "Menu_ReportBug");
        Corner = corner.gameObject.AddComponent<CornerMenu>();
        Corner.PopupList = corner;
        EventDelegate.Add(corner.onChange, Corner.HandleMenuSelection);
        if (ReportBug != null)
            Ui.Set(Corner, "ReportBug", ReportBug);
        BuildSave(corner.transform.parent.gameObject);

        var closeAll = Ui.At(Ui.Button(buttons, "CloseAll", "Menu_CloseAll"), 0f, -80f).AddComponent<CloseAllMenus>();
        closeAll.Menus = new[] { Menu(Left, "Left"), Menu(Right, "Right") };
        Ui.At(Ui.Button(buttons, "Quit", "Menu_Quit"), 0f, -120f).AddComponent<QuitButton>();
        BuildOptionsMenu();
    }

    /// <summary>A menu for CloseAllMenus: its tween, and its button, which shows an arrow per direction.</summary>
    static CloseAllMenus.MenuData Menu(GameObject panel, string button)
    {
        var tween = panel.GetComponent<UITweener>();
        GameObject go = Menus.transform.Find("Buttons/" + button).gameObject;
        var arrows = go.AddComponent<ToggleBehaviourWithTween>();
        arrows.Tween = tween;
        arrows.ForwardEnabledBehaviour = Ui.Sprite(go, "Close", "arrow_close");
        arrows.ReverseEnabledBehaviour = Ui.Sprite(go, "Open", "arrow_open");
        arrows.ForwardEnabledBehaviour.enabled = false;
        return new CloseAllMenus.MenuData { Tween = tween, Button = go };
    }
}
