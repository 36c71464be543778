using UnityEngine;

/// <summary>
/// Tweens the orbit camera's targetRotate (yaw, pitch, roll added while the list menu is open).
/// </summary>
public class TweenOrbitCameraRotate : UITweener
{
    public Vector3 from;
    public Vector3 to;

    private EditorCameraController _orbit;

    protected override void OnUpdate(float factor, bool isFinished)
    {
        if (_orbit == null)
            _orbit = GetComponent<EditorCameraController>();
        _orbit.targetRotate = from * (1f - factor) + to * factor;
    }
}
