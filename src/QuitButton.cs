using UnityEngine;

public class QuitButton : MonoBehaviour
{
	// Hooked up later in live graph
#region NGUI Event Spawned
    public void OnClick()
    {
        // Has no effect in the editor player.
        Application.Quit();
    }
#endregion
}
