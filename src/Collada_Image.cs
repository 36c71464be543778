/// <summary>
/// Holds an image's name and the path of its file.
/// </summary>
internal class Collada_Image
{
	internal string Name;
	internal string ImageFilePath;
}
