/*
 * FindRecursive searches the transform itself and its whole subtree, inactive objects included,
 * and returns the first transform with the name, or null. FromMatrix4x4 applies a matrix's
 * position, rotation and scale to local values.
 */
using UnityEngine;

static class TransformExtensions {
    public static Transform FindRecursive(this Transform current, string name) {
        Transform found = null;

        Transform[] children = current.GetComponentsInChildren<Transform>(true);
        foreach(Transform childT in children) {
            if(childT.name == name) {
                found = childT;
                break;
            }
        }
        return found;
    }

    public static void FromMatrix4x4(this Transform transform, Matrix4x4 matrix) {
        transform.localPosition = matrix.GetLocalPosition();
        transform.localRotation = matrix.GetLocalRotation();
        transform.localScale = matrix.GetLocalScale();
    }
}
