using UnityEngine;

internal static partial class WorkspaceScene
{
    /// <summary>
    /// Editing a user copy (J13, J14, J15): the COLLADA mesh dropper, the sub-mesh picking (its camera,
    /// picking shader and outline material), the material editor (slot grid, slot template, .mtd list,
    /// hide button), the edit menu's info, mirror and rotate buttons, and the corner menu's Apply.
    /// </summary>
    static void BuildEdit(SceneRoots scene)
    {
        scene.Root("DragAndDropHookManager").AddComponent<DragAndDropHookManager>();
        scene.Root("MeshReplacementDropper").AddComponent<MeshReplacementDropper>();
        var picking = scene.Root("InteractionManager").AddComponent<InteractionManager>();
        picking.PickingCamera = Ui.Add<Camera>(picking.gameObject, "PickingCamera");
        picking.PickingCamera.enabled = false;
        picking.PickingShader = Shader.Find("Hidden/Picking");
        picking.OutlineMaterial = new Material(Shader.Find("Outlined/Silhouette Only"));

        GameObject mesh = Ui.At(Ui.Child(Edit, "MeshBox"), 0f, 200f);
        string[] axes = { "X", "Y", "Z" };
        for (int i = 0; i < 3; i++)
        {
            var axis = new Vector3(i == 0 ? 1f : 0f, i == 1 ? 1f : 0f, i == 2 ? 1f : 0f);
            Ui.Set(Ui.At(Ui.Button(mesh, "Mirror" + axes[i], "Edit_Mirror" + axes[i]), i * 80f, 0f).AddComponent<FlipMeshOnBonesOnClick>(), "_applyFlipPlaneNormal", axis);
            Ui.Set(Ui.At(Ui.Button(mesh, "Rotate" + axes[i], "Edit_Rotate" + axes[i]), i * 80f, -40f).AddComponent<RotateMeshOnBonesOnClick>(), "_applyRotation", axis * 90f);
        }

        // A wrapper whose first child is the slot (InstantiateWithoutRoot keeps only that).
        GameObject wrapper = Ui.Child(Templates, "TextureDrop"), slot = Ui.Child(wrapper, "Slot");
        slot.AddComponent<BoxCollider>();
        var drop = slot.AddComponent<TextureDrop>();
        drop.NameLabel = Ui.Label(slot, "Name");
        drop.CurrentTexture = Ui.Add<UITexture>(slot, "Texture");
        drop.CurrentTexture.width = drop.CurrentTexture.height = 128;
        drop.HighlightSprite = Ui.Sprite(slot, "Highlight", "highlight");
        drop.HighlightSprite.enabled = false;

        GameObject ui = Menus.transform.parent.gameObject;
        var editor = Ui.Add<MaterialEditor>(ui, "MaterialEditor");
        Ui.At(editor.gameObject, 0f, -200f);
        editor.TextureDropTemplate = wrapper;
        editor.Grid = Ui.Add<UIGrid>(editor.gameObject, "Grid");
        editor.Grid.cellWidth = 140f;
        // Shown once a sub-mesh is picked: its list is filled from Mtd.mtdbnd then.
        var select = Ui.Add<MaterialSelect>(editor.gameObject, "Material", false);
        Ui.At(select.gameObject, 0f, 100f);
        Ui.Set(select, "_materialPopupList", AnimList(select.gameObject, Templates.transform.Find("AnimationItem").gameObject));
        Ui.Set(editor, "_materialSelect", select);
        Ui.Set(editor, "_menusFSM", Fsm);
        GameObject hide = Ui.At(Ui.Button(editor.gameObject, "Hide", "Edit_HideMaterials"), 300f, 100f);
        Ui.Set(hide.AddComponent<HideMaterialEditorOnClick>(), "_materialEditor", editor);
        // The hide button is there in Edit mode only.
        hide.SetActive(false);
        var modes = editor.gameObject.AddComponent<ActiveByElementMode>();
        modes.ModeActives = new ActiveByElementMode.ModeActive[3];
        for (int i = 0; i < 3; i++)
            modes.ModeActives[i] = new ActiveByElementMode.ModeActive { Mode = (global::Workspace.ElementMode)i, Target = hide, Active = i == (int)global::Workspace.ElementMode.Edit };

        // The edit menu's info: the copy's name and its target (the change-target button's label).
        var panel = Edit.AddComponent<EditingPanel>();
        panel.InfoPanel = Ui.At(Ui.Child(Edit, "InfoBox"), 0f, -240f).AddComponent<EditingInfoPanel>();
        panel.InfoPanel.IdentifierLabel = Ui.Label(panel.InfoPanel.gameObject, "Identifier");
        panel.InfoPanel.TargetLabel = TargetLabel;
        panel.TexReplacementDroppers = editor;

        Corner.Apply = Corner.gameObject.AddComponent<ApplyButton>();
    }
}
