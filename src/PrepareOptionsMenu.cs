/*
 * Loads and saves the options panel state in PlayerPrefs. Awake picks the language, preferring a
 * Language command-line parameter over the stored one. It restores the stored control values only
 * when the stored Version equals the Version field, then pushes the language into the popup and
 * LanguageManager. OnDestroy writes all current control values back, first clearing PlayerPrefs
 * when a different version is stored. Start leaves the options tweener at factor 0 and disabled.
 */
using System;
using UnityEngine;

public class PrepareOptionsMenu:MonoBehaviour
{
	const string VersionKey = "Version";
	const string LanguageKey = "Language";
	const string MovingLightKey="MovingLight";
	const string ClearMeshesKey="ClearMeshes";
	const string MapRegionsKey = "MapRegions";
	const string CameraModeKey="CameraMode";
	const string MouseSensitivityKey="MouseSensitivity";
	const string YAxisFlippedKey="YAxisFlipped";
	const string AllIconsKey = "AllIcons";
	const string EntityIconsKey = "EntityIcons";
	const string AudioIconsKey = "AudioIcons";
	const string ObjectIconsKey = "ObjectIcons";
	const string LightIconsKey = "LightIcons";
	const string ParticlesIconsKey = "ParticlesIcons";
	const string OtherIconsKey = "OtherIcons";

	public UITweener OptionsTweener;
	public UIPopupList LanguagePopup;
	public UIToggle MovingLightCheckbox, ClearMeshesCheckbox, MapRegionsCheckbox;
	public UIPopupList CameraModePopup;
	public UISlider MouseSensitivitySlider;
	public UIPopupList YAxisFlippedPopup;
	public UIToggle AllIconsCheckbox, EntityIconsCheckbox, AudioIconsCheckbox, ObjectIconsCheckbox, LightIconsCheckbox, ParticlesIconsCheckbox, OtherIconsCheckbox;

	/// <summary>
	/// Stored prefs are honoured only when their saved Version matches this value. Changing it
	/// makes Awake ignore the old prefs and OnDestroy wipe them.
	/// </summary>
	public int Version = 1;
	
	public void Awake()
	{
		string lang=string.Empty;
		object result=null;

		ReadCommandLineArgs commandLineArgs=GameObject.FindObjectOfType<ReadCommandLineArgs>();
		// A command-line Language value wins, and the stored language fills in only if none was
		// given. A non-string parameter becomes null through the as cast, which later counts as
		// empty.
		if(commandLineArgs!=null && commandLineArgs.Parameters.TryGetValue(LanguageKey, out result))
		{
			lang=result as string;
		}

		// Each key is applied only if present, so missing keys keep the control's scene default.
		// Booleans are stored as int 1 or 0 and read back as true only when equal to 1.
		if(PlayerPrefs.HasKey(VersionKey) && PlayerPrefs.GetInt(VersionKey)==Version)
		{
			if(string.IsNullOrEmpty(lang) && PlayerPrefs.HasKey(LanguageKey))
				lang=PlayerPrefs.GetString(LanguageKey);
			if(PlayerPrefs.HasKey(MovingLightKey))
				MovingLightCheckbox.value=(PlayerPrefs.GetInt(MovingLightKey)==1);
			if(PlayerPrefs.HasKey(ClearMeshesKey))
				ClearMeshesCheckbox.value=(PlayerPrefs.GetInt(ClearMeshesKey)==1);
			if(PlayerPrefs.HasKey(MapRegionsKey))
				MapRegionsCheckbox.value = (PlayerPrefs.GetInt(MapRegionsKey) == 1);
			if(PlayerPrefs.HasKey(CameraModeKey))
				CameraModePopup.value=PlayerPrefs.GetString(CameraModeKey);
			if(PlayerPrefs.HasKey(MouseSensitivityKey))
				MouseSensitivitySlider.value=(PlayerPrefs.GetFloat(MouseSensitivityKey));
			if(PlayerPrefs.HasKey(YAxisFlippedKey))
				YAxisFlippedPopup.value=(PlayerPrefs.GetString(YAxisFlippedKey));
			if (PlayerPrefs.HasKey(AllIconsKey))
				AllIconsCheckbox.value = (PlayerPrefs.GetInt(AllIconsKey) == 1);
			if (PlayerPrefs.HasKey(EntityIconsKey))
				EntityIconsCheckbox.value = (PlayerPrefs.GetInt(EntityIconsKey) == 1);
			if (PlayerPrefs.HasKey(AudioIconsKey))
				AudioIconsCheckbox.value = (PlayerPrefs.GetInt(AudioIconsKey) == 1);
			if (PlayerPrefs.HasKey(ObjectIconsKey))
				ObjectIconsCheckbox.value = (PlayerPrefs.GetInt(ObjectIconsKey) == 1);
			if (PlayerPrefs.HasKey(LightIconsKey))
				LightIconsCheckbox.value = (PlayerPrefs.GetInt(LightIconsKey) == 1);
			if (PlayerPrefs.HasKey(ParticlesIconsKey))
				ParticlesIconsCheckbox.value = (PlayerPrefs.GetInt(ParticlesIconsKey) == 1);
			if (PlayerPrefs.HasKey(OtherIconsKey))
				OtherIconsCheckbox.value = (PlayerPrefs.GetInt(OtherIconsKey) == 1);
		}

		// Runs even when prefs were ignored, so lang may be empty here.
		LanguagePopup.value=lang;
		LanguageManager.SetLanguage(lang);
	}

	public void OnDestroy()
	{
		// A mismatched stored version clears all keys before the current values are written under
		// the new version.
		if(PlayerPrefs.HasKey(VersionKey) && PlayerPrefs.GetInt(VersionKey)!=Version)
		{
			PlayerPrefs.DeleteAll();
		}

		PlayerPrefs.SetInt(VersionKey, Version);
		PlayerPrefs.SetString(LanguageKey, LanguagePopup.value);
		PlayerPrefs.SetInt(MovingLightKey, MovingLightCheckbox.value?1:0);
		PlayerPrefs.SetInt(ClearMeshesKey, ClearMeshesCheckbox.value?1:0);
		PlayerPrefs.SetInt(MapRegionsKey, MapRegionsCheckbox.value ? 1 : 0);
		PlayerPrefs.SetString(CameraModeKey, CameraModePopup.value);
		PlayerPrefs.SetFloat(MouseSensitivityKey, MouseSensitivitySlider.value);
		PlayerPrefs.SetString(YAxisFlippedKey, YAxisFlippedPopup.value);
		PlayerPrefs.SetInt(AllIconsKey, AllIconsCheckbox.value ? 1 : 0);
		PlayerPrefs.SetInt(EntityIconsKey, EntityIconsCheckbox.value ? 1 : 0);
		PlayerPrefs.SetInt(AudioIconsKey, AudioIconsCheckbox.value ? 1 : 0);
		PlayerPrefs.SetInt(ObjectIconsKey, ObjectIconsCheckbox.value ? 1 : 0);
		PlayerPrefs.SetInt(LightIconsKey, LightIconsCheckbox.value ? 1 : 0);
		PlayerPrefs.SetInt(ParticlesIconsKey, ParticlesIconsCheckbox.value ? 1 : 0);
		PlayerPrefs.SetInt(OtherIconsKey, OtherIconsCheckbox.value ? 1 : 0);
	}

	public void Start()
	{
		// Toggle is called with the factor at 1, then the factor is forced to 0 and the tweener
		// disabled, so nothing plays at startup.
		OptionsTweener.tweenFactor=1f;
		OptionsTweener.Toggle();
		OptionsTweener.tweenFactor=0f;
		OptionsTweener.enabled=false;
	}
}
