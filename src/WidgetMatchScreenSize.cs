using UnityEngine;

/// <summary>
/// Resizes a UIWidget to match the screen width and height. NGUI already does this,
/// however we can't change the Widget Type while in Panel mode (which we need for
/// scrollable frame).
/// </summary>
public class WidgetMatchScreenSize : MonoBehaviour {

    public UIWidget Widget;
    private int _prevX = 0;
    private int _prevY = 0;

    // Update is called once per frame
    public void Update()
    {
        bool changed = false;

        // The zero starting values make the first frame always resize the widget.
        if (Screen.width != _prevX) {
            _prevX = Screen.width;
            changed = true;
        }

        if (Screen.height != _prevY) {
            _prevY = Screen.height;
            changed = true;
        }

        if (changed) {
            Widget.width = _prevX;
            Widget.height = _prevY;
        }
    }
} // End of Class
