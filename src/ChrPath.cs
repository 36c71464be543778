/// <summary>
/// Pairs a base path with the index of the root archive holding it.
/// </summary>
public class ChrPath
{
	internal string BasePath;

	internal int RootArchive;

	public ChrPath()
	{
	}
}
