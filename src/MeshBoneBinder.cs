/*
 * Drives named child transforms from a skeleton loaded through HavokDLL. BindBones loads the
 * skeleton, matches each bone by name to a descendant, and then reparents them by parent index.
 * UpdateBones copies a sampled pose into their local transforms. Reset unloads any loaded skeleton
 * and drops the bone array.
 */
using UnityEngine;
using HavokDLLTypes;

public class MeshBoneBinder : MonoBehaviour {
	public SkeletonData Skeleton;
	private Transform[] _bones;

	public void BindBones(string skeletonFilename, GameObject root) {
		// A skeleton from an earlier bind is unloaded before a new one is loaded.
		if (Skeleton.Bones != null) {
			Reset();
		}
		Skeleton = HavokDLL.LoadSkeleton(skeletonFilename);
		_bones = new Transform[Skeleton.Bones.Length];
		bool originalActive = root.activeSelf;
		// The root is made active for the name search and put back to its earlier state
		// afterwards.
		root.SetActive(true);
		for (int i = 0; i < Skeleton.Bones.Length; i++) {
			_bones[i] = FindBoneByName(Skeleton.Bones[i].Name);
		}
		root.SetActive(originalActive);
		// Reparenting waits until every bone is found, so any parent index can be resolved; -1
		// attaches the bone to the root.
		for (int i = 0; i < _bones.Length; i++) {
			short parentIndex = Skeleton.Bones[i].ParentIndex;
			_bones[i].parent = parentIndex == -1 ? root.transform : _bones[parentIndex];
		}
	}

	private Transform FindBoneByName(string boneName) {
		Transform bone = transform.FindRecursive(boneName);
		// A missing bone is replaced by a new empty GameObject, so each slot in _bones holds a
		// transform.
		return bone ?? new GameObject().transform;
	}

	public void UpdateBones(int animatedSkeletonId) {
		PoseData pose = HavokDLL.SampleAnimation(Skeleton, animatedSkeletonId);
		for (int i = 0; i < pose.BoneTransforms.Length; i ++) {
			HavokTransform transform = pose.BoneTransforms[i];
			_bones[i].localPosition = new Vector3(transform.Translation.x, transform.Translation.y, transform.Translation.z);
			_bones[i].localRotation = new Quaternion(transform.RotationQ.x, transform.RotationQ.y, transform.RotationQ.z, transform.RotationQ.w);
			_bones[i].localScale = new Vector3(transform.Scale.x, transform.Scale.y, transform.Scale.z);
		}
	}

	public void Reset() {
		if (Skeleton.Bones != null) {
			HavokDLL.UnloadSkeleton(Skeleton);
		}
		Skeleton = new SkeletonData();
		_bones = null;
	}
}
