/*
 * Runs the save check on the loaded element only in edit mode with a user element loaded;
 * otherwise it sends localized feedback saying why nothing was applied.
 */
using UnityEngine;

public class ApplyButton : MonoBehaviour
{
    internal void Apply()
	{
		if (UnitySingleton<Workspace>.Instance.Mode != Workspace.ElementMode.Edit)
		{
			Messages.SendFeedback(Localization.Get("Menu_Apply_NotEdit"));
			return;
		}
		
		if (!(UnitySingleton<Workspace>.Instance.LoadedElement is UserElement))
		{
			Messages.SendFeedback(Localization.Get("Menu_Apply_NotUser"));
			return;
		}
		
		// Passes no callback and no argument.
		UnitySingleton<Workspace>.Instance.CheckForSavingCurrentElement(null, null);
	}
}
