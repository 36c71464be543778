/*
 * Sets the value with onChange detached, so no change callbacks fire, then restores the same list.
 */
using System.Collections.Generic;

public static class UIPopupExtensions {
    internal static void SetValueWithoutCallbacks(this UIPopupList popup, string value) {
        List<EventDelegate> callbacks = popup.onChange;
        popup.onChange = null;
        popup.value = value;
        popup.onChange = callbacks;
    }
}
