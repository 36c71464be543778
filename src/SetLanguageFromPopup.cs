/*
 * Passes each language popup selection straight to LanguageManager.SetLanguage.
 */
using UnityEngine;

public class SetLanguageFromPopup:MonoBehaviour
{
	public UIPopupList TargetPopup;
	
	public void Awake()
	{
		EventDelegate.Add(TargetPopup.onChange, HandleOnChange);
	}

	void HandleOnChange()
	{
		LanguageManager.SetLanguage(TargetPopup.value);
	}
}
