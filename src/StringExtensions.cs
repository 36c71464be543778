/*
 * Case-insensitive hash: multiply by 37 and add each char, wrapping on overflow; "ab" gives
 * 97*37+98 = 3687. Null or empty gives 0.
 */
using System;

public static class StringExtensions {
    public static uint GetHash(this string str) {
        if (string.IsNullOrEmpty(str))
            return 0;

        var lowecase = str.ToLowerInvariant();

        uint hash = 0;

        for (int i = 0; i < lowecase.Length; ++i) {
            hash = hash * 37 + lowecase[i];
        }
        return hash;
    }
}
