// Stand-in for the drag-and-drop hook plug-in: headless, the host's dropped file paths
// (Drop(paths)) are raised through the OnDragDrop event of every awake hook.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DragAndDropHookManager : MonoBehaviour
{
    private static readonly List<DragAndDropHookManager> _hooks = new List<DragAndDropHookManager>();

    public event Action<string[]> OnDragDrop;

    private void Awake()
    {
        _hooks.Add(this);
    }

    private void OnDestroy()
    {
        _hooks.Remove(this);
    }

    /// <summary>Host API: files dropped on the window.</summary>
    public static void Drop(string[] paths)
    {
        foreach (var hook in _hooks.ToArray())
        {
            if (hook.OnDragDrop != null)
                hook.OnDragDrop(paths);
        }
    }
}
