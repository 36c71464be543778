/*
 * Turns an NGUI click into a C# event that code can subscribe to through OnClickCallback; nothing
 * happens without subscribers.
 */
using UnityEngine;

public class UIButtonCallback : MonoBehaviour
{
    internal delegate void OnClickCallbackHandler();

    internal event OnClickCallbackHandler OnClickCallback;

    // Hooked up later in live graph
    #region NGUI Event Spawned
    public void OnClick()
    {
        if (OnClickCallback != null)
            OnClickCallback();
    }
    #endregion
}
