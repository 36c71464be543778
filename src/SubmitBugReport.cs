/*
 * Posts the bug report form to _url from a coroutine, optionally attaching the player log, and
 * reports the result as feedback. The listed colliders are disabled while the request is in flight
 * and re-enabled when it returns, whatever the outcome.
 */
using UnityEngine;
using System.Collections;
using System;
using System.IO;
using System.Reflection;

public class SubmitBugReport : MonoBehaviour
{
    [SerializeField] private string _url;
	
	[SerializeField] private ReportBugButton _reportBugButton;
	[SerializeField] private UIInput _attemptingInput;
	[SerializeField] private UIInput _expectedInput;
	[SerializeField] private UIInput _actuallyInput;
	[SerializeField] private UIToggle _includeLogToggle;
	[SerializeField] private BoxCollider[] _colliders;
    
    public void OnClick()
	{
		StartCoroutine(SendReport());
	}
	
	private IEnumerator SendReport()
	{
		Debug.Log("Sending Bug Report");
		Messages.SendFeedback(Localization.Get("Feedback_SendingBugReport"));
		
		for (int i = 0; i < _colliders.Length; i++)
		{
			_colliders[i].enabled = false;
		}
		
		string log = string.Empty;
		if (_includeLogToggle.value)
		{
			Debug.Log("Including Log");
			string dllPath = Assembly.GetExecutingAssembly().Location;
			// Climbs three directories from the assembly: .../Game/DSMODT_Data/Managed/X.dll
			// yields .../Game, and the log path becomes .../Game/DSMODT_Data/output_log.txt.
			string exePath = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(dllPath)));
			string logPath = exePath + string.Format("{0}DSMODT_Data{0}output_log.txt", Path.DirectorySeparatorChar);
			try
			{
				// Unity writes with FileShare.ReadWrite as well in its own Writer
				if (File.Exists(logPath))
				{
					// Opened with FileShare.ReadWrite so reading works while the file is still
					// open for writing.
					using (StreamReader reader = new StreamReader(File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
					{
						log = reader.ReadToEnd();
						
						if (!string.IsNullOrEmpty(log))
						{
							Debug.Log("Log Found");
						}
					}
				}
				else
				{
					Debug.Log("Log file not found");
				}
			}
			catch (Exception ex)
			{
				Debug.Log(string.Format("Exception opening log: {0}\n{1}", ex.Message, ex.StackTrace));
				log = string.Format("Exception opening log: {0}\n{1}", ex.Message, ex.StackTrace);
			}
		}
		
		// The server receives the fields at, ex, ac, vr and lg; the log field is empty when not
		// included.
		WWWForm form = new WWWForm();
		form.AddField("at", _attemptingInput.value);
		form.AddField("ex", _expectedInput.value);
		form.AddField("ac", _actuallyInput.value);
		form.AddField("vr", FindObjectOfType<VersionCheck>().CurrentVersion);
		form.AddField("lg", log);
		WWW www = new WWW(_url, form);
		// Yielding the WWW object resumes the coroutine once the request completes.
		yield return www;
		
		for (int i = 0; i < _colliders.Length; i++)
		{
			_colliders[i].enabled = true;
		}
		
		// A transport error is checked first. A response body of exactly "0" counts as a server
		// failure. Only success closes the form, so on failure the inputs stay for another try.
		if (!string.IsNullOrEmpty(www.error))
		{
			Debug.LogError(string.Format("Unable to send bug report\nReason: {0}\nAttempting: {1}\n\nExpected: {2}\n\nActually: {3}\n\n",
				www.error, _attemptingInput.value, _expectedInput.value, _actuallyInput.value));
			Messages.SendFeedback(string.Format(Localization.Get("Feedback_ErrorSendingBugReport"), www.error));
		}
		else if (www.text == "0")
		{
			Debug.LogError("Internal error reported back from the server");
			Messages.SendFeedback(string.Format(Localization.Get("Feedback_ErrorSendingBugReport"), "Internal Error"));
		}
		else
		{
			Debug.Log("Bug Report Success!");
			_reportBugButton.HideForm();
			Messages.SendFeedback(Localization.Get("Feedback_Done"));
		}
	}
}
