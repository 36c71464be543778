using UnityEngine;

// In the DS character .dae files, it appears that it's okay to assume that Geometry appears before Controller, and Joint appears before both. If there are problems with loads completing out of order, recode to use defaults, and then after all loads are done, assign the full values.
internal class Collada_Controller {
    internal Collada_Geometry Geometry;

    internal Vector3 Position;
    internal Quaternion Rotation;
    internal Vector3 Scale;

    internal Matrix4x4[] BindPoses;
}
