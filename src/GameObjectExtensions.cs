/*
 * Scene-hierarchy helpers for GameObjects. They build a slash-separated path from the root, move
 * the first child of an instantiated template under a new parent, search ancestors for a component
 * of a type, and combine renderer bounds. GetPath and FirstInAncestor recurse up through parents,
 * while GetBounds recurses down through children without a renderer.
 */
using UnityEngine;

public static class GameObjectExtensions {
    /// <summary>
    /// For example, "c" under "b" under root "a" gives "/a/b/c".
    /// </summary>
    public static string GetPath(this GameObject current) {
        if (current.transform.parent == null)
            return "/" + current.name;
        return current.transform.parent.gameObject.GetPath() + "/" + current.name;
    }
    
    /// <summary>
    /// Only the first child of the new instance is reparented, placed at the world origin with
    /// identity rotation and unit local scale.
    /// </summary>
    public static GameObject InstantiateForUI(GameObject template, Transform parent) {
        GameObject go = Object.Instantiate(template) as GameObject;
        Transform child = go.transform.GetChild(0).transform;
        child.parent = parent;
        child.position = Vector3.zero;
        child.rotation = Quaternion.identity;
        child.localScale = Vector3.one;
        return child.gameObject;
    }

    /// <summary>
    /// Starts at the parent, not the object itself, and returns the nearest ancestor's first
    /// matching component, or null past the root.
    /// </summary>
    public static T FirstInAncestor<T>(this GameObject current) where T : class {
        Transform parentTrans = current.transform.parent;
        if (parentTrans == null)
            return null;
        Component[] components = parentTrans.GetComponents<Component>();
        foreach (Component component in components) {
            if (component is T) {
                return component as T;
            }
        }
        return current.transform.parent.gameObject.FirstInAncestor<T>();
    }

    public static Bounds GetBounds(this GameObject go) {
        Bounds bounds = GetRendererBounds(go);
        // A zero x extent, as in the zero bounds used when there is no renderer, switches to
        // combining children from a zero-size box at the object's position. Children with a
        // renderer add only their own bounds; children without one are recursed into.
        if (bounds.extents.x == 0) {
            bounds = new Bounds(go.transform.position, Vector3.zero);
            foreach (Transform child in go.transform) {
                var childRender = child.GetComponent<Renderer>();
                if (childRender != null) {
                    if (childRender is SkinnedMeshRenderer) {
                        // bounds, not localBounds: localBounds is in the root bone's space, while
                        // the other bounds are in world space.
                        bounds.Encapsulate((childRender as SkinnedMeshRenderer).bounds);
                    } else {
                        bounds.Encapsulate(childRender.bounds);
                    }
                } else {
                    bounds.Encapsulate(child.gameObject.GetBounds());
                }
            }
        }
        return bounds;
    }

    private static Bounds GetRendererBounds(GameObject go) {
        var rectBounds = new Bounds(Vector3.zero, Vector3.zero);
        var renderer = go.GetComponent<Renderer>();
        if (renderer != null) {
            return renderer.bounds;
        }

        return rectBounds;
    }
}
