/*
 * A geometry is a named set of primitives. Both methods pass the same mesh or renderer to each
 * primitive in array order, so every primitive writes its share into one target.
 * Collada_Geometry_Primitive declares what each primitive kind supplies: bone weights, vertex data
 * and material binding, plus the two output steps.
 */
using System.Collections.Generic;
using UnityEngine;

using DSMapLoader;
using ICSharpCode.SharpZipLib.Core;

internal class Collada_Geometry { // Holds info about a single instantiated mesh
    internal string Name; // Example value: "Ch18_c0000-mesh"
    internal Collada_Geometry_Primitive[] Primitives;

    /// <summary>
    /// Primitives must be set before this call; an empty array leaves the mesh untouched.
    /// </summary>
    internal void ApplyToMesh(Mesh mesh, Dictionary<string, int> boneNames2Indices) {
        for (int i = 0; i < Primitives.Length; i++) {
            var meshPrimitive = Primitives[i];

            meshPrimitive.ApplyToMesh(mesh, boneNames2Indices);
        }
    }
    
    internal void ApplyToSkinnedMeshRenderer( SkinnedMeshRenderer smr, TexturedMesh tm, int idx ) {
        for ( int i = 0; i < Primitives.Length; i++ ) {
            var meshPrimitive = Primitives[i];

            meshPrimitive.ApplyToSkinnedMeshRenderer( smr, tm, idx );
        }
    }
}
public abstract class Collada_Geometry_Primitive {
    /// <summary>
    /// Defaults to zero for primitive kinds that don't override it.
    /// </summary>
    internal virtual int IndexCount { get { return 0; } }
    internal virtual void BindMaterials(Dictionary<string, Collada_Material> materialBindings) { }
    internal abstract void InitBoneWeights(int[] vcounts, int[] v, string[] joints, int jointOffset, float[] weights, int weightOffset);
    internal abstract void GenerateDummyBoneWeights(string dummyBoneName);
    internal abstract void PopulateVertexData();

    internal abstract void ApplyToMesh(Mesh mesh, Dictionary<string, int> boneNames2Indices);
    internal abstract void ApplyToSkinnedMeshRenderer( SkinnedMeshRenderer smr, TexturedMesh tm, int idx );
}
