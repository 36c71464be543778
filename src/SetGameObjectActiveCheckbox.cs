/*
 * Activates or deactivates Target from the toggle's value, flipped when Invert is set, each time
 * the toggle changes once Start has registered the handler.
 */
using UnityEngine;

public class SetGameObjectActiveCheckbox : MonoBehaviour
{
    public UIToggle Checkbox;
    public bool Invert;
    public GameObject Target;

    public void Start()
    {
        EventDelegate.Add(this.Checkbox.onChange, new EventDelegate.Callback(HandleCheckboxChange));
    }

    private void HandleCheckboxChange()
    {
        this.Target.SetActive(Invert ? !Checkbox.value : Checkbox.value);
    }
}
