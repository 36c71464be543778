/*
 * Orders part elements by display name using String.Compare's culture-sensitive comparison.
 */
using System;
using System.Collections.Generic;

public class PartElementComparer : IComparer<PartElement>
{
    public int Compare(PartElement x, PartElement y)
    {
        return String.Compare(x.DisplayName, y.DisplayName);
    }
}
