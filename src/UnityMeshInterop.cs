/*
 * Converts models between FLVER data and Unity GameObjects in both directions. LoadUnityMesh
 * builds a bone transform hierarchy, bind poses and one SkinnedMeshRenderer child per FLVER mesh,
 * and tags bones with IndexedBone and mesh children with TexturedMesh. ApplyUnityMeshToFlver later
 * reads those same components back to rebuild the FLVER's bones, meshes, facesets, vertex layouts
 * and materials, and packs the textures into a TPF. Load failures go through Reset, which strips
 * and destroys the target object. Both directions use one Euler order (Y, then Z, then X), and
 * UnmultiplyQuaternion turns such a rotation back into radians.
 */
using ICSharpCode.SharpZipLib.BZip2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using DSMapLoader;

/// <summary>
/// Reached through UnitySingleton's Instance. The loading flag below is the only instance state, so
/// every conversion shares it.
/// </summary>
public class UnityMeshInterop : UnitySingleton<UnityMeshInterop>
{
    /// <summary>
    /// Set once LoadUnityMesh has passed its null check, and cleared on each of its three normal
    /// exits. While it is set, further LoadUnityMesh calls return at once without touching their
    /// target.
    /// </summary>
    internal bool IsCurrentlyLoadingMesh;

    /// <summary>
    /// Builds the bone hierarchy first and the meshes second. A failure in either stage resets and
    /// destroys myGameObject and ends the coroutine. The body has no yield return, so the whole
    /// load runs inside the coroutine's first step. bones and bindPoses are indexed like
    /// flver.Bones and are shared by every renderer created below.
    /// </summary>
    internal IEnumerator LoadUnityMesh(Flver flver, Bhd5[] rootArchives, GameObject myGameObject, UnityAnimation animation, bool noFrustumCulling, bool delayBoneTransforms = false)
    {
        if (flver == null) yield break;

        if (IsCurrentlyLoadingMesh) yield break;

        IsCurrentlyLoadingMesh = true;

        // Kept inactive while parts are added. Only a fully successful load reactivates it at the
        // end.
        myGameObject.SetActive(false);

        var errorMessage = string.Empty;

        var bones = new Transform[flver.Bones.Length];
        var bindPoses = new Matrix4x4[flver.Bones.Length];

        try
        {
            var myGoTrans = myGameObject.transform;

            for (var i = 0; i < flver.Bones.Length; i++)
            {
                var bone = flver.Bones[i];

                // A transform that already exists in the animation rig under the same name is
                // reused, so the mesh is skinned to those transforms. Otherwise a plain transform
                // is created under the root.
                var hkxBone = animation != null ? animation.GetBoneByName(bone.Name) : null;

                if (hkxBone == null)
                {
                    hkxBone = new GameObject(bone.Name).transform;
                    hkxBone.parent = myGoTrans;
                }

                bones[i] = hkxBone;
                // ParentId 65535 marks a root bone and hangs it under the object itself. Otherwise
                // the parent's slot must already be filled, so the file has to list parents before
                // their children.
                bones[i].parent = bone.ParentId == 65535 ? myGameObject.transform : bones[bone.ParentId];

                // Rotations are stored as radians about X, Y and Z and composed as Y, then Z, then
                // X. ApplyUnityMeshToFlver and UnmultiplyQuaternion rely on this same order.
                if (!delayBoneTransforms)
                {
                    bones[i].localPosition = bone.Translation;
                    float xRot = bone.EulerRadians.x * Mathf.Rad2Deg;
                    float yRot = bone.EulerRadians.y * Mathf.Rad2Deg;
                    float zRot = bone.EulerRadians.z * Mathf.Rad2Deg;
                    bones[i].localRotation = Quaternion.Euler(new Vector3(0.0f, yRot, 0.0f)) * Quaternion.Euler(new Vector3(0.0f, 0.0f, zRot)) * Quaternion.Euler(new Vector3(xRot, 0.0f, 0.0f));
                    bones[i].localScale = bone.Scale;
                }

                // IndexedBone keeps the file's bone index and the local pose as it stands at this
                // point. ApplyUnityMeshToFlver sorts by that index and writes position and scale
                // back from these fields. With delayBoneTransforms set, the values captured here
                // are the ones from before the file's transforms are applied.
                var indexedBone = bones[i].gameObject.GetComponent<IndexedBone>();
                if (indexedBone == null) indexedBone = bones[i].gameObject.AddComponent<IndexedBone>();
                indexedBone.BoneIndex = bone.Index;
                indexedBone.BindPoseLocalPosition = bones[i].localPosition;
                indexedBone.BindPoseLocalRotation = bones[i].localRotation;
                indexedBone.BindPoseLocalScale = bones[i].localScale;

                // The bind pose maps from the object's space into the bone's space at this moment.
                // In the normal path parents are posed before their children, so a bone's matrix
                // already includes its parents' file transforms. With delayBoneTransforms the
                // matrix is taken before any file transform is set.
                bindPoses[i] = bones[i].worldToLocalMatrix * myGameObject.transform.localToWorldMatrix;
            }

            // In the delayed path, all bone local transforms are applied only after every bind
            // pose has been recorded, using the same rotation order as above.
            if (delayBoneTransforms)
            {
                for (var i = 0; i < flver.Bones.Length; i++)
                {
                    var bone = flver.Bones[i];
                    bones[i].localPosition = bone.Translation;
                    float xRot = bone.EulerRadians.x * Mathf.Rad2Deg;
                    float yRot = bone.EulerRadians.y * Mathf.Rad2Deg;
                    float zRot = bone.EulerRadians.z * Mathf.Rad2Deg;
                    bones[i].localRotation = Quaternion.Euler(new Vector3(0.0f, yRot, 0.0f)) * Quaternion.Euler(new Vector3(0.0f, 0.0f, zRot)) * Quaternion.Euler(new Vector3(xRot, 0.0f, 0.0f));
                    bones[i].localScale = bone.Scale;
                }
            }
        }
        catch (Exception ex)
        {
            // An exception in the bone stage becomes the message that Reset logs as an error, and
            // the target, with everything added to it so far, is destroyed.
            errorMessage = (ex.Message + "\n" + ex.StackTrace);
            Reset(myGameObject, errorMessage, true);
        }

        // A non-empty message is the only failure signal. Clearing the flag here lets the next
        // load start.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            IsCurrentlyLoadingMesh = false;

            yield break;
        }

        try
        {
            // One renderer per FLVER mesh, kept in a list so their bounds can be overwritten
            // together at the end.
            var allRenderers = new List<SkinnedMeshRenderer>(flver.Meshes.Length);

            for (int i = 0; i < flver.Meshes.Length; i++)
            {
                var subGO = new GameObject();
                subGO.name = string.Format("Mesh {0}", i);
                subGO.transform.parent = myGameObject.transform;
                subGO.transform.localPosition = Vector3.zero;
                subGO.transform.localRotation = Quaternion.identity;
                subGO.transform.localScale = Vector3.one;

                var rend = subGO.AddComponent<SkinnedMeshRenderer>();
                allRenderers.Add(rend);

                var mesh = new Mesh();
                // Every mesh shares the same bones and bind-pose arrays, so the bone weights in
                // all meshes index the FLVER bone list directly.
                mesh.bindposes = bindPoses;
                rend.bones = bones;
                rend.sharedMesh = mesh;
                rend.rootBone = subGO.transform;
                rend.quality = SkinQuality.Bone4;

                mesh.subMeshCount = 1;

                var fmesh = flver.Meshes[i];

                var trimmedVertices = false;

                // Meshes above 65534 vertices are cut down to their first 65534. Each attribute
                // array is copied into a new array of exactly that length, so a source shorter
                // than that is padded with default values rather than left short. For example,
                // 70000 positions and 70000 normals both become 65534 entries, dropping vertices
                // 65534 to 69999.
                if (fmesh.VertexPositions.Length > 65534)
                {
                    trimmedVertices = true;

                    const int newLen = 65534;

                    var tmpV = new Vector3[newLen];
                    Array.Copy(fmesh.VertexPositions, 0, tmpV, 0, Math.Min(fmesh.VertexPositions.Length, newLen));
                    mesh.vertices = tmpV;

                    var tmpU1 = new Vector2[newLen];
                    Array.Copy(fmesh.VertexUV1s, 0, tmpU1, 0, Math.Min(fmesh.VertexUV1s.Length, newLen));
                    mesh.uv = tmpU1;

                    if (fmesh.VertexUV2s.Length > 0)
                    {
                        var tmpU2 = new Vector2[newLen];
                        Array.Copy(fmesh.VertexUV2s, 0, tmpU2, 0, Math.Min(fmesh.VertexUV2s.Length, newLen));
                        mesh.uv2 = tmpU2;
                    }

                    var tmpN = new Vector3[newLen];
                    Array.Copy(fmesh.VertexNormals, 0, tmpN, 0, Math.Min(fmesh.VertexNormals.Length, newLen));
                    mesh.normals = tmpN;

                    var tmpT = new Vector4[newLen];
                    Array.Copy(fmesh.VertexTangents, 0, tmpT, 0, Math.Min(fmesh.VertexTangents.Length, newLen));
                    mesh.tangents = tmpT;

                    var tmpC = new Color32[newLen];
                    Array.Copy(fmesh.VertexColors, 0, tmpC, 0, Math.Min(fmesh.VertexColors.Length, newLen));
                    mesh.colors32 = tmpC;

                    var tmpW = new BoneWeight[newLen];
                    Array.Copy(fmesh.VertexBoneWeights, 0, tmpW, 0, Math.Min(fmesh.VertexBoneWeights.Length, newLen));
                    mesh.boneWeights = tmpW;
                }
                else
                {
                    mesh.vertices = fmesh.VertexPositions;
                    mesh.uv = fmesh.VertexUV1s;

                    if (fmesh.VertexUV2s.Length > 0)
                    {
                        mesh.uv2 = fmesh.VertexUV2s;
                    }
                    mesh.normals = fmesh.VertexNormals;
                    mesh.tangents = fmesh.VertexTangents;
                    mesh.colors32 = fmesh.VertexColors;
                    mesh.boneWeights = fmesh.VertexBoneWeights;
                }

                // Only the mesh's first faceset is turned into geometry. Any further facesets it
                // lists are not read.
                var firstFaceset = flver.Facesets[fmesh.FirstFacesetIndex];

                // The strip is rebuilt with its first index repeated: [a, b, c, d] becomes [a, a,
                // b, c, d]. The extra index adds one degenerate triangle and moves every real
                // triangle one place along the strip, which flips the alternating winding.
                // ApplyUnityMeshToFlver removes or adds this duplicate when writing back.
                var indices = new int[firstFaceset.Indices.Length + 1];
                indices[0] = firstFaceset.Indices[0];
                Array.Copy(firstFaceset.Indices, 0, indices, 1, firstFaceset.Indices.Length);
                // Indices that point at dropped vertices are replaced by walking back through the
                // array. For any j past the first, the entries before it have already been
                // handled, so the first step back yields an in-range index. For example, [10, 10,
                // 70000, 12] becomes [10, 10, 10, 12], which turns the triangles that used the
                // dropped vertex into degenerate ones.
                if (trimmedVertices)
                {
                    for (var j = 0; j < indices.Length; j++)
                    {
                        var t_j = j;
                        var dir = -1;
                        while (indices[j] >= 65534)
                        {
                            t_j += dir;
                            indices[j] = indices[t_j];

                            // Reached the end of the array, try the other way.
                            if (t_j == -1)
                            {
                                t_j = j;
                                dir = 1;
                            }
                            else if (t_j >= indices.Length)
                            {
                                throw new InvalidOperationException("Couldn't find new vertex for index");
                            }
                        }
                    }
                }
                // The strip goes into submesh 0, matching the single submesh set above.
                // ApplyUnityMeshToFlver reads it back with GetTriangleStrip(0).
                mesh.SetTriangleStrip(indices, 0);

                var fmat = flver.Materials[fmesh.MaterialIndex];
                // Texture names come from the FLVER material, and the culling choice comes from
                // the first faceset. GetFlverMeshMaterial returns null when the MTD cannot build a
                // material; the SetColor call below then throws, and the catch turns that into a
                // reset.
                var material = GetFlverMeshMaterial(flver, fmesh, rootArchives, fmat.GetDiffuse1TexName(flver), fmat.GetBumpmap1TexName(flver), fmat.GetBumpmapDetailTexName(flver), fmat.GetSpecularTexName(flver), fmat.GetLightmapTexName(flver), firstFaceset.BackfaceCulling);

                rend.sharedMaterial = material;
                // Each mesh's colour encodes its position plus one across the red, green and blue
                // bytes, so no mesh gets pure black. For example, mesh 299 gives 300, which is red
                // 44/255, green 1/255 and blue 0.
                var useIndex = i + 1;
                material.SetColor("_Index", new Color(
                    (((useIndex >> 0) & 255) / 255f),
                    (((useIndex >> 8) & 255) / 255f),
                    (((useIndex >> 16) & 255) / 255f)
                    ));

                // TexturedMesh carries the FLVER material name and the MTD file name.
                // ApplyUnityMeshToFlver needs this component on every renderer to rebuild the
                // material.
                var texMesh = subGO.AddComponent<TexturedMesh>();
                var fmaterial = flver.Materials[fmesh.MaterialIndex];
                texMesh.MaterialName = fmaterial.Name;
                texMesh.MaterialPath = Path.GetFileName(fmaterial.MtdName);
            }

            // Fix for crazy mesh bounds
            if (noFrustumCulling)
            {
                // Every renderer gets the bounds that GetBounds reports for the whole object, so
                // each mesh's own box is replaced by one shared box.
                var fullBounds = myGameObject.GetBounds();
                for (int i = 0; i < allRenderers.Count; i++)
                {
                    var rend = allRenderers[i];
                    rend.localBounds = fullBounds;
                }
            }
        }
        catch (Exception ex)
        {
            // Mesh-stage failures take the same path as bone failures: the message is logged and
            // the partly built object is destroyed.
            errorMessage = (ex.Message + "\n" + ex.StackTrace);
            Reset(myGameObject, errorMessage, true);
        }

        if (!string.IsNullOrEmpty(errorMessage))
        {
            IsCurrentlyLoadingMesh = false;

            yield break;
        }

        // Reached only when both stages succeeded.
        myGameObject.SetActive(true);

        IsCurrentlyLoadingMesh = false;
    }

    /// <summary>
    /// Builds the Unity material for one FLVER mesh from cached textures and the mesh's MTD
    /// definition. A missing diffuse texture falls back to the cache's default texture, while the
    /// other four textures may stay null and are passed on as null. The MTD comes from the
    /// compressed Mtd.mtdbnd.dcx bundle in the archive that FileLookup picks for mtd. Errors while
    /// finding the bundle or the MTD are not caught here, but an exception from GetMaterial yields
    /// null.
    /// </summary>
    UnityEngine.Material GetFlverMeshMaterial(Flver flver, Flver_Mesh mesh, Bhd5[] rootArchives, string diffuse, string bump, string bumpDetail, string spec, string lightmap, bool cullBackfaces)
    {
        var diffuseTexture = UnitySingleton<TextureCache>.Instance.GetTexture(diffuse);

        if (diffuseTexture == null)
        {
            diffuseTexture = UnitySingleton<TextureCache>.Instance.DefaultTexture;
        }

        var bumpTexture = UnitySingleton<TextureCache>.Instance.GetTexture(bump);
        var bumpDetailTexture = UnitySingleton<TextureCache>.Instance.GetTexture(bumpDetail);
        var specTexture = UnitySingleton<TextureCache>.Instance.GetTexture(spec);
        var lightmapTexture = UnitySingleton<TextureCache>.Instance.GetTexture(lightmap);


        int archiveIndex;
        var archivePrefix = FileLookup.Lookup("mtd", out archiveIndex);

        var mtdBndPath = archivePrefix + "Mtd.mtdbnd.dcx";
        var mtdBnd = rootArchives[archiveIndex].GetFile<Bnd>(mtdBndPath);

        // The MTD is found by the file-name part of the material's MtdName, so any folder part of
        // the stored path is ignored.
        var path = Path.GetFileName(flver.Materials[mesh.MaterialIndex].MtdName);
        var mtd = mtdBnd.GetFile<Mtd>(path);

        try
        {
            return mtd.GetMaterial(diffuseTexture, bumpTexture, bumpDetailTexture, specTexture, lightmapTexture, cullBackfaces);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Logs the reason, as an error when destroying and otherwise only if it is non-empty. It then
    /// strips every component except the Transform, destroys all children, and finally either
    /// destroys the target or reactivates it.
    /// </summary>
    void Reset(GameObject target, string reason, bool destroy)
    {
        if (destroy)
        {
            Debug.LogError(string.Format("Resetting - Reason: {0}", reason));
        }
        else if (reason != string.Empty)
        {
            Debug.Log(string.Format("Resetting - Reason: {0}", reason));
        }

        // Components are removed with DestroyImmediate, so they are gone before the method
        // returns. The Transform is skipped because a GameObject cannot exist without one.
        var cmps = target.GetComponents<Component>();
        foreach (var cmp in cmps)
        {
            if (!(cmp is Transform))
            {
                DestroyImmediate(cmp);
            }
        }

        // Children are removed with Destroy, which takes effect at the end of the frame, so the
        // child count and the child indices stay valid for the whole loop.
        var childCount = target.transform.GetChildCount();
        for (var i = 0; i < childCount; i++)
        {
            Destroy(target.transform.GetChild(i).gameObject);
        }

        if (destroy)
        {
            Destroy(target);
        }
        else
        {
            target.SetActive(true);
        }
    }

    /// <summary>
    /// Writes a GameObject built by LoadUnityMesh back into flver, replacing its materials, bones,
    /// meshes, facesets, vertex infos, vertex descriptors, material parameters, stream descriptors,
    /// used-bone indices, faceset indices and vertex-info indices. The same Flver object is
    /// returned in output[0], and the new textures, packed as a TPF, go in output[1]. Every
    /// SkinnedMeshRenderer below the object needs a TexturedMesh, and its MTD bundle is read from
    /// the Workspace archives.
    /// </summary>
    internal void ApplyUnityMeshToFlver(GameObject myGameObject, Flver flver, out object[] output)
    {
        var parentTransform = myGameObject.transform;

        var myIndexedBones = myGameObject.GetComponentsInChildren<IndexedBone>();
        // Bones are sorted by their original index, so the resulting bone list and the ParentId
        // values (positions in that list) follow the file's order.
        Array.Sort(myIndexedBones, CompareIndexedBones);

        var bones = new List<Flver_Bone>();

        for (int i = 0; i < myIndexedBones.Length; i++)
        {
            IndexedBone myBone = myIndexedBones[i];

            var t = myBone.transform;

            // Each Unity bone is matched to a FLVER bone by name. Failing that, it is matched to
            // the last root bone whose name starts with WP_, and failing that, to the last root
            // bone of any name. The GameObject is then renamed to the matched bone, so later name
            // lookups made for its children find it.
            var existingBone = FindFlverBone(flver.Bones, myBone.name) ??
                flver.Bones.LastOrDefault(b => b.ParentId == 65535 && b.Name.StartsWith("WP_")) ??
                flver.Bones.LastOrDefault(b => b.ParentId == 65535);

            myBone.name = existingBone.Name;

            // If the parent already carries the matched bone's name, the transform is moved
            // directly under the object, and the parent test below then gives it ParentId 65535.
            if (t.parent.name == existingBone.Name) t.parent = parentTransform;

            float xRot = existingBone.EulerRadians.x * Mathf.Rad2Deg;
            float yRot = existingBone.EulerRadians.y * Mathf.Rad2Deg;
            float zRot = existingBone.EulerRadians.z * Mathf.Rad2Deg;
            // The rotation written back is the file's own rotation, not the transform's current
            // one. BindPoseLocalRotation is overwritten from existingBone, so the rotation
            // round-trips through UnmultiplyQuaternion, while position and scale come from the
            // stored bind pose.
            myBone.BindPoseLocalRotation = Quaternion.Euler(new Vector3(0.0f, yRot, 0.0f)) * Quaternion.Euler(new Vector3(0.0f, 0.0f, zRot)) * Quaternion.Euler(new Vector3(xRot, 0.0f, 0.0f));


            // Several Unity bones can map to the same FLVER bone through the fallbacks. Only the
            // first of them in index order is written and added.
            if (existingBone != null && !bones.Contains(existingBone))
            {
                existingBone.Translation = myBone.BindPoseLocalPosition;
                existingBone.EulerRadians = UnmultiplyQuaternion(myBone.BindPoseLocalRotation);
                existingBone.Scale = myBone.BindPoseLocalScale;
                // The bone becomes a root (65535) if it hangs directly under the object, is a nub,
                // or is parented to "master". Otherwise ParentId is the position of its parent's
                // bone in the list. A bone mapped to one already in the list is not added again.
                existingBone.ParentId = t.parent == parentTransform || (existingBone.IsNub == 1) || (t.parent.name.ToLower() == "master") ? (ushort)65535 : (ushort)bones.IndexOf(FindFlverBone(bones, t.parent.name));

                bones.Add(existingBone);
            }
            else if (existingBone == null)
            {
                Debug.LogError("Unable to find existingBone when applying to FLVER!");
            }
        }

        // Meshes are rebuilt from every SkinnedMeshRenderer under the object, in the order
        // GetComponentsInChildren returns them, not from the FLVER's old mesh list.
        var renderers = parentTransform.GetComponentsInChildren<SkinnedMeshRenderer>();

        // These lists become the FLVER's new tables. Each mesh records a first index and a count
        // into them, so the entries for one mesh must be appended as one block before the next
        // mesh starts.
        var tMeshes = new List<Flver_Mesh>();
        var tFacesets = new List<Flver_Faceset>();
        var tVertexInfos = new List<Flver_VertexInfo>();
        var tVertexDescriptors = new List<Flver_VertexDescriptor>();
        var tMaterials = new List<Flver_Material>();
        var tMaterialParameters = new List<Flver_MaterialParameter>();
        var tStreamDescriptors = new List<Flver_StreamDescriptor>();
        var tUsedBoneIndices = new List<int>();
        var tFacesetIndices = new List<uint>();
        var tVertexInfoIndices = new List<uint>();
        var tTextureData = new List<TpfBuilder.TextureData>();

        // Create Meshes
        for (int i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];
            var mesh = renderer.sharedMesh;

            var newMesh = new Flver_Mesh();
            newMesh.IsDynamic = false;
            newMesh.VertexPositions = mesh.vertices;
            newMesh.VertexUV1s = mesh.uv;
            newMesh.VertexUV2s = mesh.uv2;
            newMesh.VertexNormals = mesh.normals;
            newMesh.VertexTangents = mesh.tangents;
            newMesh.VertexColors = mesh.colors32;
            // Bone weights keep their four weights, but every bone index is set to 0. The mesh's
            // used-bone list is just [0], so all skinning of the written mesh refers to that
            // single entry.
            var bWeights = new BoneWeight[mesh.boneWeights.Length];

            for (int j = 0; j < mesh.boneWeights.Length; j++)
            {
                var bWeight = mesh.boneWeights[j];
                bWeight.boneIndex0 = 0;
                bWeight.boneIndex1 = 0;
                bWeight.boneIndex2 = 0;
                bWeight.boneIndex3 = 0;
                bWeights[j] = bWeight;
            }
            newMesh.VertexBoneWeights = bWeights;
            newMesh.DefaultBoneIndex = 0;
            // FirstUsedBoneIndex is the table length before this mesh's entries are added. For
            // example, the third mesh starts at 2, because each mesh adds one entry.
            newMesh.FirstUsedBoneIndex = (uint)tUsedBoneIndices.Count;
            var usedBones = new[] { 0 };
            newMesh.UsedBoneIndexCount = (uint)usedBones.Length;
            tUsedBoneIndices.AddRange(usedBones);

            // Reads the strip back from submesh 0, where LoadUnityMesh placed it.
            var indices = renderer.sharedMesh.GetTriangleStrip(0);
            newMesh.FirstFacesetIndex = (uint)tFacesetIndices.Count;
            const int NUM_FACESETS = 1;
            newMesh.FacesetIndexCount = NUM_FACESETS;

            var facesets = new Flver_Faceset[NUM_FACESETS];
            var facesetIndices = new uint[NUM_FACESETS];
            for (int k = 0; k < NUM_FACESETS; k++)
            {
                var fSet = new Flver_Faceset();
                facesets[k] = fSet;
                facesetIndices[k] = (uint)(tFacesetIndices.Count + k);
                // With one faceset per mesh, k is 0 and the flags are 0. For k of 1 to 4, the
                // formula would put 1, 2, 128 and 129 in the top byte.
                var flags = (uint)(((k % 3) + ((k > 2 ? 128 : 0))) << 24);
                fSet.Flags = flags;
                fSet.BackfaceCulling = true;
                // Reverses the duplicated first index added on load: [a, a, b, c, d] loses its
                // first entry and becomes [a, b, c, d], while a strip that does not start with a
                // repeated pair gets its first index prepended. With one index or none, Indices is
                // left as the Flver_Faceset constructor set it.
                if (indices.Length > 1)
                {
                    if (indices[0] == indices[1])
                    {
                        fSet.Indices = new int[indices.Length - 1];
                        Array.Copy(indices, 1, fSet.Indices, 0, indices.Length - 1);
                    }
                    else
                    {
                        fSet.Indices = new int[indices.Length + 1];
                        fSet.Indices[0] = indices[0];
                        Array.Copy(indices, 0, fSet.Indices, 1, indices.Length);
                    }
                }
            }
            tFacesets.AddRange(facesets);
            tFacesetIndices.AddRange(facesetIndices);

            // Each flag records whether the mesh has that attribute. Both bone-weight flags come
            // from the same array, so they are always equal.
            bool hasVertexPositions = newMesh.VertexPositions.Length > 0;
            bool hasVertexUV1s = newMesh.VertexUV1s.Length > 0;
            bool hasVertexUV2s = newMesh.VertexUV2s.Length > 0;
            bool hasVertexNormals = newMesh.VertexNormals.Length > 0;
            bool hasVertexTangents = newMesh.VertexTangents.Length > 0;
            bool hasVertexColors = newMesh.VertexColors.Length > 0;
            bool hasVertexBweights1 = newMesh.VertexBoneWeights.Length > 0;
            bool hasVertexBweights2 = newMesh.VertexBoneWeights.Length > 0;
            // retVD starts as null, so the block below runs for every mesh and builds two new
            // vertex descriptors each time.
            Flver_VertexDescriptor retVD = null;

            if (retVD == null)
            {
                // Two stream lists are built side by side. allBufferStreamDescriptors has one
                // entry for each attribute present, packed one after another.
                // requiredNoVsStreamDescriptors leaves out the 8-byte entry added under the second
                // bone-weight flag and shifts every later offset back by those 8 bytes.
                var allBufferStreamDescriptors = new List<Flver_StreamDescriptor>();
                var requiredNoVsStreamDescriptors = new List<Flver_StreamDescriptor>();
                // With every attribute present, the full list's offsets are 0, 12, 16, 24, 28, 32,
                // 36 and 40, ending at 48. The shorter list's offsets are 0, 12, 16, 20, 24, 28
                // and 32.
                uint offset = 0;
                if (hasVertexPositions)
                {
                    var tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { DataType = 0x2, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor);
                    tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { DataType = 0x2, Offset = offset };
                    requiredNoVsStreamDescriptors.Add(tStreamDescriptor);
                    offset += 12;
                }
                if (hasVertexBweights1)
                {
                    var tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x2, DataType = 0x11, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor);
                    tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x2, DataType = 0x11, Offset = offset };
                    requiredNoVsStreamDescriptors.Add(tStreamDescriptor);
                    offset += 4;
                }
                // Texcoord1_NoExtraOffset stays 0 when the mesh has no bone weights, so both lists
                // then carry the same offsets.
                uint Texcoord1_NoExtraOffset = 0;
                if (hasVertexBweights2)
                {
                    var tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 1, DataType = 26, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor);
                    Texcoord1_NoExtraOffset = 8;
                    offset += 8;
                }
                if (hasVertexNormals)
                {
                    var tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x03, DataType = 0x13, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor);
                    tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x03, DataType = 0x13, Offset = offset - Texcoord1_NoExtraOffset };
                    requiredNoVsStreamDescriptors.Add(tStreamDescriptor);
                    offset += 4;
                }
                if (hasVertexTangents)
                {
                    var tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x06, DataType = 0x13, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor);
                    tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x06, DataType = 0x13, Offset = offset - Texcoord1_NoExtraOffset };
                    requiredNoVsStreamDescriptors.Add(tStreamDescriptor);
                    offset += 4;
                }
                if (hasVertexColors)
                {
                    var tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x0A, DataType = 0x13, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor);
                    tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x0A, DataType = 0x13, Offset = offset - Texcoord1_NoExtraOffset };
                    requiredNoVsStreamDescriptors.Add(tStreamDescriptor);
                    offset += 4;
                }
                // With both UV sets, two entries are written: 4 bytes for the first set and 8 for
                // the second. With only one set, the entry's size depends on which set it is.
                if (hasVertexUV1s && hasVertexUV2s)
                {
                    var tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x05, DataType = 0x15, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor);
                    tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x05, DataType = 0x15, Offset = offset - Texcoord1_NoExtraOffset };
                    requiredNoVsStreamDescriptors.Add(tStreamDescriptor);
                    offset += 4;
                    var tStreamDescriptor2 = new Flver_StreamDescriptor(0, 0) { Semantic = 0x05, DataType = 0x16, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor2);
                    tStreamDescriptor2 = new Flver_StreamDescriptor(0, 0) { Semantic = 0x05, DataType = 0x16, Offset = offset - Texcoord1_NoExtraOffset };
                    requiredNoVsStreamDescriptors.Add(tStreamDescriptor2);
                    offset += 8;
                }
                else if (hasVertexUV1s)
                {
                    var tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x05, DataType = 0x15, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor);
                    tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x05, DataType = 0x15, Offset = offset - Texcoord1_NoExtraOffset };
                    requiredNoVsStreamDescriptors.Add(tStreamDescriptor);
                    offset += 4;
                }
                else if (hasVertexUV2s)
                {
                    var tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x05, DataType = 0x16, Offset = offset };
                    allBufferStreamDescriptors.Add(tStreamDescriptor);
                    tStreamDescriptor = new Flver_StreamDescriptor(0, 0) { Semantic = 0x05, DataType = 0x16, Offset = offset - Texcoord1_NoExtraOffset };
                    requiredNoVsStreamDescriptors.Add(tStreamDescriptor);
                    offset += 8;
                }

                // Both descriptors are appended for every mesh, the shorter list first. For
                // example, mesh 0 gets descriptors 0 and 1 and mesh 1 gets 2 and 3, each pointing
                // at its own run in tStreamDescriptors.
                var newVertexDescriptor1 = new Flver_VertexDescriptor(0, 0);
                newVertexDescriptor1.FirstStreamDescriptorIndex = (uint)tStreamDescriptors.Count;
                newVertexDescriptor1.StreamDescriptorCount = (uint)requiredNoVsStreamDescriptors.Count;
                tStreamDescriptors.AddRange(requiredNoVsStreamDescriptors);
                tVertexDescriptors.Add(newVertexDescriptor1);

                var newVertexDescriptor2 = new Flver_VertexDescriptor(0, 0);
                newVertexDescriptor2.FirstStreamDescriptorIndex = (uint)tStreamDescriptors.Count;
                newVertexDescriptor2.StreamDescriptorCount = (uint)allBufferStreamDescriptors.Count;
                tStreamDescriptors.AddRange(allBufferStreamDescriptors);
                tVertexDescriptors.Add(newVertexDescriptor2);

                // Only the first, shorter descriptor is referenced by the mesh's vertex info.
                retVD = newVertexDescriptor1;
            }

            const int NUM_VERTEXINFOS = 1;
            newMesh.FirstVertexInfoIndex = (uint)tVertexInfos.Count;
            newMesh.VertexInfoIndexCount = NUM_VERTEXINFOS;

            var createdVinfos = new Flver_VertexInfo[NUM_VERTEXINFOS];
            var createdVinfoInd = new uint[NUM_VERTEXINFOS];
            for (int k = 0; k < NUM_VERTEXINFOS; k++)
            {
                var vi = new Flver_VertexInfo();
                createdVinfos[k] = vi;
                createdVinfoInd[k] = (uint)(tVertexInfoIndices.Count + k);
                vi.VertexDescriptorIndex = (uint)(tVertexDescriptors.IndexOf(retVD));
                vi.VertexCount = newMesh.VertexPositions.Length;
            }
            tVertexInfos.AddRange(createdVinfos);
            tVertexInfoIndices.AddRange(createdVinfoInd);

            #region Create Materials and textures
            // Each texture found on the material gets a new TPF entry named from DSMODT_, the
            // object name and the number of entries so far, so names stay unique within one call.
            // For an object named Chest, a first mesh with diffuse and bump gives DSMODT_Chest_0
            // and DSMODT_Chest_1, and a second mesh's diffuse gives DSMODT_Chest_2. A texture
            // shared by several meshes is added once per mesh.
            var material = renderer.sharedMaterial;

            string fileNameDiffuse = null;
            if (material.HasProperty("_MainTex"))
            {
                var diffuseTex = material.GetTexture("_MainTex") as Texture2D;
                if (diffuseTex != null)
                {
                    fileNameDiffuse = string.Format("DSMODT_{0}_{1}", myGameObject.name, tTextureData.Count);
                    tTextureData.Add(new TpfBuilder.TextureData(fileNameDiffuse, diffuseTex, Dds.PixelFormat.RGBA));
                }
            }

            // Bump and detail-bump textures are stored with the _U_V pixel format, and the others
            // with RGBA.
            string fileNameBump = null;
            Texture2D bumpTex = null;
            if (material.HasProperty("_BumpMap") && material.GetTexture("_BumpMap") != null)
            {
                fileNameBump = string.Format("DSMODT_{0}_{1}", myGameObject.name, tTextureData.Count);
                bumpTex = material.GetTexture("_BumpMap") as Texture2D;
                tTextureData.Add(new TpfBuilder.TextureData(fileNameBump, bumpTex, Dds.PixelFormat._U_V));
            }

            string fileNameBumpDetail = null;
            if (material.HasProperty("_BumpDetail"))
            {
                var bumpDetailTex = material.GetTexture("_BumpDetail") as Texture2D;
                // The detail bump map is skipped when it is the same texture as the bump map, so
                // no duplicate entry is made.
                if (bumpDetailTex != null && bumpDetailTex != bumpTex)
                {
                    fileNameBumpDetail = string.Format("DSMODT_{0}_{1}", myGameObject.name, tTextureData.Count);
                    tTextureData.Add(new TpfBuilder.TextureData(fileNameBumpDetail, bumpDetailTex, Dds.PixelFormat._U_V));
                }
            }

            string fileNameSpec = null;
            if (material.HasProperty("_SpecMap") && material.GetTexture("_SpecMap") != null)
            {
                fileNameSpec = string.Format("DSMODT_{0}_{1}", myGameObject.name, tTextureData.Count);
                var specTex = material.GetTexture("_SpecMap") as Texture2D;
                tTextureData.Add(new TpfBuilder.TextureData(fileNameSpec, specTex, Dds.PixelFormat.RGBA));
            }

            string fileNameLightmap = null;
            if (material.HasProperty("_LightMap") && material.GetTexture("_LightMap") != null)
            {
                fileNameLightmap = string.Format("DSMODT_{0}_{1}", myGameObject.name, tTextureData.Count);
                var lightmapTexture = material.GetTexture("_LightMap") as Texture2D;
                tTextureData.Add(new TpfBuilder.TextureData(fileNameLightmap, lightmapTexture, Dds.PixelFormat.RGBA));
            }
            #endregion

            tMeshes.Add(newMesh);

            // The material name and MTD file name stored on load carry over unchanged.
            var texMesh = renderer.GetComponent<TexturedMesh>();

            var newMaterial = new Flver_Material();
            newMaterial.Name = texMesh.MaterialName;
            newMaterial.MtdName = texMesh.MaterialPath;

            int archiveIndex;
            var archivePrefix = FileLookup.Lookup("mtd", out archiveIndex);

            // The MTD bundle is taken from the Workspace's archives under the name Mtd.mtdbnd, and
            // the entry is found by an exact match on the stored MTD file name.
            var mtdBnd = UnitySingleton<Workspace>.Instance.RootArchives[archiveIndex].GetFile<Bnd>(archivePrefix + "Mtd.mtdbnd");
            Mtd mtd = null;

            for (int j = 0; j < mtdBnd.Entries.Count; j++)
            {
                var entry = mtdBnd.Entries[j];
                if (entry.Name == texMesh.MaterialPath)
                {
                    mtd = mtdBnd.GetFile<Mtd>(entry.Id);
                    break;
                }
            }

            // An MTD that cannot be found is logged and replaced by one with no parameters, so the
            // material is written with zero parameters.
            if (mtd == null)
            {
                Debug.LogWarning(string.Format("Unable to find selected MTD: {0}!", texMesh.MaterialPath));
                mtd = new Mtd { Parameters = new Mtd_Parameter[0] };
            }

            // Each MTD parameter becomes one material parameter, built from fixed header values
            // and this 12-byte buffer. Only the texture-slot names below get a value here, with an
            // empty string when the mesh had no matching texture; g_DetailBumpmap is always
            // written empty.
            byte[] tRawData = new byte[12];
            var matParams = new List<Flver_MaterialParameter>(mtd.Parameters.Length);
            for (int j = 0; j < mtd.Parameters.Length; j++)
            {
                var param = mtd.Parameters[j];
                var newMatParam = new Flver_MaterialParameter(1, 1, 257, tRawData);
                newMatParam.Name = param.Name;
                switch (newMatParam.Name)
                {
                    case "g_Diffuse":
                        newMatParam.Value = !string.IsNullOrEmpty(fileNameDiffuse) ? fileNameDiffuse : string.Empty;
                        break;
                    case "g_Bumpmap":
                        newMatParam.Value = !string.IsNullOrEmpty(fileNameBump) ? fileNameBump : string.Empty;
                        break;
                    case "g_DetailBumpmap":
                        newMatParam.Value = string.Empty;
                        break;
                    case "g_Specular":
                        newMatParam.Value = !string.IsNullOrEmpty(fileNameSpec) ? fileNameSpec : string.Empty;
                        break;
                    case "g_Lightmap":
                        newMatParam.Value = !string.IsNullOrEmpty(fileNameLightmap) ? fileNameLightmap : string.Empty;
                        break;
                }

                matParams.Add(newMatParam);
            }
            // FirstParameterIndex and ParameterCount place this material's parameters as one run
            // in the shared table. For example, if mesh 0's MTD has 5 parameters, mesh 1's
            // material starts at 5.
            newMaterial.FirstParameterIndex = (uint)tMaterialParameters.Count;
            newMaterial.ParameterCount = (uint)matParams.Count;
            tMaterialParameters.AddRange(matParams.ToArray());

            newMaterial.Flags = 0x260;

            // Each mesh gets its own material, so MaterialIndex equals the mesh's position in the
            // list.
            newMesh.MaterialIndex = (uint)tMaterials.Count;
            tMaterials.Add(newMaterial);
        }

        // All tables are replaced together after the loop, so the indices recorded during it line
        // up with the final arrays. The flver passed in is changed in place and also returned.
        flver.Materials = tMaterials.ToArray();
        flver.Bones = bones.ToArray();
        flver.Meshes = tMeshes.ToArray();
        flver.Facesets = tFacesets.ToArray();
        flver.VertexInfos = tVertexInfos.ToArray();
        flver.VertexDescriptors = tVertexDescriptors.ToArray();
        flver.MaterialParameters = tMaterialParameters.ToArray();
        flver.StreamDescriptors = tStreamDescriptors.ToArray();
        flver.UsedBoneIndices = tUsedBoneIndices.ToArray();
        flver.FacesetIndices = tFacesetIndices.ToArray();
        flver.VertexInfoIndices = tVertexInfoIndices.ToArray();

        // Textures are added in the order their names were numbered and then built into one TPF.
        var tpfs = new TpfBuilder();
        for (int i = 0; i < tTextureData.Count; i++)
        {
            tpfs.Add(tTextureData[i]);
        }
        var tpf = tpfs.ToTpf();

        output = new object[2];
        output[0] = flver;
        output[1] = tpf;
    }

    int CompareIndexedBones(IndexedBone a, IndexedBone b)
    {
        // Sort by bone index, increasing order.
        return a.BoneIndex.CompareTo(b.BoneIndex);
    }

    /// <summary>
    /// Returns the first bone whose name matches exactly, case included, or null when none matches
    /// or the sequence is empty.
    /// </summary>
    Flver_Bone FindFlverBone(IEnumerable<Flver_Bone> bones, string boneName)
    {
        Flver_Bone foundBone = null;
        foreach (var bone in bones)
        {
            if (bone.Name == boneName)
            {
                foundBone = bone;
                break;
            }
        }

        return foundBone;
    }

    /// <summary>
    /// Turns a rotation back into Euler angles in radians, for the Y, then Z, then X order used
    /// when loading. unit (zw + xy) is half the sine of the Z angle. Values within the AlmostEquals
    /// tolerance of ±0.5 are snapped, so Asin gets exactly ±1 and the gimbal-lock branch below is
    /// taken. For example, the identity rotation gives unit 0 and angles (0, 0, 0).
    /// </summary>
    Vector3 UnmultiplyQuaternion(Quaternion quaternion)
    {
        Vector3 euler;
        float sqx = quaternion.x * quaternion.x;
        float xy = quaternion.x * quaternion.y;
        float xz = quaternion.x * quaternion.z;
        float xw = quaternion.x * quaternion.w;
        float sqy = quaternion.y * quaternion.y;
        float yz = quaternion.y * quaternion.z;
        float yw = quaternion.y * quaternion.w;
        float sqz = quaternion.z * quaternion.z;
        float zw = quaternion.z * quaternion.w;
        float unit = zw + xy;

        if (unit.AlmostEquals(0.5f, 0.00001f))
        {
            unit = 0.5f;
        }
        else if (unit.AlmostEquals(-0.5f, 0.00001f))
        {
            unit = -0.5f;
        }

        euler.y = Mathf.Atan2((2.0f * (yw - xz)), (1.0f - (2.0f * (sqy + sqz))));
        euler.z = Mathf.Asin((2.0f * unit));
        euler.x = Mathf.Atan2((2.0f * (xw - yz)), (1.0f - (2.0f * (sqz + sqx))));

        // At ±0.5 the Z angle is ±90 degrees and the X and Y turns cannot be told apart, so X is
        // set to 0 and the whole remaining turn goes into Y. For example, a 90-degree turn about
        // Z, (0, 0, 0.7071, 0.7071), gives unit 0.5, Z = π/2, X = 0 and Y = 2·atan2(0, 0.7071) =
        // 0.
        if (unit == 0.5f)
        {
            euler.x = 0f;
            euler.y = 2 * Mathf.Atan2(quaternion.y, quaternion.w);
        }
        else if (unit == -0.5f)
        {
            euler.x = 0.0f;
            euler.y = -2 * Mathf.Atan2(quaternion.y, quaternion.w);
        }

        return euler;
    }
}
