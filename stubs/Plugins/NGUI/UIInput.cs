// Stand-in for NGUI's UIInput: a text field shown through its label; the host sets value and calls Submit().
using System.Collections.Generic;
using UnityEngine;

public class UIInput : MonoBehaviour
{
    public static UIInput current;

    public UILabel label;
    public List<EventDelegate> onSubmit = new List<EventDelegate>();
    public List<EventDelegate> onChange = new List<EventDelegate>();
    [SerializeField] protected string mValue = "";
    protected string mDefaultText = "";
    bool mDoInit = true;

    void Init()
    {
        if (mDoInit && label != null)
        {
            mDoInit = false;
            mDefaultText = label.text;
        }
    }

    /// <summary>Placeholder the label shows while the value is empty.</summary>
    public string defaultText
    {
        get { Init(); return mDefaultText; }
        set { Init(); mDefaultText = value; UpdateLabel(); }
    }

    public string value
    {
        get { Init(); return mValue; }
        set
        {
            Init();
            if (value == null) value = "";
            if (mValue == value) return;
            mValue = value;
            UpdateLabel();
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }

    public void Start() { Init(); UpdateLabel(); }

    /// <summary>What pressing Enter does: fires onSubmit with current set to this input.</summary>
    public void Submit()
    {
        if (!enabled || !gameObject.activeInHierarchy || current != null) return;
        current = this;
        try { EventDelegate.Execute(onSubmit); }
        finally { current = null; }
    }

    public void UpdateLabel()
    {
        if (label == null) return;
        Init();
        label.text = string.IsNullOrEmpty(mValue) ? mDefaultText : mValue;
    }
}
