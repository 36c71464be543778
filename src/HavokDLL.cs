/*
 * Wraps a native skeletal-animation library behind managed calls. LoadSkeleton turns a file or
 * byte array into a SkeletonData whose id and bone array are copied out of native memory.
 * LoadAnimation binds an animation to that skeleton id and returns an animated-skeleton id, which
 * StepAnimation advances by a time delta and SampleAnimation reads into a managed pose.
 * SampleAnimation keeps one unmanaged pose buffer per skeleton id in AllocatedPoseData and reuses
 * it on later calls; UnloadSkeleton frees that skeleton's buffer and Shutdown frees all of them. A
 * skeleton has to be loaded before any animation or sample can use its id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

public static class HavokDLL
{
	/// <summary>
	/// Held in a static field so the delegate passed to InitHavok stays reachable from managed code
	/// while native code may call it.
	/// </summary>
	public static Callback ErrorCallback;

    #region Havok Functions
    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    private static extern void InitHavok(Callback fn);

	[DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
	private static extern void ShutdownHavok();

    /// <summary>
    /// MarshalAs LPStr sends the path as a null-terminated ANSI string, whatever CharSet.Auto would
    /// otherwise pick.
    /// </summary>
    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    private static extern void LoadSkeletonFile([MarshalAs(UnmanagedType.LPStr)] string absolutePath, ref HavokDLLTypes.SkeletonData_Internal skeleton);

    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    private static extern void LoadSkeletonFromBytes(IntPtr bytes, [MarshalAs(UnmanagedType.I4)] int length, ref HavokDLLTypes.SkeletonData_Internal skeleton);

    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I4)]
    private static extern void UnloadSkeletonFile([MarshalAs(UnmanagedType.I4)] int skeletonId);

    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I4)]
    private static extern int AnimateSkeleton([MarshalAs(UnmanagedType.I4)] int skeletonId, [MarshalAs(UnmanagedType.LPStr)] string absolutePath);

    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I4)]
    private static extern int AnimateSkeletonFromBytes([MarshalAs(UnmanagedType.I4)] int skeletonId, IntPtr bytes, [MarshalAs(UnmanagedType.I4)] int length);

    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    private static extern void UnloadAnimatedSkeleton([MarshalAs(UnmanagedType.I4)] int animatedSkeletonId);

    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    private static extern void StepAnimatedSkeleton([MarshalAs(UnmanagedType.I4)] int animatedSkeletonId, [MarshalAs(UnmanagedType.R4)] float deltaTime);

    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SampleAnimatedSkeleton([MarshalAs(UnmanagedType.I4)] int skeletonId, [MarshalAs(UnmanagedType.I4)] int animatedSkeletonId, ref HavokDLLTypes.PoseData_Internal pinnedPoseData);

    [DllImport("Havok", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    private static extern void LoadCollisionDataFile([MarshalAs(UnmanagedType.LPStr)] string absolutePath);
	#endregion

    public delegate void Callback(string text);

    /// <summary>
    /// Maps a skeleton id to an unmanaged buffer of Bones.Length transforms, sized at the first
    /// sample for that id and shared by all of its animations.
    /// </summary>
    static readonly Dictionary<int, IntPtr> AllocatedPoseData = new Dictionary<int, IntPtr>();

    public static void Init(Callback fn)
    {
        ErrorCallback = fn;
        InitHavok(fn);
    }

	public static void Shutdown()
	{
        // Every pose buffer is freed and the map cleared before the native library shuts down, so
        // a later Init starts with no stale pointers.
        foreach (var kvp in AllocatedPoseData)
        {
            Marshal.FreeHGlobal(kvp.Value);
        }

        AllocatedPoseData.Clear();
		ShutdownHavok();
	}

    public static HavokDLLTypes.SkeletonData LoadSkeleton(string absolutePath)
    {
        var internalData = new HavokDLLTypes.SkeletonData_Internal();

        LoadSkeletonFile(absolutePath, ref internalData);

        var retSkeleton = new HavokDLLTypes.SkeletonData();
        retSkeleton.Id = internalData.Id;
        retSkeleton.Bones = new HavokDLLTypes.SkeletonBoneData[internalData.BoneCount];
        for (int i = 0; i < internalData.BoneCount; i++)
        {
            // Bone i is read at Bones + i * size of the internal bone struct, so bone 3 starts
            // three struct sizes in.
            var boneDataPtr = new IntPtr((long)internalData.Bones + (i * Marshal.SizeOf(typeof(HavokDLLTypes.SkeletonBoneData_Internal))));
            retSkeleton.Bones[i] = (HavokDLLTypes.SkeletonBoneData)Marshal.PtrToStructure(boneDataPtr, typeof(HavokDLLTypes.SkeletonBoneData));
        }

        // The native bone array is released once it has been copied, so the returned skeleton
        // holds only managed data.
        Marshal.FreeHGlobal(internalData.Bones);

        return retSkeleton;
    }

    public static HavokDLLTypes.SkeletonData LoadSkeleton(byte[] data)
    {
        // Pinning stops the collector from moving the array while native code reads it; the
        // pointer is valid only until Free, so native code must not keep it.
        GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);
        IntPtr pinnedDataPtr = pinnedData.AddrOfPinnedObject();

        var internalData = new HavokDLLTypes.SkeletonData_Internal();

        LoadSkeletonFromBytes(pinnedDataPtr, data.Length, ref internalData);

        pinnedData.Free();

        var retSkeleton = new HavokDLLTypes.SkeletonData();
        retSkeleton.Id = internalData.Id;
        retSkeleton.Bones = new HavokDLLTypes.SkeletonBoneData[internalData.BoneCount];
        for (int i = 0; i < internalData.BoneCount; i++)
        {
            var boneDataPtr = new IntPtr((long)internalData.Bones + (i * Marshal.SizeOf(typeof(HavokDLLTypes.SkeletonBoneData_Internal))));
            retSkeleton.Bones[i] = (HavokDLLTypes.SkeletonBoneData)Marshal.PtrToStructure(boneDataPtr, typeof(HavokDLLTypes.SkeletonBoneData));
        }

        Marshal.FreeHGlobal(internalData.Bones);

        return retSkeleton;
    }

	public static void UnloadSkeleton(HavokDLLTypes.SkeletonData skeleton)
	{
        // The pose buffer is freed together with the skeleton, so a later skeleton given the same
        // id gets a fresh buffer sized to its own bone count.
        if (AllocatedPoseData.ContainsKey(skeleton.Id))
        {
            Marshal.FreeHGlobal(AllocatedPoseData[skeleton.Id]);
            AllocatedPoseData.Remove(skeleton.Id);
        }

		UnloadSkeletonFile(skeleton.Id);
	}

    public static int LoadAnimation(HavokDLLTypes.SkeletonData skeleton, string absolutePath)
    {
        // The returned id names the animated skeleton for StepAnimation, SampleAnimation and
        // UnloadAnimation.
        int animatedSkeleton = AnimateSkeleton(skeleton.Id, absolutePath);
        return animatedSkeleton;
    }

    public static int LoadAnimation(HavokDLLTypes.SkeletonData skeleton, byte[] data)
    {
        // Pinned only for the duration of the native call, as in the byte-array LoadSkeleton.
        GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);
        IntPtr pinnedDataPtr = pinnedData.AddrOfPinnedObject();

        int animatedSkeleton = AnimateSkeletonFromBytes(skeleton.Id, pinnedDataPtr, data.Length);

        pinnedData.Free();

        return animatedSkeleton;
    }

	public static void UnloadAnimation(int animatedSkeletonId)
	{
		UnloadAnimatedSkeleton(animatedSkeletonId);
	}

	public static void StepAnimation(int animatedSkeletonId, float deltaTime)
	{
		StepAnimatedSkeleton(animatedSkeletonId, deltaTime);
	}

	public static HavokDLLTypes.PoseData SampleAnimation(HavokDLLTypes.SkeletonData skeleton, int animatedSkeletonId)
	{
        var poseData = new HavokDLLTypes.PoseData_Internal();
        // The first sample for a skeleton allocates its buffer, and later samples from any of its
        // animations reuse it; 40 bones means room for 40 transforms.
        if (AllocatedPoseData.ContainsKey(skeleton.Id))
        {
            poseData.BoneTransforms = AllocatedPoseData[skeleton.Id];
        }
        else
        {
            poseData.BoneTransforms = Marshal.AllocHGlobal(skeleton.Bones.Length * Marshal.SizeOf(typeof(HavokDLLTypes.HavokTransform)));
            AllocatedPoseData[skeleton.Id] = poseData.BoneTransforms;
        }

        // poseData is passed by ref, with BoneTransforms pointing at the buffer that the loop
        // below reads from.
        SampleAnimatedSkeleton(skeleton.Id, animatedSkeletonId, ref poseData);

        var retPose = new HavokDLLTypes.PoseData();
        retPose.BoneTransforms = new HavokDLLTypes.HavokTransform[skeleton.Bones.Length];

        // Transforms are copied into a new managed array on each call, so a returned pose is not
        // changed by later samples that reuse the buffer.
        for (int i = 0; i < skeleton.Bones.Length; i++)
        {
            var transformPtr = new IntPtr((long)poseData.BoneTransforms + (i * Marshal.SizeOf(typeof(HavokDLLTypes.HavokTransform))));
            retPose.BoneTransforms[i] = (HavokDLLTypes.HavokTransform)Marshal.PtrToStructure(transformPtr, typeof(HavokDLLTypes.HavokTransform));
        }

        return retPose;
	}

	public static HavokDLLTypes.CollisionData LoadCollisionData(string absolutePath)
	{
		// Only the path goes to native code; the returned CollisionData is a default instance with
		// nothing read back.
		LoadCollisionDataFile(absolutePath);
		return new HavokDLLTypes.CollisionData();
	}
}
