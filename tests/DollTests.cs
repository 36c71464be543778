using System.Linq;
using UnityEngine;
using Xunit;
using static PlayerFixture;

/// <summary>
/// J9 through the player: the parts category dresses the doll; the part picker, the presets and
/// the gender toggle load the parts.
/// </summary>
public class DollTests : IClassFixture<PlayerFixture>
{
    const string Doll = "UI/Menus/Right/Doll/";
    readonly PlayerFixture _data;

    public DollTests(PlayerFixture data)
    {
        _data = data;
    }

    /// <summary>Starts fresh, loads the workspace from the fake DATA folder and selects the parts category.</summary>
    void Open()
    {
        PlayerFixture.Open(_data.NewFolder(), _data.Data);
        // The language is set in the frames after loading, which selects the category again.
        Player.Command("frames 5");
        Run("select UI/Menus/Right/CategoryBox/Category Popup_Display_Parts");
    }

    /// <summary>Runs a command, then frames until every part has loaded.</summary>
    static void Run(string command)
    {
        Player.Command(command);
        Player.Command("frames 60");
    }

    /// <summary>The part under each cosplay root (head, body, arms, legs, hair, face, right and left hand).</summary>
    static string Worn()
    {
        return string.Join(" ", new[] { "HD", "BD", "AM", "LG", "HR", "FC", "WPRight", "WPLeft" }.Select(r =>
        {
            Transform root = Player.FindPath("Workspace/Cosplay/" + r).transform;
            return root.childCount == 0 ? "-" : root.GetChild(0).name;
        }));
    }

    /// <summary>Clicks the row of the open picker whose name is name.</summary>
    static void Pick(string picker, string name)
    {
        string grid = "UI/" + picker + "/Window/List/Grid/Entry#";
        int row = Enumerable.Range(0, 10).First(i => Text(grid + i + "/Name") == name);
        Run("click " + grid + row);
        Assert.False(Player.FindPath("UI/" + picker + "/Window").activeSelf);
    }

    [Fact]
    public void J9_DressesTheDoll()
    {
        Open();
        Assert.Equal("Right Blank Inv Slot", Player.FindPath(Doll + "Head/Frame").GetComponent<UISprite>().spriteName);
        Assert.Equal("DSFont24", Player.FindPath(Doll + "Head/NameBox/Name").GetComponent<UILabel>().font.bmFont.spriteName);
        Assert.Equal("HD_M_0000 BD_M_9000 AM_M_9000 LG_M_9000 HR_M_0001 FC_M_9000 - -", Worn());
        Assert.Equal(6, Player.FindPath("Workspace/Cosplay/BD/BD_M_9000/Mesh 0").GetComponent<SkinnedMeshRenderer>().sharedMesh.vertexCount);

        // The bare parts have no icon ids (-1): the toggle swaps them without an error.
        string errors = Errors(() => Run("click " + Doll + "Gender"));
        Assert.DoesNotContain("Exception", errors);
        Assert.Equal("Female", Text(Doll + "Gender/Label"));
        Assert.Equal("HD_F_0000 BD_F_9000 AM_F_9000 LG_F_9000 HR_F_0001 FC_F_9000 - -", Worn());

        Player.Command("click " + Doll + "Head");
        Assert.Equal("<remove>", Text("UI/PartSelect/Window/List/Grid/Entry#0/Name"));
        Assert.Equal("EquIcon_0021", Player.FindPath("UI/PartSelect/Window/List/Grid/Entry#1/Icon").GetComponent<UISprite>().spriteName);
        Pick("PartSelect", "Knight Helm");
        Assert.Equal("HD_F_1000", Worn().Split(' ')[0]);
        Assert.Equal("Knight Helm", Text(Doll + "Head/NameBox/Name"));
        Assert.Equal("EquIcon_0021", Player.FindPath(Doll + "Head/Icon").GetComponent<UISprite>().spriteName);

        Player.Command("click " + Doll + "Preset");
        Assert.Equal(new[] { "Preset 2000", "Preset 2001", "Preset 3000" }, Enumerable.Range(0, 3).Select(i => Text("UI/CharInitSelect/Window/List/Grid/Entry#" + i + "/Name")));
        Pick("CharInitSelect", "Preset 2000");
        Assert.Equal("Male", Text(Doll + "Gender/Label"));
        Assert.Equal("HD_M_1000 BD_M_1000 AM_M_1000 LG_M_1000 - FC_M_9000 WP_A_0310 WP_A_1450", Worn());
        Assert.Equal("EquIcon_0030", Player.FindPath(Doll + "RightWeapon/Icon").GetComponent<UISprite>().spriteName);

        Run("click " + Doll + "Gender");
        Assert.Equal("HD_F_1000 BD_F_1000 AM_F_1000 LG_F_1000 - FC_F_9000 WP_A_0310 WP_A_1450", Worn());
        Assert.Equal("EquIcon_0023", Player.FindPath(Doll + "Body/Icon").GetComponent<UISprite>().spriteName);
    }

    /// <summary>Choosing the doll again applied its deselected state last: the doll hid behind the list.</summary>
    [Fact]
    public void J9_ChoosingTheDollAgainKeepsItShown()
    {
        Open();
        Run("select UI/Menus/Right/CategoryBox/Category Popup_Display_Parts");
        Assert.True(Player.FindPath(Doll.TrimEnd('/')).activeInHierarchy);
        Assert.False(Player.FindPath("UI/Menus/Right/List").activeInHierarchy);
    }

    /// <summary>A click while the parts change started a second change beside the first: every part
    /// flipped back and the count of loaded parts went wrong.</summary>
    [Fact]
    public void J9_AClickWhileTheGenderChangesIsIgnored()
    {
        Open();
        Player.Command("click " + Doll + "Gender");
        Run("click " + Doll + "Gender");
        Assert.Equal("Female", Text(Doll + "Gender/Label"));
        Assert.Equal("HD_F_0000 BD_F_9000 AM_F_9000 LG_F_9000 HR_F_0001 FC_F_9000 - -", Worn());
    }

    [Fact]
    public void J9_WeaponsGoToTheirHandBones()
    {
        Open();
        Player.Command("click " + Doll + "Preset");
        Pick("CharInitSelect", "Preset 2000");
        foreach (var (root, part, bone) in new[] { ("WPRight", "WP_A_0310", "R_Weapon"), ("WPLeft", "WP_A_1450", "L_Shield") })
        {
            Transform weapon = Player.FindPath("Workspace/Cosplay/" + root + "/" + part).transform;
            Transform target = weapon.GetComponent<TransformMimic>().Target;
            Assert.Equal(bone, target.name);
            Assert.Equal(target.position, weapon.position);
        }
    }

    [Fact]
    public void J9_PresetWithMissingPartsAndSwapsWithoutOtherGender()
    {
        Open();
        Player.Command("click " + Doll + "Preset");
        // 2001: a male-only helm, no row for its gauntlets and no leggings: the bare ones stand in.
        Pick("CharInitSelect", "Preset 2001");
        Assert.Equal("HD_M_1100 BD_M_1000 AM_M_9000 LG_M_9000 - FC_M_9000 - -", Worn());

        // The helm has no female file: it comes off, the rest changes, and the toggle finishes.
        Player.Command("click " + Doll + "Gender");
        Assert.True(Player.FramesUntil(() => Text("UI/Menus/FeedbackBox/Feedback") == "Done", 5));
        Assert.Equal("- BD_F_1000 AM_F_9000 LG_F_9000 - FC_F_9000 - -", Worn());
    }
}
