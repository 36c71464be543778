/*
 * Logs, sends feedback, then asks the operating system shell to open the Steam URL that starts the
 * game.
 */
using UnityEngine;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

public class LaunchGameButton : MonoBehaviour
{
	internal void Launch()
	{
		Debug.Log("Launching Dark Souls");
		Messages.SendFeedback("Starting Dark Souls..");
		
		Process.Start(new ProcessStartInfo("steam://rungameid/211420") { UseShellExecute = true });
	}
}
