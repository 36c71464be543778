// Stand-in for NGUI's UILocalize: puts the localized text of its key (or of the label's own text) on the label.
using UnityEngine;

public class UILocalize : MonoBehaviour
{
    public string key;
    bool mStarted;

    public void OnEnable()
    {
        Localization.onLocalize += OnLocalize;
        if (mStarted) OnLocalize();
    }

    public void OnDisable() { Localization.onLocalize -= OnLocalize; }

    public void Start()
    {
        mStarted = true;
        OnLocalize();
    }

    public void OnLocalize()
    {
        UILabel label = GetComponent<UILabel>();
        if (label == null) return;
        if (string.IsNullOrEmpty(key)) key = label.text;
        if (!string.IsNullOrEmpty(key)) label.text = Localization.Get(key);
    }
}
