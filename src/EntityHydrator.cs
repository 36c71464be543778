/*
 * Fills one list row from an Element, or blanks its label and disables its select button when
 * given null; the button holds the element passed in either way.
 */
using UnityEngine;

public class EntityHydrator : MonoBehaviour
{
    public UILabel NameLabel;

    public EntitySelectButton SelectButton;

    internal void Hydrate(Element element)
    {
        if (element != null)
        {
            element.PopuplateControlsOfHydrator(this);
            SelectButton.enabled = true;
        }
        else
        {
            ResetHydration();
            SelectButton.enabled = false;
        }

        SelectButton.MyElement = element;
    }

    private void ResetHydration()
    {
        NameLabel.text = string.Empty;
        NameLabel.color = Color.white;
    }
}
