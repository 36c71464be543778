/*
 * Mirrors a Havok skeleton as a hierarchy of Unity transforms and drives it each frame from
 * animations loaded into the native Havok library. GenerateSkeleton creates one child per bone,
 * and ReparentSkeleton then nests them by parent index. SetAnimations registers the clips before
 * SetActiveAnimation picks one. Clips are loaded lazily, with each animation id mapped to a Havok
 * handle, and Update samples the active handle into the bones' local transforms.
 */
using System.Collections.Generic;
using UnityEngine;
public class UnityAnimation : MonoBehaviour
{
    private Transform[] _bones;
    private HavokDLLTypes.SkeletonData _havokSkeleton;
    
    internal Dictionary<int, Hkx> Animations;
    /// <summary>
    /// Maps each animation id to its Havok handle. A value of -1 means the clip is not loaded yet.
    /// </summary>
    private readonly Dictionary<int, int> _animId2AnimSkelId = new Dictionary<int, int>();
    /// <summary>
    /// A value of -1 means no clip is active, and StepAnimation then does nothing.
    /// </summary>
    private int _currentAnimSkelId = -1;
    internal float PlaybackSpeed = 1f;

    internal void SetAnimations(Dictionary<int, Hkx> anims)
    {
        this.Animations = anims;
        foreach (var kvp in anims)
        {
            this._animId2AnimSkelId[kvp.Key] = -1;
        }
    }

    /// <summary>
    /// Steps the animation at the specified speed.
    /// </summary>
    /// <param name="speed">The playback speed. A value of 1 represents normal playback speed, A value greater than 1 is faster than normal, between 0 and 1 is slower than normal.</param>
    internal void StepAnimation(float speed)
    {
        if (this._currentAnimSkelId == -1) return;

        // Advances by frame time scaled by speed. At 60 fps with speed 0.5, the clip moves about
        // 0.0083 s.
        HavokDLL.StepAnimation(this._currentAnimSkelId, Time.deltaTime * speed);
        var pose = HavokDLL.SampleAnimation(this._havokSkeleton, this._currentAnimSkelId);

        // Pose bones and _bones both come from _havokSkeleton, so index i names the same bone in
        // each.
        for (var i = 0; i < pose.BoneTransforms.Length; i++)
        {
            var t = pose.BoneTransforms[i];

            this._bones[i].localPosition = new Vector3(t.Translation.x, t.Translation.y, t.Translation.z);
            this._bones[i].localRotation = new Quaternion(t.RotationQ.x, t.RotationQ.y, t.RotationQ.z, t.RotationQ.w);
            this._bones[i].localScale = new Vector3(t.Scale.x, t.Scale.y, t.Scale.z);
        }
    }

    internal void SetActiveAnimation(int animationId, bool resetToStart)
    {
        // Nothing to do when the animation asked for is already the active one.
        if (this._currentAnimSkelId != -1 && this._animId2AnimSkelId[animationId] == this._currentAnimSkelId) return;

        // The indexer throws for an id that SetAnimations never registered.
        var animSkeletonId = this._animId2AnimSkelId[animationId];
        if (animSkeletonId == -1)
        {
            // Animation has not yet been loaded into Havok
            // Load the animation
            animSkeletonId = this.LoadAndCacheAnimId(animationId);
        }
        else if (resetToStart)
        {
            // Unload the animation and reload it
            HavokDLL.UnloadAnimation(animSkeletonId);
            // Reloading yields a fresh handle, which replaces the old one in the map.
            animSkeletonId = this.LoadAndCacheAnimId(animationId);
        }

        // If loading failed this is -1, which stops playback until another clip is chosen.
        this._currentAnimSkelId = animSkeletonId;
    }

    private int LoadAndCacheAnimId(int animationId)
    {
        var animSkeletonId = -1;
        var animation = this.Animations[animationId];
        // A null clip leaves its map entry at -1, so the load is tried again on the next
        // selection.
        if (animation == null)
        {
            var feedback = Localization.Get("Feedback_MissingAnimation");
            Messages.SendFeedback(feedback);
        }
        else
        {
            animSkeletonId = HavokDLL.LoadAnimation(this._havokSkeleton, animation.GetData());
            this._animId2AnimSkelId[animationId] = animSkeletonId;
        }

        return animSkeletonId;
    }

    internal void GenerateSkeleton(HavokDLLTypes.SkeletonData skeleton)
    {
        this._havokSkeleton = skeleton;
        this._bones = new Transform[skeleton.Bones.Length];

        var selfTransform = this.transform;
        for (var i = 0; i < skeleton.Bones.Length; i++)
        {
            var skelBoneData = skeleton.Bones[i];
            var bone = new GameObject(skelBoneData.Name);
            // Every bone starts as a direct child. ReparentSkeleton must run afterwards to build
            // the real hierarchy.
            bone.transform.parent = selfTransform;
            this._bones[i] = bone.transform;
        }
    }

    internal void ReparentSkeleton()
    {
        for (var i = 0; i < this._bones.Length; i++)
        {
            var bone = this._bones[i];
            var parentBoneIndex = this._havokSkeleton.Bones[i].ParentIndex;

            // A parent index of -1 marks a root bone, which is attached to this component's
            // transform.
            bone.parent = parentBoneIndex == -1 ? this.transform : this._bones[parentBoneIndex];
        }
    }

    public void Update()
    {
        this.StepAnimation(this.PlaybackSpeed);
    }

    internal Transform GetBoneByName(string boneName)
    {
        Transform bone = null;
        // Linear search that returns the first bone with exactly that name, or null.
        for (var i = 0; i < this._bones.Length; i++)
        {
            if (this._bones[i].name == boneName)
            {
                bone = this._bones[i];
                break;
            }
        }

        return bone;
    }
}
