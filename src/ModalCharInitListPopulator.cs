/*
 * Keeps a virtual list of character-init entries built from the starting-equipment param and shows
 * a window of ten reusable rows over it. Hydrate reads param 25 with paramdef 36 from the
 * workspace archives and builds one element per row. It sorts the ordinary elements, puts the
 * start-class range at the front, and wires each row's button to the caller's click handler.
 * Scrolling by wheel or scrollbar only moves _topIndex and re-binds the rows, while a LanguageSet
 * message re-reads names and re-sorts. Hydrate must run first: until it does, language updates are
 * skipped and scrollbar changes throw.
 */
using System;
using System.Collections.Generic;
using com.ootii.Messages;
using UnityEngine;
using DSMapLoader;

public class ModalCharInitListPopulator : MonoBehaviour, IScrollableVirtualList
{
	const string EnglishLocalizationFormat="CharInit_{0}";

	/// <summary>
	/// Number of row widgets created; elements past this count are reached only by scrolling.
	/// </summary>
	const int _entryCount = 10;

	public GameObject EntryTemplate;

	public UIWidget EntityListBoundaries;
	public UIGrid EntityGrid;
	public UIScrollBar Scrollbar;

	/// <summary>
	/// Set while SetTopIndex moves the scrollbar, so the resulting onChange does not recompute the
	/// index.
	/// </summary>
	private bool _ignoreScrollbar;

	private List<CharInitElement> _elements;
	private readonly CharInitElementComparer _elementComparer = new CharInitElementComparer();

	private ModalCharInitHydrator[] _entryUis = new ModalCharInitHydrator[_entryCount];
	/// <summary>
	/// Index into _elements of the element shown in the first row; -1 until the first SetTopIndex.
	/// </summary>
	private int _topIndex = -1;

	// ids 2000-2009 and 3000-3009 are for "start classes", which are prefaded entries, but have zero weight such that they are only selectable thru other means
	//  ie. these entries get special (sorted-to-top) treatment
	const int ClassIdStart1=2000;
	const int ClassIdEnd1=2009;
	const int ClassIdStart2=3000;
	const int ClassIdEnd2=3009;
	
	/// <summary>
	/// Updates DisplayName on existing elements for the new language and re-orders them. Param rows
	/// with no matching element are skipped, and no elements are added.
	/// </summary>
	void HandleLanguageSet(IMessage m)
	{
		if (_elements == null)
		{
			return;
		}

		int paramIndex;
		string paramPath=FileLookup.Lookup("param", out paramIndex);
		Bnd gameParam=UnitySingleton<Workspace>.Instance.RootArchives[paramIndex].
		              GetFile<Bnd>(paramPath+"GameParam/GameParam.parambnd.dcx");
		Param startingEquipParam=gameParam.GetFile<Param>(25);

		int paramdefIndex;
		string paramdefPath=FileLookup.Lookup("paramdef", out paramdefIndex);
		Bnd paramdef=UnitySingleton<Workspace>.Instance.RootArchives[paramdefIndex].
		             GetFile<Bnd>(paramdefPath+"paramdef.paramdefbnd.dcx");
		Paramdef startingEquipParamDef=paramdef.GetFile<Paramdef>(36);
		startingEquipParam.ReadColumns(startingEquipParamDef);

		List<CharInitElement> startingClasses = new List<CharInitElement>();

		for (int i = 0; i < startingEquipParam.Rows.Length; i++)
		{
			ParamRow chrInitRow = startingEquipParam.Rows[i];
			CharInitElement existingElement = _elements.Find(element => element.CharInitId == chrInitRow.ID);
			if (existingElement == null)
			{
				continue;
			}
			
			string displayNameEN = string.Empty;
			// while Localization API provides a way to get by key, I don't trust it bc it uses messed up "can't use null coalescing" logic
			// if there's no english name, it can return the JP value (even with EN selected)
			// so just check for existence first its not like it's a lot of dictionary lookups
			if (Localization.language == "English")
			{
				string possibleKey = String.Format(EnglishLocalizationFormat, chrInitRow.ID);
				if (Localization.Exists(possibleKey))
				{
					displayNameEN = Localization.Get(possibleKey);
				}
			}
			else
			{
				displayNameEN = chrInitRow.Name;
			}
			existingElement.DisplayName = displayNameEN;

			// Start-class ids are collected so they can be pulled out before sorting and put back
			// at the front in param order.
			if ((existingElement.CharInitId >= ClassIdStart1 && existingElement.CharInitId <= ClassIdEnd1) ||
				(existingElement.CharInitId >= ClassIdStart2 && existingElement.CharInitId <= ClassIdEnd2))
			{
				startingClasses.Add(existingElement);
			}
		}
		for (int i = 0; i < startingClasses.Count; i++)
		{
			_elements.Remove(startingClasses[i]);
		}
		// re-sort; display names may have changed due to changing language
		_elements.Sort(_elementComparer);
		_elements.InsertRange(0, startingClasses);

		// Resets the view to the top after re-ordering.
		SetTopIndex(0);
	}
	
	public void Start()
	{
		MessageDispatcher.AddListener("LanguageSet", HandleLanguageSet);

		EventDelegate.Add(Scrollbar.onChange, HandleScrollbarChange);
	}

	public void OnDestroy()
	{
		MessageDispatcher.RemoveListener("LanguageSet", HandleLanguageSet);
	}

	/// <summary>
	/// Rebuilds _elements from scratch on each call. The EN name comes from a LanguageManager
	/// lookup of CharInit_{id} for English, and the JP name comes from the param row.
	/// </summary>
	internal void Hydrate(ModalCharInitSelectButton.CharInitOnClickDelegate onClickCallback)
	{
		// Row widgets are created once and reused on later calls.
		SetupEntryUis();

		int paramIndex;
		string paramPath=FileLookup.Lookup("param", out paramIndex);
		Bnd gameParam=UnitySingleton<Workspace>.Instance.RootArchives[paramIndex].
		              GetFile<Bnd>(paramPath+"GameParam/GameParam.parambnd.dcx");
		Param startingEquipParam=gameParam.GetFile<Param>(25);

		int paramdefIndex;
		string paramdefPath=FileLookup.Lookup("paramdef", out paramdefIndex);
		Bnd paramdef=UnitySingleton<Workspace>.Instance.RootArchives[paramdefIndex].
		             GetFile<Bnd>(paramdefPath+"paramdef.paramdefbnd.dcx");
		Paramdef startingEquipParamDef=paramdef.GetFile<Paramdef>(36);
		startingEquipParam.ReadColumns(startingEquipParamDef);

		List<CharInitElement> startingClasses = new List<CharInitElement>();
		_elements = new List<CharInitElement>(startingEquipParam.Rows.Length);

		for (int i = 0; i < startingEquipParam.Rows.Length; i++)
		{
			ParamRow chrInitRow = startingEquipParam.Rows[i];
			
			string possibleEnglishLocalizationKey = String.Format(EnglishLocalizationFormat, chrInitRow.ID);
			string displayNameEN = LanguageManager.GetFor(possibleEnglishLocalizationKey, "English");
			string displayNameJP = chrInitRow.Name;

			CharInitElement chrInitElement = new CharInitElement(chrInitRow.ID, displayNameEN, displayNameJP);

			// Ids in the start-class ranges bypass the sort. For example, id 2003 goes to
			// startingClasses, while id 1500 is sorted with the rest.
			if ((chrInitRow.ID >= ClassIdStart1 && chrInitRow.ID <= ClassIdEnd1) ||
			    (chrInitRow.ID >= ClassIdStart2 && chrInitRow.ID <= ClassIdEnd2))
			{
				startingClasses.Add(chrInitElement);
			}
			else
			{
				_elements.Add(chrInitElement); 
			}
		}

		_elements.Sort(_elementComparer);
		// insert at front so it's the top of the list
		_elements.InsertRange(0, startingClasses);

		for (int i = 0; i < _entryUis.Length; i++)
		{
			_entryUis[i].SelectButton.OnClickCallback = onClickCallback;
		}

		SetTopIndex(0);
		// Lays out the grid after all rows are bound.
		EntityGrid.Reposition();
	}

	private void SetupEntryUis()
	{
		for (int i = 0; i < _entryUis.Length; i++)
		{
			if (_entryUis[i] == null)
			{
				// Clones the template under the grid; the clone must carry a
				// ModalCharInitHydrator.
				GameObject uiInstance = EntryTemplate.InstantiateWithoutRoot(EntityGrid.transform, Vector3.zero,
				                                                             Quaternion.identity);
				_entryUis[i] = uiInstance.GetComponent<ModalCharInitHydrator>();
			}
		}
	}

	public bool CanVirtualScroll()
	{
		// Scroll input is accepted only while the grid is active in the hierarchy.
		return EntityGrid.gameObject.activeInHierarchy;
	}

	public void VirtualScroll(float delta)
	{
		// A negative delta moves one element down and a positive one moves one up; zero does
		// nothing. For example, with 25 elements and 10 rows, _topIndex is held within 0..15, so
		// the last row can show element 24.
		if (delta < 0)
		{
			int index = Mathf.Clamp(_topIndex + 1, 0, _elements.Count - _entryUis.Length);
			SetTopIndex(index);
		}
		else if (delta > 0)
		{
			int index = Mathf.Clamp(_topIndex - 1, 0, _elements.Count - _entryUis.Length);
			SetTopIndex(index);
		}
	}

	private void SetTopIndex(int index)
	{
		// Clamps to the last element index, not to the last full window. The scrolling callers
		// clamp to Count minus the row count themselves.
		index = Mathf.Clamp(index, 0, _elements.Count - 1);
		_topIndex = index;
		for (int i = 0; i < _entryUis.Length; i++)
		{
			// Rows beyond the element count are blanked and disabled.
			if (i >= _elements.Count)
			{
				_entryUis[i].Hydrate(null);
			}
			else
			{
				CharInitElement element = _elements[i + _topIndex];
				_entryUis[i].Hydrate(element);
			}
		}

		float scroll;

		// The scrollbar position is _topIndex over the scrollable range. For example, 25 elements,
		// 10 rows and _topIndex 3 give 3/15 = 0.2. With no more elements than rows, it stays at 0.
		if (_entryUis.Length == 0 || _elements.Count <= _entryUis.Length)
		{
			scroll = 0;
		}
		else
		{
			scroll = (float) _topIndex/( _elements.Count - _entryUis.Length);
		}

		_ignoreScrollbar = true;
		Scrollbar.value = scroll;
		_ignoreScrollbar = false;
	}

	private void HandleScrollbarChange()
	{
		if (_elements == null)
		{
			// Thrown when the scrollbar fires before Hydrate has built _elements.
			throw new InvalidOperationException("UI - Workspace needs to be disabled on startup!");
		}

		if (!_ignoreScrollbar)
		{
			// Maps the 0..1 scrollbar value back to a top index. For example, 0.5 with 25 elements
			// and 10 rows gives (int)(15*0.5) = 7, which is then clamped to 0..15.
			int index = (int) (Math.Abs(_elements.Count - _entryUis.Length)*Scrollbar.value);
			index = Mathf.Clamp(index, 0, Mathf.Max(_elements.Count - _entryUis.Length, 0));
			SetTopIndex(index);
		}
	}
}
