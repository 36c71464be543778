/// <summary>
/// Holds a scene's name and its array of nodes.
/// </summary>
internal class Collada_Scene
{
	internal string Name;
	internal Collada_Node[] Nodes;
}
