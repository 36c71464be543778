/*
 * Row button for the entity list: on click, if the component is enabled and a callback is set, it
 * passes its element's display name and file path to that callback.
 */
using UnityEngine;

public class ModalEntitySelectButton : MonoBehaviour {
    /* Inspector Exposed Variables **/
    public UILabel NameLabel;

    /* Fields **/
    internal Element MyElement;
    internal ElementOnClickDelegate OnClickCallback;

    /* Unity Methods **/
    public void OnClick () {
        if (enabled && OnClickCallback != null) {
            OnClickCallback(MyElement.DisplayName, MyElement.FilePath);
        }
    }

    /* Events **/
    internal delegate void ElementOnClickDelegate(string displayName, string filePath);
}
