using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// J20 and J23 through the player: the cameras from the mouse and keys, focus, the Y axis; the icon
/// checkboxes on the map and the bounding box of the loaded element.
/// </summary>
public class CameraTests : IClassFixture<PlayerFixture>
{
    const string Display = OptionsTests.Options + "Display/";
    readonly PlayerFixture _data;

    public CameraTests(PlayerFixture data)
    {
        _data = data;
    }

    /// <summary>Clicks the first row of the category and waits until its meshes are under root.</summary>
    static void LoadFirst(string category, Transform root)
    {
        Player.Command("select " + PlayerFixture.Category + " " + category);
        Player.Command("click UI/Menus/Right/List/Grid/Entry#0");
        Assert.True(Player.FramesUntil(() => root.GetComponentInChildren<SkinnedMeshRenderer>() != null));
        Player.Command("frames 60");
    }

    /// <summary>Holds a mouse button, moves the mouse along an axis for a frame, lets go and lets the camera settle.</summary>
    static void Drag(string button, string axis, float amount)
    {
        Player.Command("button " + button + " down");
        Player.Command("axis " + axis + " " + amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Player.Command("button " + button + " up");
        Player.Command("frames 60");
    }

    [Fact]
    public void J20_TheCamerasFollowTheMouseAndKeys()
    {
        OptionsTests.Load(_data, "j20");
        LoadFirst("Popup_Display_Characters", Workspace.Instance.EntitiesRoot);
        Transform cam = Camera.main.transform, target = Camera.main.GetComponent<EditorCameraController>().Target;
        Vector3 focus = target.position, before = cam.position - focus;
        Assert.Equal(Workspace.Instance.EntitiesRoot.GetChild(0).position, focus);

        Drag("mouse1", "Mouse X", 2f);
        Vector3 after = cam.position - focus;
        Assert.Equal(before.magnitude, after.magnitude, 2);
        Assert.Equal(32f, Vector3.Angle(before, after), 0);
        Assert.Equal(before.y, after.y, 2);
        Drag("mouse1", "Mouse Y", 1f);
        float below = cam.position.y;
        Assert.True(below < focus.y);
        Player.Command("select " + OptionsTests.Options + "YAxisBox/YAxis Popup_YAxis_Flipped");
        Drag("mouse1", "Mouse Y", 2f);
        Assert.True(cam.position.y > focus.y);

        Player.Command("axis Mouse ScrollWheel 5");
        Player.Command("frames 60");
        Assert.True(Vector3.Distance(cam.position, focus) < before.magnitude - 0.3f);
        // A wheel turn zooms once, also when the cursor then moves onto the menus.
        var orbit = Camera.main.GetComponent<EditorCameraController>();
        Player.Command("axis Mouse ScrollWheel -1");
        float zoomed = orbit.DesiredDistance;
        Player.Command("hover UI/Menus/Buttons/Focus on");
        Player.Command("frames 10");
        Player.Command("hover UI/Menus/Buttons/Focus off");
        Assert.Equal(zoomed, orbit.DesiredDistance);

        Drag("mouse2", "Mouse X", 5f);
        Assert.True(Vector3.Distance(target.position, focus) > 0.2f);
        Player.Command("click UI/Menus/Buttons/Focus");
        Assert.Equal(focus, target.position);

        // From a turned and tilted orbit camera, WASD1 keeps the heading and drops the tilt.
        Drag("mouse1", "Mouse X", 2f);
        Drag("mouse1", "Mouse Y", 1f);
        float heading = cam.rotation.eulerAngles.y;
        Player.Command("select " + OptionsTests.Options + "CameraMode Popup_CameraMode_WASD1");
        Assert.True(Camera.main.GetComponent<WASDCameraController>().enabled);
        Assert.Equal(heading, cam.rotation.eulerAngles.y, 3);
        Assert.Equal(0f, cam.forward.y, 5);
        Vector3 start = cam.position, forward = cam.forward;
        Player.Command("button mouse1 down");
        Player.Command("button Camera W down");
        Player.Command("frames 8");
        Player.Command("button Camera W up");
        Assert.Equal(0f, Vector3.Distance(start + forward, cam.position), 3);
    }

    [Fact]
    public void J23_IconKindsHideAndTheBoxFollowsTheElement()
    {
        OptionsTests.Load(_data, "j23");
        LoadFirst("Popup_Display_Maps", Workspace.Instance.MapPiecesRoot);
        Transform icons = Workspace.Instance.EntityIconsRoot.parent;
        Assert.True(Workspace.Instance.EntityIconsRoot.childCount > 0 && Workspace.Instance.ObjectIconsRoot.childCount > 0);
        Player.Command("toggle " + Display + "IconsEntityBox/IconsEntity off");
        Assert.DoesNotContain("Entity", Player.Command("dump Workspace/Icons"));
        Assert.True(Workspace.Instance.ObjectIconsRoot.gameObject.activeInHierarchy);
        Player.Command("toggle " + Display + "IconsAllBox/IconsAll off");
        Assert.DoesNotContain("Icons", Player.Command("dump Workspace"));

        Player.Command("toggle " + Display + "BoundingBoxBox/BoundingBox on");
        string map = Box();
        LoadFirst("Popup_Display_Characters", Workspace.Instance.EntitiesRoot);
        Assert.NotEqual(map, Box());
        Bounds expected = Workspace.Instance.EntitiesRoot.GetComponentInChildren<SkinnedMeshRenderer>().bounds;
        foreach (SkinnedMeshRenderer r in Workspace.Instance.GetComponentsInChildren<SkinnedMeshRenderer>())
            expected.Encapsulate(r.bounds);
        Assert.Equal(expected.center.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), Box().Split(' ')[2].Split(',')[0]);

        // A bone under the root bone makes its lines once, not again every frame.
        IndexedBone bone = Workspace.Instance.EntitiesRoot.GetComponentsInChildren<IndexedBone>().First(b => b.transform.parent.GetComponent<IndexedBone>() != null);
        var lines = typeof(IndexedBone).GetField("_lengthLines", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        object made = lines.GetValue(bone);
        Player.Command("frames 2");
        Assert.Same(made, lines.GetValue(bone));
    }

    /// <summary>The bounding box as the dump shows it.</summary>
    static string Box()
    {
        string line = Player.Command("dump Workspace").Split('\n')[0];
        return line.Substring(line.IndexOf("[BoundingDisplay"));
    }
}
