/*
 * Instantiates a prefab and moves its first child under the given parent with the given local
 * position and rotation and unit scale. It then destroys the emptied root and returns the child.
 */
using UnityEngine;

static class NGUIToolsExtensions {
    internal static GameObject InstantiateWithoutRoot(this GameObject prefab, Transform parent, Vector3 localPos, Quaternion localRot) {
        GameObject go = Object.Instantiate(prefab) as GameObject;
        Transform visualChild = go.transform.GetChild(0);
        visualChild.parent = parent;
        visualChild.localPosition = localPos;
        visualChild.localRotation = localRot;
        visualChild.localScale = Vector3.one;
        GameObject.Destroy(go);
        return visualChild.gameObject;
    }
}
