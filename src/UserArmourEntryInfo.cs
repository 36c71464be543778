/*
 * Creates an armour-typed single-part entry from its archive and disk paths.
 */
using UnityEngine;

internal class UserArmourEntryInfo : UserSinglePartEntryInfo {
    internal UserArmourEntryInfo(string dsPath, string fullPath)
        : base(UserEntryType.Armour, dsPath, fullPath) {
    }
}
