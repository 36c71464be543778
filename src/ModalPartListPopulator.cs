/*
 * Lists one category of character parts, filtered by gender, through a pool of ten reused row
 * widgets. Hydrate scans the root archive that holds part files and keeps entries whose file name
 * passes the naming and gender checks and that have part display data. It sorts them into one list
 * per category and can put a <remove> entry first. _activeElementList picks the list that the
 * rows, the wheel and the scrollbar work on, and SetTopIndex is the only place that fills rows and
 * sets the scrollbar. Hydrate must run before any scroll, scrollbar or language event.
 */
using com.ootii.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DSMapLoader;

/// <summary>
/// Holds the logic for the part lists.
/// </summary>
public class ModalPartListPopulator : MonoBehaviour, IScrollableVirtualList {
    public enum ElementListType {
        Arms,
        Body,
        Face,
        FaceGen,
        Head,
        Hair,
        Legs,
        Weapon
    }

    /* Inspector Exposed Variables **/
    /// <summary>
    /// The display prefab to instantiate to create the entry selector.
    /// </summary>
    public GameObject EntryTemplate;
    public UIWidget EntityListBoundaries;
    public UIGrid EntityGrid;

    /* Fields **/
    private const int _entryCount = 10;
    public UIScrollBar Scrollbar;
    /// <summary>
    /// True only while SetTopIndex writes Scrollbar.value, so HandleScrollbarChange ignores its own
    /// write.
    /// </summary>
    private bool _ignoreScrollbar;

    /// <summary>
    /// Index into _allElements of the list currently shown, cast from ElementListType.
    /// </summary>
    internal int _activeElementList;
    /// <summary>
    /// One list per ElementListType value, indexed by the enum's integer; every Hydrate rebuilds
    /// the array and fills only the requested type's list.
    /// </summary>
    private List<PartElement>[] _allElements;

    private ModalPartHydrator[] _entryUis = new ModalPartHydrator[_entryCount];
    /// <summary>
    /// Index in the active list of the element shown in the first row; it is -1 until the first
    /// SetTopIndex.
    /// </summary>
    private int _topIndex = -1;
    private readonly PartElementComparer _elementComparer = new PartElementComparer();

    /* Unity Methods **/
    public void Start () {
        MessageDispatcher.AddListener("LanguageSet", HandleLanguageSet);
        EventDelegate.Add(Scrollbar.onChange, HandleScrollbarChange);
    }

    public void OnDestroy () {
        MessageDispatcher.RemoveListener("LanguageSet", HandleLanguageSet);
    }

    /* Methods **/
    private void HandleLanguageSet(IMessage m) {
        // Only elements for which part display data is found get a new name; the rest keep theirs.
        // Every list is renamed and re-sorted, then the active list is shown from the top.
        var lookup = new PartNameLookup();
        for (int i = 0; i < _allElements.Length; i++) {
            List<PartElement> list = _allElements[i];
            for (int j = 0; j < list.Count; j++) {
				PartElement element = list[j];
				PartDisplayData displayData;
				if (lookup.GetDisplayDataForEntry(element.FilePath, out displayData)) {
					string name = Localization.language == "English" ? displayData.NameEN : displayData.NameJP;
					element.DisplayName = name;
				}
            }
        }

        for (int i = 0; i < _allElements.Length; i++) {
            _allElements[i].Sort(_elementComparer);
        }

        SetTopIndex(0);
    }

    /// <summary>
    /// An unknown gender logs an error and returns before anything is changed. Each call rebuilds
    /// every list but adds entries only to the list for listType, so the other lists stay empty
    /// until they are hydrated with their own type.
    /// </summary>
    internal void Hydrate (ElementListType listType, CosplaySexToggle.GenderType gender, bool allowEmpty, ModalPartSelectButton.PartOnClickDelegate onClickCallback) {
        string genderLetter;
        switch (gender) {
            case CosplaySexToggle.GenderType.Male:
                genderLetter = "M";
                break;
            case CosplaySexToggle.GenderType.Female:
                genderLetter = "F";
                break;
            default:
                Debug.LogError("Invalid gender!");
                return;
        }

		SetupEntryUis();

		// Sizing the array from Enum.GetValues keeps it in step with ElementListType, so
		// (int)listType is a valid index.
		int elementListsCount = Enum.GetValues(typeof(ElementListType)).Length;
		_allElements = new List<PartElement>[elementListsCount];
		for (int i = 0; i < elementListsCount; i++) {
			_allElements[i] = new List<PartElement>();
		}

        int PartIndex;
        string partPrefix = FileLookup.Lookup("parts", out PartIndex);

        // Only the archive at the index returned for parts is scanned, and only names that start
        // with partPrefix are considered.
        List<Bhd5_EntryBase> entries = Workspace.Instance.RootArchives[PartIndex].Entries;
        var lookup = new PartNameLookup();
        for (int i = 0; i < entries.Count; i++) {
            var entry = entries[i];

            // check name and eventually model type
            if (entry.Name.StartsWith(partPrefix)) {
                string piece = entry.Name;
                // Cuts at the first dot, dropping all extensions: dir/HD_A_0001.partsbnd.dcx
                // becomes dir/HD_A_0001.
                while (piece.Contains(".")) {
                    piece = piece.Substring(0, piece.IndexOf('.'));
                }

                if (piece.EndsWith("_L") || piece.EndsWith("_M")) {
                    continue;
                }

                // Equal first and last positions mean at most one underscore, so a name needs at
                // least two: x/AM_F_0001 passes and x/AM_0001 is skipped.
                if (piece.IndexOf('_') == piece.LastIndexOf('_')) {
                    continue;
                }

				PartDisplayData data;
				if (!lookup.GetDisplayDataForEntry(entry.Name, out data)) {
					continue;
				}

				string file = Path.GetFileName(entry.Name);
				// Type and gender come from fixed positions in the file name: AM_F_0001.partsbnd
				// gives type AM and gender F. A gender of A matches either requested gender.
				string type = file.Substring(0, 2);
				string gen = file.Substring(3, 1);

				if (gen != genderLetter && gen != "A") {
					continue;
				}

				string name = Localization.language == "English" ? data.NameEN : data.NameJP;

				PartElement newAccessory = new PartElement(entry.Name, name);

				// Entries of any type other than listType fall through without being added. Arms,
				// body, head and legs get SetGender with the requested gender, while face, hair
				// and weapons get SetDisplayData. No type code fills the FaceGen list, so that
				// list holds at most the <remove> entry.
				switch (type) {
					case "AM":
						if (listType != ElementListType.Arms) {
							break;
						}

						newAccessory.SetGender(gender, data);
						_allElements[(int)ElementListType.Arms].Add(newAccessory);
						break;
					case "BD":
						if (listType != ElementListType.Body) {
							break;
						}

						newAccessory.SetGender(gender, data);
						_allElements[(int)ElementListType.Body].Add(newAccessory);
						break;
					case "FC":
						if (listType != ElementListType.Face) {
							break;
						}

						newAccessory.SetDisplayData(data);
						_allElements[(int)ElementListType.Face].Add(newAccessory);
						break;
					case "HD":
						if (listType != ElementListType.Head) {
							break;
						}

						newAccessory.SetGender(gender, data);
						_allElements[(int)ElementListType.Head].Add(newAccessory);
						break;
					case "HR":
						if (listType != ElementListType.Hair) {
							break;
						}

						newAccessory.SetDisplayData(data);
						_allElements[(int)ElementListType.Hair].Add(newAccessory);
						break;
					case "LG":
						if (listType != ElementListType.Legs) {
							break;
						}

						newAccessory.SetGender(gender, data);
						_allElements[(int)ElementListType.Legs].Add(newAccessory);
						break;
					case "WP":
						if (listType != ElementListType.Weapon) {
							break;
						}

						newAccessory.SetDisplayData(data);
						_allElements[(int)ElementListType.Weapon].Add(newAccessory);
						break;
				}
			}
        }

        // Sorting happens before the <remove> insertion, so that entry stays first.
        for (int i = 0; i < _allElements.Length; i++) {
            List<PartElement> elements = _allElements[i];
            elements.Sort(_elementComparer);
        }

        // The <remove> entry gets default display data and goes only into the list being shown.
        if (allowEmpty) {
			PartElement emptyAccessory = new PartElement(string.Empty, "<remove>");
			emptyAccessory.SetDisplayData(new PartDisplayData());
			switch (listType) {
				case ElementListType.Arms:
					_allElements[(int)ElementListType.Arms].Insert(0, emptyAccessory);
					break;
				case ElementListType.Body:
					_allElements[(int)ElementListType.Body].Insert(0, emptyAccessory);
					break;
				case ElementListType.Face:
					_allElements[(int)ElementListType.Face].Insert(0, emptyAccessory);
					break;
				case ElementListType.FaceGen:
					_allElements[(int)ElementListType.FaceGen].Insert(0, emptyAccessory);
					break;
				case ElementListType.Hair:
					_allElements[(int)ElementListType.Hair].Insert(0, emptyAccessory);
					break;
				case ElementListType.Head:
					_allElements[(int)ElementListType.Head].Insert(0, emptyAccessory);
					break;
				case ElementListType.Legs:
					_allElements[(int)ElementListType.Legs].Insert(0, emptyAccessory);
					break;
				case ElementListType.Weapon:
					_allElements[(int)ElementListType.Weapon].Insert(0, emptyAccessory);
					break;
			}
		}

        // All rows share one callback, and each row passes its own element's path and display data
        // to it.
        for (int i = 0; i < _entryUis.Length; i++) {
            _entryUis[i].SelectButton.OnClickCallback = onClickCallback;
        }

        // Set before SetTopIndex, because SetTopIndex reads the active list.
        _activeElementList = (int)listType;

        SetTopIndex(0);

        EntityGrid.Reposition();
    }

    /// <summary>
    /// Creates only the rows that are missing, so repeated Hydrate calls reuse the same ten.
    /// </summary>
    private void SetupEntryUis () {
        for (int i = 0; i < _entryUis.Length; i++) {
            if (_entryUis[i] == null) {
                GameObject obj = EntryTemplate.InstantiateWithoutRoot(EntityGrid.transform, Vector3.zero, Quaternion.identity);
                _entryUis[i] = obj.GetComponent<ModalPartHydrator>();
            }
        }
    }

    public bool CanVirtualScroll() {
        return EntityGrid.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// A negative delta moves down one element, a positive one moves up, and zero does nothing. The
    /// upper bound of Count minus ten keeps the last page full, so 25 entries stop at _topIndex 15.
    /// </summary>
    public void VirtualScroll (float delta) {
        if (delta < 0) {
            int newTopIndex = Mathf.Clamp(_topIndex + 1, 0, _allElements[_activeElementList].Count - _entryUis.Length);
            SetTopIndex(newTopIndex);
        } else if (delta > 0) {
            int newTopIndex = Mathf.Clamp(_topIndex - 1, 0, _allElements[_activeElementList].Count - _entryUis.Length);
            SetTopIndex(newTopIndex);
        }
    }

    /// <summary>
    /// Works on the active list: rows beyond its count are cleared with null and the rest show
    /// elements from _topIndex on. The scrollbar is set to _topIndex divided by the hidden count,
    /// for example 3 / 15 = 0.2 with 25 entries; lists of ten or fewer give 0.
    /// </summary>
    private void SetTopIndex (int index) {
        index = Mathf.Clamp(index, 0, _allElements[_activeElementList].Count - 1);
        _topIndex = index;
        
        for (int i = 0; i < _entryUis.Length; i++) {
            if (i >= _allElements[_activeElementList].Count) {
                _entryUis[i].Hydrate(null);
            } else {
                PartElement element = _allElements[_activeElementList][i + _topIndex];
                _entryUis[i].Hydrate(element);
            }
        }

        float perc;
        if (_entryUis.Length == 0 || _allElements[_activeElementList].Count <= _entryUis.Length) {
            perc = 0.0f;
        } else {
            perc = (float)_topIndex / (_allElements[_activeElementList].Count - _entryUis.Length);
        }

        // The flag makes the onChange that this write can raise skip the recalculation in
        // HandleScrollbarChange.
        _ignoreScrollbar = true;
        Scrollbar.value = perc;
        _ignoreScrollbar = false;
    }

    /// <summary>
    /// Truncates the fraction times the hidden count to an index, so 0.5 with 25 entries gives 7.
    /// The Max with 0 keeps the upper clamp bound from going negative, so a short list maps every
    /// scrollbar position to 0. Throws InvalidOperationException if the scrollbar moves before any
    /// Hydrate.
    /// </summary>
    private void HandleScrollbarChange() {
        if (_allElements == null) {
            throw new InvalidOperationException("UI - Workspace needs to be disabled on startup!");
        }

        if (!_ignoreScrollbar) {
            int index = (int)(Math.Abs(_allElements[_activeElementList].Count - _entryUis.Length) * Scrollbar.value);
            index = Mathf.Clamp(index, 0, Mathf.Max(_allElements[_activeElementList].Count - _entryUis.Length, 0));
            SetTopIndex(index);
        }
    }
}
