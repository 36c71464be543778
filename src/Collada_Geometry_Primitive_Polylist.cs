/*
 * Handles polylist primitives, whose polygons may each have a different vertex count.
 * PopulateVertexData gathers positions, normals, UVs and bone weights per position index as the
 * base class does. It then fan-triangulates every polygon in reverse order, which restores facing
 * after the x mirror. Tangents and stored results follow the base class, and the raw arrays are
 * released afterwards. It keeps its own copy of the flip helper because the base class's is
 * private.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Collada_Geometry_Primitive_Polylist : Collada_Geometry_Primitive_BasicIndexed
{
	#region Internal Data

	/// <summary>
	/// Vertex count of each polygon, in order. The counts must add up to the number of vertex
	/// references in _vert_Indices.
	/// </summary>
	private int[] _vert_IndexCounts;

	#endregion

	internal Collada_Geometry_Primitive_Polylist(int count, int[] indexCounts, int[] indices, int indicesStride, int vertexOffset,
		Vector3[] positions, int normalOffset, Vector3[] normals, int uvOffset, Vector2[] uvs, string materialBinding) :
		base(count, indices, indicesStride, vertexOffset, positions, normalOffset, normals, uvOffset, uvs, materialBinding)
	{
		_vert_IndexCounts=indexCounts;
	}

	/// <summary>
	/// Same lookup as the base class; only the warning text differs.
	/// </summary>
	internal override void BindMaterials(Dictionary<string, Collada_Material> materialBindings)
	{
		Collada_Material material;
		if(_materialBinding!=null&&
			materialBindings.TryGetValue(_materialBinding, out material))
		{
			MyMaterial=material;
		}
		else
		{
			if(string.IsNullOrEmpty(_materialBinding))
				UnityEngine.Debug.LogWarning("Collada: Null material binding in polylist primitive");
			else
				UnityEngine.Debug.LogWarning(string.Format("Collada: Unable to find material binding for polylist primitive \"{0}\" in library.", _materialBinding));
		}
	}

	internal override void PopulateVertexData()
	{
		Vector3[] finalPositions=new Vector3[_vert_Count];
		Collada_BoneWeight[] finalBoneWeights=new Collada_BoneWeight[_vert_Count];
		Vector3[] finalNormals=new Vector3[_vert_Count];
		Vector2[] finalUVs=new Vector2[_vert_Count];
		Vector4[] finalTangents=new Vector4[_vert_Count];
		// Only the first Length/stride entries are filled, one per vertex reference.
		int[] tempIndices=new int[_vert_Indices.Length];

		// iterate over primitive indices
		for(int srcIdx=0, dstIdx=0; srcIdx<_vert_Indices.Length; srcIdx+=_vert_IndicesStride, dstIdx++)
		{
			int posIdx=_vert_Indices[srcIdx+_vert_VertexOffset];
			finalPositions[posIdx]=FlipColladaVectorToNative(_vert_Positions[posIdx]);
			tempIndices[dstIdx]=posIdx;

			// Needs InitBoneWeights or GenerateDummyBoneWeights to have run first.
			finalBoneWeights[posIdx]=GetBoneWeight(posIdx);

			if(_vert_Normals!=null)
			{
				int normIdx=_vert_Indices[srcIdx+_vert_NormalOffset];
				finalNormals[posIdx]=FlipColladaVectorToNative(_vert_Normals[normIdx]);
			}

			if(_vert_UVs!=null)
			{
				int uvIdx=_vert_Indices[srcIdx+_vert_UVOffset];
				finalUVs[posIdx]=_vert_UVs[uvIdx];
			}
		}

		// Each polygon is walked backwards from its last vertex, which is also the fan's hub a. A
		// quad v0..v3 yields v3,v2,v1 then v3,v1,v0, and a triangle yields v2,v1,v0.
		List<int> finalIndices=new List<int>();
        int pos = 0;
        for (int i = 0; i < _vert_IndexCounts.Length; i++)
        {
            int indexCount = _vert_IndexCounts[i];
            int a = tempIndices[pos + (indexCount - 1)];
            int b = -1;
            for (int j = 0; j < indexCount; j++)
            {
                int c = tempIndices[pos + (indexCount - (j + 1))];
                // From the fourth vertex on, each vertex closes a triangle with the hub a and the
                // previous vertex b.
                if (j >= 3 && j < indexCount)
                {
                    finalIndices.Add(a);
                    finalIndices.Add(b);
                }
                finalIndices.Add(c);
                b = c;
            }
            // Advances past this polygon's references to the next polygon.
            pos += indexCount;
		}

		if(_vert_Normals!=null&&_vert_UVs!=null)
		{
			// Tangents are generated from the fan-triangulated indices.
			GenerateTangents(finalTangents, finalNormals, finalIndices.ToArray(), finalPositions, finalUVs);
		}

		// store populated data
		Indices=finalIndices.ToArray();
		Positions=finalPositions;
		Normals=finalNormals;
		Tangents=finalTangents;
		UVs=finalUVs;
		BoneWeights=finalBoneWeights;

		// release any storage no longer needed
		_vert_Indices=null;
		_vert_Positions=null;
		_vert_Normals=null;
		_vert_UVs=null;
		_boneWeight_VCounts=null;
		_boneWeight_V=null;
		_boneWeight_Joints=null;
		_boneWeight_Weights=null;
	}

	#region Additional Mesh Data

	private Vector3 FlipColladaVectorToNative(Vector3 colladaVector3)
	{
		colladaVector3.x*=-1f;
		return colladaVector3;
	}

	#endregion
}
