using UnityEngine;

internal static partial class WorkspaceScene
{
    internal static readonly Color StartupBackground = Color.black, LoadedBackground = new Color(0.3f, 0.3f, 0.35f, 1f);

    /// <summary>
    /// The main camera's parts: its background colours before and after the workspace loads, the
    /// line canvas on it, the menu shift its tweens play while the list menu is open, the focus button
    /// (shown while an element is loaded).
    /// </summary>
    static void BuildCamera(GameObject cam)
    {
        cam.AddComponent<SetCameraBGColorOnStartup>().BackgroundColor = StartupBackground;
        cam.AddComponent<SetCameraBGColorAfterLoad>().TargetColor = LoadedBackground;
        cam.AddComponent<VectrositySetup>();
        var offset = cam.GetComponent<TweenOrbitCameraOffset>();
        offset.to = new Vector3(-0.3f, 0f, 0f);
        offset.duration = 0.3f;
        var rotate = cam.GetComponent<TweenOrbitCameraRotate>();
        rotate.to = new Vector3(0f, 10f, 0f);
        rotate.duration = 0.3f;
        GameObject buttons = Menus.transform.Find("Buttons").gameObject;
        GameObject focus = Ui.At(Ui.Button(buttons, "Focus", "Button_Focus"), 0f, -40f);
        focus.AddComponent<FocusButton>();
        // It turns the camera back to the loaded element: there while one is.
        focus.SetActive(false);
        Ui.Set(buttons.AddComponent<ActiveByLoadedElement>(), "_target", focus);
    }
}
