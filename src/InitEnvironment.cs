/*
 * Finds the game's data directory when the component is enabled. It tries sources in order: the
 * path saved in PlayerPrefs, Steam registry keys, a fixed list of Steam library folders, then a
 * fixed list of other install roots. It stops at the first directory whose required files exist.
 * If every source fails, it opens a folder browser; cancelling, or picking a folder without the
 * files, shows a localized error and quits after three seconds. On success it stores the path and
 * the patch flag in the Environment singleton, saves the path to PlayerPrefs and loads the
 * Workspace level.
 */
using Microsoft.Win32;

using System.Collections;
using System.IO;
using System.Collections.Generic;

using UnityEngine;

public class InitEnvironment : MonoBehaviour
{
	/// <summary>
	/// The guessed game paths end in this folder, and DirectoryOrSubContainsRequiredFiles also
	/// tries it as a subfolder of any candidate.
	/// </summary>
	private const string DataDir = "DATA";
	private const string SteamSubDir = "steamapps\\common\\";
	private const string SteamGameDir = @"Dark Souls Prepare to Die Edition\" + DataDir;
	private const string NonSteamGameDir1 = @"Dark Souls\" + DataDir;
	private const string NonSteamGameDir2 = @"NAMCO BANDAI Games\Dark Souls\" + DataDir;
	private const string PP_InstallDir = "DkSInstallDir";
	
	public UILabel ErrorMessageLabel;
	
	/// <summary>
	/// Paths relative to a candidate directory; when all of them exist, the directory counts as a
	/// patched install.
	/// </summary>
	public string[] RequiredFiles;
	/// <summary>
	/// Fallback file set, checked only when the patched set fails; when all of them exist, the
	/// directory counts as unpatched.
	/// </summary>
	public string[] RequiredFilesUnpatched;
	private float _quitMessageTimerStart;
	
	
	/// <summary>
	/// Tried in order, each combined with the steamapps\common subpath and the game folder.
	/// </summary>
	private readonly string[] SteamPaths = new string[]
	{
		@"C:\Program Files (x86)\Steam\",
		@"C:\Program Files\Steam\",
		@"C:\Games\Steam\",
		@"C:\Steam\",
		@"D:\Program Files (x86)\Steam\",
		@"D:\Program Files\Steam\",
		@"D:\Games\Steam\",
		@"D:\Steam\"
	};
	/// <summary>
	/// Tried in order, each with both non-Steam game subfolders, the first subfolder before the
	/// second.
	/// </summary>
	private readonly string[] HardPaths = new string[]
	{
		@"C:\Program Files (x86)\",
		@"C:\Program Files\",
		@"C:\Games\",
		@"C:\",
		@"D:\Program Files (x86)\",
		@"D:\Program Files\",
		@"D:\Games",
		@"D:\"
	};
	
	
	public void OnEnable()
	{
		var darkSoulsDataDir = string.Empty;
		// A saved path that no longer holds the required files is cleared, so the search below
		// runs again.
		darkSoulsDataDir = PlayerPrefs.GetString(PP_InstallDir);
		
		bool isUnpatched;
		if (string.IsNullOrEmpty(DirectoryContainsRequiredFiles(darkSoulsDataDir, out isUnpatched)))
			darkSoulsDataDir = string.Empty;
		
		
		//Find DSPTDE by way of Steam registry
		try
		{
			// The first non-empty of three registry values is used: the current-user Steam path,
			// the machine-wide install path, then the uninstall entry's location.
			if (darkSoulsDataDir == string.Empty)
			{
				var steamPath = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", string.Empty);
				if (steamPath == string.Empty)
					steamPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Valve\Steam", "InstallPath", string.Empty);
				if (steamPath == string.Empty)
					steamPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 211420", "InstallLocation", string.Empty);
				darkSoulsDataDir = DirectoryOrSubContainsRequiredFiles(steamPath, out isUnpatched);
			}
		}
		catch
		{
			// Any registry or path failure leaves the directory empty, so the guess loops below
			// still run.
			darkSoulsDataDir = string.Empty;
		}
		
		//Find DSPTDE by way of best guesses
		var dspDataDirSteam = Path.Combine(SteamSubDir, SteamGameDir);
		// Each guess loop tests a path only while nothing has been found and breaks once a result
		// exists, so earlier sources win.
		for (int i = 0; i < SteamPaths.Length; i++)
		{
			if (darkSoulsDataDir == string.Empty)
			{
				if (Directory.Exists(SteamPaths[i]))
					darkSoulsDataDir = DirectoryOrSubContainsRequiredFiles(Path.Combine(SteamPaths[i], dspDataDirSteam), out isUnpatched);
			}
			else
			{
				break;
			}
		}
		
		for (int i = 0; i < HardPaths.Length; i++)
		{
			if (darkSoulsDataDir == string.Empty)
			{
				if (Directory.Exists(HardPaths[i]))
				{
					darkSoulsDataDir = DirectoryOrSubContainsRequiredFiles(Path.Combine(HardPaths[i], NonSteamGameDir1), out isUnpatched);
					if (darkSoulsDataDir == string.Empty)
						darkSoulsDataDir = DirectoryOrSubContainsRequiredFiles(Path.Combine(HardPaths[i], NonSteamGameDir2), out isUnpatched);
				}
			}
			else
			{
				break;
			}
		}
		
		
		if (darkSoulsDataDir == string.Empty)
		{
			// The browser starts at the C drive; its cancel callback leads to quitting, and a
			// chosen folder goes to FolderSelected.
			FileBrowser.Instance.SetPath(@"C:\");
			FileBrowser.Instance.SendWindowCancelMessage(BrowserWindowCancelled);
			FileBrowser.Instance.OpenFolderWindow(false, FolderSelected);
			FileBrowser.Instance.SetWindowTitle("Select Dark Souls Install Directory");
		}
		else
		{
			Debug.Log(string.Format("Auto-detected install dir: {0}", darkSoulsDataDir));
			SetDirectoryNameAndProceed(darkSoulsDataDir, isUnpatched);
		}
	}
	
	private void BrowserWindowCancelled()
	{
		// Stops further cancel notifications before the quit sequence starts.
		FileBrowser.Instance.DontSendWindowCancelMessage();
		QuitError_InstallDirNotFound();
	}
	
	private void FolderSelected(string pathToFolder)
	{
		Debug.Log(string.Format("User selected install dir: {0}", pathToFolder));
		
		bool isUnpatched;
		var darkSoulsDataDir = DirectoryOrSubContainsRequiredFiles(pathToFolder, out isUnpatched);
		if (! string.IsNullOrEmpty(darkSoulsDataDir))
		{
			SetDirectoryNameAndProceed(darkSoulsDataDir, isUnpatched);
		}
		else
		{
			QuitError_InstallDirNotFound();
		}
	}
	
	/// <summary>
	/// Returns the path itself when it qualifies, else path\DATA when that qualifies, else empty;
	/// isUnpatched comes from the last check made.
	/// </summary>
	private string DirectoryOrSubContainsRequiredFiles(string path, out bool isUnpatched)
	{
		var success = DirectoryContainsRequiredFiles(path, out isUnpatched);
		if (! string.IsNullOrEmpty(success))
			return success;
		
		success = DirectoryContainsRequiredFiles(Path.Combine(path, DataDir), out isUnpatched);
		if (! string.IsNullOrEmpty(success))
			return success;
		
		return string.Empty;
	}
	
	/// <summary>
	/// Returns the path with isUnpatched false when every RequiredFiles entry exists. Failing that,
	/// it returns the path with isUnpatched true when every RequiredFilesUnpatched entry exists.
	/// Otherwise it returns empty with isUnpatched false. Each scan stops at the first missing
	/// file.
	/// </summary>
	private string DirectoryContainsRequiredFiles(string path, out bool isUnpatched)
	{
		bool unpatched = false;
		
		string success = path;
		for (int i = 0; i < RequiredFiles.Length; i++)
		{
			string file = RequiredFiles[i];
			if (! File.Exists(Path.Combine(path, file)))
			{
				success = string.Empty;
				break;
			}
		}
		
		if (string.IsNullOrEmpty(success))
		{
			var isUnpatchedSuccess = true;
			success = path;
			for (int i = 0; i < RequiredFilesUnpatched.Length; i++)
			{
				string file = RequiredFilesUnpatched[i];
				if (! File.Exists(Path.Combine(path, file)))
				{
					success = string.Empty;
					isUnpatchedSuccess = false;
					break;
				}
			}
			unpatched = isUnpatchedSuccess;
		}
		
		isUnpatched = unpatched;
		return success;
	}
	
	private void QuitError_InstallDirNotFound()
	{
		StartCoroutine(QuitWithError(Localization.Get("QuitError_InstallDirNotFound")));
	}
	
	private IEnumerator QuitWithError(string message)
	{
		if (ErrorMessageLabel != null)
			ErrorMessageLabel.text = message;
		Debug.LogError(message);
		
		// realtimeSinceStartup keeps the three-second delay independent of timeScale; the
		// coroutine yields once per frame until the delay has passed.
		_quitMessageTimerStart = Time.realtimeSinceStartup;
		while (Time.realtimeSinceStartup - _quitMessageTimerStart < 3f)
			yield return null;
		
		Application.Quit();
	}
	
	private void SetDirectoryNameAndProceed(string confirmedPath, bool isUnpatched)
	{
		Debug.Log(isUnpatched ? "Using unpatched version" : "Using patched version");
		Environment.Instance.DarkSoulsDataDir = confirmedPath;
		Environment.Instance.DarkSoulsUnpatched = isUnpatched;
		// Saving the confirmed path lets the next launch accept it at the first check, without
		// searching.
		PlayerPrefs.SetString(PP_InstallDir, Environment.Instance.DarkSoulsDataDir);
		
		// Workspace loads additively, so this scene's objects stay loaded alongside it.
		Application.LoadLevelAdditiveAsync("Workspace");
	}
}
