/*
 * Shows a long, sorted list of map, character, object, weapon or user character entries through a
 * fixed pool of ten reused row widgets. Hydrate builds the element list from the archive name
 * table or from user entries, sorts it, gives every row the click callback and shows the top of
 * the list. SetTopIndex is the single place that fills rows and moves the scrollbar, and wheel
 * scrolling, scrollbar dragging and language changes all go through it. _ignoreScrollbar keeps the
 * scrollbar change that SetTopIndex makes itself from being read as a user drag. Hydrate must run
 * before any scroll or scrollbar event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DSMapLoader;

/// <summary>
/// Holds the logic for the entity lists.
/// </summary>
public class ModalEntityListPopulator : MonoBehaviour, IScrollableVirtualList {
    /* Inspector Exposed Variables **/
    /// <summary>
    /// The single template object to use for making all of the list entries
    /// </summary>
    public GameObject EntityTemplate;
    public UIWidget EntityListBoundaries;
    public UIGrid EntityGrid;
    public UIScrollBar Scrollbar;

    /* Fields **/
    private readonly ModalEntityHydrator[] _entryUis = new ModalEntityHydrator[10];
    /// <summary>
    /// Index in _elements of the element shown in the first row; it is -1 until the first
    /// SetTopIndex.
    /// </summary>
    private int _topIndex = -1;
    /// <summary>
    /// True only while SetTopIndex writes Scrollbar.value, so HandleScrollbarChange ignores that
    /// write.
    /// </summary>
    private bool _ignoreScrollbar;
    private readonly ElementComparer _elementComparer = new ElementComparer();

    /// <summary>
    /// Null until the first Hydrate, which HandleLanguageSet and HandleScrollbarChange both check
    /// for.
    /// </summary>
    private List<Element> _elements;

    /* Unity Methods **/
    public void Start () {
        // The listener is added here and removed in OnDestroy, so the dispatcher keeps no handler
        // for a destroyed list.
        com.ootii.Messages.MessageDispatcher.AddListener("LanguageSet", HandleLanguageSet);
        EventDelegate.Add(Scrollbar.onChange, HandleScrollbarChange);
    }

    public void OnDestroy () {
        com.ootii.Messages.MessageDispatcher.RemoveListener("LanguageSet", HandleLanguageSet);
    }

    /* Methods **/
    private void HandleLanguageSet(com.ootii.Messages.IMessage m) {
        // Nothing is listed before the first Hydrate.
        if (_elements == null) {
            return;
        }

        // Display names are re-read as Hydrate reads them: weapons from part display data, others
        // from localization keyed by file path, while user entries keep their file names; a
        // language change then re-sorts the list and scrolls back to the top.
        var lookup = new PartNameLookup();
        for (int i = 0; i < _elements.Count; i++) {
            Element element = _elements[i];
            PartDisplayData displayData;
            if (element is WeaponElement && lookup.GetDisplayDataForEntry(element.FilePath, out displayData)) {
                element.DisplayName = Localization.language == "English" ? displayData.NameEN : displayData.NameJP;
            } else if (!(element is UserElement)) {
                element.DisplayName = Localization.Get(element.FilePath);
            }
        }

        _elements.Sort(_elementComparer);

        SetTopIndex(0);
    }

    /// <summary>
    /// Rebuilds _elements from scratch for one list type, dropping any earlier contents. If
    /// Bhd5HashLookup has no entries, the method returns with an empty list and leaves the rows,
    /// callbacks and scrollbar as they were. Only entries that have a display name are kept: a
    /// localization key for maps, characters and objects, and part display data or a localization
    /// key for weapons. Any list type with no case in the switch leaves the list empty.
    /// </summary>
    internal void Hydrate (ElementListType listType, ModalEntitySelectButton.ElementOnClickDelegate onClickCallback) {
        SetupEntryUis();

        _elements = new List<Element>();

        Bhd5HashLookup.Bhd5HashToName[] bhdEntries = Bhd5HashLookup.AllEntries();
        if (bhdEntries.Length == 0) {
            return;
        }

        int chrIndex;
        // chrPrefix, objPrefix and partPrefix are substrings that an entry path must contain to
        // count as a character, object or weapon.
        string chrPrefix = FileLookup.Lookup("chrflver", out chrIndex);

        int objIndex;
        string objPrefix = FileLookup.Lookup("objflver", out objIndex);

        int partIndex;
        string partPrefix = FileLookup.Lookup("parts", out partIndex);

        switch (listType) {
            case ElementListType.Map:
                for (int i = 0; i < bhdEntries.Length; i++) {
                    var entry = bhdEntries[i];
                    // Maps are matched only on their own lowercased extension, so a .dcx-wrapped
                    // map file is not listed.
                    string compareString = Path.GetExtension(entry.Name).ToLower();

                    // check name and eventually model type
                    if (compareString == ".msb") {
                        if (!Localization.Exists(entry.Name)) {
                            continue;
                        }
                        string name = Localization.Get(entry.Name);

                        MapElement newMap = new MapElement(entry.Name, name, Workspace.Instance.ClearDynamicData);
                        _elements.Add(newMap);
                    }
                }
                break;
            case ElementListType.Character:
                for (int i = 0; i < bhdEntries.Length; i++) {
                    var entry = bhdEntries[i];
                    string compareString = Path.GetExtension(entry.Name).ToLower();

                    // sometimes the file types are wrapped in dcx file types
                    if (compareString == ".dcx") {
                        // For a wrapped file the inner extension is used: a.chrbnd.dcx gives
                        // a.chrbnd, whose extension is .chrbnd.
                        compareString = Path.GetExtension(Path.GetFileNameWithoutExtension(entry.Name));
                    }

                    // check name and eventually model type
                    if (compareString == ".chrbnd" && entry.Name.Contains(chrPrefix)) {
                        if (!Localization.Exists(entry.Name)) {
                            continue;
                        }
                        string name = Localization.Get(entry.Name);

                        CharacterElement newChr = new CharacterElement(entry.Name, name, Workspace.Instance.ClearDynamicData);
                        _elements.Add(newChr);
                    }
                }
                break;
            case ElementListType.Object:
                for (int i = 0; i < bhdEntries.Length; i++) {
                    var entry = bhdEntries[i];
                    string compareString = Path.GetExtension(entry.Name).ToLower();

                    // sometimes the file types are wrapped in dcx file types
                    if (compareString == ".dcx") {
                        compareString = Path.GetExtension(Path.GetFileNameWithoutExtension(entry.Name));
                    }

                    // check name and eventually model type
                    if (compareString == ".objbnd" && entry.Name.Contains(objPrefix)) {
                        if (!Localization.Exists(entry.Name)) {
                            continue;
                        }
                        string name = Localization.Get(entry.Name);

                        ObjectElement newObj = new ObjectElement(entry.Name, name, Workspace.Instance.ClearDynamicData);
                        _elements.Add(newObj);
                    }
                }
                break;
            case ElementListType.Weapon:
                var lookup = new PartNameLookup();
                for (int i = 0; i < bhdEntries.Length; i++) {
                    var entry = bhdEntries[i];
                    string compareString = Path.GetExtension(entry.Name).ToLower();

                    // sometimes the file types are wrapped in dcx file types
                    if (compareString == ".dcx") {
                        compareString = Path.GetExtension(Path.GetFileNameWithoutExtension(entry.Name));
                    }

                    // check name and eventually model type
                    if (compareString == ".partsbnd" && entry.Name.Contains(partPrefix) && entry.Name.Contains("WP_A_")) {
                        string name = string.Empty;
                        PartDisplayData displayData = null;
                        // Part display data takes priority; the localization check applies only
                        // when no display data is found.
                        if (lookup.GetDisplayDataForEntry(entry.Name, out displayData)) {
                            name = Localization.language == "English" ? displayData.NameEN : displayData.NameJP;
                        } else {
                            if (!Localization.Exists(entry.Name)) {
                                continue;
                            }
                            name = Localization.Get(entry.Name);
                        }

                        WeaponElement newWeapon = new WeaponElement(entry.Name, name, Workspace.Instance.ClearDynamicData);
                        _elements.Add(newWeapon);
                    }
                }
                break;
            case ElementListType.UserCharacter:
                // User characters take their display name from the file name of FullPath and their
                // path from DSPath, with no localization.
                foreach (var entry in UnitySingleton<UserDataService>.Instance.GetUserEntries()) {
                    if (entry.EntryType == UserEntryInfo.UserEntryType.Chr) {
                        UserCharacterElement newChr = new UserCharacterElement(entry.DSPath, Path.GetFileName(entry.FullPath), Workspace.Instance.ClearDynamicData);
                        _elements.Add(newChr);
                    }
                }
                break;
        }

        // Sorting before the first SetTopIndex makes the row order follow the comparer's order.
        _elements.Sort(_elementComparer);

        // All rows share the same callback, so each click identifies its element through the
        // callback's arguments.
        for (int i = 0; i < _entryUis.Length; i++) {
            _entryUis[i].SelectButton.OnClickCallback = onClickCallback;
        }

        SetTopIndex(0);

        // Reposition lays out the grid after SetupEntryUis may have added rows.
        EntityGrid.Reposition();
    }

    /// <summary>
    /// Instantiates only rows that are still null, so repeated Hydrate calls reuse the same ten
    /// rows under EntityGrid.
    /// </summary>
    private void SetupEntryUis () {
        for (int i = 0; i < _entryUis.Length; i++) {
            if (_entryUis[i] == null) {
                GameObject obj = EntityTemplate.InstantiateWithoutRoot(EntityGrid.transform, Vector3.zero, Quaternion.identity);
                _entryUis[i] = obj.GetComponent<ModalEntityHydrator>();
            }
        }
    }

    internal enum ElementListType {
        Map,
        Character,
        Object,
        Weapon,
        UserMap,
        UserCharacter,
        UserObject,
        UserWeapon
    }

    /// <summary>
    /// Scroll input is accepted only while the grid is active in the hierarchy.
    /// </summary>
    public bool CanVirtualScroll() {
        return EntityGrid.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// A negative delta moves one element down the list, a positive one moves up, and zero does
    /// nothing. The upper clamp bound, Count minus ten, keeps the last page full: with 25 elements
    /// _topIndex stops at 15, which shows elements 15 to 24.
    /// </summary>
    public void VirtualScroll (float delta) {
        if (delta < 0) {
            int newTopIndex = Mathf.Clamp(_topIndex + 1, 0, _elements.Count - _entryUis.Length);
            SetTopIndex(newTopIndex);
        } else if (delta > 0) {
            int newTopIndex = Mathf.Clamp(_topIndex - 1, 0, _elements.Count - _entryUis.Length);
            SetTopIndex(newTopIndex);
        }
    }

    /// <summary>
    /// Clamps the index, fills every row and moves the scrollbar to match. Rows past the end of a
    /// short list are cleared with null: with 4 elements, rows 4 to 9 show nothing. The scrollbar
    /// value is _topIndex divided by the number of hidden elements, so 25 elements at _topIndex 5
    /// give 5 / 15, about 0.33; a list that fits in ten rows gives 0.
    /// </summary>
    private void SetTopIndex(int index) {
        index = Mathf.Clamp(index, 0, _elements.Count - 1);
        _topIndex = index;

        for (int i = 0; i < _entryUis.Length; i++) {
            if (i >= _elements.Count) {
                _entryUis[i].Hydrate(null);
            } else {
                Element element = _elements[i + _topIndex];
                _entryUis[i].Hydrate(element);
            }
        }

        float perc;
        if (_entryUis.Length == 0 || _elements.Count <= _entryUis.Length) {
            perc = 0.0f;
        } else {
            perc = (float) _topIndex / (_elements.Count - _entryUis.Length);
        }

        // Setting Scrollbar.value can raise onChange into HandleScrollbarChange, and the flag
        // turns that call into a no-op, so the exact index is not replaced by one rounded back
        // from the fraction.
        _ignoreScrollbar = true;
        Scrollbar.value = perc;
        _ignoreScrollbar = false;
    }

    /// <summary>
    /// Maps the scrollbar fraction to a top index by truncation: with 25 elements, a value of 0.5
    /// gives (int)(15 * 0.5) = 7. Throws InvalidOperationException if the scrollbar changes before
    /// any Hydrate has built _elements.
    /// </summary>
    private void HandleScrollbarChange() {
        if (_elements == null) {
            throw new InvalidOperationException("UI - Workspace needs to be disabled on startup!");
        }

        if (!_ignoreScrollbar) {
            int index = (int)(Math.Abs(_elements.Count - _entryUis.Length) * Scrollbar.value);

            index = Mathf.Clamp(index, 0, _elements.Count - _entryUis.Length);
            SetTopIndex(index);
        }
    }
}
