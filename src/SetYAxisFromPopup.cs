/*
 * Sets CameraManager's YAxisFlipped from the Y-axis popup whenever its value changes. Values other
 * than the Normal and Flipped keys change nothing.
 */
using UnityEngine;

public class SetYAxisFromPopup : MonoBehaviour
{

	public UIPopupList TargetPopup;

	public void Awake()
	{
		EventDelegate.Add(TargetPopup.onChange, HandleOnChange);
	}
	void HandleOnChange()
	{
		GameObject mainCamera = UnitySingleton<CameraManager>.Instance.CameraController.gameObject;

		switch (TargetPopup.value)
		{
		case "Popup_YAxis_Normal":
			UnitySingleton<CameraManager>.Instance.YAxisFlipped = CameraManager.AxisFlip.Normal;
			break;
		case "Popup_YAxis_Flipped":
			UnitySingleton<CameraManager>.Instance.YAxisFlipped = CameraManager.AxisFlip.Flipped;
			break;

		}
	}
}
