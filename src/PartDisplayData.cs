/// <summary>
/// English and Japanese names plus icon ids, each -1 until set.
/// </summary>
public class PartDisplayData
{
    internal string NameEN;

    internal string NameJP;

    internal int CurrentIconId = -1;

    internal int WeaponIconId = -1;

    internal int MaleArmourIconId = -1;

    internal int FemaleArmourIconId = -1;
}
