/*
 * Draws editor gizmo lines for each vertex of the MeshFilter's shared mesh while the object is
 * selected: a normal, a tangent and a derived binormal, all starting from the world-space vertex
 * position. Vertices at the same world position are drawn once, and FirstToLast sets which index
 * of such a group is shown.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(MeshFilter))]
public class VertexDisplay : MonoBehaviour 
{
	public bool FirstToLast = false;
	public bool Enabled = true;
	public bool showNormals = true;
	public bool showTangents = true;
	public bool showBinormals = true;
	public float displayLengthScale = 1.0f;
	public Color normalColor = Color.blue;
	public Color tangentColor = Color.red;
	public Color binormalColor = Color.green;
	
	void OnDrawGizmosSelected () 
	{
		if(Enabled == false)
			return;

		var sourceMesh = GetComponent<MeshFilter>();
		if(sourceMesh == null)
			return;

		Mesh tempMesh = sourceMesh.sharedMesh;
		if(tempMesh == null)
			return;

		// A stream whose length differs from the vertex list turns its lines off; for example, a
		// mesh without tangents has a tangents array of length 0.
		bool doShowNormals	 = showNormals	 && (tempMesh.normals.Length == tempMesh.vertices.Length);
		bool doShowTangents	 = showTangents	 && (tempMesh.tangents.Length == tempMesh.vertices.Length);
		bool doShowBinormals = showBinormals && doShowNormals && doShowTangents;

		var vertexesDrawn = new List<Vector3>(tempMesh.vertexCount);
		if(FirstToLast)
		{
			for(int i=0;i<tempMesh.vertexCount;++i)
			{
				DrawVertex(i,tempMesh,vertexesDrawn,doShowNormals,doShowTangents,doShowBinormals);
			}
		}
		else
		{
			// The default order runs from the last index down, so among vertices sharing a
			// position the highest index is drawn.
			for(int i=tempMesh.vertexCount-1;i>=0;--i)
			{
				DrawVertex(i,tempMesh,vertexesDrawn,doShowNormals,doShowTangents,doShowBinormals);
			}
		}
	}

	void DrawVertex(int i,Mesh mesh,List<Vector3> drawn,bool doShowNormals,bool doShowTangents,bool doShowBinormals)
	{
		var vert		= transform.TransformPoint(mesh.vertices[i]);
		// List.Contains compares with Vector3.Equals, an exact match, so only positions that are
		// identical after transforming are skipped.
		if(drawn.Contains(vert)) 
			return;

		if(doShowNormals)
		{
			Vector3 normal		= transform.TransformDirection(mesh.normals[i]);
			Gizmos.color		= normalColor;
			Gizmos.DrawLine(vert,vert+normal * displayLengthScale);
		}

		if(doShowTangents)
		{
			Vector3 tangent		= transform.TransformDirection(mesh.tangents[i]);
			Gizmos.color		= tangentColor;
			Gizmos.DrawLine(vert,vert+tangent * displayLengthScale);
		}

		if(doShowBinormals)
		{
			Vector3 binormal	= Vector3.Cross(transform.TransformDirection(mesh.normals[i]),transform.TransformDirection(mesh.tangents[i]))*mesh.tangents[i].w;
			Gizmos.color		= binormalColor;
			Gizmos.DrawLine(vert,vert+binormal * displayLengthScale);
		}

		drawn.Add(vert);
	}
}
