using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// J7 through the player: view a map (pieces, icons, regions, the region checkbox); and the map
/// layout reader past the records it skips.
/// </summary>
public class MapTests : IClassFixture<PlayerFixture>
{
    readonly PlayerFixture _data;

    public MapTests(PlayerFixture data)
    {
        _data = data;
    }

    [Fact]
    public void MsbReadsTheRecordsAfterASkippedOne()
    {
        // Inside a larger stream, as in an archive: offsets count from the map's start.
        byte[] bytes = FakeMap.Msb();
        var stream = new MemoryStream();
        stream.Write(Enumerable.Repeat((byte)0xFF, 12).ToArray());
        stream.Write(bytes);
        stream.Position = 12;
        Msb msb = Msb.FromStream(stream, bytes.Length);

        Assert.Equal(FakeMap.Models.Where(m => m.name != "").Select(m => (m.name, m.type, m.name + ".sib")), msb.Models.Select(m => (m.Name, m.Type, m.Filename)));
        Assert.Equal(FakeMap.Events.Where(e => e.name != null).Select(e => (e.name, e.type, e.point)), msb.Events.Select(e => (e.Name, (int)e.Type, e.PointIndex)));
        Assert.Equal(FakeMap.Points.Where(p => p.name != "").Select(p => (p.name, p.type, p.pos)), msb.Points.Select(p => (p.Name, (int)p.Type, p.Pos)));
        Assert.Equal(FakeMap.Parts.Where(p => p.name != "").Select(p => (p.name, p.type, p.model, p.pos, Vector3.one)), msb.Parts.Select(p => (p.Name, (int)p.Type, p.ModelIndex, p.Translation, p.Scale)));
        Assert.Equal(1.5f, msb.Points.Single(p => p.Name == "Sphere region").Radius);
        Assert.Equal(new Vector3(2f, 4f, 1f), msb.Points.Single(p => p.Name == "Box region").Dimensions);
    }

    [Fact]
    public void J7_ViewsAMap()
    {
        PlayerFixture.Open(_data.NewFolder(), _data.Data);
        Player.Command("select UI/Menus/Right/CategoryBox/Category Popup_Display_Maps");
        Assert.Equal("Area 10-00", Player.FindPath("UI/Menus/Right/List/Grid/Entry#0/Name").GetComponent<UILabel>().text);
        Player.Command("click UI/Menus/Right/List/Grid/Entry#0");
        Assert.True(Player.FramesUntil(() => UnitySingleton<Workspace>.Instance.LoadedElement is MapElement));

        // One piece per map piece part, its meshes from the model's FLVER with the area's textures.
        Transform pieces = Player.FindPath("Workspace/MapPieces").transform;
        var parts = FakeMap.Parts.Where(p => p.name != "").ToArray();
        var pieceParts = parts.Where(p => p.type == 0).ToArray();
        Assert.Equal(pieceParts.Length, pieces.childCount);
        for (int i = 0; i < pieceParts.Length; i++)
        {
            Transform piece = pieces.GetChild(i);
            string model = FakeMap.Models[pieceParts[i].model].name;
            Assert.Equal((model, pieceParts[i].pos), (piece.name, piece.localPosition));
            var meshes = piece.GetComponentsInChildren<SkinnedMeshRenderer>();
            Assert.Equal(FakeMap.Pieces[model].Select(m => m.vertices), meshes.Select(r => r.sharedMesh.vertexCount));
            Assert.Equal(FakeMap.Pieces[model].Select(m => FakeMap.Textures.First(t => t.name == m.diffuse).size), meshes.Select(r => r.sharedMaterial.mainTexture.width));
        }

        // An icon per other part, per event with a point and per point no event uses, at its position.
        Vector3 Icon(string root, string name)
        {
            return Player.FindPath("Workspace/Icons/" + root + "/" + name).transform.position;
        }
        Assert.Equal(parts[3].pos, Icon("Object", "[3] - o1000_0000"));
        Assert.Equal(parts[4].pos, Icon("Entity", "[4] - c2300_0000"));
        var points = FakeMap.Points;
        Assert.Equal(points[0].pos, Icon("Light", "Torch light"));
        Assert.Equal(points[1].pos, Icon("Audio", "Wind sound"));
        Assert.Equal(points[2].pos, Icon("Particles", "焚き火"));
        Assert.Equal(points[3].pos, Icon("Other", "Spawn"));
        Assert.Equal(points[6].pos, Icon("Point", "Plain point"));
        Assert.Equal(points[4].pos, Icon("Point", "Sphere region"));
        Assert.Equal(points[5].pos + new Vector3(0f, 2f, 0f), Icon("Point", "Box region"));
        Assert.Equal(3, Player.FindPath("Workspace/Icons/Point").transform.childCount);

        // The region shapes, scaled by radius and size; the checkbox hides and shows them.
        Renderer[] Shapes() => UnityEngine.Object.FindObjectsOfType<SphereDraw>().Cast<Component>().Concat(UnityEngine.Object.FindObjectsOfType<BoxDraw>())
            .Select(d => d.transform.GetChild(0).GetComponent<MeshRenderer>()).ToArray();
        Assert.Equal(new Vector3(1.5f, 1.5f, 1.5f), Player.FindPath("Workspace/Icons/Point/Sphere region/Sphere(Clone)").transform.localScale);
        Assert.Equal(new Vector3(2f, 4f, 1f), Player.FindPath("Workspace/Icons/Point/Box region/Box(Clone)").transform.localScale);
        Assert.Equal(2, Shapes().Count(r => r.enabled));
        Player.Command("toggle UI/Menus/Right/RegionBox/Regions off");
        Assert.Equal(2, Shapes().Count(r => !r.enabled));
        Assert.Contains("Sphere(Clone) [MeshFilter mesh 6 v 8 t 1 sub] [MeshRenderer off", Player.Command("dump Workspace/Icons/Point/Sphere region"));
        Player.Command("toggle UI/Menus/Right/RegionBox/Regions on");
        Assert.Equal(2, Shapes().Count(r => r.enabled));

        // A map of another area, with the textures it borrows from m10's packs: the same pieces and meshes.
        Player.Command("click " + PlayerFixture.Row(e => e.FilePath == FakeLists.Maps[4]));
        Assert.True(Player.FramesUntil(() => PlayerFixture.Loaded?.FilePath == FakeLists.Maps[4]));
        Assert.Equal(pieceParts.Sum(p => FakeMap.Pieces[FakeMap.Models[p.model].name].Length), pieces.GetComponentsInChildren<SkinnedMeshRenderer>().Length);
    }
}
