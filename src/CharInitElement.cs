/*
 * Holds a character-init id plus English and Japanese display names for menu listing only. It
 * can't be edited, and selecting, extracting or applying it throws.
 */
using System;
using UnityEngine;
using Object = System.Object;

public class CharInitElement : ConcreteElement
{
    private int _charInitId;
    internal string DisplayNameEN;
    internal string DisplayNameJP;

    /// <summary>
    /// The shown name is the English one when Localization.language is "English" and the Japanese
    /// one otherwise; both names are kept.
    /// </summary>
    internal CharInitElement(int charInitId, string displayNameEN, string displayNameJP) : base(string.Empty, Localization.language == "English"?displayNameEN:displayNameJP, null)
	{
        _charInitId = charInitId;
        DisplayNameEN = displayNameEN;
        DisplayNameJP = displayNameJP;
	}

    internal int CharInitId
    {
        get { return _charInitId; }
    }

    internal override bool AllowEdit
    {
        get { return false; }
    }

    internal override void Select(Action<Element> elementLoadCompleteCallback)
    {
        throw new NotImplementedException();
    }

    internal override void ExtractFiles(string customName)
    {
        throw new NotImplementedException();
    }

    internal override void ApplyChanges()
    {
        throw new NotImplementedException();
    }
}
