/*
 * Tests that FLVER models built by FakeModels survive a write and read, and that character,
 * object, weapon and armour entries of the fake game data load through the player. Load opens a
 * new folder on the shared fixture's data, picks a category and clicks the element's row. It then
 * waits for the load, checks the element's root object, the messages sent and the camera target,
 * and AssertModel compares the result with the mesh specs. The round-trip test serializes a model
 * with one parameter and one default bone changed, then parses the bytes and compares each field,
 * exactly or within a tolerance.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using DSMapLoader;
using com.ootii.Messages;

/// <summary>
/// Models (FLVER) written and read back, and loaded from the fake game data (J4, J6, J8).
/// </summary>
public class ModelTests : IClassFixture<PlayerFixture>
{
    private readonly PlayerFixture _data;

    public ModelTests(PlayerFixture data)
    {
        _data = data;
    }

    /// <summary>Starts the player on the fake data, shows the category and clicks the row of the
    /// element at path; returns the loaded element's root once its load completed.</summary>
    private GameObject Load(string category, string path, Func<Workspace, Transform> root, string id)
    {
        PlayerFixture.Open(_data.NewFolder(), _data.Data);
        var messages = new System.Collections.Generic.List<string>();
        // Both listeners only collect message types; the check below ignores how often and in what
        // order they arrived.
        MessageDispatcher.AddListener("ElementLoaded", m => messages.Add(m.Type));
        MessageDispatcher.AddListener("ElementModeChanged", m => messages.Add(m.Type));
        Player.Command("select UI/Menus/Right/CategoryBox/Category " + category);
        // The wheel scrolls the ten rows down until one of them is the element's.
        Player.Command("click " + PlayerFixture.Row(e => e.FilePath == path));
        Assert.True(Player.FramesUntil(() => UnitySingleton<Workspace>.Instance.LoadedElement != null));
        Assert.Equal(path, UnitySingleton<Workspace>.Instance.LoadedElement.FilePath);
        // The element's object is a direct child, named by id, of the root the caller picks for
        // its kind.
        GameObject go = root(UnitySingleton<Workspace>.Instance).Find(id).gameObject;
        Assert.True(go.activeInHierarchy);
        Player.Command("frames 1");
        // After Distinct, the ordinal sort puts "ElementLoaded" before "ElementModeChanged" ('L' <
        // 'M'), so the expected array matches whatever the arrival order was.
        Assert.Equal(new[] { "ElementLoaded", "ElementModeChanged" }, messages.Distinct().OrderBy(t => t, StringComparer.Ordinal));
        // The camera turns to the preset spot for the kind of element (weapons have their own).
        string spot = path == FakeModels.WeaponBnd ? "Item" : "Default";
        Assert.Equal(Player.FindPath("Workspace/CameraTargets/" + spot).transform.position, Camera.main.GetComponent<EditorCameraController>().Target.position);
        return go;
    }

    /// <summary>One skinned mesh per FLVER mesh with its vertices, all the model's bones and the sizes
    /// of its diffuse texture.</summary>
    private static void AssertModel(GameObject go, string[] bones, FakeModels.MeshSpec[] meshes)
    {
        // Renderers are compared by index, so they must come back in the FLVER's mesh order.
        SkinnedMeshRenderer[] renderers = go.GetComponentsInChildren<SkinnedMeshRenderer>();
        Assert.Equal(meshes.Length, renderers.Length);
        for (int m = 0; m < meshes.Length; m++)
        {
            Assert.Equal(meshes[m].VertexCount, renderers[m].sharedMesh.vertexCount);
            // Every renderer carries all of the model's bones in order, not only the bones its
            // mesh uses.
            Assert.Equal(bones, renderers[m].bones.Select(b => b.name));
            var texture = (Texture2D)renderers[m].sharedMaterial.GetTexture("_MainTex");
            // The size is looked up by diffuse name, e.g. "c2300_cloth" must load as 16x32.
            Assert.Equal(FakeModels.TextureSizes[meshes[m].Diffuse], (texture.width, texture.height));
        }
    }

    [Fact]
    public void J4_ClickingACharacterRowLoadsIt()
    {
        GameObject go = Load("Popup_Display_Characters", FakeGameData.ChrBnd, w => w.EntitiesRoot, FakeModels.ChrId);
        AssertModel(go, FakeModels.ChrBones, FakeModels.ChrMeshes);
    }

    [Fact]
    public void J4_ATextureOnlyInTheCharacterTexturePackIsFound()
    {
        Load("Popup_Display_Characters", FakeGameData.ChrBnd, w => w.EntitiesRoot, FakeModels.ChrId);
        ChrFiles files = ((CharacterElement)UnitySingleton<Workspace>.Instance.LoadedElement).Files;
        // The core TPF lacks the cloth texture; it only becomes findable after the character
        // texture pack is cached.
        Assert.False(files.CoreTpf.TryGetTexture("c2300_cloth", out Texture2D _));
        TextureCache.Instance.CacheTpfs(files.CoreTpfbhd);
        Texture2D found = TextureCache.Instance.GetTexture("c2300_cloth");
        // Cleared before the assert, so a failure still leaves the shared cache empty for later
        // tests.
        TextureCache.Instance.ClearCache();
        Assert.Equal(FakeModels.TextureSizes["c2300_cloth"], (found.width, found.height));
    }

    [Fact]
    public void J6_ClickingAnObjectRowLoadsIt()
    {
        GameObject go = Load("Popup_Display_Objects", FakeModels.ObjBnd, w => w.ObjectsRoot, "o1000");
        AssertModel(go, FakeModels.ObjBones, FakeModels.ObjMeshes);
        // Every listed object has o1000's model and textures.
        go = Load("Popup_Display_Objects", FakeLists.Objects[2], w => w.ObjectsRoot, "o1020");
        AssertModel(go, FakeModels.ObjBones, FakeModels.ObjMeshes);
    }

    [Fact]
    public void J8_ClickingAWeaponRowLoadsIt()
    {
        GameObject go = Load("Popup_Display_Weapons", FakeModels.WeaponBnd, w => w.WeaponsRoot, "WP_A_0100");
        AssertModel(go, FakeModels.WeaponBones, FakeModels.WeaponMeshes);
    }

    [Fact]
    public void J8_ClickingAnArmourRowLoadsIt()
    {
        GameObject go = Load("Popup_Display_Armour", FakeModels.ArmourBnd, w => w.ArmourRoot, "HD_M_0012");
        AssertModel(go, FakeModels.ArmourBones, FakeModels.ArmourMeshes);
    }

    /// <summary>
    /// Specs for the round trip only; the second has three used bones and a second UV set, which
    /// adds an 8-byte stream to its vertex layout.
    /// </summary>
    private static readonly FakeModels.MeshSpec[] Meshes =
    {
        new FakeModels.MeshSpec { Material = "body", Mtd = "P_Metal[DSB].mtd", Diffuse = "a", Bump = "a_n", UsedBones = new[] { 0, 1 }, VertexCount = 6 },
        new FakeModels.MeshSpec { Material = "arm", Mtd = "P_Metal[DSB].mtd", Diffuse = "b", Bump = "b_n", UsedBones = new[] { 2, 1, 3 }, VertexCount = 9, Uv2 = true },
    };

    private static void Near(Vector4 expected, Vector4 actual, float tolerance, string what)
    {
        // Compares by the length of the difference vector, so one tolerance covers all four
        // components.
        Assert.True((expected - actual).magnitude <= tolerance, $"{what}: wrote {expected}, read {actual}");
    }

    [Fact]
    public void FlverWrittenByTheToolReadsBackEqual()
    {
        Flver written = FakeModels.Model(new[] { "Master", "Spine", "Arm", "Hand" }, Meshes);
        // A parameter made with the public constructor, and a default bone other than 0.
        written.MaterialParameters[3] = new Flver_MaterialParameter { Name = "g_Bumpmap", Value = "b_n.tga" };
        written.Meshes[1].DefaultBoneIndex = 3;
        byte[] bytes = FakeModels.Bytes(written);
        Flver read = Flver.FromStream(new MemoryStream(bytes), bytes.Length);
        // The data block holds each mesh's own index buffer (6 and 9 indices, padded to 16 bytes)
        // and its vertices (40 and 48 bytes each) once.
        Assert.Equal(16 + 6 * 40 + 32 + 9 * 48, BitConverter.ToInt32(bytes, 16));
        Assert.Equal(written.MaterialParameters.Select(p => (p.Name, p.Value)), read.MaterialParameters.Select(p => (p.Name, p.Value)));

        Assert.Equal(written.Bones.Select(b => (b.Name, b.ParentId)), read.Bones.Select(b => (b.Name, b.ParentId)));
        // Each material's diffuse name is looked up in the parameter list of its own model.
        Assert.Equal(written.Materials.Select(m => (m.Name, m.MtdName, m.GetDiffuse1TexName(written))), read.Materials.Select(m => (m.Name, m.MtdName, m.GetDiffuse1TexName(read))));
        Assert.Equal(written.Meshes.Length, read.Meshes.Length);
        for (int m = 0; m < written.Meshes.Length; m++)
        {
            Flver_Mesh w = written.Meshes[m], r = read.Meshes[m];
            Assert.Equal(written.Facesets[w.FirstFacesetIndex].Indices, read.Facesets[r.FirstFacesetIndex].Indices);
            Assert.Equal(w.DefaultBoneIndex, r.DefaultBoneIndex);
            Assert.Equal(w.VertexPositions, r.VertexPositions);
            Assert.Equal(w.VertexUV1s, r.VertexUV1s);
            Assert.Equal(w.VertexUV2s, r.VertexUV2s);
            Assert.Equal(w.VertexColors, r.VertexColors);
            // Bone indices must match exactly; weights, normals and tangents are packed into few
            // bytes by the layout, so they are compared within tolerances below.
            Assert.Equal(w.VertexBoneWeights.Select(b => (b.boneIndex0, b.boneIndex1, b.boneIndex2, b.boneIndex3)), r.VertexBoneWeights.Select(b => (b.boneIndex0, b.boneIndex1, b.boneIndex2, b.boneIndex3)));
            for (int i = 0; i < w.VertexPositions.Length; i++)
            {
                BoneWeight bw = w.VertexBoneWeights[i], br = r.VertexBoneWeights[i];
                Near(new Vector4(bw.weight0, bw.weight1, bw.weight2, bw.weight3), new Vector4(br.weight0, br.weight1, br.weight2, br.weight3), 1e-4f, $"mesh {m} weights {i}");
                Near(w.VertexNormals[i], r.VertexNormals[i], 0.01f, $"mesh {m} normal {i}");
                Near(w.VertexTangents[i], r.VertexTangents[i], 0.02f, $"mesh {m} tangent {i}");
            }
        }
    }
}
