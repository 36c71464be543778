using UnityEngine;

public class ContinueButton : MonoBehaviour
{
    // attach
    public VersionCheck VersionChecker;

    // Hooked up later in live graph
    #region NGUI Event Spawned
    public void OnClick()
    {
        // Hands control back to the version check when the user continues past the version screen.
        VersionChecker.Finish();
    }
    #endregion
}
