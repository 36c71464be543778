/*
 * Switches what the screen shows when an entry is picked from a popup list. A change may first
 * wait on the workspace's save check. It then sets up the camera, points the list populator at the
 * entry's element list and runs that entry's select actions, while earlier entries run their
 * deselect actions. _prevSelection carries the last value from one change to the next. Camera
 * setup also reruns whenever the separate camera preference popup changes.
 */
using System;
using System.Collections;
using UnityEngine;

public class DisplayRangePopup : MonoBehaviour
{
    /// <summary>
    /// Inspector settings for one popup option, matched by exact string equality of PopupName with
    /// the popup's value; the arrays list what to switch when the option is selected or deselected.
    /// </summary>
    [Serializable]
    private class ListEntryInfo
    {
        /// <summary>
        /// Preference takes the camera type from the preference popup at the time of the change;
        /// Hardcoded uses HardcodedValue.
        /// </summary>
        internal enum CameraSettingType { Preference, Hardcoded }

        /// <summary>
        /// Runtime flag, not serialized since it is neither public nor marked SerializeField; set
        /// once the entry has run its select or deselect actions.
        /// </summary>
        internal bool Init;

        [SerializeField]
        internal string PopupName;
        [SerializeField]
        internal EntityListPopulator.ElementListType DisplayRange;

        [SerializeField]
        internal GameObject[] ActivateWhenSelected;
        [SerializeField]
        internal GameObject[] DeactivateWhenSelected;

        [SerializeField]
        internal GameObject[] ActivateWhenDeselected;
        [SerializeField]
        internal GameObject[] DeactivateWhenDeselected;

        [SerializeField]
        internal BehaviourSetting[] EnableWhenSelected;
        [SerializeField]
        internal BehaviourSetting[] DisableWhenSelected;

        [SerializeField]
        internal UISprite[] ClearSpritesWhenSelected;
        [SerializeField]
        internal UILabel[] ClearTextWhenSelected;
        
        [SerializeField]
        internal CameraSettingType CameraSetting;
        [SerializeField]
        internal SetCameraModePreferenceFromPopup.CameraType HardcodedValue;

        [SerializeField]
        internal float EditorCameraStartingDistance;
        [SerializeField]
        internal bool EnableEditorShiftForMenu;
    }

    /// <summary>
    /// A behaviour to switch, with an opt-out that skips it while LanguageManager.IsLocalizing is
    /// true.
    /// </summary>
    [Serializable]
    private class BehaviourSetting
    {
        [SerializeField]
        internal Behaviour Script;
        [SerializeField]
        internal bool NotWhileLocalizing;
    }

    [SerializeField]
    private UIPopupList _popupList;

    [SerializeField]
    private EntityListPopulator _listPopulator;

    [SerializeField]
    private SetCameraModePreferenceFromPopup _camPreferenceSetter;

    [SerializeField]
    private MouseSensitivitySlider _mouseSensitivitySlider;

    EditorCameraController _orbitCam;
    WASDCameraController _wasdCam;

    [SerializeField]
    private ListEntryInfo[] _entries;

    /// <summary>
    /// Value before the latest change; it starts empty, so the first change deselects only entries
    /// whose Init is still false, unless an entry's name is itself empty.
    /// </summary>
    private string _prevSelection = string.Empty;

    public void Awake()
    {
        EventDelegate.Add(_popupList.onChange, HandlePopupChange);
        EventDelegate.Add(_camPreferenceSetter.TargetPopup.onChange, HandlePreferenceChange);
    }

    public void OnDestroy()
    {
        EventDelegate.Remove(_popupList.onChange, HandlePopupChange);
        EventDelegate.Remove(_camPreferenceSetter.TargetPopup.onChange, HandlePreferenceChange);
    }

    void HandlePreferenceChange()
    {
        SetupCameraForCurrentSetting();
    }

    void HandlePopupChange()
    {
        // Runs as a coroutine because the change may have to wait several frames for the user to
        // answer the save check.
        StartCoroutine(HandlePopupChangeInternal());
    }

    /// <summary>
    /// Shared between the coroutine and HandleCheckSave: it is cleared before waiting and set by
    /// the callback to end the wait.
    /// </summary>
    bool _checkSaveDone = false;
    IEnumerator HandlePopupChangeInternal()
    {
        Debug.Log(string.Format("Popup \"{0}\" set to \"{1}\"", _popupList.name, _popupList.value));

        // If from a dropdown event i.e. selecting an entity category
        if (!LanguageManager.IsLocalizing
            && !UnitySingleton<UserDataService>.Instance.IsConvertingToUserElement
            && UnitySingleton<Workspace>.Instance.CheckForSavingCurrentElement(HandleCheckSave, null))
        {
            // The save check is skipped during localization or user-element conversion; otherwise
            // the coroutine waits only when CheckForSavingCurrentElement returns true, polling
            // once per frame.
            _checkSaveDone = false;

            // Wait until user's save check is finished
            while (!_checkSaveDone)
            {
                yield return null;
            }
        }

        SetupCameraForCurrentSetting();

        for (int i = 0; i < _entries.Length; ++i)
        {
            // Example with entries A, B and C, all initialised, going from A to B: B runs its
            // select actions, A runs its deselect actions and C is untouched. Had C never run
            // before, C would run its deselect actions too.
            ListEntryInfo entry = _entries[i];

            if (_popupList.value == entry.PopupName)
            {
                entry.Init = true;

                _listPopulator.SetActiveElementList(entry.DisplayRange);

                // Activate When Selected
                for (int j = 0; j < entry.ActivateWhenSelected.Length; ++j)
                {
                    entry.ActivateWhenSelected[j].SetActive(true);
                }

                // Deactivate When Selected
                for (int j = 0; j < entry.DeactivateWhenSelected.Length; ++j)
                {
                    entry.DeactivateWhenSelected[j].SetActive(false);
                }

                // Enable When Selected
                for (int j = 0; j < entry.EnableWhenSelected.Length; ++j)
                {
                    BehaviourSetting behav = entry.EnableWhenSelected[j];

                    // Behaviours flagged NotWhileLocalizing are left as they are during a language
                    // change.
                    if (behav.NotWhileLocalizing && LanguageManager.IsLocalizing)
                        continue;

                    entry.EnableWhenSelected[j].Script.enabled = true;
                }

                // Clear UiSprites When Selected
                for (int j = 0; j < entry.ClearSpritesWhenSelected.Length; ++j)
                {
                    UISprite sprite = entry.ClearSpritesWhenSelected[j];

                    // Sprites and labels are never cleared while localizing, whatever the entry's
                    // settings.
                    if (LanguageManager.IsLocalizing)
                        continue;

                    sprite.atlas = null;
                    sprite.spriteName = string.Empty;
                }

                // Clear UiText When Selected
                for (int j = 0; j < entry.ClearTextWhenSelected.Length; ++j)
                {
                    UILabel text = entry.ClearTextWhenSelected[j];

                    if (LanguageManager.IsLocalizing)
                        continue;

                    text.text = string.Empty;
                }
			}

            // Entered when deselecting
			if ((_prevSelection == entry.PopupName || !entry.Init) && _popupList.value != entry.PopupName)
			{
                // Runs for the previous selection and for every entry not yet initialised, but not
                // for the selected entry, so choosing the same entry again keeps it selected.
                entry.Init = true;
                
				// Activate When Deselected
				for (int j = 0; j < entry.ActivateWhenDeselected.Length; ++j)
				{
					entry.ActivateWhenDeselected[j].SetActive(true);
				}

				// Deactivate When Deselected
				for (int j = 0; j < entry.DeactivateWhenDeselected.Length; ++j)
				{
					entry.DeactivateWhenDeselected[j].SetActive(false);
				}

				// Disable When Selected
				for (int j = 0; j < entry.DisableWhenSelected.Length; ++j)
				{
                    // The DisableWhenSelected list is applied here, on deselection, switching
                    // those behaviours off when the entry stops being the chosen one.
                    BehaviourSetting behav = entry.DisableWhenSelected[j];

                    if (behav.NotWhileLocalizing && LanguageManager.IsLocalizing)
                        continue;

                    entry.DisableWhenSelected[j].Script.enabled = false;
				}
			}
		}

        // Saved after every entry has been processed, so the next change knows which entry to
        // deselect.
        _prevSelection = _popupList.value;
	}

    /// <summary>
    /// Ignores both arguments. Whatever the answer, it releases the waiting coroutine, clears and
    /// drops the selected element, then clears and unloads the workspace.
    /// </summary>
    void HandleCheckSave(bool yesNo, object arg)
    {
        _checkSaveDone = true;

        // All saving (of the 3D cosplayer) is handled through the Element API.
        if (Element.SelectedElement != null)
        {
            Element.SelectedElement.ClearDynamicData();
            Element.SelectedElement = null;
        }

        // DisplayRangePopup makes a variety of elements visible and invisible, so we should fully close the window
        // when doing this.
        Workspace.Instance.ClearDynamicDataAndUnload();
    }

    /// <summary>
    /// Uses the first entry whose name equals the popup value; with no match the camera is left as
    /// it is.
    /// </summary>
    void SetupCameraForCurrentSetting()
    {
        for (int i = 0; i < _entries.Length; ++i)
        {
            var entry = _entries[i];

            if (entry.PopupName == _popupList.value)
            {
                if (entry.CameraSetting == ListEntryInfo.CameraSettingType.Preference)
                {
                    SetupCameraType(_camPreferenceSetter.CameraTypePreference, entry.EnableEditorShiftForMenu, entry.EditorCameraStartingDistance);
                }
                else if (entry.CameraSetting == ListEntryInfo.CameraSettingType.Hardcoded)
                {
                    SetupCameraType(entry.HardcodedValue, entry.EnableEditorShiftForMenu, entry.EditorCameraStartingDistance);
                }
                break;
            }
        }
    }

    void SetupCameraType(SetCameraModePreferenceFromPopup.CameraType type, bool enableEditorShiftForMenu, float editorCameraStartingDistance)
    {
        var camObj = UnitySingleton<CameraManager>.Instance.CameraController.gameObject;

        if (_orbitCam == null)
            _orbitCam = camObj.GetComponent<EditorCameraController>();
        if (_wasdCam == null)
            _wasdCam = camObj.GetComponent<WASDCameraController>();

        // Set before the switch, so it applies even when the type turns out to be invalid.
        UnitySingleton<CameraManager>.Instance.EnableCameraShiftForMenu = enableEditorShiftForMenu;
        
        switch (type)
        {
        // Editor enables only the orbit controller, at the entry's starting distance; WASD1 and
        // WASD2 enable only the WASD controller, in FPS or Free mode. Each case then calls the
        // sensitivity slider's change handler.
        case SetCameraModePreferenceFromPopup.CameraType.Editor:
            _orbitCam.enabled = true;
            _orbitCam.DesiredDistance = editorCameraStartingDistance;
            _wasdCam.enabled = false;
            _mouseSensitivitySlider.HandleOnChange();
            break;

        case SetCameraModePreferenceFromPopup.CameraType.WASD1:
            _orbitCam.enabled = false;
            _wasdCam.enabled = true;
            _wasdCam.Mode = WASDCameraController.WASDMode.FPS;
            _mouseSensitivitySlider.HandleOnChange();
            break;

        case SetCameraModePreferenceFromPopup.CameraType.WASD2:
            _orbitCam.enabled = false;
            _wasdCam.enabled = true;
            _wasdCam.Mode = WASDCameraController.WASDMode.Free;
            _mouseSensitivitySlider.HandleOnChange();
            break;

        default:
            // An unknown type logs an error and leaves both controllers enabled or disabled as
            // they were.
            Debug.LogError("Invalid camera setting type: " + type);
            break;
        }
    }
}
