/*
 * Drives the UI slot and the loading for one character part. Load records the display data and
 * starts LoadInternal. LoadInternal posts loading feedback, clears this part type's dynamic data,
 * and updates the label, icon and platter. It then waits a set delay and either creates a
 * CosplayElement or reports a blank part to the completion callback. The last display data is kept
 * so a LanguageSet message can relabel the slot in the new language.
 */
using System.Collections;
using UnityEngine;
using com.ootii.Messages;

public class LoadPart : MonoBehaviour {
	/// <summary>
	/// Which hand a weapon slot serves; None marks a slot with no handedness.
	/// </summary>
	internal enum WpHandedness {
		None,
		Left,
		Right
	}

	[SerializeField]
	private UILabel _displayText;

	[SerializeField]
	private UISprite _displayIcon;

	[SerializeField]
	private IconGenderInfo _iconGenderInfo;

	[SerializeField]
	private UISprite _platterSprite;

	[SerializeField]
	private WpHandedness _handedness;

	/// <summary>
	/// Last data passed to Load, read by HandleLanguageSet; null until the first load.
	/// </summary>
	private PartDisplayData _lastUsedData;	

	[SerializeField]
	private float _delayBeforeLoad = 2f;

	public void Awake() {
		MessageDispatcher.AddListener("LanguageSet", HandleLanguageSet);
	}

	private void HandleLanguageSet(IMessage message) {
		if (_lastUsedData != null) {
			// Only English selects NameEN; every other language shows NameJP.
			string name = Localization.language == "English" ? _lastUsedData.NameEN : _lastUsedData.NameJP;
			if (_displayText != null) {
				_displayText.text = name;
			}
		}
	}
	
	internal Coroutine Load (string filePath, PartDisplayData displayData, Transform partRoot, ModalPartListPopulator.ElementListType partListType, System.Action<Element, System.Action<Element>> loadCompleteCallback) {
		_lastUsedData = displayData;

		return StartCoroutine(LoadInternal(filePath, displayData, partRoot, partListType, loadCompleteCallback));
	}

	private IEnumerator LoadInternal(string filePath, PartDisplayData displayData, Transform partRoot, ModalPartListPopulator.ElementListType partListType, System.Action<Element, System.Action<Element>> loadCompleteCallback) {
		string displayName = Localization.language == "English" ? displayData.NameEN : displayData.NameJP;
		
		//Only send loading message if we need to actually do some loading
		if (!string.IsNullOrEmpty(filePath)) {
			string msg = Localization.Get("Feedback_Loading");
			Messages.SendFeedback(string.Format(msg, displayName));
		}

		//Clear out any dynamic resources first
		if (_handedness == WpHandedness.None) {
			// Non-weapon slots clear with null handedness. Weapon slots pass true for right and
			// false for left.
			UnitySingleton<Workspace>.Instance.ClearDynamicData(partListType, null);
		}
		else {
			UnitySingleton<Workspace>.Instance.ClearDynamicData(partListType, _handedness == WpHandedness.Right);
		}

		// Runs after the clear so assets it left unreferenced can be released before the new part
		// loads.
		Resources.UnloadUnusedAssets();

		if (_displayText != null) {
			_displayText.text = displayName;
		}

		if (_displayIcon != null) {
			// An icon id of -1 falls back to icon 0.
			var iconData = UnitySingleton<PartsDollUiGraphics>.Instance.Icons[displayData.CurrentIconId == -1 ? 0 : displayData.CurrentIconId];
			_displayIcon.atlas = iconData.Atlas;
			_displayIcon.spriteName = iconData.SpriteName;			
		}

		if (_iconGenderInfo != null) {
			_iconGenderInfo.IconIdM = displayData.MaleArmourIconId;
			_iconGenderInfo.IconIdF = displayData.FemaleArmourIconId;
		}

		if (_platterSprite != null) {
			// The platter shows only for a real icon, meaning an id that is neither -1 nor 0.
			_platterSprite.enabled = displayData.CurrentIconId != -1 && displayData.CurrentIconId != 0;
		}

		// Waits _delayBeforeLoad seconds, 2 by default, after the UI update and before loading
		// starts.
		yield return new WaitForSeconds(_delayBeforeLoad);

		if (!string.IsNullOrEmpty(filePath)) {
			CosplayElement ce = CosplayElement.From(filePath, partRoot, loadCompleteCallback);
			ce.Handedness = _handedness;
			UnitySingleton<Workspace>.Instance.Select(ce, true);	
		}
		else {
			// A blank part still reports completion with a null element and NullCompleteCallback,
			// which clears the feedback with the done text.
			loadCompleteCallback(null, NullCompleteCallback               );
		}
	}

	private void NullCompleteCallback(Element obj) {
		UnitySingleton<Workspace>.Instance.ClearFeedback(Localization.Get("Feedback_Done"), 2f);
	}
}
