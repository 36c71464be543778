using UnityEngine;

/// <summary>
/// Rotates every direct child whose name starts with "Mesh " about the world origin by the Euler
/// angles in _applyRotation.
/// </summary>
public class RotateMeshOnBonesOnClick : MonoBehaviour
{
	[SerializeField] private Vector3 _applyRotation;

	public void OnClick()
	{
		if (Workspace.Instance.LoadedElement == null || Workspace.Instance.LoadedElement.DynamicData == null)
			return;

		// Euler angles in degrees, applied by Unity in Z, X, Y order.
		var quat = Quaternion.Euler(_applyRotation);

		Transform rootTransform = Workspace.Instance.LoadedElement.DynamicData.transform;

		foreach (Transform current in rootTransform)
		{
			if (!current.name.StartsWith("Mesh "))
				continue;

			// Rotate creation vertices.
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

				// World space rotate operation
				var newPoint = quat * (worldPoint);

				// Transform world space to local
				var localPoint = current.InverseTransformPoint(newPoint);

				// Feed new location back to vertex
				verts[i] = localPoint;

				// Same as above for normal but skip bind for now (unsure what to do with it.
				var normal = normals[i];
				// Normals and tangents are directions: they are turned but not moved or scaled.
				var worldNormal = current.TransformDirection(normal);
				var newNormal = quat * (worldNormal);
				var localNormal = current.InverseTransformDirection(newNormal);
				normals[i] = localNormal;

				// The tangent keeps its handedness in w.
				var tangent = tangents[i];
				var worldTangent = current.TransformDirection(tangent);
				var newTangent = quat * (worldTangent);
				var localTangent = current.InverseTransformDirection(newTangent);
				tangents[i] = new Vector4(localTangent.x, localTangent.y, localTangent.z, tangent.w);
			}

			// Rotation keeps handedness, so unlike the mirror no triangle winding swap is needed.
			rend.sharedMesh.vertices = verts;
			rend.sharedMesh.normals = normals;
			rend.sharedMesh.tangents = tangents;
		}
	}
}
