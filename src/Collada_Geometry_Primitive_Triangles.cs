/*
 * Handles triangle-list primitives, where every three vertex references form one triangle.
 * PopulateVertexData follows the base class's steps: it mirrors x and swaps each triangle's last
 * two indices. It builds tangents when both normals and UVs exist, then releases the raw arrays.
 * The flip and winding helpers are private copies, since the base class's versions are private
 * too.
 */
using System.Collections.Generic;
using UnityEngine;

public class Collada_Geometry_Primitive_Triangles : Collada_Geometry_Primitive_BasicIndexed
{
	internal Collada_Geometry_Primitive_Triangles(int count, int[] indices, int indicesStride, int vertexOffset,
		Vector3[] positions, int normalOffset, Vector3[] normals, int uvOffset, Vector2[] uvs, string materialBinding) :
		base(count, indices, indicesStride, vertexOffset, positions, normalOffset, normals, uvOffset, uvs, materialBinding)
	{
	}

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
				UnityEngine.Debug.LogWarning("Collada: Null material binding in triangles primitive");
			else
				UnityEngine.Debug.LogWarning(string.Format("Collada: Unable to find material binding for triangles primitive \"{0}\" in library.", _materialBinding));
		}
	}

	internal override void PopulateVertexData()
	{
		Vector3[] finalPositions=new Vector3[_vert_Count];
		Collada_BoneWeight[] finalBoneWeights=new Collada_BoneWeight[_vert_Count];
		Vector3[] finalNormals=new Vector3[_vert_Count];
		Vector2[] finalUVs=new Vector2[_vert_Count];
		Vector4[] finalTangents=new Vector4[_vert_Count];
		// For example, 9 ints at stride 3 give 3 indices, which is one triangle.
		int[] finalIndices=new int[_vert_Indices.Length/_vert_IndicesStride];

		// iterate over indices
		for(int srcIdx=0, dstIdx=0; srcIdx<_vert_Indices.Length; srcIdx+=_vert_IndicesStride, dstIdx++)
		{
			int posIdx=_vert_Indices[srcIdx+_vert_VertexOffset];
			finalPositions[posIdx]=FlipColladaVectorToNative(_vert_Positions[posIdx]);
			finalIndices[dstIdx]=posIdx;
			// Called after the index is stored so the swap can see it.
			WindColladaIndicesToNative(finalIndices, dstIdx, posIdx);

			// Needs bone weights initialized first.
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

		// Without both normals and UVs the tangents stay all zero.
		if(_vert_Normals!=null&&_vert_UVs!=null)
		{
			GenerateTangents(finalTangents, finalNormals, finalIndices, finalPositions, finalUVs);
		}

		// store populated data
		Indices=finalIndices;
		Positions=finalPositions;
		Normals=finalNormals;
		Tangents=finalTangents;
		UVs=finalUVs;
		BoneWeights=finalBoneWeights;

		// release any storage no longer needed
		_vert_Indices=null;
		// Nulling these arrays makes this method single-use.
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

	private void WindColladaIndicesToNative(int[] indices, int idx, int posIdx)
	{
		// wind every 3rd pass to create clockwise faces
		bool swap=(idx+1)%3==0;
		// True at indices 2, 5, 8 and so on; the triangle 5,6,7 becomes 5,7,6.
		if(swap)
		{
			int temp=indices[idx-1];
			indices[idx-1]=posIdx;
			indices[idx]=temp;
		}
	}

	#endregion
}
