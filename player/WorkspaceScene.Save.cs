using UnityEngine;

internal static partial class WorkspaceScene
{
    /// <summary>
    /// Writing into the game (J17, J18, J19): the corner menu's Save, Quick Save, Restore and Launch,
    /// each on its own object under the corner box. The savers give a fifth of the scene's progress
    /// bar to finding replacements and the rest to writing, redrawn at most every 0.1 s.
    /// </summary>
    static void BuildSave(GameObject box)
    {
        var save = Ui.Add<SaveButton>(box, "Save");
        save.ReplacementBarPercent = 0.2f;
        save.WriteBarPercent = 0.8f;
        save.ProgressUpdateFrequency = 0.1f;
        var quick = Ui.Add<QuickSaveButton>(box, "QuickSave");
        quick.ReplacementBarPercent = 0.2f;
        quick.WriteBarPercent = 0.8f;
        quick.ProgressUpdateFrequency = 0.1f;
        Corner.Save = save;
        Corner.QuickSave = quick;
        Corner.Restore = Ui.Add<RestoreRootArchivesButton>(box, "Restore");
        Corner.Launch = Ui.Add<LaunchGameButton>(box, "Launch");
    }
}
