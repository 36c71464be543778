/*
 * Shows loadable game and user entries as a virtual list drawn through ten reused rows. When the
 * workspace first reports loaded, archive entries from Bhd5HashLookup are sorted into per-type
 * lists by extension and path, user entries from UserDataService are added, each list is sorted
 * and the rows are created. _activeElementList picks the list on screen and _topIndex the element
 * in the first row. SetTopIndex redraws every row and moves the scrollbar; type switches,
 * scrollbar drags, wheel scrolling, HighlightElement and the language and project messages all go
 * through it. Every handler but HandleWorkspaceLoaded reads _allElements, so that load has to come
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using com.ootii.Messages;
using UnityEngine;
using DSMapLoader;

public class EntityListPopulator : MonoBehaviour, IScrollableVirtualList
{
    /// <summary>
    /// Number of rows created, which is also the window size used by the scroll limits. For
    /// example, 40 elements give top indices 0 to 30.
    /// </summary>
    private const int _entryCount = 10;

    /// <summary>
    /// Each value's integer is the index of its list in _allElements, so this order has to match
    /// every (int) cast and the loop in HandleLanguageSet.
    /// </summary>
    public enum ElementListType
    {
        Map,
        Character,
        Object,
        Weapon,
        Armour,
        UserMap,
        UserCharacter,
        UserObject,
        UserWeapon,
        UserArmour,
        Parts,
    }

    public GameObject EntityTemplate;

    public UITweener[] ListTweeners;

    public UIWidget EntityListBoundaries;

    public UIGrid EntityGrid;

    public UIScrollBar Scrollbar;

    public UIToggle ClearCheckbox;

    public UIPopupList PopupList;

    /// <summary>
    /// Index into the active list of the element in the first row; it stays -1 until the first
    /// SetTopIndex.
    /// </summary>
    private int _topIndex = -1;

    /// <summary>
    /// Set while SetTopIndex writes the scrollbar, so HandleScrollbarChange does not turn that
    /// write back into a new top index.
    /// </summary>
    private bool _ignoreScrollbar;

    private EntityHydrator[] _entryUis;

    /// <summary>
    /// Index into _allElements of the list on screen, taken from an ElementListType cast.
    /// </summary>
    internal int _activeElementList;

    /// <summary>
    /// One list per ElementListType value; null until HandleWorkspaceLoaded runs.
    /// </summary>
    private List<Element>[] _allElements;

    private readonly ElementComparer _elementComparer = new ElementComparer();

    internal void SetActiveElementList(ElementListType elementListType)
    {
        _activeElementList = (int) elementListType;
        SetTopIndex(0);
    }

    public void Awake()
    {
        // The lists and rows are built only when this event fires, not here.
        UnitySingleton<Workspace>.Instance.OnWorkspaceLoaded += HandleWorkspaceLoaded;

        List<UITweener> tweeners = new List<UITweener>(ListTweeners);
        // The camera's orbit tweeners are appended so each row's select button reverses them
        // together with the list tweeners. This has to happen before HandleWorkspaceLoaded hands
        // the array to the rows.
        tweeners.Add(Camera.main.GetComponent<TweenOrbitCameraOffset>());
        tweeners.Add(Camera.main.GetComponent<TweenOrbitCameraRotate>());
        ListTweeners = tweeners.ToArray();
    }

    public void Start()
    {
        MessageDispatcher.AddListener("LanguageSet", HandleLanguageSet);
        MessageDispatcher.AddListener("SwitchProject", HandleSwitchProject);

        EventDelegate.Add(Scrollbar.onChange, HandleScrollbarChange);
    }

    public void OnDestroy()
    {
        MessageDispatcher.RemoveListener("SwitchProject", HandleSwitchProject);
        MessageDispatcher.RemoveListener("LanguageSet", HandleLanguageSet);
    }

    private void HandleSwitchProject(IMessage m)
    {
        RefreshUserEntryLists();
        SetTopIndex(0);
    }

    private void HandleLanguageSet(IMessage m)
    {
        // Only archive lists carry localized names; user entries keep their file names.
        for (int i = 0; i < _allElements.Length; i++)
        {
            // The loop index doubles as the enum value because _allElements holds one list per
            // ElementListType, in declaration order.
            ElementListType type = (ElementListType) i;
            List<Element> elements = _allElements[i];
            switch (type)
            {
                case ElementListType.Map:
                case ElementListType.Character:
                case ElementListType.Object:
                {
                    for (int j = 0; j < elements.Count; j++)
                    {
                        Element element = elements[j];
                        // Map, character and object names are read again from the localization
                        // table, keyed by file path.
                        element.DisplayName = Localization.Get(element.FilePath);
                    }
                    break;
                }
                case ElementListType.Weapon:
                case ElementListType.Armour:
                {
                    // Weapon and armour names come from part display data rather than the
                    // localization table, so they are fetched again for the new language.
                    PartNameLookup lookup = new PartNameLookup();

                    for (int j = 0; j < elements.Count; j++)
                    {
                        Element element = elements[j];
                        PartDisplayData data;
                        lookup.GetDisplayDataForEntry(element.FilePath, out data);
                        // Any language other than English gets the Japanese name.
                        element.DisplayName = Localization.language == "English" ? data.NameEN : data.NameJP;
                    }
                    break;
                }
            }
        }

        for (int i = 0; i < _allElements.Length; i++)
        {
            // Every list is sorted again because display names changed, and the view then returns
            // to the top.
            _allElements[i].Sort(_elementComparer);
        }

        SetTopIndex(0);
    }

    private void HandleWorkspaceLoaded()
    {
        // Unsubscribing first makes the build run once, even if the workspace loads again.
        UnitySingleton<Workspace>.Instance.OnWorkspaceLoaded -= HandleWorkspaceLoaded;

        // One list per enum value, eleven in all.
        int count = Enum.GetValues(typeof (ElementListType)).Length;
        _allElements = new List<Element>[count];
        for (int i = 0; i < count; i++)
        {
            _allElements[i] = new List<Element>();
        }

        Bhd5HashLookup.Bhd5HashToName[] allEntries = Bhd5HashLookup.AllEntries();
        // With no archive entries the method returns before user lists are read, rows are created
        // or SetTopIndex runs.
        if (allEntries.Length == 0)
        {
            return;
        }

        PartNameLookup nameLookup = new PartNameLookup();
        int index;
        // These three strings serve only as substrings that an entry's path must contain to count
        // as a character, object or part.
        string chrflver = FileLookup.Lookup("chrflver", out index);
        int index2;
        string objflver = FileLookup.Lookup("objflver", out index2);
        int index3;
        string parts = FileLookup.Lookup("parts", out index3);
        for (int i = 0; i < allEntries.Length; i++)
        {
            Bhd5HashLookup.Bhd5HashToName entry = allEntries[i];
            // Lower-casing makes the .msb test match any letter case.
            string extension = Path.GetExtension(entry.Name).ToLower();
            // Maps are always uncompressed
            if (extension == ".msb")
            {
                // Maps without a localization entry are skipped, so every listed map has a display
                // name.
                if (!Localization.Exists(entry.Name))
                {
                    // Hm, invalid entries ended up in bhd5
                    continue;
                }

                string localizedName = Localization.Get(entry.Name);
                MapElement mapEntry = new MapElement(entry.Name, localizedName,
                    UnitySingleton<Workspace>.Instance.ClearDynamicDataAndUnload);

                _allElements[(int) ElementListType.Map].Add(mapEntry);
            }

            // For compressed entries the inner extension decides the type; for example
            // "a.chrbnd.dcx" gives ".chrbnd". Map entries also reach the switch but match no case.
            if (extension == ".dcx")
            {
                extension = Path.GetExtension(Path.GetFileNameWithoutExtension(entry.Name));
            }

            switch (extension)
            {
                case ".chrbnd":
                {
                    if (entry.Name.Contains(chrflver))
                    {
                        if (!Localization.Exists(entry.Name))
                        {
                            // Hm, invalid entries ended up in bhd5
                            break;
                        }

                        string localizedName = Localization.Get(entry.Name);
                        CharacterElement characterEntry = new CharacterElement(entry.Name, localizedName,
                            UnitySingleton<Workspace>.Instance.ClearDynamicDataAndUnload);

                        _allElements[(int) ElementListType.Character].Add(characterEntry);
                    }
                    break;
                }
                case ".objbnd":
                {
                    if (entry.Name.Contains(objflver))
                    {
                        if (!Localization.Exists(entry.Name))
                        {
                            // Hm, invalid entries ended up in bhd5
                            break;
                        }

                        string localizedName = Localization.Get(entry.Name);
                        ObjectElement objectEntry = new ObjectElement(entry.Name, localizedName,
                            UnitySingleton<Workspace>.Instance.ClearDynamicDataAndUnload);

                        _allElements[(int) ElementListType.Object].Add(objectEntry);
                    }
                    break;
                }
                case ".partsbnd":
                {
                    // NOTE: These are also loaded when a new character is requested
                    if (entry.Name.Contains(parts))
                    {
                        PartDisplayData data;
                        // Parts with no display data are left out.
                        if (!nameLookup.GetDisplayDataForEntry(entry.Name, out data))
                        {
                            break;
                        }

                        string gameFilename = entry.Name;
                        string displayName = Localization.language == "English" ? data.NameEN : data.NameJP;

                        // A weapon icon id other than -1 marks a weapon; every other part becomes
                        // armour.
                        if (data.WeaponIconId != -1)
                        {
                            WeaponElement weaponEntry = new WeaponElement(gameFilename, displayName,
                                UnitySingleton<Workspace>.Instance.ClearDynamicDataAndUnload);

                            _allElements[(int) ElementListType.Weapon].Add(weaponEntry);
                        }
                        else
                        {
                            ArmourElement armourEntry = new ArmourElement(gameFilename, displayName,
                                UnitySingleton<Workspace>.Instance.ClearDynamicDataAndUnload);

                            _allElements[(int) ElementListType.Armour].Add(armourEntry);
                        }
                    }
                    break;
                }
            }
        }

        // User lists are filled before the rows exist, and RefreshUserEntryLists sorts them
        // itself.
        RefreshUserEntryLists();

        _allElements[(int) ElementListType.Map].Sort(_elementComparer);
        _allElements[(int) ElementListType.Character].Sort(_elementComparer);
        _allElements[(int) ElementListType.Object].Sort(_elementComparer);
        _allElements[(int) ElementListType.Weapon].Sort(_elementComparer);
        _allElements[(int) ElementListType.Armour].Sort(_elementComparer);

        // The rows are created once and reused; scrolling only hydrates them again.
        _entryUis = new EntityHydrator[_entryCount];
        for (int i = 0; i < _entryCount; i++)
        {
            GameObject entry = EntityTemplate.InstantiateWithoutRoot(EntityGrid.transform, Vector3.zero,
                Quaternion.identity);

            _entryUis[i] = entry.GetComponent<EntityHydrator>();
            // All rows share this one tweener array.
            _entryUis[i].SelectButton.ListTweeners = ListTweeners;
        }

        // Draws the active list from its first element, and Reposition then lays the new rows out
        // in the grid.
        SetTopIndex(0);

        EntityGrid.Reposition();
    }

    internal void RefreshUserEntryLists()
    {
        // Clearing first means repeated calls, such as on a project switch, rebuild the lists
        // instead of appending to them.
        _allElements[(int) ElementListType.UserMap].Clear();
        _allElements[(int) ElementListType.UserCharacter].Clear();
        _allElements[(int) ElementListType.UserObject].Clear();
        _allElements[(int) ElementListType.UserWeapon].Clear();
        _allElements[(int) ElementListType.UserArmour].Clear();

        // A user element's file path is DSPath and its display name is the file name of FullPath.
        UserEntryInfo[] userEntries = UnitySingleton<UserDataService>.Instance.GetUserEntries();
        foreach (UserEntryInfo entryInfo in userEntries)
        {
            switch (entryInfo.EntryType)
            {
                case UserEntryInfo.UserEntryType.Chr:
                {
                    UserCharacterElement userEntry = new UserCharacterElement(entryInfo.DSPath,
                        Path.GetFileName(entryInfo.FullPath), UnitySingleton<Workspace>.Instance.ClearDynamicDataAndUnload);

                    _allElements[(int) ElementListType.UserCharacter].Add(userEntry);
                    break;
                }
                case UserEntryInfo.UserEntryType.Obj:
                {
                    UserObjectElement userEntry = new UserObjectElement(entryInfo.DSPath,
                        Path.GetFileName(entryInfo.FullPath), UnitySingleton<Workspace>.Instance.ClearDynamicDataAndUnload);

                    _allElements[(int) ElementListType.UserObject].Add(userEntry);
                    break;
                }
                case UserEntryInfo.UserEntryType.Weapon:
                {
                    UserWeaponElement userEntry = new UserWeaponElement(entryInfo.DSPath,
                        Path.GetFileName(entryInfo.FullPath), UnitySingleton<Workspace>.Instance.ClearDynamicDataAndUnload);

                    _allElements[(int)ElementListType.UserWeapon].Add(userEntry);
                    break;
                }
                case UserEntryInfo.UserEntryType.Armour:
                {
                    UserArmourElement userEntry = new UserArmourElement(entryInfo.DSPath,
                        Path.GetFileName(entryInfo.FullPath), UnitySingleton<Workspace>.Instance.ClearDynamicDataAndUnload);

                    _allElements[(int)ElementListType.UserArmour].Add(userEntry);
                    break;
                }
                default:
                    // An unknown entry type aborts the refresh with an exception, leaving the user
                    // lists partly filled.
                    throw new ArgumentOutOfRangeException();
            }
        }

        _allElements[(int) ElementListType.UserCharacter].Sort(_elementComparer);
        _allElements[(int) ElementListType.UserObject].Sort(_elementComparer);
        _allElements[(int) ElementListType.UserWeapon].Sort(_elementComparer);
        _allElements[(int) ElementListType.UserArmour].Sort(_elementComparer);
    }

    /// <summary>
    /// Brings an element into view. Its runtime type picks the popup value and the list, it becomes
    /// the selected element, and the window scrolls to show it. Passing null does nothing.
    /// </summary>
    internal void HighlightElement(Element element)
    {
        // Nothing is loaded yet
        if (element != null)
        {
            string popupValue = string.Empty;
            List<Element> activeList = null;
            if (element is MapElement)
            {
                popupValue = "Popup_Display_Maps";
                activeList = _allElements[(int)ElementListType.Map];
            }
            else if (element is CharacterElement)
            {
                popupValue = "Popup_Display_Characters";
                activeList = _allElements[(int)ElementListType.Character];
            }
            else if (element is ObjectElement)
            {
                popupValue = "Popup_Display_Objects";
                activeList = _allElements[(int)ElementListType.Object];
            }
            else if (element is WeaponElement)
            {
                popupValue = "Popup_Display_Weapons";
                activeList = _allElements[(int)ElementListType.Weapon];
            }
            else if (element is ArmourElement)
            {
                popupValue = "Popup_Display_Armour";
                activeList = _allElements[(int)ElementListType.Armour];
            }
            else if (element is UserCharacterElement)
            {
                popupValue = "Popup_Display_UserCharacters";
                activeList = _allElements[(int)ElementListType.UserCharacter];
            }
            else if (element is UserObjectElement)
            {
                popupValue = "Popup_Display_UserObjects";
                activeList = _allElements[(int)ElementListType.UserObject];
            }
            else if (element is UserWeaponElement)
            {
                popupValue = "Popup_Display_UserWeapons";
                activeList = _allElements[(int)ElementListType.UserWeapon];
            }
            else if (element is UserArmourElement)
            {
                popupValue = "Popup_Display_UserArmour";
                activeList = _allElements[(int)ElementListType.UserArmour];
            }
            else
            {
                Debug.LogWarning("Unsupported element type!");
            }

            // A type with no match leaves an empty popup value.
            PopupList.value = popupValue;

            // Set the selected element so the highlight button works without needing to set it in the mapeditor too
            Element.SelectedElement = element;

            int idx = activeList.IndexOf(element);
            // With 10 rows in a list of 40, index 25 gives top 25. Index 35 gives min(35, 30) =
            // 30, which keeps the last page full and puts the element in the sixth row.
            int endIdx = Math.Min(idx, activeList.Count - _entryUis.Length);
            // The lower bound of 0 covers lists shorter than the row count; the upper bound uses
            // the list currently marked active.
            endIdx = Mathf.Clamp(endIdx, 0, _allElements[_activeElementList].Count - _entryUis.Length);
            SetTopIndex(endIdx);
        }
    }

    public bool CanVirtualScroll()
    {
        // Wheel scrolling applies only while the grid is active in the hierarchy.
        return EntityGrid.gameObject.activeInHierarchy;
    }

    public void VirtualScroll(float delta)
    {
        // A negative delta moves the window down one element and a positive one moves it up. Both
        // clamp to 0 through Count minus rows, for example 0 to 30 for 40 elements.
        if (delta < 0)
        {
            // Scroll downwards
            int idx = Mathf.Clamp(_topIndex + 1, 0, _allElements[_activeElementList].Count - _entryUis.Length);
            SetTopIndex(idx);
        }
        else if (delta > 0)
        {
            int idx = Mathf.Clamp(_topIndex - 1, 0, _allElements[_activeElementList].Count - _entryUis.Length);
            SetTopIndex(idx);
        }
    }
    
    /// <summary>
    /// Makes index the first shown element and hydrates every row from there, then syncs the
    /// scrollbar.
    /// </summary>
    private void SetTopIndex(int index)
    {
        index = Mathf.Clamp(index, 0, _allElements[_activeElementList].Count - 1);

        _topIndex = index;
        for (int i = 0; i < _entryUis.Length; i++)
        {
            // Rows past the end of a short list get null, which clears and disables them; with 4
            // elements, rows 4 to 9 are emptied.
            if (i >= _allElements[_activeElementList].Count)
            {
                _entryUis[i].Hydrate(null);
                continue;
            }

            Element element = _allElements[_activeElementList][i + _topIndex];
            _entryUis[i].Hydrate(element);
        }

        float value;
        if (_entryUis.Length == 0 || _allElements[_activeElementList].Count <= _entryUis.Length)
        {
            // A list that fits in the rows keeps the scrollbar at 0.
            value = 0;
        }
        else
        {
            // For example, top 15 in 40 elements with 10 rows gives 15 / 30 = 0.5.
            value = (float) _topIndex / (_allElements[_activeElementList].Count - _entryUis.Length);
        }

        // The flag is raised only around this write, so a change the write raises is ignored while
        // user drags still scroll.
        _ignoreScrollbar = true;
        Scrollbar.value = value;
        _ignoreScrollbar = false;
    }

    private void HandleScrollbarChange()
    {
        if (_allElements == null)
        {
            // Thrown when the scrollbar reports a change before the workspace load has built the
            // lists.
            throw new InvalidOperationException("UI - Workspace needs to be disabled on startup!");
        }

        if (!_ignoreScrollbar)
        {
            // Maps the scrollbar position to a top index. With 40 elements and value 0.5, that is
            // 30 × 0.5 = 15, truncated.
            int y = (int)(Mathf.Abs(_allElements[_activeElementList].Count - _entryUis.Length) * Scrollbar.value);
            y = Mathf.Clamp(y, 0, _allElements[_activeElementList].Count - _entryUis.Length);
            SetTopIndex(y);
        }
    }

    /// <summary>
    /// Scans every list in enum order. It returns the first element whose path and display name
    /// both match and that passes predicate when one is given, or null if none does.
    /// </summary>
    internal Element LookupElement(string dsPath, string displayName, Func<Element, bool> predicate = null) 
    {
        for (int i = 0; i < _allElements.Length; i++)
        {
            List<Element> entries = _allElements[i];

            for (int j = 0; j < entries.Count; j++)
            {
                Element entry = entries[j];
                if (entry.FilePath == dsPath && entry.DisplayName == displayName)
                {
                    if (predicate == null || predicate(entry))
                    {
                        return entry;
                    }
                }
            }
        }

        return null;
    }
}
