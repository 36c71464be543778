/*
 * In Awake, fills InfoLabel by formatting Format with the version checker's current version as
 * {0}.
 */
using UnityEngine;

public class SetInfoLabel : MonoBehaviour
{
    public VersionCheck VersionChecker;
    
    // attach
    public UILabel InfoLabel;
    public string Format;
    
    public void Awake()
    {
        InfoLabel.text = string.Format(Format, VersionChecker.CurrentVersion);
    }
}
