/*
 * A component's path is its GameObject's path plus its type name.
 */
using UnityEngine;

public static class ComponentExtensions {
    public static string GetPath(this Component component) {
        return component.gameObject.GetPath() + "/" + component.GetType().ToString();
    }
}
