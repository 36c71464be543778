/*
 * Presents a modal list of character-init entries and reports the user's choice through a
 * caller-supplied callback. Show fills the list through ListPopulator, stores the callbacks and
 * argument, and activates RootOfDialog. A row click goes through the verify callback, and only
 * when that returns true is the result callback called with isOk true, after which the dialog
 * hides. Cancel reports isOk false with id -1 and empty names.
 */
using UnityEngine;

public class CharInitSelect : UnitySingleton<CharInitSelect>
{
	internal delegate void CallbackHandler(bool isOk, int charInitId, string displayNameEN, string displayNameJP, object arg);
	internal delegate bool VerifyElementHandler(int charInitId, string displayNameEN, string displayNameJP);

	public GameObject RootOfDialog;
	public UILabel MessageLabel;

	public UIButtonCallback CancelButton;

	public ModalCharInitListPopulator ListPopulator;
	
	private VerifyElementHandler _verifyCallback;
	private CallbackHandler _callback;
	private object _argument;

	public void Start()
	{
		CancelButton.OnClickCallback += CancelHandleOnClick;
	}

	private void CharInitElementHandleOnClick(int charInitId, string displayNameEN, string displayNameJP)
	{
		Debug.Log(string.Format("CharInitSelect verifying {0}", charInitId));
		if (_verifyCallback != null)
		{
			if(_verifyCallback(charInitId,displayNameEN,displayNameJP))
			{
				
				Debug.Log(string.Format("CharInitSelect callback {0}", charInitId));
				_callback(true, charInitId, displayNameEN,displayNameJP, _argument);
				Hide();
			}
		}
	}

	private void CancelHandleOnClick()
	{
		Debug.Log("CharInitSelect cancelled");
		_callback(false,-1,string.Empty,string.Empty, _argument);
		Hide();
	}

	internal void Show(CallbackHandler callback, VerifyElementHandler verifyCallback, string message = null, object arg = null)
	{
		if (RootOfDialog.activeSelf)
		{
			Debug.LogError("Cannot show dialog while another is showing!");
			return;
		}

		Debug.Log("Showing CharInitSelect");
		ListPopulator.Hydrate(CharInitElementHandleOnClick);
		_verifyCallback = verifyCallback;
		_callback = callback;
		_argument = arg;
		MessageLabel.text = message;
		RootOfDialog.SetActive(true);
	}

	internal void Hide()
	{
		Debug.Log("Hiding CharInitSelect");
		RootOfDialog.SetActive(false);
	}
}
