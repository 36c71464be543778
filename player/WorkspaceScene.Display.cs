using UnityEngine;

internal static partial class WorkspaceScene
{
    internal static UIToggle MovingLightCheckbox, BoundsCheckbox, OrientationCheckbox;
    /// <summary>All, Entity, Audio, Object, Light, Particles, Other: the order PrepareOptionsMenu keeps them in.</summary>
    internal static UIToggle[] IconCheckboxes;

    /// <summary>
    /// What the display checkboxes of the options drive: the moving light, the icon roots, the
    /// bounding box of what is loaded (on the Workspace) and the orientation gizmo with its camera.
    /// </summary>
    static void BuildDisplay(SceneRoots scene)
    {
        GameObject light = Ui.At(scene.Root("Light"), 0f, 3f);
        Workspace.MovingLight = light.AddComponent<Light>();
        var pace = light.AddComponent<PaceX>();
        pace.Speed = 1f;

        GameObject orientation = scene.Root("Orientation");
        var gizmo = Ui.Add<OrientationVisualizer>(orientation, "Gizmo");
        var camera = Ui.Add<Camera>(orientation, "Camera");
        camera.targetTexture = new RenderTexture(128, 128, 16);
        Ui.Set(camera.gameObject.AddComponent<OrientationVisualizerCamera>(), "_target", gizmo.transform);
        Ui.Set(camera.GetComponent<OrientationVisualizerCamera>(), "_maintainDistance", 2f);
        Ui.Add<UITexture>(orientation, "View").mainTexture = camera.targetTexture;
        Ui.Set(gizmo, "_orientationCamera", camera);
        foreach (string axis in new[] { "x", "y", "z" })
            Ui.Set(gizmo, "_" + axis + "Label", Ui.Label(orientation, axis.ToUpper(), axis.ToUpper()));

        var bounds = Workspace.gameObject.AddComponent<BoundingDisplay>();
        bounds.enabled = false;

        GameObject display = Ui.At(Ui.Child(Left.transform.Find("Options").gameObject, "Display"), 0f, -200f);
        MovingLightCheckbox = Checkbox<SetComponentEnabledCheckbox>(display, "MovingLight", "Checkbox_MovingLight", 0f, true, pace);
        Transform icons = Workspace.EntityIconsRoot.parent;
        string[] kinds = { "All", "Entity", "Audio", "Object", "Light", "Particles", "Other" };
        IconCheckboxes = new UIToggle[kinds.Length];
        for (int i = 0; i < kinds.Length; i++)
            IconCheckboxes[i] = Checkbox<SetGameObjectActiveCheckbox>(display, "Icons" + kinds[i], "Checkbox_Icons_" + kinds[i], -30f * (i + 1), true,
                (i == 0 ? icons : icons.Find(kinds[i])).gameObject);
        BoundsCheckbox = Checkbox<SetComponentEnabledCheckbox>(display, "BoundingBox", "Checkbox_BoundingBox", -240f, false, bounds);
        OrientationCheckbox = Checkbox<SetGameObjectActiveCheckbox>(display, "Orientation", "Checkbox_Orientation", -270f, true, orientation);
    }

    /// <summary>A checkbox with its handler T (target in its Target field) added before the toggle, so that
    /// the handler hears the toggle's first announcement at Start and the target follows the (restored) value.</summary>
    static UIToggle Checkbox<T>(GameObject parent, string name, string key, float y, bool on, Object target) where T : Component
    {
        GameObject go = Ui.Button(Ui.At(Ui.Child(parent, name + "Box"), 0f, y), name, key);
        Component handler = go.AddComponent<T>();
        var toggle = go.AddComponent<UIToggle>();
        toggle.value = on;
        Ui.Set(handler, "Checkbox", toggle);
        Ui.Set(handler, "Target", target);
        return toggle;
    }
}
