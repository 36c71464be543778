using UnityEngine;

internal static partial class WorkspaceScene
{
    internal static EnableRegionDrawCheckbox RegionCheckbox;

    /// <summary>
    /// The map's parts (J7): the icon templates MapElement clones under the icon roots (active
    /// objects under the inactive Templates), PrefabManager with the sphere and box that SphereDraw
    /// and BoxDraw scale, and the region checkbox on the right menu.
    /// </summary>
    static void BuildMap(SceneRoots scene)
    {
        Mesh quad = Shape("Quad", new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) },
            0, 1, 2, 2, 1, 3);
        Workspace.EntityIconTemplate = Icon("EntityIcon", quad);
        Workspace.ObjectIconTemplate = Icon("ObjectIcon", quad);
        Workspace.AudioIconTemplate = Icon("AudioIcon", quad);
        Workspace.ParticlesIconTemplate = Icon("ParticlesIcon", quad);
        Workspace.LightIconTemplate = Icon("LightIcon", quad);
        Workspace.OtherIconTemplate = Icon("OtherIcon", quad);
        Workspace.PointIconTemplate = Icon("PointIcon", quad);

        var prefabs = scene.Root("PrefabManager").AddComponent<PrefabManager>();
        GameObject shapes = Ui.Child(prefabs.gameObject, "Templates", false);
        // Unit shapes: an octahedron of radius 1 (SphereDraw scales it by the radius) and a cube of side 1.
        prefabs.SphereTemplate = Drawn(shapes, Shape("Sphere", new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back },
            0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5));
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
        prefabs.BoxTemplate = Drawn(shapes, Shape("Box", corners,
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5));

        UIToggle toggle = Ui.Toggle(Ui.At(Ui.Child(Right, "RegionBox"), 0f, -260f), "Regions", true, "Checkbox_Regions");
        RegionCheckbox = toggle.gameObject.AddComponent<EnableRegionDrawCheckbox>();
        RegionCheckbox.Checkbox = toggle;
        Workspace.MapRegionCheckboxMonitor = RegionCheckbox;
    }

    static Mesh Shape(string name, Vector3[] vertices, params int[] triangles)
    {
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        return mesh;
    }

    static GameObject Drawn(GameObject parent, Mesh mesh)
    {
        GameObject go = Ui.Child(parent, mesh.name);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/Color")) { name = mesh.name };
        return go;
    }

    /// <summary>A camera-facing quad.</summary>
    static GameObject Icon(string name, Mesh quad)
    {
        GameObject go = Drawn(Templates, quad);
        go.name = name;
        go.GetComponent<MeshRenderer>().sharedMaterial.name = name;
        go.AddComponent<Billboard>();
        return go;
    }
}
