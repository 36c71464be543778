/*
 * Switches the active Localization language and broadcasts LanguageSet. Also looks up a key's text
 * in a named language.
 */
using UnityEngine;
using com.ootii.Messages;

public static class LanguageManager {
	public static bool IsLocalizing { get; private set; }

	public static void SetLanguage(string languageName) {
		Debug.Log(string.Format("Setting language to {0}", languageName));
		// IsLocalizing is true only while Localization.language is being assigned.
		IsLocalizing = true;
		Localization.language = languageName;
		IsLocalizing = false;
		MessageDispatcher.SendMessage("LanguageSet");
	}

	public static string GetFor(string lookupKey, string language) {
		// The KEY row lists language names, and its index picks the column in every other row. For
		// example, if KEY is [English, Japanese], Japanese gives index 1.
		string[] languages = Localization.dictionary["KEY"];
		int idx = System.Array.IndexOf(languages, language);
		if (idx == -1) {
			Debug.LogError(string.Format("Invalid language \"{0}\" requested for key \"{1}\"", language, lookupKey));
			return string.Empty;
		}
		string[] translations = Localization.dictionary[lookupKey];
		return translations[idx];
	}
}
