// Stand-in for NGUI's UIProgressBar, UISlider and UIScrollBar: a 0..1 value that fires onChange when it changes.
using System.Collections.Generic;
using UnityEngine;

public class UIProgressBar : MonoBehaviour
{
    public static UIProgressBar current;

    public List<EventDelegate> onChange = new List<EventDelegate>();
    [SerializeField] protected UIWidget mBG;
    [SerializeField] protected UIWidget mFG;
    [SerializeField] protected float mValue = 1f;

    public UIWidget backgroundWidget { get { return mBG; } set { mBG = value; } }
    public UIWidget foregroundWidget { get { return mFG; } set { mFG = value; } }

    public float value
    {
        get { return mValue; }
        set
        {
            float val = Mathf.Clamp01(value);
            if (mValue == val) return;
            mValue = val;
            // As NGUI does, only an active bar announces the change; it announces its value again on Start.
            if (current == null && enabled && gameObject.activeInHierarchy) Notify();
        }
    }

    // Nothing is drawn, so there is no foreground to update.
    public void ForceUpdate() { }

    void Notify()
    {
        current = this;
        try { EventDelegate.Execute(onChange); }
        finally { current = null; }
    }

    public void Start() { if (current == null) Notify(); }
}

public class UISlider : UIProgressBar
{
}

public class UIScrollBar : UISlider
{
}
