// Stand-in for NGUI's NGUIMath: the bounds of the widgets under a transform.
using UnityEngine;

public static class NGUIMath
{
    /// <summary>Bounds of every active widget under trans (itself included), in trans's local space.</summary>
    public static Bounds CalculateRelativeWidgetBounds(Transform trans)
    {
        if (trans == null) return new Bounds(Vector3.zero, Vector3.zero);
        bool found = false;
        Bounds b = new Bounds(Vector3.zero, Vector3.zero);
        foreach (UIWidget w in trans.GetComponentsInChildren<UIWidget>())
        {
            if (!w.enabled) continue;
            foreach (Vector3 c in w.localCorners)
            {
                Vector3 v = trans.InverseTransformPoint(w.transform.TransformPoint(c));
                if (!found) { b = new Bounds(v, Vector3.zero); found = true; }
                else b.Encapsulate(v);
            }
        }
        return b;
    }
}
