/*
 * Shows or hides a progress bar overlay. Show and Hide both reset the bar to 0, and Hide also
 * clears the label text.
 */
using UnityEngine;

public class ProgressBar : UnitySingleton<ProgressBar> {
    public GameObject RootOfProgressBar;
    public UILabel ProgressLabel;
    public UIProgressBar MyProgressBar;

    internal void Show(string text) {
        RootOfProgressBar.SetActive(true);
        ProgressLabel.text = text;
        MyProgressBar.value = 0;
    }

    internal void Hide() {
        RootOfProgressBar.SetActive(false);
        ProgressLabel.text = string.Empty;
        MyProgressBar.value = 0;
    }
}
