/*
 * Builds the left options menu and the component that saves and restores it. BuildOptions creates
 * the camera mode, sensitivity, Y axis and language controls and keeps them in the statics
 * declared here, which BuildLists and BuildOptionsMenu later read, so it must run before both.
 * BuildOptionsMenu hands every saved option, including checkboxes built elsewhere (icons, moving
 * light, clear, regions, bounds, orientation), to PrepareOptionsMenu and to a reset button whose
 * defaults are the values the controls hold when it runs.
 */
using UnityEngine;

internal static partial class WorkspaceScene
{
    internal static SetCameraModePreferenceFromPopup CameraModeSetter;
    internal static MouseSensitivitySlider SensitivitySlider;
    internal static UIPopupList YAxisPopup, LanguagePopup;
    internal static PrepareOptionsMenu OptionsMenu;

    /// <summary>The left menu: camera mode, mouse sensitivity with presets, Y axis, language, language name.</summary>
    static void BuildOptions()
    {
        GameObject options = Ui.At(Ui.Child(Left, "Options"), 0f, 200f);
        var mode = Ui.Popup(options, "CameraMode", "Popup_CameraMode_Orbit", "Popup_CameraMode_WASD1", "Popup_CameraMode_WASD2");
        CameraModeSetter = mode.gameObject.AddComponent<SetCameraModePreferenceFromPopup>();
        CameraModeSetter.TargetPopup = mode;
        Ui.Label(mode.gameObject, "Label", "", "Options_CameraMode");
        var slider = Ui.Bar<UISlider>(Ui.At(Ui.Child(options, "SensitivityBox"), 0f, -40f), "Sensitivity", 1f);
        SensitivitySlider = slider.gameObject.AddComponent<MouseSensitivitySlider>();
        SensitivitySlider.Slider = slider;
        Ui.Label(slider.transform.parent.gameObject, "Label", "", "Options_MouseSensitivity");
        string[] presets = { "Low", "Medium", "High" };
        for (int i = 0; i < presets.Length; i++)
        {
            // The Low, Medium and High buttons sit at x -100, 0 and 100.
            var preset = Ui.Button(Ui.At(Ui.Child(options, presets[i] + "Box"), -100f + 100f * i, -70f), presets[i], "Options_Sensitivity_" + presets[i]).AddComponent<SetSliderValueOnClick>();
            Ui.Set(preset, "_slider", slider);
            // 0.25 times 2 to the power i: Low sets 0.25, Medium 0.5, High 1.
            Ui.Set(preset, "_value", 0.25f * (1 << i));
        }

        YAxisPopup = Ui.Popup(Ui.At(Ui.Child(options, "YAxisBox"), 0f, -110f), "YAxis", "Popup_YAxis_Normal", "Popup_YAxis_Flipped");
        YAxisPopup.gameObject.AddComponent<SetYAxisFromPopup>().TargetPopup = YAxisPopup;
        Ui.Label(YAxisPopup.gameObject, "Label", "", "Options_YAxis");
        GameObject language = Ui.At(Ui.Child(options, "LanguageBox"), 0f, -150f);
        LanguagePopup = Ui.Popup(language, "Language", "English", "日本語");
        LanguagePopup.gameObject.AddComponent<SetLanguageFromPopup>().TargetPopup = LanguagePopup;
        Ui.Label(LanguagePopup.gameObject, "Label", "", "Options_Language");
        UILabel languageName = Ui.Label(Ui.At(Ui.Child(language, "NameBox"), 200f, 0f), "Name");
        languageName.gameObject.AddComponent<SetLabelToLanguageName>().Label = languageName;
    }

    /// <summary>Restores the options saved by the last run at start and saves them when the scene goes.
    /// It sits outside the menus, so it starts (closing the options menu's tween) before MenusFSM does.</summary>
    static void BuildOptionsMenu()
    {
        OptionsMenu = Ui.Child(Menus.transform.parent.gameObject, "Options").AddComponent<PrepareOptionsMenu>();
        OptionsMenu.OptionsTweener = Left.GetComponent<UITweener>();
        OptionsMenu.LanguagePopup = LanguagePopup;
        OptionsMenu.MovingLightCheckbox = MovingLightCheckbox;
        OptionsMenu.ClearMeshesCheckbox = List.ClearCheckbox;
        // Found among Menus' children, inactive ones included by the true argument, so the region
        // checkbox must already be built under Menus; if none is found, reading Checkbox throws.
        OptionsMenu.MapRegionsCheckbox = Menus.GetComponentInChildren<EnableRegionDrawCheckbox>(true).Checkbox;
        OptionsMenu.CameraModePopup = CameraModeSetter.TargetPopup;
        OptionsMenu.MouseSensitivitySlider = SensitivitySlider.Slider;
        OptionsMenu.YAxisFlippedPopup = YAxisPopup;
        // These indices fix the order IconCheckboxes must keep: all, entity, audio, object, light,
        // particles, other.
        OptionsMenu.AllIconsCheckbox = IconCheckboxes[0];
        OptionsMenu.EntityIconsCheckbox = IconCheckboxes[1];
        OptionsMenu.AudioIconsCheckbox = IconCheckboxes[2];
        OptionsMenu.ObjectIconsCheckbox = IconCheckboxes[3];
        OptionsMenu.LightIconsCheckbox = IconCheckboxes[4];
        OptionsMenu.ParticlesIconsCheckbox = IconCheckboxes[5];
        OptionsMenu.OtherIconsCheckbox = IconCheckboxes[6];

        var reset = Ui.Button(Ui.At(Ui.Child(Left.transform.Find("Options").gameObject, "ResetBox"), 0f, -520f), "Reset", "Options_ResetToDefaults").AddComponent<ResetToDefaultsButton>();
        // Each default is its popup's first item; the language popup gets no reset entry.
        reset.Popups = new[]
        {
            new ResetToDefaultsButton.PopupEntry { Popup = OptionsMenu.CameraModePopup, Value = "Popup_CameraMode_Orbit" },
            new ResetToDefaultsButton.PopupEntry { Popup = YAxisPopup, Value = "Popup_YAxis_Normal" },
        };
        // Starts from every icon checkbox, then adds the five other toggles the options cover.
        var toggles = new System.Collections.Generic.List<UIToggle>(IconCheckboxes) { MovingLightCheckbox, OptionsMenu.ClearMeshesCheckbox, OptionsMenu.MapRegionsCheckbox, BoundsCheckbox, OrientationCheckbox };
        // Each default is the toggle's value at this call, so reset returns to the values set
        // while building, not to the ones PrepareOptionsMenu restores later at start.
        reset.Toggles = toggles.ConvertAll(t => new ResetToDefaultsButton.ToggleEntry { Toggle = t, Value = t.value }).ToArray();
        // The sensitivity default is likewise the slider's value at this moment.
        reset.Sliders = new[] { new ResetToDefaultsButton.SliderEntry { Slider = SensitivitySlider.Slider, Value = SensitivitySlider.Slider.value } };
    }
}
