/*
 * Draws a wireframe bone from a parent bone to this transform with Vectrosity lines, but only when
 * the parent also carries an IndexedBone. When the grandparent is also a bone, the bone is drawn
 * as a diamond whose cross-section is turned to follow the grandparent direction. When only the
 * parent is a bone, it is a single line. A static flag shared by all instances decides whether
 * lines show, and any instance's inspector toggle is pushed into it and mirrored by the others.
 * Start must run before Update, since Update reads the cached transform.
 */
using Vectrosity;
using UnityEngine;
public class IndexedBone : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance and set from whichever instance's _drawAllBones toggle changed
    /// last.
    /// </summary>
    private static bool DrawBones = false;
    private static readonly Color DefaultColor = Color.green;
    private const float BoneThickness = 0.2f;
    /// <summary>
    /// Color.clear means unset, and Start replaces it with DefaultColor before the lines are
    /// created.
    /// </summary>
    [SerializeField] private Color BoneColor = Color.clear;
    /// <summary>
    /// Last frame's toggle value, so Update can tell a local inspector edit from a change made on
    /// another instance.
    /// </summary>
    private bool _prevDrawAllBones;
    [SerializeField] private bool _drawAllBones;

    public int BoneIndex;

    internal Vector3 BindPoseLocalPosition; // Used in conjunction with BoneIndex to perform skeleton animations
    internal Quaternion BindPoseLocalRotation;
    internal Vector3 BindPoseLocalScale;
    private Transform _trans;
    /// <summary>
    /// Cached hierarchy state. Update rebuilds the lines when the live hierarchy stops matching it.
    /// </summary>
    private bool _hasParent;
    private bool _hasGrandparent;
    private VectorLine _lengthLines;
    private VectorLine _widthLines;

    public void Start()
    {
        if (this.BoneColor == Color.clear)
        {
            this.BoneColor = DefaultColor;
        }

        this._trans = this.transform;
        this.SetupVectors();
    }

    private void SetupVectors()
    {
        this._hasParent = this._trans.parent != null && this._trans.parent.GetComponent<IndexedBone>() != null;
        this._hasGrandparent = this._trans.parent != null && this._trans.parent.parent != null && this._trans.parent.parent.GetComponent<IndexedBone>() != null;
        if (!this._hasParent) return;
        if (this._hasGrandparent)
        {
            // The nine points run parent, up corner, child, right corner, parent, down corner,
            // child, left corner, parent. The five width points close the square of corners.
            this._lengthLines = VectorLine.SetLine(this.BoneColor, new Vector3(), new Vector3(), new Vector3(), new Vector3(), new Vector3(), new Vector3(), new Vector3(), new Vector3(), new Vector3());
            this._widthLines = VectorLine.SetLine(this.BoneColor, new Vector3(), new Vector3(), new Vector3(), new Vector3(), new Vector3());
        }
        else
        {
            this._lengthLines = VectorLine.SetLine(this.BoneColor, new Vector3(), new Vector3());
        }
    }

    public void Update()
    {
        // A changed local toggle is pushed to the static flag. Otherwise the toggle copies the
        // flag, so a change on one instance shows on all the others next frame without being
        // pushed back.
        if (this._prevDrawAllBones != this._drawAllBones)
        {
            DrawBones = this._drawAllBones;
        }
        else if (DrawBones != this._drawAllBones)
        {
            this._drawAllBones = DrawBones;
        }

        this._prevDrawAllBones = this._drawAllBones;

        // Rebuilds the lines after reparenting changes whether the parent or grandparent is a
        // bone.
        if (((this._trans.parent != null && this._trans.parent.GetComponent<IndexedBone>() != null) != this._hasParent) || (this._trans.parent != null && (this._trans.parent.parent != null && this._trans.parent.parent.GetComponent<IndexedBone>() != null) != this._hasGrandparent))
        {
            this.SetupVectors();
        }

        if (this._lengthLines != null && this._lengthLines.active != DrawBones)
        {
            this._lengthLines.active = DrawBones;
        }

        if (this._widthLines != null && this._widthLines.active != DrawBones)
        {
            this._widthLines.active = DrawBones;
        }

        if (!this._hasParent) return;
        var diff = this._trans.position - this._trans.parent.position;
        var p = this._trans.parent.position;
        var c = this._trans.position;
        if (this._hasGrandparent)
        {
            // Get lines for bone
            var gpDiff = this._trans.parent.position - this._trans.parent.parent.position;
            var pForward = diff.normalized;
            // Up is perpendicular to the plane of this bone and the parent bone. If the two are
            // collinear the cross product is zero, so the corners collapse onto mid.
            var pUp = Vector3.Cross(diff, gpDiff).normalized;
            var pRight = Vector3.Cross(diff, pUp).normalized;

            // Width is 20% of bone length. A bone 5 units long gives width 1 and halfWidth 0.5,
            // and mid sits 0.5 along the bone from the parent.
            var width = (diff * BoneThickness).magnitude;
            var halfWidth = width / 2f;

            var mid = p + pForward * halfWidth;

            var dU = mid + pUp * halfWidth;
            var dD = mid + pUp * -halfWidth;
            var dR = mid + pRight * halfWidth;
            var dL = mid + pRight * -halfWidth;

            this._lengthLines.points3[0] = p;
            this._lengthLines.points3[1] = dU;
            this._lengthLines.points3[2] = c;
            this._lengthLines.points3[3] = dR;
            this._lengthLines.points3[4] = p;
            this._lengthLines.points3[5] = dD;
            this._lengthLines.points3[6] = c;
            this._lengthLines.points3[7] = dL;
            this._lengthLines.points3[8] = p;
            this._widthLines.points3[0] = dU;
            this._widthLines.points3[1] = dR;
            this._widthLines.points3[2] = dD;
            this._widthLines.points3[3] = dL;
            this._widthLines.points3[4] = dU;

            this._lengthLines.Draw();
            this._widthLines.Draw();
        }
        else
        {
            this._lengthLines.points3[0] = p;
            this._lengthLines.points3[1] = c;
            this._lengthLines.Draw();
        }
    }
}
