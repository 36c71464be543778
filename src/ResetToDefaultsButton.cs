/*
 * When clicked, writes each inspector-configured default into its popup, toggle or slider,
 * handling popups first, then toggles, then sliders.
 */
using System;
using UnityEngine;
public class ResetToDefaultsButton : MonoBehaviour {

	[Serializable]
	public class PopupEntry
	{
		public UIPopupList Popup;
		public string Value;
	}

	[Serializable]
	public class ToggleEntry
	{
		public UIToggle Toggle;
		public bool Value;
	}

	[Serializable]
	public class SliderEntry
	{
		public UISlider Slider;
		public float Value;
	}

	public PopupEntry[] Popups;
	public ToggleEntry[] Toggles;
	public SliderEntry[] Sliders;

	public void OnClick()
	{
		// Every entry's control must be assigned; empty arrays simply skip their loop.
		for(int i=0; i < Popups.Length; ++i)
		{
			Popups[i].Popup.value = Popups[i].Value;
		}

		for(int i=0; i < Toggles.Length; ++i)
		{
			Toggles[i].Toggle.value = Toggles[i].Value;
		}

		for(int i=0; i < Sliders.Length; ++i)
		{
			Sliders[i].Slider.value = Sliders[i].Value;
		}
	}
}
