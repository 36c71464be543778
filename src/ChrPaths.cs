/// <summary>
/// Groups the four archive locations that character loading reads from.
/// </summary>
public class ChrPaths
{
	internal ChrPath Chr;

	internal ChrPath Parts;

	internal ChrPath Tpf;

	internal ChrPath Ani;

	public ChrPaths()
	{
	}
}
