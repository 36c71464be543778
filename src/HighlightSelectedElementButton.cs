/*
 * Each frame, shows the highlight object only while the global selected element is the one this
 * row's select button holds. It hides the object when nothing is selected.
 */
using UnityEngine;

public class HighlightSelectedElementButton : MonoBehaviour
{
    public EntitySelectButton SelectButton;

    public GameObject HighlightObject;

    public void Update()
    {
        if (Element.SelectedElement != null)
        {
            if (Element.SelectedElement == SelectButton.MyElement)
            {
                if (!HighlightObject.activeSelf)
                {
                    HighlightObject.SetActive(true);
                }
            }
            else
            {
                if (HighlightObject.activeSelf)
                {
                    HighlightObject.SetActive(false);
                }
            }
        }
        else
        {
            HighlightObject.SetActive(false);
        }
    }
}
