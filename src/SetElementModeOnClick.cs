using UnityEngine;

public class SetElementModeOnClick : MonoBehaviour
{
    public Workspace.ElementMode SetToMode;

    // Hooked up later in live graph
    #region NGUI Event Spawned
    public void OnClick()
    {
        // Each click assigns the same fixed mode.
        UnitySingleton<Workspace>.Instance.Mode = SetToMode;
    }
    #endregion
}
