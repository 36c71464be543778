/*
 * Closes the bug report form through the linked report button when clicked.
 */
using UnityEngine;

public class CancelBugReport : MonoBehaviour
{
    [SerializeField] private ReportBugButton _reportBugButton;
	
	public void OnClick()
	{
		_reportBugButton.HideForm();
	}
}
