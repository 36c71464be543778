/*
 * Builds the parts category: a hidden Doll panel with eight part slots, a gender toggle and a
 * preset button, all wired to their components by setting private fields by name through Ui.Set,
 * so a renamed field fails with MissingFieldException while the scene is built. The slot arrays
 * that PartsDollUiGraphics and LoadCharacter expect are gathered in slot order and passed in after
 * the loop. The bare-body loader is added as the Doll's last child. After that come the part and
 * preset pickers under the UI root, and finally the category is appended to the category popup's
 * lists. PickerWindow and PickerList give both pickers the same window and list layout.
 */
using UnityEngine;

internal static partial class WorkspaceScene
{
    /// <summary>
    /// The panel stays inactive until AddCategory's entry shows it while the parts category is
    /// selected.
    /// </summary>
    internal static GameObject Doll;

    /// <summary>
    /// The parts category (J9): the doll panel in the right menu with its eight slots, the preset
    /// button and the gender toggle; the part and preset pickers; the graphics PartsDollUiGraphics
    /// builds from the game's files once the workspace is loaded.
    /// </summary>
    static void BuildDoll()
    {
        // This is the UI root holding Menus; the two pickers are built there.
        GameObject ui = Menus.transform.parent.gameObject;
        Doll = Ui.Child(Right, "Doll", false);
        var graphics = Ui.Add<PartsDollUiGraphics>(Menus, "DollGraphics");
        var loadCharacter = Doll.AddComponent<LoadCharacter>();
        // Filled from the parts array after the loop, then stored whole into _loaders.
        var loaders = new LoadCharacter.PartLoaders();
        // It is a list of object because ButtonSpriteData is a private nested type; Ui.Array turns
        // it into an array of that type further down.
        var highlights = new System.Collections.Generic.List<object>();
        var platters = new System.Collections.Generic.List<UISprite>();
        var labels = new System.Collections.Generic.List<UILabel>();
        // frames[0] holds the left column (slots 4 to 7, at x -100) and frames[1] the right column
        // (slots 0 to 3, at x 100), matching the left and right equip-location fields set later.
        var frames = new UISprite[2][] { new UISprite[4], new UISprite[4] };

        GameObject genderGo = Ui.At(Ui.Button(Doll, "Gender"), 100f, -260f);
        var gender = genderGo.AddComponent<CosplaySexToggle>();
        // Label fetches the "Label" child that Ui.Button made; the toggle writes the chosen gender
        // into it.
        UILabel genderLabel = Label(genderGo);
        genderLabel.text = Localization.Get("Cosplay_Gender_Male");
        Ui.Set(gender, "_outputLabel", genderLabel);
        Ui.Set(gender, "_delayBetweenPartLoads", 0.1f);

        // The index order matters: 0 to 3 are the armour slots that get gender data, 4 is the
        // right weapon and 5 the left, and the names also form field names of the gender toggle.
        string[] names = { "Head", "Body", "Arms", "Legs", "RightWeapon", "LeftWeapon", "Hair", "Face" };
        var types = new[]
        {
            ModalPartListPopulator.ElementListType.Head, ModalPartListPopulator.ElementListType.Body, ModalPartListPopulator.ElementListType.Arms,
            ModalPartListPopulator.ElementListType.Legs, ModalPartListPopulator.ElementListType.Weapon, ModalPartListPopulator.ElementListType.Weapon,
            ModalPartListPopulator.ElementListType.Hair, ModalPartListPopulator.ElementListType.Face,
        };
        // These roots run parallel to names and types, one per slot.
        Transform[] roots = { Workspace.CosplayHDRoot, Workspace.CosplayBDRoot, Workspace.CosplayAMRoot, Workspace.CosplayLGRoot, Workspace.CosplayWPRightRoot, Workspace.CosplayWPLeftRoot, Workspace.CosplayHRRoot, Workspace.CosplayFCRoot };
        var parts = new LoadPart[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            // The first four slots go at x 100 and the rest at x -100, stepping down 130 per row;
            // Hair (i 6) lands at (-100, 200 - 2*130) = (-100, -60).
            GameObject slot = Ui.At(Ui.Child(Doll, names[i]), i < 4 ? 100f : -100f, 200f - (i % 4) * 130f);
            slot.AddComponent<BoxCollider>();
            UISprite frame = Ui.Sprite(slot, "Frame");
            frames[i < 4 ? 1 : 0][i % 4] = frame;
            UISprite platter = Ui.Sprite(slot, "Platter");
            platters.Add(platter);
            UISprite icon = Ui.Sprite(slot, "Icon");
            UILabel name = Ui.Label(Ui.At(Ui.Child(slot, "NameBox"), 0f, -70f), "Name");
            labels.Add(name);
            // One highlight per slot, kept in slot order for _highlights.
            highlights.Add(Highlight(slot, false));

            parts[i] = slot.AddComponent<LoadPart>();
            Ui.Set(parts[i], "_displayText", name);
            Ui.Set(parts[i], "_displayIcon", icon);
            Ui.Set(parts[i], "_platterSprite", platter);
            Ui.Set(parts[i], "_delayBeforeLoad", 0.1f);
            // Only slot 4 is right-handed and slot 5 left-handed; every other slot gets None.
            Ui.Set(parts[i], "_handedness", i == 4 ? LoadPart.WpHandedness.Right : i == 5 ? LoadPart.WpHandedness.Left : LoadPart.WpHandedness.None);
            // Only armour slots get IconGenderInfo, and the toggle's field names are built from
            // the slot name; for i 2 these are "_cosplayArmsRoot", "_iconGenderInfoArms" and
            // "_platterSpriteArms".
            if (i < 4)
            {
                var info = icon.gameObject.AddComponent<IconGenderInfo>();
                info.IconSprite = icon;
                Ui.Set(parts[i], "_iconGenderInfo", info);
                Ui.Set(gender, "_cosplay" + names[i] + "Root", roots[i]);
                Ui.Set(gender, "_iconGenderInfo" + names[i], info);
                Ui.Set(gender, "_platterSprite" + names[i], platter);
            }
            var show = slot.AddComponent<ShowPartSelectOnClick>();
            Ui.Set(show, "_loadPart", parts[i]);
            Ui.Set(show, "_sexSelectPopup", gender);
            Ui.Set(show, "_partListType", types[i]);
            Ui.Set(show, "_partRoot", roots[i]);
        }
        // Face and hair roots are set here because those slots fall outside the armour branch of
        // the loop.
        Ui.Set(gender, "_cosplayFaceRoot", Workspace.CosplayFCRoot);
        Ui.Set(gender, "_cosplayHairRoot", Workspace.CosplayHRRoot);
        // Each loader is taken by slot index, so it must follow the order of names.
        loaders.HeadLoader = parts[0];
        loaders.BodyLoader = parts[1];
        loaders.ArmsLoader = parts[2];
        loaders.LegsLoader = parts[3];
        loaders.RWeaponLoader = parts[4];
        loaders.LWeaponLoader = parts[5];
        loaders.HairLoader = parts[6];
        loaders.FaceLoader = parts[7];
        Ui.Set(loadCharacter, "_loaders", loaders);

        GameObject preset = Ui.At(Ui.Button(Doll, "Preset"), -100f, -260f);
        var showPresets = preset.AddComponent<ShowCharInitSelectOnClick>();
        Ui.Set(showPresets, "_sexToggle", gender);
        Ui.Set(showPresets, "_loadCharacter", loadCharacter);
        Ui.Set(showPresets, "_outputLabel", Label(preset));
        // The preset button comes first and the gender button second, so boxes, small highlights
        // and the two extra labels line up by that order. The labels end up as the eight slot
        // names followed by these two.
        var boxes = new UISprite[2];
        var small = new object[2];
        GameObject[] textButtons = { preset, genderGo };
        for (int i = 0; i < 2; i++)
        {
            boxes[i] = Ui.Sprite(textButtons[i], "TextBox");
            small[i] = Highlight(textButtons[i], true);
            labels.Add(Label(textButtons[i]));
        }

        // PartsDollUiGraphics uses its own GameObject as the storage object.
        Ui.Set(graphics, "_uiDataStorage", graphics.gameObject);
        Ui.Set(graphics, "_fontLabels", labels.ToArray());
        Ui.Set(graphics, "_leftEquipLocationSprites", frames[0]);
        Ui.Set(graphics, "_rightEquipLocationSprites", frames[1]);
        Ui.Set(graphics, "_rightWeaponLabel", Ui.Sprite(Ui.At(Ui.Child(Doll, "WeaponHeader"), -150f, 280f), "Right"));
        // It looks up WeaponHeader, which the previous line created, so both weapon header sprites
        // share that one object; swapping the two lines would make Find return null.
        Ui.Set(graphics, "_leftWeaponLabel", Ui.Sprite(Doll.transform.Find("WeaponHeader").gameObject, "Left"));
        Ui.Set(graphics, "_armourLabel", Ui.Sprite(Ui.At(Ui.Child(Doll, "ArmourHeader"), 100f, 280f), "Armour"));
        // The objects from Highlight are copied into a typed ButtonSpriteData array, because the
        // field cannot take an object array.
        Ui.Set(graphics, "_highlights", Ui.Array(typeof(PartsDollUiGraphics), "ButtonSpriteData", highlights.ToArray()));
        Ui.Set(graphics, "_smallHighlights", Ui.Array(typeof(PartsDollUiGraphics), "ButtonSpriteData", small));
        Ui.Set(graphics, "_platters", platters.ToArray());
        Ui.Set(graphics, "_textBoxes", boxes);

        // Last child, so the slots are awake when it dresses the default body.
        var nude = Ui.Add<LoadNudeCharacterOnEnable>(Doll, "Nude");
        Ui.Set(nude, "_sexToggle", gender);
        Ui.Set(nude, "_loadCharacter", loadCharacter);
        // "M" and "F" select the file names for each gender's bare body.
        nude.MaleData = Nude(CosplaySexToggle.GenderType.Male, "M");
        nude.FemaleData = Nude(CosplaySexToggle.GenderType.Female, "F");
        Ui.Set(loadCharacter, "_nudeCharacterScript", nude);

        // Both pickers are built under the UI root, outside the Doll panel, so hiding the panel
        // does not hide them.
        BuildPartSelect(ui);
        BuildCharInitSelect(ui);
        // While parts is the selected category, the Doll is shown and the entity list is hidden.
        AddCategory("Popup_Display_Parts", EntityListPopulator.ElementListType.Parts, Doll, List.gameObject);
    }

    static UILabel Label(GameObject button)
    {
        // This relies on the "Label" child that Ui.Button always adds.
        return button.transform.Find("Label").GetComponent<UILabel>();
    }

    /// <summary>A hover highlight: the sprite and the UIButtonSprites of the button it lights.</summary>
    static object Highlight(GameObject button, bool small)
    {
        // The small flag only changes the child's name, SmallHighlight or Highlight.
        UISprite sprite = Ui.Sprite(button, small ? "SmallHighlight" : "Highlight");
        var sprites = button.AddComponent<UIButtonSprites>();
        sprites.Target = sprite;
        sprites.MakePixelPerfect = false;
        // Builds an instance of the private nested ButtonSpriteData with its Sprite and
        // ButtonSprites fields set.
        return Ui.New(typeof(PartsDollUiGraphics), "ButtonSpriteData", "Sprite", sprite, "ButtonSprites", sprites);
    }

    /// <summary>The bare body the doll wears: no helmet, the naked body parts, the default hair and face, empty hands.</summary>
    static LoadCharacter.CharacterData Nude(CosplaySexToggle.GenderType gender, string g)
    {
        // A null file gives an empty path, which is how the empty weapon hands are written.
        LoadCharacter.CharacterPartData Part(string file, string en, string jp)
        {
            // A file such as "HD_M_0000" becomes "/parts/HD_M_0000.partsbnd.dcx".
            return new LoadCharacter.CharacterPartData { Path = file == null ? string.Empty : "/parts/" + file + ".partsbnd.dcx", NameEN = en, NameJP = jp };
        }
        return new LoadCharacter.CharacterData
        {
            Gender = gender,
            Hair = Part("HR_" + g + "_0001", "Short Hair", "短髪"),
            Face = Part("FC_" + g + "_9000", "Face", "顔"),
            Head = Part("HD_" + g + "_0000", "No Helm", "兜なし"),
            Body = Part("BD_" + g + "_9000", "No Armour", "鎧なし"),
            Arms = Part("AM_" + g + "_9000", "No Gauntlets", "手甲なし"),
            Legs = Part("LG_" + g + "_9000", "No Leggings", "脚甲なし"),
            LWeapon = Part(null, null, null),
            RWeapon = Part(null, null, null),
        };
    }

    /// <summary>The part picker: a window with its message, cancel button and ten-row list (rows from Templates/Part).</summary>
    static void BuildPartSelect(GameObject ui)
    {
        var select = Ui.Add<PartSelect>(ui, "PartSelect");
        // The out arguments write straight into the picker's own fields.
        GameObject listGo = PickerWindow(select.gameObject, out select.RootOfDialog, out select.MessageLabel, out select.CancelButton);
        var list = select.ListPopulator = listGo.AddComponent<ModalPartListPopulator>();
        PickerList(listGo, out list.EntityListBoundaries, out list.EntityGrid, out list.Scrollbar);

        // The row template sits inactive under Templates, and its Entry child carries the
        // collider, the button and the hydrator.
        GameObject entry = Ui.Child(list.EntryTemplate = Ui.Child(Templates, "Part", false), "Entry");
        entry.AddComponent<BoxCollider>();
        var button = entry.AddComponent<ModalPartSelectButton>();
        var hydrator = entry.AddComponent<ModalPartHydrator>();
        hydrator.IconSprite = Ui.Sprite(entry, "Icon");
        // The hydrator and the select button share one name label.
        hydrator.NameLabel = button.NameLabel = Ui.Label(entry, "Name");
        hydrator.SelectButton = button;
    }

    /// <summary>The preset picker, built as the part picker (rows from Templates/CharInit).</summary>
    static void BuildCharInitSelect(GameObject ui)
    {
        var select = Ui.Add<CharInitSelect>(ui, "CharInitSelect");
        GameObject listGo = PickerWindow(select.gameObject, out select.RootOfDialog, out select.MessageLabel, out select.CancelButton);
        var list = select.ListPopulator = listGo.AddComponent<ModalCharInitListPopulator>();
        PickerList(listGo, out list.EntityListBoundaries, out list.EntityGrid, out list.Scrollbar);

        // This matches the part rows except that preset rows have no icon sprite.
        GameObject entry = Ui.Child(list.EntryTemplate = Ui.Child(Templates, "CharInit", false), "Entry");
        entry.AddComponent<BoxCollider>();
        var button = entry.AddComponent<ModalCharInitSelectButton>();
        var hydrator = entry.AddComponent<ModalCharInitHydrator>();
        hydrator.NameLabel = button.NameLabel = Ui.Label(entry, "Name");
        hydrator.SelectButton = button;
    }

    /// <summary>A picker's inactive window with its message and cancel button; returns the list object under it.</summary>
    static GameObject PickerWindow(GameObject picker, out GameObject window, out UILabel message, out UIButtonCallback cancel)
    {
        // The window starts inactive, so the picker is hidden until it is opened.
        window = Ui.Child(picker, "Window", false);
        message = Ui.Label(window, "Message");
        cancel = Ui.Button(window, "Cancel", "Cancel").AddComponent<UIButtonCallback>();
        // Only the empty List object is returned; the caller adds the populator to it.
        return Ui.Child(window, "List");
    }

    /// <summary>A picker list's bounds, ten-row grid and scroll bar.</summary>
    static void PickerList(GameObject list, out UIWidget bounds, out UIGrid grid, out UIScrollBar bar)
    {
        bounds = Ui.Add<UIWidget>(list, "Bounds");
        grid = Ui.Add<UIGrid>(list, "Grid");
        grid.arrangement = UIGrid.Arrangement.Vertical;
        grid.cellHeight = 36f;
        // The scroll bar sits 180 to the right of the grid.
        bar = Ui.Bar<UIScrollBar>(Ui.At(Ui.Child(list, "ScrollBox"), 180f, 0f), "ScrollBar", 0f);
    }

    /// <summary>Adds a category to the popup and DisplayRangePopup: shows show and hides hide while it is selected.</summary>
    static void AddCategory(string popupName, EntityListPopulator.ElementListType list, GameObject show, GameObject hide)
    {
        // The popup item and the new _entries element are both appended at the end of their lists.
        CategoryPopup.items.Add(popupName);
        var display = CategoryPopup.GetComponent<DisplayRangePopup>();
        // _entries is private, so it is read and written back by reflection.
        var field = typeof(DisplayRangePopup).GetField("_entries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        var old = (System.Array)field.GetValue(display);
        object entry = CategoryEntry(popupName, list);
        // Each array is shared by two fields: show is activated on select and deactivated on
        // deselect, and hide does the opposite.
        GameObject[] shown = { show }, hidden = { hide };
        Ui.Set(entry, "ActivateWhenSelected", shown);
        Ui.Set(entry, "DeactivateWhenSelected", hidden);
        Ui.Set(entry, "ActivateWhenDeselected", hidden);
        Ui.Set(entry, "DeactivateWhenDeselected", shown);
        // Arrays cannot grow, so a copy one longer with the same element type is made; 3 entries
        // become 4, with the new one at index 3, and the copy is stored back into the field.
        var entries = System.Array.CreateInstance(old.GetType().GetElementType(), old.Length + 1);
        old.CopyTo(entries, 0);
        entries.SetValue(entry, old.Length);
        field.SetValue(display, entries);
    }
}
