/*
 * Fills the edit info labels with the element's display name and its file name with extensions
 * removed.
 */
using UnityEngine;
using System.IO;

public class EditingInfoPanel : MonoBehaviour
{
    public UILabel IdentifierLabel;
    public UILabel TargetLabel;

    internal void Hydrate(Element element)
    {
        IdentifierLabel.text = element.DisplayName;

        string Ipath = element.FilePath;
        // A ".dcx" path is stripped twice (here and below), so "w.partsbnd.dcx" shows as "w".
        if (Path.GetExtension(Ipath).ToLower() == ".dcx")
            Ipath = Path.GetFileNameWithoutExtension(Ipath);

        Ipath = Path.GetFileNameWithoutExtension(Ipath);

        TargetLabel.text = Ipath;
    }

}
