/*
 * A dropdown that shows a window of at most _maxItemsVisible rows over a longer list of strings.
 * _items holds every value, _uiItems holds the rows built by GenerateUI, and _currentTopIdx is the
 * item in the first row, or -1 when no rows are in use. The scrollbar, the mouse wheel over a row
 * and ScrollToIndex each move that index; RefreshUI then relabels the rows and RefreshScrollbar
 * moves the bar. Callers fill the list with Clear and AddItem, then call GenerateUI.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ScrollablePopupList : MonoBehaviour
{
    internal delegate void OnInitEventHandler ();

    /// <summary>
    /// Receives the selected text and its index, or an empty string and -1 when the text is not in
    /// the list.
    /// </summary>
    internal delegate void OnSelectEventHandler (string item, int index);

    bool _doneInit;

    // attach
    [SerializeField] GameObject _itemTemplate;
    [SerializeField] GameObject _content;
    [SerializeField] UIGrid _grid;

    [SerializeField] int _maxItemsVisible;
    [SerializeField] UIScrollBar _scrollbar;
    /// <summary>
    /// Set while this code writes _scrollbar.value, so the resulting onChange does not move
    /// _currentTopIdx a second time.
    /// </summary>
    bool _ignoreScrollbarEvents;

    [SerializeField]
    UILabel _textLabel;

    ScrollablePopupListItem[] _uiItems = new ScrollablePopupListItem[0];

    List<string> _items = new List<string>();
    int _currentTopIdx = -1;

    internal event OnInitEventHandler OnInit;
    internal event OnSelectEventHandler OnSelect;

    /// <summary>
    /// Set when the dropdown opens. The next Update turns it into _handleAllEvents and makes this
    /// object NGUI's generic and fall-through handler, and the next OnClick removes it again.
    /// </summary>
    bool _enableHandleAllEvents;
    bool _handleAllEvents;
    
    public void Awake()
    {
        EventDelegate.Add(_scrollbar.onChange, HandleScrollbarChange);
    }

    public void Update()
    {
        CheckInit();

        if (_enableHandleAllEvents)
        {
            _enableHandleAllEvents = false;
            _handleAllEvents = true;
            SetClickHandlers(true);
        }
    }

    void CheckInit()
    {
        // OnInit fires at most once, from whichever of Update or SetSelection runs this first.
        if (!_doneInit)
        {
            _doneInit = true;

            if (OnInit != null)
                OnInit();
        }
    }

    /// <summary>
    /// Rows are destroyed along with the values; they only come back through GenerateUI.
    /// </summary>
    internal void Clear()
    {
        _items.Clear();

        ClearUI();
    }

    /// <summary>
    /// Adds no row and refreshes nothing; duplicates are kept, and every lookup by text finds the
    /// first copy.
    /// </summary>
    internal void AddItem(string item)
    {
        _items.Add(item);
    }

    /// <summary>
    /// -1 maps to an empty string; any other index outside the list throws from the List indexer.
    /// </summary>
    internal string GetValueAt(int index)
    {
        if (index == -1)
            return string.Empty;

        return _items[index];
    }

    internal int GetIndexOf(string item)
    {
        for (int i = 0; i < _items.Count; ++i)
        {
            var existing = _items[i];

            if (existing == item)
                return i;
        }

        return -1;
    }

    internal bool HasValue(string item)
    {
        return _items.Contains(item);
    }

    /// <summary>
    /// Moves the window just enough to show the item. Example with 20 items, 5 rows and top 3:
    /// index 10 gives top min(15, 10) = 10, index 18 gives top 15 showing items 15-19, and index 1
    /// gives top 1.
    /// </summary>
    internal void ScrollToIndex(int index)
    {
        if (index == -1)
            return;

        if (_items.Count <= _uiItems.Length)
            return;

        int indexInView = index - _currentTopIdx;

        // if it's already spatially in view, skip.
        if (indexInView > 0 && indexInView < _uiItems.Length)
            return;

        // If the item is before the current start, we want it to be the top item
        if (index < _currentTopIdx)
        {
            _currentTopIdx = Math.Max(0, index);

            RefreshUI();
            RefreshScrollbar();
        }
        else if (index > _currentTopIdx)
        {
            int maxTopIdx = GetMaxTopItem();
            _currentTopIdx = Math.Min(maxTopIdx, index);

            RefreshUI();
            RefreshScrollbar();
        }
    }

    /// <summary>
    /// SetSelection updates the label and scroll position without raising OnSelect, while
    /// SimulateSelect below does raise it.
    /// </summary>
    internal void SetSelection(string text)
    {
        CheckInit();

        SelectItem(text, false);
    }

    internal void SimulateSelect(int index)
    {
        string text = GetValueAt(index);
        SelectItem(text, true);
    }

    void SelectItem(string itemText, bool fireHandlers)
    {
        // Text not in the list gives -1: nothing scrolls, the label still shows the text, and
        // OnSelect receives an empty string and -1.
        int index = _items.IndexOf(itemText);
        ScrollToIndex(index);

        if (_textLabel != null)
            _textLabel.text = itemText;

        if (fireHandlers)
            FireOnSelect(index);
    }

    void FireOnSelect(int selectedIndex)
    {
        if (OnSelect != null)
        {
            if (selectedIndex == -1)
            {
                OnSelect(string.Empty, -1);
            }
            else
            {
                string item = _items[selectedIndex];
                OnSelect(item, selectedIndex);
            }
        }
    }

    void ClearUI()
    {
        for (int i = 0; i < _uiItems.Length; ++i)
        {
            var existing = _uiItems[i];
            existing.OnSelect -= HandleItemSelect;
            existing.OnMouseScroll -= HandleItemMouseScroll;
            Destroy(existing.gameObject);
        }

        _uiItems = new ScrollablePopupListItem[0];
    }

    internal void GenerateUI(int initSelectedIndex)
    {
        Transform contentRoot = _grid.transform;

        // Example: 12 items with a maximum of 5 give 5 rows, a visible scrollbar, a 150-unit
        // background and a 134-unit foreground.
        int itemCount = Mathf.Min(_items.Count, _maxItemsVisible);
        
        _uiItems = new ScrollablePopupListItem[itemCount];
        for (int i = 0; i < itemCount; ++i)
        {
            var uiObj = Instantiate(_itemTemplate, Vector3.zero, Quaternion.identity) as GameObject;

            // ReSharper disable once PossibleNullReferenceException
            var uiTransform = uiObj.transform;
            uiTransform.parent = contentRoot;
            uiTransform.localScale = Vector3.one;

            var uiItem = uiObj.GetComponent<ScrollablePopupListItem>();
            uiItem.OnSelect += HandleItemSelect;
            uiItem.OnMouseScroll += HandleItemMouseScroll;
            
            _uiItems[i] = uiItem;
        }

        _grid.repositionNow = true;

        _scrollbar.gameObject.SetActive(_items.Count > _uiItems.Length);
        _scrollbar.backgroundWidget.height = _uiItems.Length * 30;
        _scrollbar.foregroundWidget.height = _uiItems.Length * 30 - 16;

        _ignoreScrollbarEvents = true;
        _scrollbar.value = 0;
        _ignoreScrollbarEvents = false;

        if (itemCount == 0)
        {
            _currentTopIdx = -1;
            RefreshUI();
        }
        else
        {
            // The selected index becomes the top row, clamped so the window never runs past the
            // last item (with no selection, -1, the first row), and selecting it fires OnSelect.
            _currentTopIdx = Mathf.Clamp(initSelectedIndex, 0, GetMaxTopItem());
            RefreshUI();
            RefreshScrollbar();
            // Goes through HandleItemSelect, so the label changes and OnSelect fires on every
            // build that has rows; -1 reports an empty string and -1.
            string text = GetValueAt(initSelectedIndex);
            HandleItemSelect(text);
        }
    }

    void RefreshUI()
    {
        if (_currentTopIdx == -1)
            return;

        // Row i shows item top + i; rows past the end of the list keep their previous text.
        for (int i = 0; i < _uiItems.Length; ++i)
        {
            int idx = _currentTopIdx + i;

            if (idx >= _items.Count)
            {
                break;
            }

            var uiItem = _uiItems[i];
            string item = _items[idx];
            uiItem.Label.text = item;
        }
    }

    /// <summary>
    /// Maps the bar's 0-1 value onto a top index. For example, with 20 items and 5 rows, 0.5 gives
    /// floor(0.5 * 15) = 7; with exactly as many items as rows, the top is always 0.
    /// </summary>
    void HandleScrollbarChange()
    {
        if (_ignoreScrollbarEvents)
            return;

        // If there's fewer items than we're able to show at once, always set topIndex to [NONE]
        if (_items.Count < _uiItems.Length)
        {
            _currentTopIdx = -1;
        }
        else
        {
            int maxTopItem = GetMaxTopItem();

            float normalizedScroll = _scrollbar.value;
            _currentTopIdx = Mathf.FloorToInt(normalizedScroll * maxTopItem);
        }

        RefreshUI();
    }

    void HandleItemMouseScroll(float delta)
    {
        // Each wheel event moves the window by one item, clamped between 0 and GetMaxTopItem; a
        // positive delta moves toward the start.
        if (_items.Count == 0)
            return;

        // Scrolled up?
        if (delta > 0)
        {
            _currentTopIdx = Math.Max(0, _currentTopIdx - 1);

            RefreshUI();
            RefreshScrollbar();
        }
        // Scrolled down?
        else if (delta < 0)
        {
            int maxTopIdx = GetMaxTopItem();
            _currentTopIdx = Math.Min(maxTopIdx, _currentTopIdx + 1);

            RefreshUI();
            RefreshScrollbar();
        }
    }

    void RefreshScrollbar()
    {
        // Runs only when items outnumber rows, which also keeps maxTopIdx above zero for the
        // division; for example, top 7 of 15 gives about 0.467.
        if (_uiItems.Length >= _items.Count)
            return;

        _ignoreScrollbarEvents = true;
        int maxTopIdx = GetMaxTopItem();
        float newScroll = _currentTopIdx / (float)maxTopIdx;
        _scrollbar.value = newScroll;
        _ignoreScrollbarEvents = false;
    }

    int GetMaxTopItem()
    {
        return _items.Count - _uiItems.Length;
    }
    
    // Hooked up later from button
    #region NGUI Event Spawned
    public void OnClick()
    {
        // While this object is NGUI's generic handler, clicks on other objects also reach here, so
        // a click anywhere toggles the dropdown and then hands the handlers back.
        ToggleVisibility();

        if (_handleAllEvents)
        {
            _handleAllEvents = false;
            SetClickHandlers(false);
        }
    }

    void HandleItemSelect(string itemText)
    {
        SelectItem(itemText, true);
    }
    #endregion

    // No need to hook up: occurs when this GO is the "generic handler" for anything not directly tied to another GO
    void ToggleVisibility()
    {
        // Uses the content's own active flag, so each call opens a closed dropdown or closes an
        // open one.
        _content.gameObject.SetActive(!_content.gameObject.activeSelf);

        if (_content.gameObject.activeSelf)
        {
            _enableHandleAllEvents = true;
        }
    }

    /// <summary>
    /// Installs (true) or removes (false) this object as UICamera.genericEventHandler and
    /// fallThrough. Each slot changes only if it holds the expected previous value, null or this
    /// object; otherwise a warning is logged and another component's handler is left alone.
    /// </summary>
    void SetClickHandlers(bool setToThis)
    {
        GameObject assigned = setToThis ? gameObject : null;
        GameObject unassigned = setToThis ? null : gameObject;

        bool shouldProceedGeneric = true;
        if (UICamera.genericEventHandler != unassigned)
        {
            Debug.LogWarning("Non-matching generic event handler!");
            shouldProceedGeneric = false;
        }

        bool shouldProceedFallThrough = true;
        if (UICamera.fallThrough != unassigned)
        {
            Debug.LogWarning("Non-matching fall through!");
            shouldProceedFallThrough = false;
        }

        if (shouldProceedGeneric)
            UICamera.genericEventHandler = assigned;
        if (shouldProceedFallThrough)
            UICamera.fallThrough = assigned;
    }
}
