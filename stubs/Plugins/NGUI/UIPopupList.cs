// Stand-in for NGUI's UIPopupList: a list of items and the selected one; setting value fires onChange.
// Clicking it opens nothing: the host selects an item by setting value.
using System.Collections.Generic;
using UnityEngine;

public class UIPopupList : MonoBehaviour
{
    public static UIPopupList current;

    public List<string> items = new List<string>();
    public List<EventDelegate> onChange = new List<EventDelegate>();
    [SerializeField] string mSelectedItem;
    bool mExecuting;

    public string value
    {
        get { return mSelectedItem; }
        set
        {
            mSelectedItem = value;
            if (mSelectedItem != null) TriggerCallbacks();
        }
    }

    protected void TriggerCallbacks()
    {
        if (mExecuting) return;
        mExecuting = true;
        UIPopupList old = current;
        current = this;
        try { EventDelegate.Execute(onChange); }
        finally { current = old; mExecuting = false; }
    }

    /// <summary>As NGUI does, the first item is chosen when none is, and the selection is announced.</summary>
    public void Start()
    {
        if (string.IsNullOrEmpty(mSelectedItem))
        {
            if (items.Count > 0) value = items[0];
        }
        else
        {
            string s = mSelectedItem;
            mSelectedItem = null;
            value = s;
        }
    }
}
