using UnityEngine;

/// <summary>
/// A bounding box! Attach to an empty game object to create a box that is
/// 1 unit wide, high and long.
/// </summary>
public class BoxDraw : MonoBehaviour {

    public Vector3 Dimensions;
    private Transform _instTrans;
    private Vector3 _prevDims;

    public void Awake()
    {
        // PrefabManager.Instance must be ready before this Awake runs.
        GameObject inst = Instantiate(PrefabManager.Instance.BoxTemplate, Vector3.zero, Quaternion.identity) as GameObject;
        _instTrans = inst.transform;
        // Dimensions is applied as scale directly, because the template is 1 unit on each side.
        _instTrans.localScale = Dimensions;
        _instTrans.parent = this.transform;
        _instTrans.localPosition = Vector3.zero;
        _instTrans.localRotation = Quaternion.identity;
    }

    public void Update()
    {
        // _prevDims starts at zero and is not set in Awake, so the first Update reapplies the
        // scale.
        if (_prevDims != Dimensions)
        {
            _instTrans.localScale = Dimensions;
            _prevDims = Dimensions;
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
