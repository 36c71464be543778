/*
 * Builds the right menu's element browser: a category popup, a clear-on-load checkbox, a virtual
 * list with its grid, scroll bar and wheel area, and the row template the list clones. Categories
 * and CategoryLists are parallel arrays read together by index, and BuildLists turns each pair
 * into a DisplayRangePopup entry through CategoryEntry. The popup, the populator and the clear
 * checkbox end up in shared statics that BuildOptionsMenu reads later, while DisplayRangePopup
 * takes CameraModeSetter and SensitivitySlider, so BuildOptions must have run first.
 */
using UnityEngine;

internal static partial class WorkspaceScene
{
    /// <summary>
    /// Each popup name's index is the index of its list type in CategoryLists, so the two arrays
    /// must keep the same length and order.
    /// </summary>
    internal static readonly string[] Categories =
    {
        "Popup_Display_Maps", "Popup_Display_Characters", "Popup_Display_Objects", "Popup_Display_Weapons", "Popup_Display_Armour",
        "Popup_Display_UserCharacters", "Popup_Display_UserObjects", "Popup_Display_UserWeapons", "Popup_Display_UserArmour",
    };

    /// <summary>
    /// Read only by BuildLists' loop, which runs to Categories.Length, so a shorter array here
    /// throws IndexOutOfRangeException there.
    /// </summary>
    static readonly EntityListPopulator.ElementListType[] CategoryLists =
    {
        EntityListPopulator.ElementListType.Map, EntityListPopulator.ElementListType.Character, EntityListPopulator.ElementListType.Object,
        EntityListPopulator.ElementListType.Weapon, EntityListPopulator.ElementListType.Armour,
        EntityListPopulator.ElementListType.UserCharacter, EntityListPopulator.ElementListType.UserObject,
        EntityListPopulator.ElementListType.UserWeapon, EntityListPopulator.ElementListType.UserArmour,
    };

    internal static UIPopupList CategoryPopup;

    /// <summary>
    /// The right menu: the category popup, the ten-row list with its scroll bar and wheel area, and
    /// the clear checkbox. Rows are made from Templates/Entity, whose first child carries the hydrator.
    /// </summary>
    static void BuildLists()
    {
        CategoryPopup = Ui.Popup(Ui.At(Ui.Child(Right, "CategoryBox"), 0f, 300f), "Category", Categories);
        var clear = Ui.Toggle(Ui.At(Ui.Child(Right, "ClearBox"), 0f, 260f), "Clear", true, "Checkbox_ClearOnLoad");
        // The same toggle goes to the Workspace and to the populator, and BuildOptionsMenu reads
        // it back through List.ClearCheckbox to save and reset it.
        Ui.Set(Workspace, "_clearCheckbox", clear);

        GameObject listGo = Ui.At(Ui.Child(Right, "List"), 0f, 200f);
        List = listGo.AddComponent<EntityListPopulator>();
        List.PopupList = CategoryPopup;
        List.ClearCheckbox = clear;
        List.ListTweeners = new UITweener[] { Right.GetComponent<UITweener>() };
        List.EntityListBoundaries = Ui.Add<UIWidget>(listGo, "Bounds");
        Ui.Child(listGo, "Wheel").AddComponent<BoxCollider>().gameObject.AddComponent<ScrollVirtualList>();
        List.EntityGrid = Ui.Add<UIGrid>(listGo, "Grid");
        List.EntityGrid.arrangement = UIGrid.Arrangement.Vertical;
        List.EntityGrid.cellHeight = 36f;
        List.Scrollbar = Ui.Bar<UIScrollBar>(Ui.At(Ui.Child(listGo, "ScrollBox"), 180f, 0f), "ScrollBar", 0f);

        GameObject template = Ui.Child(Templates, "Entity", false);
        GameObject entry = Ui.Child(template, "Entry");
        // Added before DisableButtonWhenLoading is wired below, which is handed this collider
        // through GetComponent and would get null without it.
        entry.AddComponent<BoxCollider>();
        entry.AddComponent<ScrollVirtualList>();
        var button = entry.AddComponent<EntitySelectButton>();
        button.DelayBeforeLoad = 0.3f;
        button.NameLabel = Ui.Label(entry, "Name");
        var hydrator = entry.AddComponent<EntityHydrator>();
        // The hydrator shares the button's label instead of having its own.
        hydrator.NameLabel = button.NameLabel;
        hydrator.SelectButton = button;
        // The selected element's row is highlighted; rows take no clicks while a mesh loads.
        var highlight = entry.AddComponent<HighlightSelectedElementButton>();
        highlight.SelectButton = button;
        highlight.HighlightObject = Ui.Child(entry, "Highlight", false);
        highlight.HighlightObject.AddComponent<UISprite>().spriteName = "highlight";
        var loading = entry.AddComponent<DisableButtonWhenLoading>();
        Ui.Set(loading, "_collider", entry.GetComponent<BoxCollider>());
        UISprite disabled = Ui.Sprite(entry, "Disabled", "disabled");
        disabled.enabled = false;
        Ui.Set(loading, "_disabledSprite", disabled);
        List.EntityTemplate = template;

        var display = CategoryPopup.gameObject.AddComponent<DisplayRangePopup>();
        Ui.Set(display, "_popupList", CategoryPopup);
        Ui.Set(display, "_listPopulator", List);
        // These two come from BuildOptions, so it must have run before this or null is stored.
        Ui.Set(display, "_camPreferenceSetter", CameraModeSetter);
        Ui.Set(display, "_mouseSensitivitySlider", SensitivitySlider);
        var entries = new object[Categories.Length];
        for (int i = 0; i < entries.Length; i++)
            entries[i] = CategoryEntry(Categories[i], CategoryLists[i]);
        Ui.Set(display, "_entries", Ui.Array(typeof(DisplayRangePopup), "ListEntryInfo", entries));
    }

    /// <summary>One category of DisplayRangePopup; later jobs add the objects it shows and hides.</summary>
    static object CategoryEntry(string popupName, EntityListPopulator.ElementListType list)
    {
        System.Type type = typeof(DisplayRangePopup);
        // One empty BehaviourSetting array serves both the enable and the disable fields, so no
        // category switches behaviours here.
        System.Array noBehaviours = Ui.Array(type, "BehaviourSetting");
        // Every category gets empty object, sprite and label lists, a camera distance of 5 and the
        // menu shift on; only the name and the list type differ.
        return Ui.New(type, "ListEntryInfo",
            "PopupName", popupName, "DisplayRange", list,
            "ActivateWhenSelected", new GameObject[0], "DeactivateWhenSelected", new GameObject[0],
            "ActivateWhenDeselected", new GameObject[0], "DeactivateWhenDeselected", new GameObject[0],
            "EnableWhenSelected", noBehaviours, "DisableWhenSelected", noBehaviours,
            "ClearSpritesWhenSelected", new UISprite[0], "ClearTextWhenSelected", new UILabel[0],
            "EditorCameraStartingDistance", 5f, "EnableEditorShiftForMenu", true);
    }
}
