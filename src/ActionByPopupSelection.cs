/*
 * Calls the subclass's PerformAction when the popup's new value exactly matches one of the
 * _selections strings. Changes made while localization runs are ignored if
 * _disableDuringLocalization is set.
 */
using UnityEngine;

public abstract class ActionByPopupSelection : MonoBehaviour
{
	[SerializeField] private UIPopupList _popupList;
	[SerializeField] private bool _disableDuringLocalization = true;
	[SerializeField] private string[] _selections;

	public void Start()
	{
		EventDelegate.Add(_popupList.onChange, PopupListOnChange);
	}

	private void PopupListOnChange()
	{
		if (_disableDuringLocalization && LanguageManager.IsLocalizing)
			return;

		// The comparison is case-sensitive string equality. The break means the action runs at
		// most once, even if a value appears twice in _selections.
		for (int i = 0; i < _selections.Length; i++)
		{
			var selection = _selections[i];
			if (selection != _popupList.value)
				continue;

			PerformAction();
			break;
		}
	}

	protected abstract void PerformAction();
}
