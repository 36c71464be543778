using UnityEngine;

/// <summary>
/// Rotates the current game object on the Z axis. Good for
/// race lights and similar.
/// </summary>
public class RotateZ : MonoBehaviour
{
    public float Speed;

    /// <summary>
    /// Use Fixed Update, which is ran during the physics update loop.
    /// ... http://unity3d.com/support/documentation/Components/index.html?page=Scripting&param=FixedUpdate()
    /// </summary>
    private void FixedUpdate()
    {
        // Rotates by Speed degrees on every physics step, so the angular rate depends on the fixed
        // timestep. For example, 1 at 0.02 s gives 50 degrees per second.
        transform.Rotate(new Vector3(0, 0, Speed));
    }
} // End of Class
