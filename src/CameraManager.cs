/*
 * Singleton that holds a vertical axis sign and a menu camera-shift flag, and finds the enabled
 * camera controller anew on every read.
 */
using UnityEngine;

using DSMapLoader;

public class CameraManager : UnitySingleton<CameraManager> {

    internal AxisFlip YAxisFlipped;
    internal bool EnableCameraShiftForMenu;

    internal DSMODTCameraController CameraController {
        get {
            DSMODTCameraController cont = null;
            for ( int i = 0; i < Camera.allCameras.Length; i++ ) {

                foreach ( var cam in Camera.allCameras[i].GetComponents<DSMODTCameraController>() ) {
                    if ( cam != null && cam.enabled ) {
                        cont = cam;
                        // The break leaves only the inner loop, so an enabled controller on a
                        // later camera overwrites this one.
                        break;
                    }
                }
            }
            return cont;
        }
    }

    internal enum AxisFlip : int {
        Normal = 1,
        Flipped = -1
    }
}
