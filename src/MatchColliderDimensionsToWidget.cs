using UnityEngine;

/// <summary>
/// Ensures BoxCollider dimensions match the backing widget's current size every frame.
/// </summary>
public class MatchColliderDimensionsToWidget : MonoBehaviour
{
    private UIWidget _widget;
    private BoxCollider _collider;

    public void Awake()
    {
        this._widget = GetComponent<UIWidget>();
        this._collider = GetComponent<BoxCollider>();
    }

    public void Update()
    {
        // Keeps the existing depth and copies the width and height every frame. Both components
        // must be on the same object before Awake runs.
        this._collider.size = new Vector3(this._widget.width, this._widget.height, this._collider.size.z);
    }
}
