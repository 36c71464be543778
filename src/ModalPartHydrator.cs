using UnityEngine;

/// <summary>
/// Populates a UI box that shows a part thumbnail.  Provides functionality
/// for hydrating from a part element and resetting the control regions
/// back to null state.
/// </summary>
public class ModalPartHydrator : MonoBehaviour {
    /* Inspector Exposed Variables **/
    public UISprite IconSprite;
    public UILabel NameLabel;
    public ModalPartSelectButton SelectButton;

    /* Public Methods **/
    /// <summary>
    /// Hydrates with an element of the proper type.
    /// </summary>
    internal void Hydrate(PartElement element) {
        // A null element blanks the row and disables its button, which is how rows past the end of
        // a short list are shown.
        if (element != null) {
            element.PopuplateControlsOfHydrator(this);
            SelectButton.enabled = true;
        } else {
            ResetHydration();
            SelectButton.enabled = false;
        }

        // This is set in both branches, so an empty row's button holds null.
        SelectButton.MyElement = element;
    }

    /* Private Methods **/
    /// <summary>
    /// Wipes the control section back to a null state.
    /// </summary>
    private void ResetHydration () {
        NameLabel.text = string.Empty;
        NameLabel.color = Color.white;
        IconSprite.atlas = null;
        IconSprite.spriteName = string.Empty;
    }
}
