using UnityEngine;

public class SetActiveOnClick : MonoBehaviour
{
    public GameObject Target;
    public bool Active;
    
    // Hooked up later in live graph
    #region NGUI Event Spawned
    public void OnClick()
    {
        // Sets the target to the fixed state instead of toggling it, so repeated clicks have no
        // extra effect.
        Target.SetActive(Active);
    }
    #endregion
}
