/*
 * Singleton message box. Show sets the title and message, keeps a callback and argument, and
 * activates RootOfDialog. The OK button passes the stored argument to the callback and then hides
 * the dialog. A null title becomes an empty label.
 */
using UnityEngine;

public class Dialog : UnitySingleton<Dialog>
{
	internal delegate void CallbackHandler(object arg);

	public GameObject RootOfDialog;

	public UILabel TitleLabel;
	public UILabel MessageLabel;

	public UIButtonCallback OkButton;

	private CallbackHandler _callback;
	private object _argument;

	public void Start()
	{
		OkButton.OnClickCallback += OkHandleOnClick;
	}

	private void OkHandleOnClick()
	{
		_callback(_argument);
		Hide();
	}

	internal void Show(CallbackHandler callback, string message, string title = null, object arg = null)
	{
		// Only one dialog shows at a time: a second Show is logged and dropped, and the first
		// callback stays in place.
		if (RootOfDialog.activeSelf)
		{
			Debug.LogError("Cannot show dialog while another is showing!");
			return;
		}

		_callback = callback;
		_argument = arg;
		TitleLabel.text = title ?? string.Empty;
		MessageLabel.text = message;
		RootOfDialog.SetActive(true);
	}

	internal void Hide()
	{
		RootOfDialog.SetActive(false);
	}
}
