/*
 * On click, asks the camera manager's current controller to refocus; does nothing when no
 * controller is set.
 */
using UnityEngine;

public class FocusButton : MonoBehaviour
{
    // Hooked up later in live graph
    #region NGUI Event Spawned
    public void OnClick()
    {
        var cameraController = UnitySingleton<CameraManager>.Instance.CameraController;
        if (cameraController != null)
            cameraController.Refocus();
    }
    #endregion
}
