using UnityEngine;

/// <summary>
/// Resizes a box collider to match the screen width and height.
/// </summary>
public class BoxColliderMatchScreenSize : MonoBehaviour {

    public BoxCollider TargetCollider;
    private int _prevX = 0;
    private int _prevY = 0;

    // Update is called once per frame
    public void Update()
    {
        // The size is only reassigned when the screen size changes. The zero starting values make
        // the first frame always apply it.
        bool changed = false;

        if (Screen.width != _prevX) {
            _prevX = Screen.width;
            changed = true;
        }

        if (Screen.height != _prevY) {
            _prevY = Screen.height;
            changed = true;
        }

        if (changed) {
            // Depth is fixed at 1.
            TargetCollider.size = new Vector3(_prevX, _prevY, 1);
        }
    }
} // End of Class
