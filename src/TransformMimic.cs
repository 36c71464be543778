using UnityEngine;

/// <summary>
/// Mimic another game object's transformation
/// </summary>
public class TransformMimic : MonoBehaviour
{
    /// <summary>
    /// Object this game object should mimic every frame
    /// </summary>
    public Transform Target;

    /// <summary>
    /// Values that get cached from a Awake in a typically null referenced
    /// object
    /// </summary>
    private Transform _trans;

    /// <summary>
    /// The offsets to add to the destination values, in case you don't want to place singleton at 0,0,0 every time
    /// </summary>
    public Vector3 AddPosition = Vector3.zero;
    public Quaternion AddRotation = Quaternion.identity;
    /// <summary>
    /// AddScale is added to the target's scale, not multiplied, so zero means no offset.
    /// </summary>
    public Vector3 AddScale = Vector3.zero;

    /// <summary>
    /// Values that update the placement of the current object
    /// </summary>
    [SerializeField]
    private bool _mimicPosition = true;
    [SerializeField]
    private bool _mimicRotation = true;
    [SerializeField]
    private bool _mimicScale = true;

    /// <summary>
    /// Values that are cached to see if they have changed; the position starts as one no target
    /// has, so the first Update places the mimic even at the origin
    /// </summary>
    private Vector3 _prevPos = new Vector3(float.NaN, float.NaN, float.NaN);
    private Quaternion _prevRot;
    private Vector3 _prevScl;

    public void Awake()
    {
        _trans = transform;
    }

    /// <summary>
    /// Update values to cached
    /// </summary>
    public void Update()
    {
        if (Target != null)
        {
            if (_mimicPosition) {
                var pos = Target.position;
                // Each value is applied only when the target's value changes. Changing an Add
                // offset alone therefore has no effect until the target moves.
                if (pos != _prevPos)
                {
                    _trans.position = pos + AddPosition;
                    _prevPos = pos;
                }
            }

            if (_mimicRotation)
            {
                var rot = Target.rotation;
                if (rot != _prevRot)
                {
                    // The offset is applied in the target's local frame, because the target
                    // rotation is on the left.
                    _trans.rotation = rot * AddRotation;
                    _prevRot = rot;
                }
            }

            if (_mimicScale)
            {
                // Local scale is copied while position and rotation are world values.
                var scl = Target.localScale;
                if (scl != _prevScl)
                {
                    _trans.localScale = scl + AddScale;
                    _prevScl = scl;
                }
            }
        }
    } // End of Function
} // End of Class
