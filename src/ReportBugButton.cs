/*
 * Shows and hides the bug report form. Each show clears the three text inputs, turns log inclusion
 * on and re-enables the listed colliders.
 */
using UnityEngine;

public class ReportBugButton : MonoBehaviour
{
	[SerializeField] private GameObject _contentRoot;
	[SerializeField] private UIInput _attemptingToDoInput;
	[SerializeField] private UIInput _expectedToHappenInput;
	[SerializeField] private UIInput _actuallyHappenedInput;
	[SerializeField] private UIToggle _includeLogToggle;
	/// <summary>
	/// Re-enabled on every show, so the form is clickable even if they were disabled before.
	/// </summary>
	[SerializeField] private BoxCollider[] _colliders = null;
	
    internal void ShowForm()
	{
		SetFormToDefaults();
		
		_contentRoot.SetActive(true);
	}
	
	internal void HideForm()
	{
		_contentRoot.SetActive(false);
	}
	
	private void SetFormToDefaults()
	{
		for (int i = 0; i < _colliders.Length; i++)
		{
			_colliders[i].enabled = true;	
		}
		
		_attemptingToDoInput.value = string.Empty;
		_expectedToHappenInput.value = string.Empty;
		_actuallyHappenedInput.value = string.Empty;
		_includeLogToggle.value = true;
	}
}
