/*
 * Calls the subclass's PerformAction on every popup change, or skips it during localization when
 * the flag is set. The handler is registered in Start and removed in OnDestroy.
 */
using UnityEngine;

public abstract class ActionOnPopupChange : MonoBehaviour
{
	[SerializeField] private UIPopupList _popup;
	[SerializeField] private bool _disableDuringLocalization = true;

	public void Start() {
		EventDelegate.Add(_popup.onChange, HandlePopupChange);
	}

	public void OnDestroy() {
		EventDelegate.Remove(_popup.onChange, HandlePopupChange);
	}

	private void HandlePopupChange() {
		if (_disableDuringLocalization && LanguageManager.IsLocalizing)
			return;

		this.PerformAction();
	}

	protected abstract void PerformAction();
}
