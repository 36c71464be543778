using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using com.ootii.Messages;

/// <summary>
/// Rebuilds each root archive with the user's replacement files and writes it into the game data
/// directory, driving the progress bar as it goes.
/// </summary>
public class SaveButton : MonoBehaviour
{
    // how much of the progress bar should be used for reporting replacement errors
    public float ReplacementBarPercent;
    // how much of the progress bar should be used for reporting file write progress
    public float WriteBarPercent;

    // how frequently the UITextureProgressBar should be updated
    // otherwise it can get spammed when compressing 
    public float ProgressUpdateFrequency;
    /// <summary>
    /// Shared throttle for both progress callbacks, measured in realtimeSinceStartup seconds.
    /// </summary>
    float _lastProgressUpdate;
    
    float _replacementPercent;
    float _writePercent;
    /// <summary>
    /// Reset at the start of each save.
    /// </summary>
    bool _writeError; // if any write operations failed

    internal void Save()
    {
        // checks whether user would like to save
        UnitySingleton<Workspace>.Instance.CheckForSavingCurrentElement(HandleSaveDialog, null);
    }

    /// <summary>
    /// Saving starts whatever the yes/no answer was.
    /// </summary>
    void HandleSaveDialog(bool yesNo, object arg)
    {
        StartCoroutine(PerformSave());
    }

    /// <summary>
    /// Runs as a coroutine so the bar can redraw between steps. For each root archive it copies the
    /// entries, swaps in the replacements and serializes the result.
    /// </summary>
    IEnumerator PerformSave()
    {
        Debug.Log("Saving..");

        // flush uncommitted changes to hdd
        UnitySingleton<UserDataService>.Instance.PrepareActiveProjectForSaving();

        UnitySingleton<ProgressBar>.Instance.Show(Localization.Get("Progress_PreparingToSave"));

        _replacementPercent = 0;
        _writePercent = 0;
        _writeError = false;

        // allow progressbar to be seen
        yield return new WaitForEndOfFrame();

        // Kept as a float so replacementsFound / replacements.Count is not integer division.
        float replacementsFound = 0; // we'll report how many are found that match files in the root archives
        var replacements = UnitySingleton<UserDataService>.Instance.GetAllReplacements();

        // do each root archive
        for (int i = 0; i < UnitySingleton<Workspace>.Instance.RootArchives.Length; i++)
        {
            var rootArchive = UnitySingleton<Workspace>.Instance.RootArchives[i];

            var newRootArchive = new Bhd5();
            // we don't want to add the original ones into the newRootArchive structure, since they'll get multipled
            // so we manually copy over

            // be sure to do a true copy, since both the orig and new don't contain the modified returned data
            for (int j = 0; j < rootArchive.Entries.Count; j++)
            {
                var entry = rootArchive.Entries[j];
                newRootArchive.Entries.Add(entry);
            }

            // then we want to replace any cached records with the live records
            foreach (var kvp in replacements)
            {
                // try two filepaths. One to see if its a dds file
                Bhd5_FileStreamEntry dsEntry = newRootArchive.GetEntry(kvp.Key);

                // but also try to find one that ends in .dds.dcx (since that's how some are stored)
                if (dsEntry == null)
                    dsEntry = newRootArchive.GetEntry(kvp.Key + ".dcx");

                // some texture replacements we handle may not be in this archive, so just skip it
                if (dsEntry == null)
                    continue;


                replacementsFound++;

                Bhd5_UserFileStreamEntry userEntry = new Bhd5_UserFileStreamEntry(dsEntry.Hash == kvp.Key.GetHash() ? kvp.Key : dsEntry.Name);
                userEntry.SourceFile = kvp.Value;

                // remove the ones you're replacing, replace them with the user file
                newRootArchive.Entries.Remove(dsEntry);

                newRootArchive.Entries.Add(userEntry);


                Debug.Log(string.Format("Replacing {0} with {1}", kvp.Key, kvp.Value));

                // Counted across all archives, so for example 3 replacements found out of 4 gives
                // 0.75.
                float percent = replacementsFound / replacements.Count;

                var result = ProgressBarOutput_Replacement(string.Format("Replacing {0}", kvp.Key), percent);
                if (result != null)
                    yield return result;
            }

            // write root archive out
            // this will result in a corresponding bdt being written out as well
            string dvdbnd = string.Format("dvdbnd{0}", i);
            string path = Path.Combine(Environment.Instance.DarkSoulsDataDir, dvdbnd);

            yield return StartCoroutine(newRootArchive.Serialize(path, ProgressBarOutput_Write));

        }

        // allow progressbar to state completed
        yield return new WaitForEndOfFrame();


        UnitySingleton<UserDataService>.Instance.CleanupTempSavingFiles();

        UnitySingleton<ProgressBar>.Instance.Hide();

        if (_writeError)
            Messages.SendFeedback(Localization.Get("Feedback_Error_ArchivesOutOfSync"));

        Debug.Log("Save Complete");
    }

    /// <summary>
    /// Updates the replacement fraction every call, but only redraws and asks the coroutine to wait
    /// a frame when the throttle interval has passed; otherwise it returns null and the loop does
    /// not yield.
    /// </summary>
    private YieldInstruction ProgressBarOutput_Replacement(string message, float percent)
    {
        _replacementPercent = percent;

        if (_lastProgressUpdate + ProgressUpdateFrequency < Time.realtimeSinceStartup)
        {
            SetupProgressbar(message);
            _lastProgressUpdate = Time.realtimeSinceStartup;

            // forces the change to take place now
            UnitySingleton<ProgressBar>.Instance.MyProgressBar.ForceUpdate();

            return new WaitForEndOfFrame();
        }

        return null;
    }

    private YieldInstruction ProgressBarOutput_Write(string message, float percent, bool error)
    {
        // Once an error has been seen, the flag stays set for later calls.
        _writeError |= error;
        _writePercent = percent;

        if (_lastProgressUpdate + ProgressUpdateFrequency < Time.realtimeSinceStartup)
        {
            SetupProgressbar(message);
            _lastProgressUpdate = Time.realtimeSinceStartup;

            // forces the change to take place now
            UnitySingleton<ProgressBar>.Instance.MyProgressBar.ForceUpdate();

            return new WaitForEndOfFrame();
        }

        return null;
    }

    /// <summary>
    /// The bar value is the weighted sum of the two phases. ReplacementBarPercent and
    /// WriteBarPercent should add up to 1 so a full save reaches a full bar.
    /// </summary>
    private void SetupProgressbar(string message)
    {
        float progressPercent = _replacementPercent * ReplacementBarPercent;
        float writePercent = _writePercent * WriteBarPercent;

        UnitySingleton<ProgressBar>.Instance.ProgressLabel.text = message;
        UnitySingleton<ProgressBar>.Instance.MyProgressBar.value = progressPercent + writePercent;
    }
}
