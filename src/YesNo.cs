/*
 * A modal yes/no prompt. Show stores a callback and argument, sets the title and message, and
 * opens the dialog. Either button calls the callback with true for yes or false for no, passes the
 * argument back, then hides the dialog.
 */
using UnityEngine;

/// <summary>
/// A popup for having the user select yes or no.
/// </summary>
public class YesNo : UnitySingleton<YesNo> {
    /* Inspector Exposed Variables **/
    /// <summary>
    /// Root GameObject of the dialog.
    /// </summary>
    public GameObject RootOfDialog;
    public UILabel TitleLabel;
    public UILabel MessageLabel;
    public UIButtonCallback YesButton;
    public UIButtonCallback NoButton;

    /* Methods **/
    public void Start () {
        YesButton.OnClickCallback += YesHandleOnClick;
        NoButton.OnClickCallback += NoHandleOnClick;
    }

    private void YesHandleOnClick() {
        _callback(true, _argument);
        Hide();
    }

    private void NoHandleOnClick() {
        _callback(false, _argument);
        Hide();
    }

    internal void Show(CallbackHandler callback, string message, string title = null, object arg = null) {
        // A Show while the dialog is open is refused with a logged error, so the first caller's
        // callback still receives the answer.
        if (RootOfDialog.activeSelf) {
            Debug.LogError("Cannot show dialog while another is showing!");
            return;
        }

        _callback = callback;
        _argument = arg;

        // A null title becomes an empty label instead of keeping the previous dialog's title.
        TitleLabel.text = title ?? string.Empty;
        MessageLabel.text = message;

        RootOfDialog.SetActive(true);
    }

    internal void Hide() {
        RootOfDialog.SetActive(false);
    }

    private CallbackHandler _callback;
    private object _argument;

    internal delegate void CallbackHandler(bool yesNo, object arg);
}
