/*
 * One row of a ScrollablePopupList: NGUI click and scroll messages on the row become events. The
 * click carries the row label's current text, which the list then uses to find the item.
 */
using UnityEngine;

public class ScrollablePopupListItem : MonoBehaviour
{
    internal delegate void OnSelectHandler(string itemText);
    internal delegate void OnMouseScrollHandler(float delta);

    // attach
    [SerializeField]
    internal UILabel Label;

    internal event OnSelectHandler OnSelect;
    internal event OnMouseScrollHandler OnMouseScroll;

    // Hooked up later from button
    #region NGUI Event Spawned
    public void OnClick()
    {
        if (OnSelect != null)
            OnSelect(Label.text);
    }

    public void OnScroll(float delta)
    {
        if (OnMouseScroll != null)
            OnMouseScroll(delta);
    }
    #endregion
}
