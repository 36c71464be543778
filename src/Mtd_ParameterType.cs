/// <summary>
/// Whether an Mtd entry is a typed constant (External) or a plain parameter name (the default).
/// </summary>
public enum Mtd_ParameterType
{
	Internal,
	External
}
