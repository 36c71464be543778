using UnityEngine;

/// <summary>
/// Moves the current game object back and forth on the X axis.
/// </summary>
public class PaceX : MonoBehaviour
{
    public float Speed;

    /// <summary>
    /// Use Fixed Update, which is ran during the physics update loop.
    /// ... http://unity3d.com/support/documentation/Components/index.html?page=Scripting&param=FixedUpdate()
    /// </summary>
    private void FixedUpdate()
    {
        // X oscillates between -1 and 1 in local space, and Speed sets the frequency only, not the
        // distance.
        transform.localPosition = new Vector3(Mathf.Sin(Time.time * Speed), transform.localPosition.y, transform.localPosition.z);
    }
} // End of Class
