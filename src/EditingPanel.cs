/*
 * Keeps the editing panel in step with the workspace mode through the "ElementModeChanged"
 * message. The listener is added in Awake and removed in OnDestroy. On entering Edit mode with a
 * loaded non-cosplay element, the panel fills the info panel and clears the material editor's
 * texture slots. In any other mode it only clears those slots.
 */
using UnityEngine;
using com.ootii.Messages;

public class EditingPanel : MonoBehaviour
{
    public EditingInfoPanel InfoPanel;
    public MaterialEditor TexReplacementDroppers;

    public void Awake()
    {
        MessageDispatcher.AddListener("ElementModeChanged", HandleElementModeChanged);
    }

    public void OnDestroy()
    {
        MessageDispatcher.RemoveListener("ElementModeChanged", HandleElementModeChanged);
    }

    void HandleElementModeChanged(IMessage m)
    {
        var mode = UnitySingleton<Workspace>.Instance.Mode;
        if (mode == Workspace.ElementMode.Edit)
        {
            // In Edit mode a null or cosplay element leaves both the labels and the slots as they
            // are.
            if (UnitySingleton<Workspace>.Instance.LoadedElement != null && UnitySingleton<Workspace>.Instance.LoadedElement is CosplayElement == false)
                Hydrate(UnitySingleton<Workspace>.Instance.LoadedElement);
        }
        else
        {
            // We want to destroy the old textures thats not getting cleaned up right now
            TexReplacementDroppers.ClearPreviousSubmesh();
        }
    }

    void Hydrate(Element element)
    {
        InfoPanel.Hydrate(element);
        TexReplacementDroppers.ClearPreviousSubmesh();
    }
}
