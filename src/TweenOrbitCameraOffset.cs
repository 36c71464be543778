using UnityEngine;

/// <summary>
/// Tweens the orbit camera's targetOffset (the view shift while the list menu is open).
/// </summary>
public class TweenOrbitCameraOffset : UITweener
{
    public Vector3 from;
    public Vector3 to;

    private EditorCameraController _orbit;

    protected override void OnUpdate(float factor, bool isFinished)
    {
        if (_orbit == null)
            _orbit = GetComponent<EditorCameraController>();
        _orbit.targetOffset = from * (1f - factor) + to * factor;
    }
}
