/// <summary>
/// Value type of an Mtd constant, from its type string; None when the string is not recognised.
/// </summary>
public enum Mtd_ParameterValueType
{
	None,
	Bool,
	Int,
	Float,
	Float2,
	Float3,
	Float4
}
