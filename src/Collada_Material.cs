/// <summary>
/// Pairs a material name with the effect that primitives read textures from.
/// </summary>
public class Collada_Material
{
	internal string Name;
	internal Collada_Effect Effect;
}
