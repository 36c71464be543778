/*
 * Turns one COLLADA primitive's raw index stream and source arrays into Unity mesh arrays and a
 * skinned-mesh material. The constructor stores the raw arrays. InitBoneWeights or
 * GenerateDummyBoneWeights must then fill the skinning arrays, because PopulateVertexData reads
 * them for every referenced position. PopulateVertexData writes each attribute into the slot of
 * its position index, mirrors x, fixes winding, builds tangents and then drops the raw arrays, so
 * it runs once. ApplyToMesh copies the results into a Mesh. ApplyToSkinnedMeshRenderer uses the
 * material set by BindMaterials, or a default one, to load textures and pick a shader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class Collada_Geometry_Primitive_BasicIndexed : Collada_Geometry_Primitive
{
	#region Internal Data
	/// <summary>
	/// Filled by PopulateVertexData. Positions, Normals, Tangents, UVs and BoneWeights have
	/// _vert_Count entries indexed by position index, and Indices lists those indices in triangle
	/// order.
	/// </summary>
	internal int[] Indices;
	internal Vector3[] Positions;
	internal Vector3[] Normals;
	internal Vector4[] Tangents;
	internal Vector2[] UVs;
	#endregion

	#region Base Data
	/// <summary>
	/// Sizes every output array, so it must exceed every position index found in _vert_Indices.
	/// </summary>
	protected int _vert_Count;
	protected int[] _vert_Indices;
	/// <summary>
	/// Number of ints per vertex reference in _vert_Indices; the three offsets pick one of them.
	/// With stride 3 and offsets 0, 1 and 2, reference k reads its position, normal and UV indices
	/// from ints 3k, 3k+1 and 3k+2.
	/// </summary>
	protected int _vert_IndicesStride;
	protected int _vert_VertexOffset;
	protected Vector3[] _vert_Positions;
	protected int _vert_NormalOffset;
	protected Vector3[] _vert_Normals;
	protected int _vert_UVOffset;
	protected Vector2[] _vert_UVs;
	/// <summary>
	/// Skinning data read by GetBoneWeight. VCounts holds one influence count per position, and V
	/// holds groups of joint and weight indices laid out by the two offsets.
	/// </summary>
	protected int[] _boneWeight_VCounts;
	protected int[] _boneWeight_V;
	protected string[] _boneWeight_Joints;
	protected int _boneWeight_JointOffset;
	protected float[] _boneWeight_Weights;
	protected int _boneWeight_WeightOffset;
	/// <summary>
	/// Key looked up by BindMaterials; a null or unknown key leaves MyMaterial unset.
	/// </summary>
	protected readonly string _materialBinding;
	#endregion

	protected Collada_Geometry_Primitive_BasicIndexed(int count, int[] indices, int indicesStride, int vertexOffset,
		Vector3[] positions, int normalOffset, Vector3[] normals, int uvOffset, Vector2[] uvs, string materialBinding)
	{
		_vert_Count=count;
		_vert_Indices=indices;
		_vert_IndicesStride=indicesStride;
		_vert_VertexOffset=vertexOffset;
		_vert_Positions=positions;
		_vert_NormalOffset=normalOffset;
		_vert_Normals=normals;
		_vert_UVOffset=uvOffset;
		_vert_UVs=uvs;
		_materialBinding=materialBinding;
	}

	/// <summary>
	/// Returns the vertex slot count (_vert_Count), not the length of Indices. It reads Positions,
	/// so PopulateVertexData must have run first.
	/// </summary>
	internal override int IndexCount
	{
		get
		{
			return Positions.Length;
		}
	}

	public Collada_BoneWeight[] BoneWeights { get; protected set; }
	public Collada_Material MyMaterial { get; protected set; }

	internal override void BindMaterials(Dictionary<string, Collada_Material> materialBindings)
	{
		Collada_Material material;
		// The null check keeps TryGetValue from throwing on a null key. On any miss MyMaterial
		// keeps its value, so ApplyToSkinnedMeshRenderer falls back to its default material when
		// nothing was ever bound.
		if (_materialBinding != null &&
			materialBindings.TryGetValue(_materialBinding, out material))
		{
			MyMaterial=material;
		}
		else
		{
			if (string.IsNullOrEmpty(_materialBinding))
				UnityEngine.Debug.LogWarning(string.Format("Collada: Null material binding in {0} primitive", GetType()));
			else
				UnityEngine.Debug.LogWarning(string.Format("Collada: Unable to find material binding {0} for {1} primitive in library.", _materialBinding, GetType()));
		}
	}

	internal override void InitBoneWeights(int[] vcounts, int[] v, string[] joints, int jointOffset, float[] weights, int weightOffset)
	{
		_boneWeight_VCounts=vcounts;
		_boneWeight_V=v;
		_boneWeight_Joints=joints;
		_boneWeight_JointOffset=jointOffset;
		_boneWeight_Weights=weights;
		_boneWeight_WeightOffset=weightOffset;
	}

	internal override void GenerateDummyBoneWeights(string dummyBoneName)
	{
		// Gives every position one influence whose joint and weight indices are both 0. With both
		// offsets 0 the stride is 1, so each vertex resolves to dummyBoneName at weight 1.
		_boneWeight_VCounts=new int[_vert_Count];
		_boneWeight_V=new int[_vert_Count];
		for(int i=0; i<_vert_Count; i++)
		{
			_boneWeight_VCounts[i]=1;
			_boneWeight_V[i]=0;
		}
		_boneWeight_Joints=new string[1];
		_boneWeight_Joints[0]=dummyBoneName;
		_boneWeight_Weights=new float[1];
		_boneWeight_Weights[0]=1f;
		_boneWeight_JointOffset=0;
		_boneWeight_WeightOffset=0;
	}

	internal override void PopulateVertexData()
	{
		// Output arrays are indexed by position index, not by reference order. A position
		// referenced several times therefore keeps the normal and UV of its last reference.
		Vector3[] finalPositions=new Vector3[_vert_Count];
		Collada_BoneWeight[] finalBoneWeights=new Collada_BoneWeight[_vert_Count];
		Vector3[] finalNormals=new Vector3[_vert_Count];
		Vector2[] finalUVs=new Vector2[_vert_Count];
		Vector4[] finalTangents=new Vector4[_vert_Count];
		// One index per vertex reference: 36 ints at stride 3 give 12 indices, which is four
		// triangles.
		int[] finalIndices=new int[_vert_Indices.Length/_vert_IndicesStride];

		// iterate over indices
		for(int srcIdx=0, dstIdx=0; srcIdx<_vert_Indices.Length; srcIdx+=_vert_IndicesStride, dstIdx++)
		{
			int posIdx=_vert_Indices[srcIdx+_vert_VertexOffset];
			finalPositions[posIdx]=FlipColladaVectorToNative(_vert_Positions[posIdx]);
			finalIndices[dstIdx]=posIdx;
			// Must run after the index is stored. On each third reference it swaps that index with
			// the previous one.
			WindColladaIndicesToNative(finalIndices, dstIdx, posIdx);

			// Needs InitBoneWeights or GenerateDummyBoneWeights to have run, since GetBoneWeight
			// reads _boneWeight_VCounts.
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
		_vert_Positions=null;
		_vert_Normals=null;
		_vert_UVs=null;
		// Once these arrays are null, a second PopulateVertexData call would find nothing to read,
		// so the method is single-use.
		_boneWeight_VCounts=null;
		_boneWeight_V=null;
		_boneWeight_Joints=null;
		_boneWeight_Weights=null;
	}

	#region Additional Mesh Data

	/// <summary>
	/// Sums tangent and bitangent per vertex from each triangle's position edges and UV deltas,
	/// then orthogonalizes against the normal. finalIndices is read three at a time.
	/// </summary>
	protected static void GenerateTangents(Vector4[] finalTangents,
		Vector3[] finalNormals,
		int[] finalIndices,
		Vector3[] finalPositions,
		Vector2[] finalUVs)
	{
		Vector3[] tempTangents=new Vector3[finalNormals.Length];
		Vector3[] tempBitangents=new Vector3[finalNormals.Length];
		for(int idx=0; idx<finalIndices.Length; idx+=3)
		{
			int i0=finalIndices[idx];
			int i1=finalIndices[idx+1];
			int i2=finalIndices[idx+2];
			// Only triangles that name the same index three times are skipped.
			if(i0==i1&&i1==i2)
			{
				continue;
			}
			Vector3 p0=finalPositions[i0];
			Vector3 p1=finalPositions[i1];
			Vector3 p2=finalPositions[i2];
			Vector2 w0=finalUVs[i0];
			Vector2 w1=finalUVs[i1];
			Vector2 w2=finalUVs[i2];

			float aX=p1.x-p0.x;
			float bX=p2.x-p0.x;
			float aY=p1.y-p0.y;
			float bY=p2.y-p0.y;
			float aZ=p1.z-p0.z;
			float bZ=p2.z-p0.z;

			float ax=w1.x-w0.x;
			float bx=w2.x-w0.x;
			float ay=w1.y-w0.y;
			float by=w2.y-w0.y;

			// Inverse of the UV-delta determinant. Example: positions (0,0,0), (1,0,0), (0,1,0)
			// with UVs (0,0), (1,0), (0,1) give ax=1, by=1, bx=ay=0 and r=1, so the tangent is
			// (1,0,0) and the bitangent is (0,1,0).
			float r=1f/(ax*by-bx*ay);

			Vector3 tangent=new Vector3((by*aX-ay*bX)*r, (by*aY-ay*bY)*r, (by*aZ-ay*bZ)*r);
			Vector3 bitangent=new Vector3((ax*bX-bx*aX)*r, (ax*bY-bx*aY)*r, (ax*bZ-bx*aZ)*r);
			// Unnormalized contributions from every triangle sharing a vertex add up; the later
			// normalize removes the length.
			tempTangents[i0]+=tangent;
			tempTangents[i1]+=tangent;
			tempTangents[i2]+=tangent;
			tempBitangents[i0]+=bitangent;
			tempBitangents[i1]+=bitangent;
			tempBitangents[i2]+=bitangent;
		}
		for(int idx=0; idx<finalNormals.Length; idx++)
		{
			Vector3 normal=finalNormals[idx];
			Vector3 tangent=tempTangents[idx];
			// Removes the component along the normal and normalizes. A vertex in no triangle keeps
			// a zero tangent, which normalizes to zero.
			finalTangents[idx]=(tangent-normal*Vector3.Dot(normal, tangent)).normalized;
			// w is the handedness sign. For the example triangle with normal (0,0,1), Cross(n,t)
			// is (0,1,0) and its dot with the bitangent is 1, so w is 1.
			finalTangents[idx].w=(Vector3.Dot(Vector3.Cross(normal, tangent), tempBitangents[idx])<0f) ? -1 : 1;
		}
	}

	//------------------------------
	private Vector3 FlipColladaVectorToNative(Vector3 colladaVector3)
	{
		// Negates x, mirroring positions and normals; UVs are not passed through here.
		colladaVector3.x*=-1f;
		return colladaVector3;
	}

	//------------------------------
	private void WindColladaIndicesToNative(int[] indices, int idx, int posIdx)
	{
		// wind every 3rd pass to create clockwise faces
		bool swap=(idx+1)%3==0;
		// True on the third reference of each triangle, which swaps places with the second: 5,6,7
		// becomes 5,7,6. Mirroring x flips triangle facing, and this swap flips it back.
		if(swap)
		{
			int temp=indices[idx-1];
			indices[idx-1]=posIdx;
			indices[idx]=temp;
		}
	}

	//------------------------------
	protected Collada_BoneWeight GetBoneWeight(int index)
	{
		// V holds one entry per offset for each influence, so the stride is the larger offset plus
		// one. With joint offset 0 and weight offset 1, each influence uses two ints.
		int stride=Math.Max(_boneWeight_JointOffset, _boneWeight_WeightOffset)+1;
		int vcount=_boneWeight_VCounts[index];
		// All vcount influences are still stored; ApplyToMesh reads only the first four.
		if(vcount>4)
			UnityEngine.Debug.LogWarning(string.Format("Collada: Vertices with more than 4 bone influences found in {0} primitive! Only the first 4 will be used", GetType()));
		int idx=0;
		// This position's first influence sits after all earlier counts. VCounts 2,1,3 with index
		// 2 give idx 3, so at stride 2 its first joint index is V[6] and its first weight index is
		// V[7].
		for(int i=0; i<index; i++)
			idx+=_boneWeight_VCounts[i];
		Collada_BoneWeight boneWeight=new Collada_BoneWeight();
		boneWeight.BoneNames=new string[vcount];
		boneWeight.BoneWeights=new float[vcount];
		for(int i=0; i<vcount; i++)
		{
			boneWeight.BoneNames[i]=_boneWeight_Joints[_boneWeight_V[(idx+i)*stride+_boneWeight_JointOffset]];
			boneWeight.BoneWeights[i]=_boneWeight_Weights[_boneWeight_V[(idx+i)*stride+_boneWeight_WeightOffset]];
		}
		return boneWeight;
	}

	//------------------------------
	internal override void ApplyToMesh(Mesh mesh, Dictionary<string, int> boneNames2Indices)
	{
		// Requires PopulateVertexData; every array assigned here has _vert_Count entries.
		mesh.vertices=Positions;
		mesh.uv=UVs;
		mesh.normals=Normals;
		mesh.tangents=Tangents;

		BoneWeight[] boneWeights=new BoneWeight[BoneWeights.Length];
		for(int i=0; i<BoneWeights.Length; i++)
		{
			Collada_BoneWeight colladaBoneWeight=BoneWeights[i];
			BoneWeight boneWeight;
			boneWeight=new BoneWeight();
			// A null entry is a position no index referenced, and it gets weight 1 on bone index
			// 0.
			if(colladaBoneWeight!=null)
			{
				if(colladaBoneWeight.BoneNames.Length>0&&!string.IsNullOrEmpty(colladaBoneWeight.BoneNames[0]))
				{
					// Each non-empty bone name must be a key of boneNames2Indices, or the indexer
					// throws. An empty name leaves that slot at index 0 with weight 0.
					boneWeight.boneIndex0=boneNames2Indices[colladaBoneWeight.BoneNames[0]];
					boneWeight.weight0=colladaBoneWeight.BoneWeights[0];
				}

				if(colladaBoneWeight.BoneNames.Length>1&&!string.IsNullOrEmpty(colladaBoneWeight.BoneNames[1]))
				{
					boneWeight.boneIndex1=boneNames2Indices[colladaBoneWeight.BoneNames[1]];
					boneWeight.weight1=colladaBoneWeight.BoneWeights[1];
				}

				if(colladaBoneWeight.BoneNames.Length>2&&!string.IsNullOrEmpty(colladaBoneWeight.BoneNames[2]))
				{
					boneWeight.boneIndex2=boneNames2Indices[colladaBoneWeight.BoneNames[2]];
					boneWeight.weight2=colladaBoneWeight.BoneWeights[2];
				}

				if(colladaBoneWeight.BoneNames.Length>3&&!string.IsNullOrEmpty(colladaBoneWeight.BoneNames[3]))
				{
					boneWeight.boneIndex3=boneNames2Indices[colladaBoneWeight.BoneNames[3]];
					boneWeight.weight3=colladaBoneWeight.BoneWeights[3];
				}
			}
			else
				boneWeight.weight0=1.0f;
			boneWeights[i]=boneWeight;
		}
		mesh.boneWeights=boneWeights;

		// All indices go into submesh 0.
		mesh.SetTriangles(Indices, 0);
	}

	internal override void ApplyToSkinnedMeshRenderer(SkinnedMeshRenderer smr, TexturedMesh texturedMesh, int idx)
	{
		// With no bound material, the method uses an opaque shader with no specular and no bump
		// plus the shared default texture, then returns.
		if(MyMaterial==null)
		{
			UnityEngine.Debug.LogWarning(string.Format("Collada: No material defined for {0} primitive!", GetType()));
			Material defaultMaterial=new Material(Shader.Find("DarkSouls/Phn_Dif____________Csd"));
			smr.sharedMaterial=defaultMaterial;
			defaultMaterial.mainTexture=UnitySingleton<TextureCache>.Instance.DefaultTexture;
			HydrateTexturedMesh(texturedMesh, defaultMaterial);
			return;
		}

		// load in diffuse map
		Texture2D diffusetexture=null;
		TransparencyType transparencyType=TransparencyType.None;
		if(MyMaterial.Effect.Diffuse==null||string.IsNullOrEmpty(MyMaterial.Effect.Diffuse.ImageFilePath))
		{
			UnityEngine.Debug.LogWarning(string.Format("Collada: No diffuse file path defined for material in {0} primitive!", GetType()));
		}
		else if(!File.Exists(MyMaterial.Effect.Diffuse.ImageFilePath))
		{
			UnityEngine.Debug.LogWarning(string.Format("Collada: Diffuse file {0} not found for material in {1} primitive!", MyMaterial.Effect.Diffuse.ImageFilePath, GetType()));
		}
		else
		{
			UnityEngine.Debug.Log(string.Format("Cascade loading diffuse: {0}", MyMaterial.Effect.Diffuse.ImageFilePath));
			diffusetexture=DevILDLL.LoadImage(MyMaterial.Effect.Diffuse.ImageFilePath, DevILDLL.DiffuseMaxWidth, DevILDLL.DiffuseMaxHeight);
			// The scan stops at the first pixel that is not fully opaque. A partial alpha gives
			// Alpha and zero alpha gives Cutout, and later pixels are not examined. A fully opaque
			// texture stays None.
			foreach(Color color in diffusetexture.GetPixels())
			{
				if(color.a!=0f&&color.a!=1f)
				{
					transparencyType=TransparencyType.Alpha;
					break;
				}
				if(color.a==1f)
					continue;
				transparencyType=TransparencyType.Cutout;
				break;
			}
		}

		Texture2D bumpMap=null;
		Texture2D detailBumpMap=null;
		// Bump maps are looked for only beside a diffuse file that loaded. The same texture fills
		// both the bump slot and the detail bump slot.
		if(diffusetexture!=null)
		{
			string bumpmapPath=TryFindMatchingTextureFile("_n");
			if(!string.IsNullOrEmpty(bumpmapPath)&&File.Exists(bumpmapPath))
			{
				UnityEngine.Debug.Log(string.Format("Cascade loading bump: {0}", bumpmapPath));
				
				Texture2D originalBump=DevILDLL.LoadImage(bumpmapPath, DevILDLL.BumpSpecMaxWidth, DevILDLL.BumpSpecMaxHeight);
				
				// non-dsfs bump map
				bumpMap=originalBump.ToBumpmap();

				// dsfs version
				detailBumpMap=bumpMap;
			}
		}

		Texture2D specular=null;
		// An explicit specular entry takes precedence; only without one is a sibling file with the
		// _s suffix tried.
		if(MyMaterial.Effect.Specular!=null)
		{
			if(string.IsNullOrEmpty(MyMaterial.Effect.Specular.ImageFilePath))
			{
				UnityEngine.Debug.LogWarning(string.Format("Collada: No specular file path defined for material in {0} primitive!", GetType()));
			}
			else if(!File.Exists(MyMaterial.Effect.Specular.ImageFilePath))
			{
				UnityEngine.Debug.LogWarning(string.Format("Collada: Specular file {0} not found for material in {1} primitive!", MyMaterial.Effect.Specular.ImageFilePath, GetType()));
			}
			else
			{
				UnityEngine.Debug.Log(string.Format("Cascade loading specular: {0}", MyMaterial.Effect.Specular.ImageFilePath));
				specular=DevILDLL.LoadImage(MyMaterial.Effect.Specular.ImageFilePath, DevILDLL.BumpSpecMaxWidth, DevILDLL.BumpSpecMaxHeight);
			}
		}
		else if(diffusetexture!=null)
		{
			string specularPath=TryFindMatchingTextureFile("_s");
			if(!string.IsNullOrEmpty(specularPath)&&File.Exists(specularPath))
			{
				UnityEngine.Debug.Log(string.Format("Cascade loading diffuse: {0}", specularPath));
				specular=DevILDLL.LoadImage(specularPath, DevILDLL.BumpSpecMaxWidth, DevILDLL.BumpSpecMaxHeight);
			}
		}

		if(diffusetexture==null)
		{
			// assign default texture
			diffusetexture=UnitySingleton<TextureCache>.Instance.DefaultTexture;
		}

		// The name is a fixed prefix, then an optional Alpha/ or Cutout/ folder, then Phn_Dif,
		// then Spc or three underscores, then Bmp or three underscores, then ______Csd. For
		// example, a cutout texture with a bump map and no specular ends in
		// Cutout/Phn_Dif___Bmp______Csd.
		StringBuilder materialNameBuilder=new StringBuilder();
		materialNameBuilder.Append("DarkSouls/");

		if(transparencyType==TransparencyType.Alpha)
			materialNameBuilder.Append("Alpha/");
		else if(transparencyType==TransparencyType.Cutout)
			materialNameBuilder.AppendFormat("Cutout/");

		materialNameBuilder.Append("Phn_Dif");

		materialNameBuilder.Append(specular!=null ? "Spc" : "___");

		materialNameBuilder.Append(bumpMap!=null ? "Bmp" : "___");

		materialNameBuilder.Append("______Csd");

		Material material=new Material(Shader.Find(materialNameBuilder.ToString()));
		smr.sharedMaterial=material;

		material.mainTexture=diffusetexture;

		if(bumpMap!=null)
		{
			material.SetTexture("_BumpMap", bumpMap);
		}

		if(detailBumpMap!=null)
		{
			material.SetTexture("_BumpDetail", detailBumpMap);
		}

		if(specular!=null)
		{
			material.SetTexture("_SpecMap", specular);
		}

		// index is 1-based
		int matIdx=idx+1;
		// Each byte of the 1-based index goes into one channel scaled to 0..1. idx 299 gives 300
		// (0x12C), so red is 0x2C/255 = 44/255, green is 0x100/0xFF00 = 1/255 and blue is 0.
		material.SetColor("_Index", new Color((matIdx&0x000000FF)/(float)0x000000FF,
												(matIdx&0x0000FF00)/(float)0x0000FF00,
												(matIdx&0x00FF0000)/(float)0x00FF0000));
		HydrateTexturedMesh(texturedMesh, material);
	}

	/// <summary>
	/// Looks for a texture beside the diffuse file and returns null if none exists. For rock_d.png
	/// and "_n" it tries rock_d_n.png, then rock_d_N.png, then rock_n.png, because _d sits right
	/// before the extension. The last check does the same with an upper-case _D and the upper-case
	/// suffix.
	/// </summary>
	private string TryFindMatchingTextureFile(string lowerSuffix)
	{
		string upperSuffix=lowerSuffix.ToUpper();
		int idx=MyMaterial.Effect.Diffuse.ImageFilePath.LastIndexOf('.');
		string filePath=MyMaterial.Effect.Diffuse.ImageFilePath.Insert(idx, lowerSuffix);
		if(!File.Exists(filePath))
			filePath=MyMaterial.Effect.Diffuse.ImageFilePath.Insert(idx, upperSuffix);
		if(!File.Exists(filePath))
		{
			int dIdx=MyMaterial.Effect.Diffuse.ImageFilePath.LastIndexOf("_d");
			if(dIdx+2==idx)
			{
				filePath=MyMaterial.Effect.Diffuse.ImageFilePath;
				filePath=filePath.Remove(dIdx, 2);
				filePath=filePath.Insert(dIdx, lowerSuffix);
			}
		}
		if(!File.Exists(filePath))
		{
			int dIdx=MyMaterial.Effect.Diffuse.ImageFilePath.LastIndexOf("_D");
			if(dIdx+2==idx)
			{
				filePath=MyMaterial.Effect.Diffuse.ImageFilePath;
				filePath=filePath.Remove(dIdx, 2);
				filePath=filePath.Insert(dIdx, upperSuffix);
			}
		}
		return File.Exists(filePath) ? filePath : null;
	}

	private void HydrateTexturedMesh(TexturedMesh texturedMesh, Material mat)
	{
		// Flags come from the properties the shader declares, via HasProperty, not from which
		// textures were set.
		bool hasBumpmap=false;
		bool hasDetailBumpmap=false;
		bool hasSpecmap=false;
		bool hasLightmap=false;
		if(mat.HasProperty("_BumpMap"))
			hasBumpmap=true;
		if(mat.HasProperty("_BumpDetail"))
			hasDetailBumpmap=true;
		if(mat.HasProperty("_SpecMap"))
			hasSpecmap=true;
		if(mat.HasProperty("_LightMap"))
			hasLightmap=true;
		// Picks one of eight material paths and appends B, S and L in that order. A shader with
		// bump and specular slots but no light map gives the suffix BS.
		StringBuilder sb=new StringBuilder("DSMODT_Material_");
		if(hasBumpmap)
		{
			sb.Append("B");
			if(hasSpecmap)
			{
				sb.Append("S");
				if(hasLightmap)
				{
					sb.Append("L");
					texturedMesh.MaterialPath=@"M_4Stone[DSB][L].mtd";
				}
				else
				{
					texturedMesh.MaterialPath=@"M_4Stone[DSB].mtd";
				}
			}
			else
			{
				if(hasLightmap)
				{
					sb.Append("L");
					texturedMesh.MaterialPath=@"M[DB][L].mtd";
				}
				else
				{
					texturedMesh.MaterialPath=@"M[DB].mtd";
				}
			}
		}
		else
		{
			if(hasSpecmap)
			{
				sb.Append("S");
				if(hasLightmap)
				{
					texturedMesh.MaterialPath=@"M_4Stone[DS][L].mtd";
					sb.Append("L");
				}
				else
				{
					texturedMesh.MaterialPath=@"M_4Stone[DS].mtd";
				}
			}
			else
			{
				if(hasLightmap)
				{
					texturedMesh.MaterialPath=@"M[D][L].mtd";
					sb.Append("L");
				}
				else
				{
					texturedMesh.MaterialPath=@"M[D].mtd";
				}
			}
		}
		texturedMesh.MaterialName=sb.ToString();
	}
	//------------------------------
	internal enum TransparencyType { None, Alpha, Cutout }

	#endregion
}
