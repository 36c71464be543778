/*
 * Shows the active localization language name in Label once, at Start.
 */
using UnityEngine;

public class SetLabelToLanguageName:MonoBehaviour
{
	public UILabel Label;

	public void Start()
	{
		Label.text=Localization.language;
	}
}
