/*
 * Lets the user point the loaded weapon element at a different game file. A click opens the
 * element selection dialog for weapons. VerifyTarget rejects any file that already has a
 * replacement and reports which original holds it. HandleTargetSelect then moves the replacement
 * mapping to the chosen path, saves the project, updates the element's path and shows the file
 * name with its extensions stripped.
 */
using UnityEngine;
using System.IO;
using com.ootii.Messages;



public class ChangeTargetButton : MonoBehaviour
{
    public UILabel TargetLabel;
    public void OnClick()
    {
        if (UnitySingleton<Workspace>.Instance.LoadedElement is UserWeaponElement)
        {
            UnitySingleton<ElementSelect>.Instance.Show(HandleTargetSelect, VerifyTarget, ModalEntityListPopulator.ElementListType.Weapon, Localization.Get("ElementSelect_Message"), null);
        }
        else
        {
            Debug.LogWarning("Unsupported element type for editing");
        }
    }

    bool VerifyTarget(string selectedFilePath)
    {
        string existingOriginal;
        // A true result means the chosen file is already a replacement target; the out value names
        // its original for the feedback text.
        var dup = UnitySingleton<UserDataService>.Instance.TryGetReplacement(selectedFilePath, out existingOriginal);

        if (dup)
            Messages.SendFeedback(string.Format(Localization.Get("ElementSelect_ReplacementExists"), existingOriginal));

        return !dup;
    }

    void HandleTargetSelect(bool yesNo, string selectedFilePath, object arg)
    {
        if (yesNo)
        {
            // The mapping is moved away from the element's current FilePath, so this call must
            // come before FilePath is overwritten below.
            UnitySingleton<UserDataService>.Instance.ChangeReplacement(UnitySingleton<Workspace>.Instance.LoadedElement.FilePath, selectedFilePath);
            UnitySingleton<UserDataService>.Instance.SerializeActiveProject();

            UnitySingleton<Workspace>.Instance.LoadedElement.FilePath = selectedFilePath;

            string displayName = string.Empty;
            if (UnitySingleton<Workspace>.Instance.LoadedElement is UserWeaponElement)
            {
                displayName = Path.GetFileNameWithoutExtension(selectedFilePath);
                // A ".dcx" file loses two extensions and any other file loses one; for example
                // "w.partsbnd.dcx" becomes "w", while "w.partsbnd" becomes "w".
                if (Path.GetExtension(selectedFilePath).ToLower() == ".dcx")
                    displayName = Path.GetFileNameWithoutExtension(displayName);
            }
            else
                Debug.LogWarning("Unsupported element type for editing");

            TargetLabel.text = displayName;
        }
    }
}
