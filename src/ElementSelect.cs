/*
 * Modal picker for file paths. Show fills ListPopulator with entries of the given list type, keeps
 * the result and verify callbacks with the caller's argument, and activates RootOfDialog. Clicking
 * an entry passes its path to the verify callback, and on true the result callback gets isOk true
 * and the path before the dialog hides. Cancel reports isOk false with a null path.
 */
using UnityEngine;

public class ElementSelect : UnitySingleton<ElementSelect>
{
	internal delegate void CallbackHandler(bool isOk, string selectedFilePath, object arg);
	internal delegate bool VerifyElementHandler(string selectedFilePath);

	public GameObject RootOfDialog;
	public UILabel MessageLabel;

	public UIButtonCallback CancelButton;

	public ModalEntityListPopulator ListPopulator;
	
	private VerifyElementHandler _verifyCallback;
	private CallbackHandler _callback;
	private object _argument;

	public void Start()
	{
		CancelButton.OnClickCallback += CancelHandleOnClick;
	}

	private void ElementHandleOnClick(string displayName, string selectedFilePath)
	{
		Debug.Log(string.Format("ElementSelect verifying {0}", selectedFilePath));
		// With no verify callback, entry clicks do nothing and only Cancel closes the dialog.
		if (_verifyCallback != null)
		{
			if(_verifyCallback(selectedFilePath))
			{
				
				Debug.Log(string.Format("ElementSelect callback {0}", selectedFilePath));
				_callback(true, selectedFilePath, _argument);
				Hide();
			}
		}
	}

	private void CancelHandleOnClick()
	{
		Debug.Log("ElementSelect cancelled");
		_callback(false,null,_argument);
		Hide();
	}

	internal void Show(CallbackHandler callback, VerifyElementHandler verifyCallback, ModalEntityListPopulator.ElementListType listType, string message = null, object arg = null)
	{
		// Returns early while already visible, so the earlier list and callbacks stay in place.
		if (RootOfDialog.activeSelf)
		{
			Debug.LogError("Cannot show dialog while another is showing!");
			return;
		}

		Debug.Log("Showing ElementSelect");
		ListPopulator.Hydrate(listType,ElementHandleOnClick);
		_verifyCallback = verifyCallback;
		_callback = callback;
		_argument = arg;
		MessageLabel.text = message;
		RootOfDialog.SetActive(true);
	}

	internal void Hide()
	{
		Debug.Log("Hiding ElementSelect");
		RootOfDialog.SetActive(false);
	}
}
