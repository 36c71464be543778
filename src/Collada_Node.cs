/*
 * Plain data for one scene node: its name, whether it is a joint or a plain node, a position,
 * rotation and scale that default to the identity transform, its child nodes and its controllers.
 */
using UnityEngine;

internal class Collada_Node
{
	#region Internal Data

	internal string Name;
	internal NodeType MyType;

	internal Vector3 Position = Vector3.zero;
	internal Quaternion Rotation = Quaternion.identity;
	internal Vector3 Scale = Vector3.one;

	internal Collada_Node[] Children;
	internal Collada_Controller[] Controllers;

	#endregion

	//------------------------------
	internal enum NodeType { Joint, Node }
}
