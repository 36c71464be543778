/*
 * Draws editor gizmo lines for normals, tangents and derived binormals at each vertex of the
 * SkinnedMeshRenderer's shared mesh while the object is selected, drawing each world position
 * once. Positions come from the mesh data placed by this object's transform, not from bone
 * deformation, so the lines show the unskinned mesh.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(SkinnedMeshRenderer))]
public class VertexDisplaySkinned : MonoBehaviour 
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

		var sourceMesh = GetComponent<SkinnedMeshRenderer>();
		if(sourceMesh == null)
			return;

		Mesh tempMesh = sourceMesh.sharedMesh;
		if(tempMesh == null)
			return;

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
			for(int i=tempMesh.vertexCount-1;i>=0;--i)
			{
				DrawVertex(i,tempMesh,vertexesDrawn,doShowNormals,doShowTangents,doShowBinormals);
			}
		}
	}

	void DrawVertex(int i,Mesh mesh,List<Vector3> drawn,bool doShowNormals,bool doShowTangents,bool doShowBinormals)
	{
		var vert		= transform.TransformPoint(mesh.vertices[i]);
		// Skips a vertex whose world position has already been drawn in this pass.
		if(drawn.Contains(vert)) 
			return;

		if(doShowNormals)
		{
			// TransformDirection applies rotation only, so a unit normal stays unit length and
			// displayLengthScale alone sets the line length: 0.5 draws a line half a unit long.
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
			// tangent.w holds the tangent-space handedness, +1 or -1, so a mirrored vertex gets
			// its binormal flipped.
			Vector3 binormal	= Vector3.Cross(transform.TransformDirection(mesh.normals[i]),transform.TransformDirection(mesh.tangents[i]))*mesh.tangents[i].w;
			Gizmos.color		= binormalColor;
			Gizmos.DrawLine(vert,vert+binormal * displayLengthScale);
		}

		drawn.Add(vert);
	}
}
