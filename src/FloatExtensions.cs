/*
 * The default epsilon, the smallest positive float, lets only exactly equal values pass.
 */
using UnityEngine;

public static class FloatExtensions {
    public static bool AlmostEquals(this float lhs, float rhs, float epsilon = float.Epsilon) {
        return Mathf.Abs(lhs - rhs) < epsilon;
    }
}
