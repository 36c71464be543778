/*
 * After each ElementLoaded message, shows the edit button only if the workspace has a loaded
 * element that allows editing, and hides it otherwise.
 */
using com.ootii.Messages;
using UnityEngine;

public class EditButtonVisibility : MonoBehaviour
{
    [SerializeField]
    private GameObject _editButton;

    public void Awake()
    {
        MessageDispatcher.AddListener("ElementLoaded", HandleElementLoaded);
    }

    public void OnDestroy()
    {
        MessageDispatcher.RemoveListener("ElementLoaded", HandleElementLoaded);
    }

    void HandleElementLoaded(IMessage message)
    {
        var element = UnitySingleton<Workspace>.Instance.LoadedElement;
        _editButton.SetActive(element != null && element.AllowEdit);
    }
}
