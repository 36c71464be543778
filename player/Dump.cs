/*
 * Renders the active part of the scene as indented text lines. Text picks the starting points:
 * either the given object, or every root from Host.Roots followed by a line for the folder window
 * when FileBrowser is open. Write then walks each subtree depth-first, skipping inactive objects,
 * and puts one bracketed description per component on the object's line. State picks that
 * description by component type, with the first matching type winning. MeshText, Mats, Mat, Tex
 * and F format the pieces, and F fixes the number format so the text does not change with the
 * machine's locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// The screen as text: the active hierarchy, one line per object indented by depth, with each
/// component's visible state.
/// </summary>
public static class Dump
{
    /// <summary>The subtree of go, or every root and an open folder window when go is null.</summary>
    public static string Text(GameObject go)
    {
        // A single builder is passed down through every recursive Write, so the whole dump is one
        // string.
        var sb = new StringBuilder();
        if (go != null)
            Write(sb, go, 0);
        else
        {
            foreach (GameObject root in Host.Roots)
                Write(sb, root, 0);
            // The folder window is not part of the hierarchy, so it gets one extra line after all
            // the roots, and only in the whole-screen dump.
            if (FileBrowser.IsOpen)
                sb.Append("[folder window \"").Append(FileBrowser.Instance.Title).Append("\" at ").Append(FileBrowser.Instance.Path).Append("]\n");
        }
        return sb.ToString();
    }

    static void Write(StringBuilder sb, GameObject go, int depth)
    {
        // Returning here drops the whole subtree, because the children are only visited below.
        if (!go.activeInHierarchy)
            return;
        // Two spaces per level; an object at depth 2 starts with four spaces.
        sb.Append(' ', depth * 2).Append(go.name);
        Vector3 p = go.transform.localPosition;
        // A zero local position is left out; (1.5, 0, -2) becomes " @1.5,0,-2".
        if (p != Vector3.zero)
            sb.Append(" @").Append(F(p.x)).Append(',').Append(F(p.y)).Append(',').Append(F(p.z));
        foreach (Component c in go.GetComponents<Component>())
        {
            string state = State(c);
            // A null state, which State returns for Transform, adds no bracket.
            if (state != null)
                sb.Append(" [").Append(state).Append(']');
        }
        sb.Append('\n');
        // Children are visited in transform order, one level deeper.
        foreach (Transform child in go.transform)
            Write(sb, child.gameObject, depth + 1);
    }

    static string State(Component c)
    {
        // Transform returns null because its position was already written on the object's line.
        if (c is Transform)
            return null;
        var b = c as Behaviour;
        // Renderer is checked on its own because in Unity it is not a Behaviour, so a disabled
        // renderer would otherwise show no " off".
        string name = c.GetType().Name + ((b != null && !b.enabled) || (c is Renderer r && !r.enabled) ? " off" : string.Empty);
        if (c is UILabel label)
            return name + " \"" + label.text.Replace("\n", "\\n") + "\"" + (label.font != null ? " font " + label.font.bmFont.spriteName : string.Empty);
        if (c is UISprite sprite)
            return name + " " + sprite.spriteName + (sprite.atlas != null ? " " + Mat(sprite.atlas.spriteMaterial) : string.Empty);
        if (c is UITexture tex)
            return name + " " + Tex(tex.mainTexture);
        if (c is UIPopupList popup)
            return name + " " + popup.value + " {" + string.Join("|", popup.items) + "}";
        if (c is UIToggle toggle)
            return name + (toggle.value ? " on" : " off");
        if (c is UIProgressBar bar)
            return name + " " + F(bar.value);
        if (c is Camera cam)
            return name + " bg " + F(cam.backgroundColor.r) + "," + F(cam.backgroundColor.g) + "," + F(cam.backgroundColor.b);
        if (c is BoundingDisplay display)
        {
            // The wire box it draws in the editor's scene view.
            var box = (Bounds)typeof(BoundingDisplay).GetField("_bounds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(display);
            return name + " box " + F(box.center.x) + "," + F(box.center.y) + "," + F(box.center.z) + " size " + F(box.size.x) + "," + F(box.size.y) + "," + F(box.size.z);
        }
        if (c is UIInput input)
            return name + " \"" + input.value + "\"";
        if (c is MeshFilter filter)
            return name + " " + MeshText(filter.sharedMesh);
        // This test comes before the plain Renderer case below, because a SkinnedMeshRenderer
        // would also match that one.
        if (c is SkinnedMeshRenderer skinned)
            return name + " " + MeshText(skinned.sharedMesh) + " bones " + skinned.bones.Length + Mats(skinned.sharedMaterials);
        if (c is Renderer renderer)
            return name + Mats(renderer.sharedMaterials);
        return name;
    }

    static string MeshText(Mesh mesh)
    {
        if (mesh == null)
            return "no mesh";
        // The triangle index array holds three indices per triangle; a mesh with 24 vertices, 36
        // indices and 1 submesh gives "mesh 24 v 12 t 1 sub".
        return string.Format("mesh {0} v {1} t {2} sub", mesh.vertexCount, mesh.triangles.Length / 3, mesh.subMeshCount);
    }

    static string Mats(Material[] materials)
    {
        var sb = new StringBuilder();
        foreach (Material m in materials)
            sb.Append(' ').Append(Mat(m));
        return sb.ToString();
    }

    static string Mat(Material m)
    {
        if (m == null)
            return "no material";
        var parts = new List<string>();
        foreach (var kv in m.Textures)
            parts.Add(kv.Key + "=" + Tex(kv.Value));
        // An empty material name is left out, which gives for example "material (Standard)".
        return "material " + (string.IsNullOrEmpty(m.name) ? string.Empty : m.name + " ") + "(" + (m.shader != null ? m.shader.name : "no shader") + (parts.Count > 0 ? " " + string.Join(" ", parts) : string.Empty) + ")";
    }

    static string Tex(Texture t)
    {
        // A named texture gives "stone 256x256", an unnamed one just "256x256".
        return t == null ? "none" : (string.IsNullOrEmpty(t.name) ? string.Empty : t.name + " ") + t.width + "x" + t.height;
    }

    static string F(float f)
    {
        // Up to three decimals with trailing zeros dropped and a dot as separator: 0.5 gives
        // "0.5", 2 gives "2" and 1.23456 gives "1.235".
        return f.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
