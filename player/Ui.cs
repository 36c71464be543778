using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Small helpers for the scene builders: children, components, private serialized fields, widgets.
/// </summary>
internal static class Ui
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>A new GameObject under parent (a root when parent is null).</summary>
    internal static GameObject Child(GameObject parent, string name, bool active = true)
    {
        var go = new GameObject(name);
        if (parent != null)
        {
            go.transform.parent = parent.transform;
            go.transform.localPosition = Vector3.zero;
        }
        if (!active)
            go.SetActive(false);
        return go;
    }

    internal static T Add<T>(GameObject parent, string name, bool active = true) where T : Component
    {
        return Child(parent, name, active).AddComponent<T>();
    }

    /// <summary>Sets a field by name, private or inherited ones included.</summary>
    internal static T Set<T>(T target, string field, object value)
    {
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(field, Any | BindingFlags.DeclaredOnly);
            if (f != null)
            {
                f.SetValue(target, value);
                return target;
            }
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }

    /// <summary>An instance of a (private) nested serializable type, with fields given as name, value pairs.</summary>
    internal static object New(Type owner, string nested, params object[] fields)
    {
        object o = Activator.CreateInstance(owner.GetNestedType(nested, BindingFlags.Public | BindingFlags.NonPublic), true);
        for (int i = 0; i < fields.Length; i += 2)
            Set(o, (string)fields[i], fields[i + 1]);
        return o;
    }

    /// <summary>An array of a (private) nested type holding the given items.</summary>
    internal static Array Array(Type owner, string nested, params object[] items)
    {
        var a = System.Array.CreateInstance(owner.GetNestedType(nested, BindingFlags.Public | BindingFlags.NonPublic), items.Length);
        for (int i = 0; i < items.Length; i++)
            a.SetValue(items[i], i);
        return a;
    }

    internal static GameObject At(GameObject go, float x, float y)
    {
        go.transform.localPosition = new Vector3(x, y, 0f);
        return go;
    }

    /// <summary>A label; with a key, UILocalize keeps it in the current language.</summary>
    internal static UILabel Label(GameObject parent, string name, string text = "", string key = null)
    {
        var label = Add<UILabel>(parent, name);
        label.text = text;
        if (key != null)
            label.gameObject.AddComponent<UILocalize>().key = key;
        return label;
    }

    internal static UISprite Sprite(GameObject parent, string name, string spriteName = "")
    {
        var sprite = Add<UISprite>(parent, name);
        sprite.spriteName = spriteName;
        return sprite;
    }

    /// <summary>A clickable object: a collider and a label child named "Label".</summary>
    internal static GameObject Button(GameObject parent, string name, string key = null)
    {
        var go = Child(parent, name);
        go.AddComponent<BoxCollider>();
        Label(go, "Label", key ?? string.Empty, key);
        return go;
    }

    /// <summary>A popup list whose items are localization keys.</summary>
    internal static UIPopupList Popup(GameObject parent, string name, params string[] items)
    {
        var go = Child(parent, name);
        go.AddComponent<BoxCollider>();
        var popup = go.AddComponent<UIPopupList>();
        popup.items.AddRange(items);
        return popup;
    }

    internal static UIToggle Toggle(GameObject parent, string name, bool on, string key = null)
    {
        var go = Button(parent, name, key);
        var toggle = go.AddComponent<UIToggle>();
        toggle.startsActive = on;
        toggle.value = on;
        return toggle;
    }

    internal static T Bar<T>(GameObject parent, string name, float value) where T : UIProgressBar
    {
        var go = Child(parent, name);
        go.AddComponent<BoxCollider>();
        var bar = go.AddComponent<T>();
        bar.value = value;
        return bar;
    }

    internal static UIInput Input(GameObject parent, string name)
    {
        var go = Child(parent, name);
        go.AddComponent<BoxCollider>();
        var input = go.AddComponent<UIInput>();
        input.label = Label(go, "Label");
        return input;
    }

    /// <summary>A tween that moves a panel between two places; it waits for Play.</summary>
    internal static TweenPosition Slide(GameObject go, Vector3 from, Vector3 to)
    {
        var tween = go.AddComponent<TweenPosition>();
        tween.from = from;
        tween.to = to;
        tween.duration = 0.3f;
        tween.enabled = false;
        return tween;
    }
}

/// <summary>
/// The roots of a scene being built: each starts inactive and all are activated in order at the
/// end, so every Awake sees its fields set and finds the singletons of the roots before it.
/// </summary>
internal sealed class SceneRoots
{
    readonly System.Collections.Generic.List<GameObject> _roots = new System.Collections.Generic.List<GameObject>();

    internal GameObject Root(string name)
    {
        var go = Ui.Child(null, name, false);
        _roots.Add(go);
        return go;
    }

    internal void Activate()
    {
        foreach (GameObject go in _roots)
            go.SetActive(true);
    }
}
