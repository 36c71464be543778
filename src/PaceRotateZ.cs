using UnityEngine;

/// <summary>
/// Rotates the current game object on the Z axis. Good for
/// race lights and similar.
/// </summary>
public class PaceRotateZ : MonoBehaviour
{
    public float Speed;
    public float StartAngle;
    public float Sweep;

    /// <summary>
    /// Use Fixed Update, which is ran during the physics update loop.
    /// ... http://unity3d.com/support/documentation/Components/index.html?page=Scripting&param=FixedUpdate()
    /// </summary>
    private void FixedUpdate()
    {
        // The X and Y angles are kept. The Z angle swings between StartAngle - Sweep and
        // StartAngle + Sweep.
        transform.localRotation = Quaternion.Euler(new Vector3(transform.localEulerAngles.x, transform.localEulerAngles.y, StartAngle + Mathf.Sin(Time.time * Speed) * Sweep));
    }
} // End of Class
