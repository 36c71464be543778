using UnityEngine;

/// <summary>
/// A bounding sphere! Attach to an empty game object to create a sphere scaled
/// by the given radius.
/// </summary>
public class SphereDraw : MonoBehaviour {

    public float Radius;
    private Transform _instTrans;
    private float _prevRadius;

    public void Awake()
    {
        GameObject inst = Instantiate(PrefabManager.Instance.SphereTemplate, Vector3.zero, Quaternion.identity) as GameObject;
        _instTrans = inst.transform;
        // The uniform scale equals Radius, so the template's size must match what Radius is meant
        // to mean.
        _instTrans.localScale = new Vector3(Radius, Radius, Radius);
        _instTrans.parent = this.transform;
        _instTrans.localPosition = Vector3.zero;
        _instTrans.localRotation = Quaternion.identity;
    }

    public void Update()
    {
        // _prevRadius starts at 0, so a zero Radius is never reapplied through this check.
        if (_prevRadius != Radius)
        {
            _instTrans.localScale = new Vector3(Radius, Radius, Radius);
            _prevRadius = Radius;
        }
    }

    internal void EnableDraw(bool enable)
    {
        MeshRenderer rend = _instTrans.GetComponent<MeshRenderer>();
        if (rend != null)
        {
            rend.enabled = enable;
        }
    }
} // End of Class
