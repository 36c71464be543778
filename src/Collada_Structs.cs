/*
 * Plain holders: an effect's two images, a bone transform with its index, and bone names paired
 * with weights.
 */
using UnityEngine;

internal class Collada_Effect {
    internal string Name;
    internal Collada_Image Diffuse;
    internal Collada_Image Specular;
}
internal class BoneInteropData {
    internal Transform Bone;
    internal int Index = 0;
}
public class Collada_BoneWeight {
    internal string[] BoneNames;
    internal float[] BoneWeights;
}
