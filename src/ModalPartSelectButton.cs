/*
 * Row button for the part list: on click, if it is enabled and a callback is set, it passes its
 * element's file path and display data; ModalPartHydrator disables it on empty rows.
 */
using UnityEngine;

public class ModalPartSelectButton : MonoBehaviour {
    /* Inspector Exposed Variables **/
    public UILabel NameLabel;

    /* Fields **/
    internal PartElement MyElement;
    internal PartOnClickDelegate OnClickCallback;

    /* Unity Methods **/
    public void OnClick () {
        if (enabled && OnClickCallback != null) {
            OnClickCallback(MyElement.FilePath, MyElement.DisplayData);
        }
    }

    /* Events **/
    internal delegate void PartOnClickDelegate(string filePath, PartDisplayData displayData);
}
