using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static PlayerFixture;

/// <summary>
/// J5 through the player: a character's animations in the view and edit dropdowns, and the controls
/// that change the current animation and the speed.
/// </summary>
public class AnimationTests : IClassFixture<PlayerFixture>
{
    const string View = "UI/Menus/View/Animation/Controls/";
    const string Edit = "UI/Menus/Edit/Animation/Controls/";
    readonly PlayerFixture _data;

    public AnimationTests(PlayerFixture data)
    {
        _data = data;
    }

    /// <summary>Starts the player on the fake data and loads the character chrId.</summary>
    UnityAnimation Load(string chrId)
    {
        Open(_data.NewFolder(), _data.Data);
        Player.Command("select UI/Menus/Right/CategoryBox/Category Popup_Display_Characters");
        int row = Array.IndexOf(FakeLists.Characters, "/chr/" + chrId + ".chrbnd.dcx");
        Player.Command("click UI/Menus/Right/List/Grid/Entry#" + row);
        Assert.True(Player.FramesUntil(() => UnitySingleton<Workspace>.Instance.AnimationController.Ready));
        Player.Command("frames 1");
        return UnitySingleton<Workspace>.Instance.EntitiesRoot.Find(chrId).GetComponent<UnityAnimation>();
    }

    static string Value(string list)
    {
        return Text(list + "List/Value");
    }

    /// <summary>The id of the animation whose Havok handle plays. SetActiveAnimation compared the id
    /// asked for with the playing handle, so picking id 10 while handle 10 played kept the old one.</summary>
    static int Playing(UnityAnimation anim)
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        int handle = (int)typeof(UnityAnimation).GetField("_currentAnimSkelId", Private).GetValue(anim);
        var ids = (Dictionary<int, int>)typeof(UnityAnimation).GetField("_animId2AnimSkelId", Private).GetValue(anim);
        Assert.NotEqual(-1, handle);
        return ids.Single(kv => kv.Value == handle).Key;
    }

    void Is(UnityAnimation anim, int id)
    {
        Assert.Equal(id.ToString(), Value(View));
        Assert.Equal(id.ToString(), Value(Edit));
        Assert.Equal(id, Playing(anim));
    }

    [Fact]
    public void J5_PlaysTheCharactersAnimations()
    {
        UnityAnimation anim = Load("c2300");
        int[] ids = FakeAnim.AnimIds;
        Is(anim, ids[0]);
        Player.Command("click " + View + "List");
        Player.Command("frames 1");
        string[] rows = Enumerable.Range(0, 3).Select(i => Player.FindPath(View + "List/Content/Rows/Grid/AnimationItem(Clone)#" + i + "/Label").GetComponent<UILabel>().text).ToArray();
        Assert.Equal(ids.Select(i => i.ToString()), rows);
        Player.Command("click " + View + "List/Content/Rows/Grid/AnimationItem(Clone)#2");
        Is(anim, ids[2]);
        Assert.False(Player.FindPath(View + "List/Content").activeInHierarchy);

        Player.Command("click " + View + "Step/Next");
        Is(anim, ids[0]);
        Player.Command("click " + View + "Step/Prev");
        Is(anim, ids[2]);
        Player.Command("click " + View + "Step/Prev");
        Is(anim, ids[1]);
        Player.Command("type " + View + "JumpBox/Jump " + ids[0]);
        Is(anim, ids[0]);
        Player.Command("type " + View + "JumpBox/Jump 12345");
        Is(anim, ids[0]);

        Assert.Equal(0.5f, Player.FindPath(View + "SpeedBox/Speed").GetComponent<UISlider>().value);
        Player.Command("slide " + View + "SpeedBox/Speed 0.25");
        Assert.Equal(0.5f, anim.PlaybackSpeed);
    }

    /// <summary>GenerateUI took an empty list for a full one and threw, so the load never finished.</summary>
    [Fact]
    public void J5_CharacterWithoutAnimationsHasEmptyDropdowns()
    {
        string errors = Errors(() =>
        {
            UnityAnimation anim = Load(FakeAnim.NoAnimChr);
            Assert.Empty(anim.Animations);
        });
        Assert.DoesNotMatch("Havok|ScrollablePopupList|Animation", errors);
        Assert.False(Player.FindPath(View + "List").activeInHierarchy);
        Assert.False(Player.FindPath(Edit + "List").activeInHierarchy);
        foreach (string list in new[] { View, Edit })
            Assert.Empty(Player.FindPath(list + "List/Content/Rows/Grid").transform.Cast<Transform>());
    }
}
