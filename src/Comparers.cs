/*
 * Orders character entries by display name, using English names when Localization.language is
 * exactly "English" and Japanese names for any other language, and orders elements by display name
 * with string.Compare.
 */
using System.Collections.Generic;

public class CharInitElementComparer : IComparer<CharInitElement>
{
    public int Compare(CharInitElement x, CharInitElement y)
    {
        bool isEnglish = Localization.language == "English";
        if (isEnglish)
            return x.DisplayNameEN.CompareTo(y.DisplayNameEN);
        return x.DisplayNameJP.CompareTo(y.DisplayNameJP);

    }
}

public class ElementComparer : IComparer<Element>
{
    public int Compare(Element x, Element y)
    {
        return string.Compare(x.DisplayName, y.DisplayName);
    }
}
