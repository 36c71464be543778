using UnityEngine;

/// <summary>
/// Mirrors every direct child whose name starts with "Mesh " across a plane through the world
/// origin, then reverses winding so faces stay outward.
/// </summary>
public class FlipMeshOnBonesOnClick : MonoBehaviour
{
	[SerializeField] private Vector3 _applyFlipPlaneNormal;

	public void OnClick()
	{
		if (Workspace.Instance.LoadedElement == null || Workspace.Instance.LoadedElement.DynamicData == null)
			return;

		Transform rootTransform = Workspace.Instance.LoadedElement.DynamicData.transform;

		// Only direct children are visited; deeper descendants are left untouched.
		foreach (Transform current in rootTransform)
		{
			if (!current.name.StartsWith("Mesh "))
				continue;

			// Mirror creation vertices.
			var rend = current.GetComponent<SkinnedMeshRenderer>();
			// These getters return copies, so the edited arrays must be assigned back below.
			Vector3[] verts = rend.sharedMesh.vertices;
			Vector3[] normals = rend.sharedMesh.normals;
			Vector4[] tangents = rend.sharedMesh.tangents;

			for (int i = 0; i < verts.Length; ++i)
			{
				// Transform local space to world space
				var vertex = verts[i];
				var worldPoint = current.TransformPoint(vertex);

				// World space mirror operation
				var mirrorPoint = Vector3.Reflect(worldPoint, _applyFlipPlaneNormal);

				// Transform world space to local
				var localPoint = current.InverseTransformPoint(mirrorPoint);

				// Feed new location back to vertex
				verts[i] = localPoint;

				// Same as above for normal but skip bind for now (unsure what to do with it.
				var normal = normals[i];
				// Normals and tangents are directions: they are turned but not moved or scaled.
				var worldNormal = current.TransformDirection(normal);
				var mirrorNormal = Vector3.Reflect(worldNormal, _applyFlipPlaneNormal);
				var localNormal = current.InverseTransformDirection(mirrorNormal);
				normals[i] = localNormal;

				// The mirror flips the tangent's handedness, so its w changes sign.
				var tangent = tangents[i];
				var worldTangent = current.TransformDirection(tangent);
				var mirrorTangent = Vector3.Reflect(worldTangent, _applyFlipPlaneNormal);
				var localTangent = current.InverseTransformDirection(mirrorTangent);
				tangents[i] = new Vector4(localTangent.x, localTangent.y, localTangent.z, -tangent.w);
			}

			rend.sharedMesh.vertices = verts;
			rend.sharedMesh.normals = normals;
			rend.sharedMesh.tangents = tangents;

			// Every submesh has its winding swapped.
			for (int s = 0; s < rend.sharedMesh.subMeshCount; ++s)
			{
				var tris = rend.sharedMesh.GetTriangles(s);

				// Swap triangle facing to match correct mirrored normals.
				for (int i = 0; i + 2 < tris.Length; i+=3)
				{
					// Swapping the second and third index reverses each triangle, e.g. (0,1,2) becomes
					// (0,2,1), because a mirror flips handedness.
					var temp = tris[i + 1];
					tris[i + 1] = tris[i + 2];
					tris[i + 2] = temp;
				}

				rend.sharedMesh.SetTriangles(tris, s);
			}
		}
	}
}
