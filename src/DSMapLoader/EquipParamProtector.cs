/*
 * PartNameLookup turns these members' names into part filenames, so each name must match a
 * filename prefix exactly.
 */
namespace DSMapLoader {
    internal class EquipParamProtector {

        internal enum EquipModelCategory : int {
            AM = 1,
            BD = 2,
            HR = 4,
            HD = 5,
            LG = 6
        }

        internal enum EquipModelGender : int {
            A = 0,
            M = 1,
            F = 2,
            D = 3
        }
    }
}
