/*
 * A modal part picker. Show fills ListPopulator for one part type and gender with a <remove> entry
 * first, stores the callbacks and argument, and opens the dialog. A row click goes to the verify
 * callback; only when that callback exists and returns true is the result callback called with
 * true and the dialog hidden, and otherwise the dialog stays open. Cancel calls the result
 * callback with false and null values.
 */
using UnityEngine;

/// <summary>
/// A popup for choosing the part to use.
/// </summary>
public class PartSelect : UnitySingleton<PartSelect> {
    /* Inspector Exposed Variables **/
    /// <summary>
    /// Root GameObject of the dialog.
    /// </summary>
    public GameObject RootOfDialog;
    public UILabel MessageLabel;
    public UIButtonCallback CancelButton;
    public ModalPartListPopulator ListPopulator;

    /* Methods **/
    public void Start () {
        CancelButton.OnClickCallback += CancelHandleOnClick;
    }

    private void PartElementHandleOnClick(string filePath, PartDisplayData displayData) {
        Debug.Log(string.Format("PartSelect verifying {0}", filePath));
        if (_verifyCallback != null && _verifyCallback(filePath, displayData)) {
            Debug.Log(string.Format("PartSelect callback {0}", filePath));
            _callback(true, filePath, displayData, _argument);
            Hide();
        }
    }

    private void CancelHandleOnClick() {
        Debug.Log("PartSelect cancelled");
        // Relies on an earlier Show having set _callback and _argument.
        _callback(false, null, null, _argument);
        Hide();
    }

    internal void Show(CallbackHandler callback, VerifyElementHandler verifyCallback, ModalPartListPopulator.ElementListType listType, CosplaySexToggle.GenderType gender, string message = null, object arg = null) {
        // A second Show while the dialog is open is refused, and the first caller's callbacks and
        // argument stay in place.
        if (RootOfDialog.activeSelf) {
            Debug.LogError("Cannot show dialog while another is showing!");
            return;
        }

        Debug.Log("Showing PartSelect");
        // allowEmpty is passed as true, so the list always begins with the <remove> entry.
        ListPopulator.Hydrate(listType, gender, true, PartElementHandleOnClick);

        _verifyCallback = verifyCallback;
        _callback = callback;
        _argument = arg;
        MessageLabel.text = message;

        RootOfDialog.SetActive(true);
    }

    internal void Hide() {
        Debug.Log("Hiding PartSelect");
        RootOfDialog.SetActive(false);
    }

    private VerifyElementHandler _verifyCallback;
    private CallbackHandler _callback;
    private object _argument;

    internal delegate void CallbackHandler(bool isOk, string filePath, PartDisplayData displayData, object arg);
    internal delegate bool VerifyElementHandler(string filePath, PartDisplayData displayData);
}
