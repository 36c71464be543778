// Stand-in for NGUI's Localization: reads Resources/Localization.csv (first row `KEY,<language>...`),
// selects a language and returns the key itself for a missing key.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class Localization
{
    public delegate void OnLocalizeNotification();
    public static OnLocalizeNotification onLocalize;

    static Dictionary<string, string[]> mDictionary;
    static string[] mLanguages;
    static string mLanguage;
    static int mLanguageIndex = -1;

    public static Dictionary<string, string[]> dictionary { get { if (mDictionary == null) Load(); return mDictionary; } }

    /// <summary>Starts as the language saved under "Language" (English by default); setting it saves it and tells listeners.</summary>
    public static string language
    {
        get
        {
            if (string.IsNullOrEmpty(mLanguage)) Select(PlayerPrefs.GetString("Language", "English"));
            return mLanguage;
        }
        set
        {
            if (mLanguage == value) return;
            if (string.IsNullOrEmpty(value))
            {
                mLanguage = value;
                mLanguageIndex = -1;
                PlayerPrefs.DeleteKey("Language");
                return;
            }
            Select(value);
        }
    }

    static void Select(string lang)
    {
        mLanguage = lang;
        if (mDictionary == null) Load();
        mLanguageIndex = mLanguages == null ? -1 : System.Array.IndexOf(mLanguages, lang);
        if (mLanguageIndex < 0) return;
        PlayerPrefs.SetString("Language", lang);
        if (onLocalize != null) onLocalize();
    }

    public static bool Exists(string key) { return dictionary.ContainsKey(key); }

    public static string Get(string key)
    {
        if (key == null) return null;
        if (string.IsNullOrEmpty(mLanguage)) Select(PlayerPrefs.GetString("Language", "English"));
        string[] vals;
        if (mLanguageIndex < 0 || !dictionary.TryGetValue(key, out vals) || vals.Length == 0) return key;
        // As NGUI does, a missing translation falls back to the first language.
        return mLanguageIndex < vals.Length && !string.IsNullOrEmpty(vals[mLanguageIndex]) ? vals[mLanguageIndex] : vals[0];
    }

    static void Load()
    {
        mDictionary = new Dictionary<string, string[]>();
        TextAsset asset = Resources.Load<TextAsset>("Localization");
        if (asset == null) return;
        List<List<string>> rows = ReadCsv(asset.text);
        if (rows.Count == 0 || rows[0].Count < 2) return;
        // The header row is stored as well, so its first cell becomes a key whose values are the
        // language names, whereas NGUI reads the header apart from the entries.
        foreach (List<string> row in rows)
        {
            if (row.Count == 0 || string.IsNullOrEmpty(row[0])) continue;
            mDictionary[row[0]] = row.GetRange(1, row.Count - 1).ToArray();
        }
        mLanguages = rows[0].GetRange(1, rows[0].Count - 1).ToArray();
    }

    /// <summary>Comma-separated rows; quoted fields may hold commas, line breaks and doubled quotes; "\n" escapes become line breaks.</summary>
    static List<List<string>> ReadCsv(string text)
    {
        List<List<string>> rows = new List<List<string>>();
        List<string> row = new List<string>();
        StringBuilder field = new StringBuilder();
        bool quoted = false, any = false;
        if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
        for (int i = 0; i < text.Length; ++i)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); ++i; }
                else quoted = false;
            }
            else if (c == '"') { quoted = true; any = true; }
            else if (c == ',') { row.Add(field.ToString().Replace("\\n", "\n")); field.Length = 0; any = true; }
            else if (c == '\r' || c == '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') ++i;
                if (any || field.Length > 0) { row.Add(field.ToString().Replace("\\n", "\n")); rows.Add(row); }
                row = new List<string>();
                field.Length = 0;
                any = false;
            }
            else { field.Append(c); any = true; }
        }
        if (any || field.Length > 0) { row.Add(field.ToString().Replace("\\n", "\n")); rows.Add(row); }
        return rows;
    }
}
