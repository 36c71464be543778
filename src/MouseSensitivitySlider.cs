/*
 * Scales the active camera controller's mouse sensitivity by the slider value. The first change
 * seen for each controller stores its sensitivity then as the base, so changes multiply that base
 * instead of compounding.
 */
using System.Collections.Generic;
using UnityEngine;

public class MouseSensitivitySlider : MonoBehaviour
{
    public UISlider Slider;

    private Dictionary<DSMODTCameraController, float> _defaultSensitivities =
    new Dictionary<DSMODTCameraController, float>();

    public void Awake()
    {
        EventDelegate.Add(Slider.onChange, HandleOnChange);
    }

    internal void HandleOnChange()
    {
        DSMODTCameraController cameraController =
        UnitySingleton<CameraManager>.Instance.CameraController;
        if (!_defaultSensitivities.ContainsKey(cameraController))
        {
            _defaultSensitivities[cameraController] = cameraController.MouseSensitivity;
        }

        // The floor keeps sensitivity above zero. A base of 2 with slider 0.5 gives 1; with slider
        // 0 it gives 0.02.
        float value = Mathf.Max(0.01f, Slider.value);
        cameraController.MouseSensitivity = _defaultSensitivities[cameraController] * value;
    }
}
