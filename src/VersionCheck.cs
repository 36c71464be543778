/*
 * Checks for updates as a staged state machine polled from Update. The version request starts in
 * Awake. Any text mismatch marks the build outdated and starts the changelog and update-location
 * requests. The changelog is shown when it arrives, and the update location brings up a yes/no
 * prompt. Yes downloads the file with a progress bar, saves it to the temp folder under a free
 * name and opens Explorer on it. Errors, exceptions, a matching version or a No answer lead to
 * Finish, which hands control to the next component.
 */
using UnityEngine;

using System;
using System.Diagnostics;
using System.IO;
using Debug = UnityEngine.Debug;

public class VersionCheck : MonoBehaviour
{
	public string CurrentVersion;
	public string VersionUrl;
	public string ChangelogUrl;
	public string UpdateLocationUrl;
	
	public GameObject[] ShowForChangelog;
	public UILabel Changelog;
	
	public GameObject[] DisableOnComplete;
	public MonoBehaviour EnableOnComplete;
	
	public UIProgressBar LoadingBar;
	public GameObject[] ShowOnDownloadComplete;
	
	/// <summary>
	/// Set only when the server version text differs from CurrentVersion.
	/// </summary>
	internal bool IsOutdated;
	
	private bool _versionDone;
	private WWW _version;
	private bool _changelogDone;
	private WWW _changelog;
	private bool _updateLocationDone;
	private WWW _updateLocation;
	private bool _updateFileDone;
	private WWW _updateFile;
	
	
	public void Awake()
	{
		try
		{
			// If creating the request throws, Finish disables this component at once, so Update
			// never polls the null request.
			_version = new WWW(VersionUrl);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			Finish();
		}
	}
	
	public void Update()
	{
		try
		{
			
			// Checked every frame outside the stage chain below; the Done flag makes the label and
			// objects update once, and only on success.
			if (! _changelogDone && _changelog != null && _changelog.isDone)
			{
				_changelogDone = true;
				if (string.IsNullOrEmpty(_changelog.error))
				{
					var text = _changelog.text;
					Changelog.text = text;
					
					for (int i = 0; i < ShowForChangelog.Length; i++)
						ShowForChangelog[i].SetActive(true);
				}
				else
				{
					Debug.LogWarning("Unable to retrieve changelog");
				}
			}
			
			
			// Stages advance through this else-if chain, so at most one stage handles a finished
			// request per frame, version first.
			if (! _versionDone && _version.isDone)
			{
				_versionDone = true;
				Debug.Log(string.Format("Local Version {0}", CurrentVersion));
				if (string.IsNullOrEmpty(_version.error))
				{
					var text = _version.text;
					Debug.Log(string.Format("Server Version: {0}", text));
					// The comparison is an exact string match, so any difference in the server
					// text, whitespace included, counts as outdated.
					if (text != CurrentVersion)
					{
						IsOutdated = true;
						_changelog = new WWW(ChangelogUrl);
						_updateLocation = new WWW(UpdateLocationUrl);
					}
					else
					{
						Finish();
					}
				}
				else
				{
					Debug.LogWarning("Cannot query server version");
					Finish();
				}
			}
			else if (! _updateLocationDone && _updateLocation != null && _updateLocation.isDone)
			{
				_updateLocationDone = true;
				if (string.IsNullOrEmpty(_updateLocation.error))
				{
					var text = _updateLocation.text;
					
					Debug.Log(string.Format("Update Location: {0}", text));
					// The prompt appears once; its answer either starts the download or calls
					// Finish.
					YesNo.Instance.Show(
						title: Localization.Get("Update_UpdateDetectedTitle"),
						message: Localization.Get("Update_UpdateDetectedMessage"),
						callback: (yes, arg) => { if (yes) HandleUpdateYes(); else HandleUpdateNo(); });
				}
				else
				{
					Debug.LogWarning("DSMODT out of date, but cannot query update location");
					Finish();
				}
			}
			else if (! _updateFileDone && _updateFile != null)
			{
				// Progress is copied to the bar every frame until the request is done.
				if (! _updateFile.isDone)
				{
					LoadingBar.value = _updateFile.progress;
				}
				else
				{
					_updateFileDone = true;
					
					if (string.IsNullOrEmpty(_updateFile.error))
					{
						var fileName = Path.GetFileName(_updateLocation.text);
						var filePath = Path.Combine(Path.GetTempPath(), fileName);
						var baseName = WWW.UnEscapeURL(Path.GetFileNameWithoutExtension(fileName));
						var ext = Path.GetExtension(fileName);
						int i = 1;
						// Picks the first free temp name, so if update.zip exists, update(1).zip
						// and then update(2).zip are tried.
						while (File.Exists(filePath))
						{
							filePath = Path.Combine(Path.GetTempPath(), baseName + "(" + i + ")" + ext);
							i++;
						}
						
						// CreateNew throws if the file exists; the loop above avoids that, and any
						// throw is caught below and leads to Finish.
						using (var s = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write))
							s.Write(_updateFile.bytes, 0, _updateFile.bytes.Length);
						// Explorer opens with the file selected and the completion objects appear;
						// Finish is not called on this path.
						Process.Start("explorer.exe", "/select," + filePath);
						DownloadComplete();
					}
					else
					{
						// On a download error, dismissing the dialog calls Finish.
						Dialog.Instance.Show(
							title: Localization.Get("Update_UpdateErrorTitle"),
							message: Localization.Get("Update_UpdateErrorMessage"),
							callback: arg => HandleDownloadFailedOk());
					}
				}
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			Finish();
		}
	}
	
	private void HandleUpdateYes()
	{
		Debug.Log(string.Format("Downloading update from {0}", _updateLocation.text));
		
		LoadingBar.gameObject.SetActive(true);
		// The location text is escaped, for example turning spaces into %20, before it is
		// requested.
		var locationEscaped = Uri.EscapeUriString(_updateLocation.text);
		_updateFile = new WWW(locationEscaped);
	}
	
	private void HandleUpdateNo()
	{
		Finish();
	}
	
	private void HandleDownloadFailedOk()
	{
		Finish();
	}
	
	private void DownloadComplete()
	{
		for (int i = 0; i < ShowOnDownloadComplete.Length; i++)
			ShowOnDownloadComplete[i].SetActive(true);
	}
	
	/// <summary>
	/// Hides the listed objects, disables this component so Update stops polling, then enables the
	/// next component.
	/// </summary>
	internal void Finish()
	{
		for (int i = 0; i < DisableOnComplete.Length; i++)
			DisableOnComplete[i].SetActive(false);
		this.enabled = false;
		EnableOnComplete.enabled = true;
	}
}
