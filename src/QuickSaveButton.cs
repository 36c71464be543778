using UnityEngine;
using System.Collections;
using System.Xml.Serialization;
using System.Collections.Generic;
using System;
using System.IO;

/// <summary>
/// Writes every replacement of the active project into the root archives while showing a
/// progress bar.
/// </summary>
public class QuickSaveButton : MonoBehaviour
{
	public float ReplacementBarPercent = 0f;
	public float WriteBarPercent = 0f;
	public float ProgressUpdateFrequency = 0f;
	
	private float _lastProgressUpdate = 0f;
	private float _replacementPercent = 0f;
	private float _writePercent = 0f;
	
	private bool _writeError = false;
	
	internal void QuickSave()
	{
		// The save prompt comes first. Quick save proceeds whatever the answer.
		UnitySingleton<Workspace>.Instance.CheckForSavingCurrentElement(HandleSaveDialog, null);
	}

    void HandleSaveDialog(bool yesNo, object arg)
	{
		StartCoroutine(PerformSave());
	}
	
	IEnumerator PerformSave()
	{
		Debug.Log("Quick Saving..");
		
		// Set up the save files we will use for the process
		UnitySingleton<UserDataService>.Instance.PrepareActiveProjectForSaving();
		
		UnitySingleton<ProgressBar>.Instance.Show(Localization.Get("Progress_PreparingToSave"));
		
		_replacementPercent = 0f;
		_writePercent = 0f;
		_writeError = false;
		
		// Lets the progress bar draw before the long work starts.
		yield return new WaitForEndOfFrame();
		
		bool errorOccurred = false;
		
		float replacementsFound = 0;
		Dictionary<string, string> replacements = UnitySingleton<UserDataService>.Instance.GetAllReplacements();
		
		// The root archives dvdbnd0.. in the game data folder: four, or two on an unpatched game.
		for (int i = 0; i < UnitySingleton<Workspace>.Instance.RootArchiveNames.Length; i++)
		{
			string path = Path.Combine(Environment.Instance.DarkSoulsDataDir, string.Format("dvdbnd{0}", i));
			Bhd5 rootArchive = null;

			if (!Bhd5.FromFile(path, out rootArchive))
			{
				Debug.LogError("Unable to read existing archive!");
				errorOccurred = true;
				// Unreadable archives are skipped and the others are still written, which is why
				// the out-of-sync message is shown.
				continue;
			}
			
			foreach (KeyValuePair<string, string> kvp in replacements)
			{
				Bhd5_FileStreamEntry dsEntry = rootArchive.GetEntry(kvp.Key);
				if (dsEntry == null)
				{
					// Tries the plain name first, then the name with ".dcx".
					dsEntry = rootArchive.GetEntry(kvp.Key + ".dcx");
				}

				if (dsEntry == null)
				{
					continue;
				}
				
				replacementsFound++;
				// Named by the replaced path if that hashes to the entry (an unlisted entry's Name is its
				// decimal hash), else by the entry's name, with the user's file as the source.
				Bhd5_UserFileStreamEntry userEntry = new Bhd5_UserFileStreamEntry(dsEntry.Hash == kvp.Key.GetHash() ? kvp.Key : dsEntry.Name);
				
				userEntry.SourceFile = kvp.Value;
				
				rootArchive.Entries.Remove(dsEntry);
				rootArchive.Entries.Add(userEntry);
				
				Debug.Log(string.Format("Replacing {0} with {1}", kvp.Key, kvp.Value));
				
				// For example, the third of 4 replacements gives 3 / 4 = 0.75. The count runs
				// across all archives.
				float percent = replacementsFound / replacements.Count;
				YieldInstruction yr = ProgressBarOutput_Replacement(string.Format("Replacing {0}", kvp.Key), percent);
				if (yr != null)
				{
					yield return yr;
				}
			}
			
			// Waits for the archive write. The callback reports write progress and errors.
			yield return StartCoroutine(rootArchive.Serialize_Quick(path, this.ProgressBarOutput_Write));
		}

		if (errorOccurred || _writeError)
		{
			Messages.SendFeedback(Localization.Get("Feedback_Error_ArchivesOutOfSync"));
		}
		
		yield return new WaitForEndOfFrame();
		// Removes the files set up by PrepareActiveProjectForSaving.
		UnitySingleton<UserDataService>.Instance.CleanupTempSavingFiles();
		UnitySingleton<ProgressBar>.Instance.Hide();
		
		Debug.Log("Quick Save Complete");
	}
	
	private YieldInstruction ProgressBarOutput_Replacement(string message, float percent)
	{
		_replacementPercent = percent;
		
		// Redraws at most once per ProgressUpdateFrequency of real time. Returning null lets the
		// caller continue in the same frame.
		if (_lastProgressUpdate + ProgressUpdateFrequency < Time.realtimeSinceStartup)
		{
			SetupProgressbar(message);
			
			_lastProgressUpdate = Time.realtimeSinceStartup;
	        UnitySingleton<ProgressBar>.Instance.MyProgressBar.ForceUpdate();
			return new WaitForEndOfFrame();
		}
		return null;

	}
	
	private YieldInstruction ProgressBarOutput_Write(string message, float percent, bool error)
	{
		// One error marks the whole write as failed.
		_writeError |= error;
		
		_writePercent = percent;
		
		if (_lastProgressUpdate + ProgressUpdateFrequency < Time.realtimeSinceStartup)
		{
			SetupProgressbar(message);
			
			_lastProgressUpdate = Time.realtimeSinceStartup;
	        UnitySingleton<ProgressBar>.Instance.MyProgressBar.ForceUpdate();
			return new WaitForEndOfFrame();
		}
		return null;
	}
	
	private void SetupProgressbar(string message)
	{
		// Both bars add up to 1, so their weighted amounts are used
		float replacementPercent = _replacementPercent * ReplacementBarPercent;
		float writePercent = _writePercent * WriteBarPercent;
		
		UnitySingleton<ProgressBar>.Instance.ProgressLabel.text = message;
		// For example, weights 0.3 and 0.7 with replacement 1 and write 0.5 give 0.3 + 0.35 =
		// 0.65.
		UnitySingleton<ProgressBar>.Instance.MyProgressBar.value = replacementPercent + writePercent;
	}
}
