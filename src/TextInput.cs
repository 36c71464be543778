/*
 * A modal text prompt. Show stores the result callback, the optional verify callback and the
 * argument, sets the title, message and starting text, and opens the dialog. OK passes the label's
 * text to the verify callback, if there is one, and on success calls the result callback with true
 * and hides the dialog. Cancel calls it with false and the current text.
 */
using UnityEngine;

/// <summary>
/// A popup for doing text input.
/// </summary>
public class TextInput : UnitySingleton<TextInput> {
    /* Inspector Exposed Variables **/
    /// <summary>
    /// Root GameObject of the dialog.
    /// </summary>
    public GameObject RootOfDialog;
    public UILabel TitleLabel;
    public UILabel MessageLabel;
    public UIButtonCallback OkButton;
    public UIButtonCallback CancelButton;
    public UIInput InputField;

    /* Methods **/
    public void Start () {
        OkButton.OnClickCallback += OkHandleOnClick;
        CancelButton.OnClickCallback += CancelHandleOnClick;
    }

    private void OkHandleOnClick() {
        // A missing verify callback accepts any text, and a rejection keeps the dialog open for
        // another try.
        if (_verifyCallback != null && !_verifyCallback(InputField.label.text)) {
            return;
        }

        // The text is read from the label rather than from InputField.value, so the result is
        // whatever the label shows.
        _callback(true, InputField.label.text, _argument);
        Hide();
    }

    private void CancelHandleOnClick() {
        _callback(false, InputField.label.text, _argument);
        Hide();
    }

    internal void Show(CallbackHandler callback, string message, string startingInput = null, string title = null, object arg = null, VerifyCallbackHandler verifyCallback = null) {
        // While the dialog is open, a new Show is refused and the first caller's callbacks stay in
        // place.
        if (RootOfDialog.activeSelf) {
            Debug.LogError("Cannot show dialog while another is showing!");
            return;
        }

        _verifyCallback = verifyCallback;
        _callback = callback;
        _argument = arg;

        TitleLabel.text = title ?? string.Empty;
        // The starting text is the placeholder (defaultText); the text typed last time is cleared so it shows.
        InputField.value = string.Empty;
        InputField.defaultText = startingInput ?? string.Empty;
        MessageLabel.text = message;

        RootOfDialog.SetActive(true);
    }

    internal void Hide() {
        RootOfDialog.SetActive(false);
    }

    private VerifyCallbackHandler _verifyCallback;
    private CallbackHandler _callback;
    private object _argument;

    internal delegate void CallbackHandler(bool isOk, string input, object arg);
    internal delegate bool VerifyCallbackHandler(string verifyText);
}
