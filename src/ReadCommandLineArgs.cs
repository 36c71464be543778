/*
 * Reads a language choice from the process command line in Awake and stores the matching language
 * name in Parameters under LanguageParam.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ReadCommandLineArgs : MonoBehaviour
{
    // See Localization class
    internal const string LanguageParam = "Language";

    internal Dictionary<string, object> Parameters = new Dictionary<string, object>();

    public void Awake()
    {
        string languageData = "english";
        string[] args = System.Environment.GetCommandLineArgs();

        for (int i = 0; i < args.Length; ++i) 
        {
            // Only the first "-lang" that has a value after it counts, and both are compared in
            // lower case.
            if (args[i].ToLower() == "-lang" && i + 1 < args.Length)
            {
                languageData = args[i + 1].ToLower();
                break;
            }
        }

        // Any other value, including the default "english", adds no entry.
        switch (languageData)
        {
        case "jp":
            Parameters[LanguageParam] = "日本語";
            break;

        case "en":
            Parameters[LanguageParam] = "English";
            break;
        }
    }
}
