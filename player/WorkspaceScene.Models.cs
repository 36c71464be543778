using UnityEngine;

internal static partial class WorkspaceScene
{
    /// <summary>
    /// What viewing a character, object, weapon or armour piece needs besides the roots and the camera:
    /// the spots FocusCameraOnLoadedElement turns the camera to once an element is loaded, and the menus
    /// the Workspace closes when a row is clicked.
    /// </summary>
    static void BuildModels()
    {
        GameObject targets = Ui.Child(Workspace.gameObject, "CameraTargets");
        var focus = targets.AddComponent<FocusCameraOnLoadedElement>();
        Ui.Set(focus, "_defaultCamTarget", Spot(targets, "Default", Vector3.zero));
        Ui.Set(focus, "_cosplayCamTarget", Spot(targets, "Cosplay", Vector3.zero));
        Ui.Set(focus, "_itemCamTarget", Spot(targets, "Item", new Vector3(0f, 0.5f, 0f)));
        Ui.Set(Workspace, "_menusFsm", Fsm);
    }

    static Transform Spot(GameObject parent, string name, Vector3 position)
    {
        Transform spot = Ui.Child(parent, name).transform;
        spot.localPosition = position;
        return spot;
    }
}
