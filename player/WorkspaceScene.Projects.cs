using UnityEngine;

internal static partial class WorkspaceScene
{
    /// <summary>The label of the user weapon's target, set by the change-target button.</summary>
    internal static UILabel TargetLabel;

    /// <summary>
    /// Projects and user copies (J10, J11, J12, J16): the project popup with the active project's
    /// name, the Edit button of the view panel (shown for elements that allow editing), the
    /// change-target button of the edit panel and the element picker (rows from Templates/ModalEntity).
    /// The name dialog is the scene's TextInput.
    /// </summary>
    static void BuildProjects()
    {
        GameObject box = Ui.At(Ui.Child(Menus, "ProjectBox"), -560f, 330f);
        UIPopupList popup = Ui.Popup(box, "Project");
        // The popup holds a selection, so its Start switches to no project; the remembered one stays active.
        popup.value = "Default Project";
        var switcher = popup.gameObject.AddComponent<SwitchProject>();
        Ui.Set(switcher, "_popupList", popup);
        EventDelegate.Add(popup.onChange, switcher.HandlePopupListValueChanged);
        UILabel name = Ui.Label(Ui.At(Ui.Child(box, "NameBox"), 0f, -30f), "Name", "Default Project");
        Ui.Set(name.gameObject.AddComponent<ProjectNameUpdate>(), "Label", name);

        GameObject editBox = Ui.At(Ui.Child(View, "EditBox"), 0f, -280f);
        GameObject edit = Ui.Button(editBox, "Edit", "Button_Edit");
        edit.AddComponent<SetElementModeOnClick>().SetToMode = global::Workspace.ElementMode.Edit;
        edit.SetActive(false);
        Ui.Set(editBox.AddComponent<EditButtonVisibility>(), "_editButton", edit);

        GameObject targetBox = Ui.At(Ui.Child(Edit, "TargetBox"), 0f, -280f);
        var change = Ui.Button(targetBox, "ChangeTarget", "Button_ChangeTarget").AddComponent<ChangeTargetButton>();
        change.TargetLabel = TargetLabel = Ui.Label(Ui.At(Ui.Child(targetBox, "TargetBox"), 0f, -30f), "Target");

        var select = Ui.Add<ElementSelect>(Menus.transform.parent.gameObject, "ElementSelect");
        GameObject listGo = PickerWindow(select.gameObject, out select.RootOfDialog, out select.MessageLabel, out select.CancelButton);
        var list = select.ListPopulator = listGo.AddComponent<ModalEntityListPopulator>();
        PickerList(listGo, out list.EntityListBoundaries, out list.EntityGrid, out list.Scrollbar);
        Ui.Child(listGo, "Wheel").AddComponent<BoxCollider>().gameObject.AddComponent<ModalScrollVirtualList>();

        GameObject entry = Ui.Child(list.EntityTemplate = Ui.Child(Templates, "ModalEntity", false), "Entry");
        entry.AddComponent<BoxCollider>();
        entry.AddComponent<ModalScrollVirtualList>();
        var button = entry.AddComponent<ModalEntitySelectButton>();
        var hydrator = entry.AddComponent<ModalEntityHydrator>();
        hydrator.NameLabel = button.NameLabel = Ui.Label(entry, "Name");
        hydrator.SelectButton = button;
    }
}
