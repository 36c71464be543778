/*
 * Maps the corner popup's selected value, a localization key, to the matching action: it calls a
 * button component, or first checks the version before reporting a bug.
 */
using UnityEngine;
using System;
using System.Linq.Expressions;

public class CornerMenu : MonoBehaviour
{
	public UIPopupList PopupList;
	public ApplyButton Apply;
	public SaveButton Save;
	public QuickSaveButton QuickSave;
	[SerializeField] private ReportBugButton ReportBug;
	public RestoreRootArchivesButton Restore;
	public LaunchGameButton Launch;
	
	private bool _init = false;

    public void HandleMenuSelection()
	{
		// Only sets the flag on the first call, so the first value change this component receives
		// never triggers an action.
		if (!_init)
		{
			_init = true;
			return;
		}
		
		// Selections are ignored while LanguageManager reports it is localizing.
		if (LanguageManager.IsLocalizing)
		{
			return;
		}
		
		switch (PopupList.value)
		{
			case "Menu_Apply": 
				Apply.Apply();
				break;
			case "Menu_Save": 
				Save.Save();
				break;
			case "Menu_QuickSave": 
				QuickSave.QuickSave();
				break;
			case "Menu_ReportBug":
				// An outdated build gets a dialog instead of the bug form, and that dialog's
				// callback does nothing.
				var version = FindObjectOfType<VersionCheck>();
				if (version.IsOutdated)
				{
					UnitySingleton<Dialog>.Instance.Show(HandleOutdatedOk,
						"Please update before reporting any bugs.",
						"Outdated Version", null);
				}
				else
				{
					ReportBug.ShowForm();
				}
				break;
			case "Menu_RestoreRootArchives":
				Restore.RestoreRootArchives();
				break;
			case "Menu_LaunchGame":
				Launch.Launch();
				break;
		}
	}
	
	/// <summary>
	/// Empty: closing the outdated-version dialog has no further effect.
	/// </summary>
	private void HandleOutdatedOk(object arg)
	{
		
	}
}
