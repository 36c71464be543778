using System;
using System.Runtime.InteropServices;
using UnityEngine;

// Data exchanged with the native animation library.
namespace HavokDLLTypes
{
	public struct SkeletonData
	{
		public int Id;
		public SkeletonBoneData[] Bones;
	}

	/// <summary>
	/// Bones points at BoneCount SkeletonBoneData_Internal, allocated natively and freed by the caller.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SkeletonData_Internal
	{
		public int Id;
		public int BoneCount;
		public IntPtr Bones;
	}

	/// <summary>
	/// Read from the native bone array; same layout as SkeletonBoneData_Internal.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SkeletonBoneData
	{
		[MarshalAs(UnmanagedType.LPStr)]
		public string Name;
		public short ParentIndex;
	}

	/// <summary>
	/// Name belongs to the native skeleton and lives until it is unloaded.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SkeletonBoneData_Internal
	{
		public IntPtr Name;
		public short ParentIndex;
	}

	public struct PoseData
	{
		public HavokTransform[] BoneTransforms;
	}

	/// <summary>
	/// BoneTransforms is a caller-allocated buffer of one HavokTransform per skeleton bone.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PoseData_Internal
	{
		public IntPtr BoneTransforms;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct HavokTransform
	{
		public Vector3 Translation;
		public Quaternion RotationQ;
		public Vector3 Scale;
	}

	public class CollisionData
	{
	}
}
