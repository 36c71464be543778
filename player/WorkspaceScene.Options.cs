using UnityEngine;

internal static partial class WorkspaceScene
{
    internal static SetCameraModePreferenceFromPopup CameraModeSetter;
    internal static MouseSensitivitySlider SensitivitySlider;

    /// <summary>The left menu: the options the lists need (camera mode, mouse sensitivity).</summary>
    static void BuildOptions()
    {
        GameObject options = Ui.At(Ui.Child(Left, "Options"), 0f, 200f);
        var mode = Ui.Popup(options, "CameraMode", "Popup_CameraMode_Orbit", "Popup_CameraMode_WASD1", "Popup_CameraMode_WASD2");
        CameraModeSetter = mode.gameObject.AddComponent<SetCameraModePreferenceFromPopup>();
        CameraModeSetter.TargetPopup = mode;
        var slider = Ui.Bar<UISlider>(Ui.At(Ui.Child(options, "SensitivityBox"), 0f, -40f), "Sensitivity", 1f);
        SensitivitySlider = slider.gameObject.AddComponent<MouseSensitivitySlider>();
        SensitivitySlider.Slider = slider;
    }
}
