// Stand-in for NGUI's UICamera: delivers the host's clicks, hovers, presses and scrolls as NGUI's
// OnClick/OnHover/OnPress/OnScroll messages, also to genericEventHandler, and to fallThrough when nothing is hit.
using UnityEngine;

public class UICamera : MonoBehaviour
{
    public static GameObject hoveredObject;
    public static GameObject genericEventHandler;
    public static GameObject fallThrough;

    static int mNotifying;

    /// <summary>Sends funcName to an active go and to the generic event handler, as NGUI does.</summary>
    public static void Notify(GameObject go, string funcName, object obj)
    {
        if (mNotifying > 10 || go == null || !go.activeInHierarchy) return;
        ++mNotifying;
        try
        {
            Send(go, funcName, obj);
            if (genericEventHandler != null && genericEventHandler != go) Send(genericEventHandler, funcName, obj);
        }
        finally { --mNotifying; }
    }

    static void Send(GameObject go, string funcName, object obj)
    {
        if (obj == null) go.SendMessage(funcName, SendMessageOptions.DontRequireReceiver);
        else go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
    }

    /// <summary>What the pointer on go hits: go, or fallThrough when go is null or its collider is disabled.</summary>
    static GameObject Hit(GameObject go)
    {
        Collider c = go == null ? null : go.GetComponent<Collider>();
        return go == null || c != null && !c.enabled ? fallThrough : go;
    }

    /// <summary>The host's pointer is on go (see Hit) while the event is delivered; the hover state is kept.</summary>
    static void Deliver(GameObject go, string funcName, object obj)
    {
        go = Hit(go);
        GameObject before = hoveredObject;
        hoveredObject = go;
        try { Notify(go, funcName, obj); }
        finally { hoveredObject = before; }
    }

    public static void Click(GameObject go) { Deliver(go, "OnClick", null); }

    public static void Press(GameObject go, bool isDown) { Deliver(go, "OnPress", isDown); }

    public static void Scroll(GameObject go, float delta) { Deliver(go, "OnScroll", delta); }

    /// <summary>Hovering on makes go the hovered object until the host hovers off it.</summary>
    public static void Hover(GameObject go, bool isOver)
    {
        go = Hit(go);
        if (isOver) hoveredObject = go;
        Notify(go, "OnHover", isOver);
        if (!isOver && hoveredObject == go) hoveredObject = null;
    }
}
