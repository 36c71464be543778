/*
 * Keeps CameraTypePreference in step with the camera-mode popup by mapping its localization keys
 * to a CameraType on each change.
 */
using UnityEngine;

public class SetCameraModePreferenceFromPopup : MonoBehaviour
{
	internal enum CameraType
	{

		WASD1, WASD2, Editor

	}

	internal CameraType CameraTypePreference;
	[SerializeField] internal UIPopupList TargetPopup;

	public void Awake()
	{
		EventDelegate.Add(TargetPopup.onChange, HandleOnChange);
	}
	
	void HandleOnChange()
	{
		// Unrecognised values leave the previous preference unchanged. The Orbit entry maps to
		// Editor.
		switch (TargetPopup.value)
		{
		case "Popup_CameraMode_Orbit":
			CameraTypePreference = CameraType.Editor;
			break;
		case "Popup_CameraMode_WASD1":
			CameraTypePreference = CameraType.WASD1;
			break;
		case "Popup_CameraMode_WASD2":
			CameraTypePreference = CameraType.WASD2;
			break;
		
		}
	}
}
