using UnityEngine;

/// <summary>
/// Sets the target game object's active state when clicked.
/// </summary>
public class ActivateOnClick : MonoBehaviour
{
    public GameObject Target;
    public bool SetActive = true;

    public void OnClick()
    {
        // Sets the target to a fixed state, so it does not toggle between clicks.
        Target.SetActive(SetActive);
    }
} // End of Class
