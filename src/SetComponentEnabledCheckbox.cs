/*
 * Sets Target.enabled from the toggle's value, flipped when Invert is set, each time the toggle
 * changes once Start has registered the handler.
 */
using UnityEngine;

public class SetComponentEnabledCheckbox : MonoBehaviour
{
    public UIToggle Checkbox;
    public bool Invert;
    public Behaviour Target;

    public void Start()
    {
        EventDelegate.Add(this.Checkbox.onChange, new EventDelegate.Callback(HandleCheckboxChange));
    }

    private void HandleCheckboxChange()
    {
        this.Target.enabled = Invert ? !Checkbox.value : Checkbox.value;
    }
}
