// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter (UnityEngine): headless; they hold their state and give world bounds; Camera.RenderWithShader draws them.
namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    /// <summary>
    /// Unity's Renderer also has material and materials, which hand out per-renderer copies; this
    /// stub has only the shared forms.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] bool _enabled = true;
        [SerializeField] Material[] _materials = new Material[0];

        public bool enabled { get { return _enabled; } set { _enabled = value; } }

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { if (_materials.Length > 0) _materials[0] = value; else _materials = new[] { value }; }
        }

        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); } }

        /// <summary>World-space bounds.</summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        /// <summary>The mesh drawn (null when none).</summary>
        internal virtual Mesh DrawnMesh { get { return null; } }

        /// <summary>The drawn mesh's vertices in world space.</summary>
        internal virtual Vector3[] WorldVertices(Mesh m)
        {
            Vector3[] v = m.vertices;
            Matrix4x4 l2w = transform.localToWorldMatrix;
            for (int i = 0; i < v.Length; i++) v[i] = l2w.MultiplyPoint3x4(v[i]);
            return v;
        }

        internal static Bounds ToWorld(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents;
            var r = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return r;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh { get { MeshFilter f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }

        public override Bounds bounds { get { Mesh m = DrawnMesh; return m != null ? ToWorld(m.bounds, transform.localToWorldMatrix) : base.bounds; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Transform[] _bones = new Transform[0];
        [SerializeField] bool _hasLocalBounds;
        [SerializeField] Bounds _localBounds;

        public Mesh sharedMesh;

        public Transform rootBone;

        public SkinQuality quality;

        public Transform[] bones { get { return (Transform[])_bones.Clone(); } set { _bones = value == null ? new Transform[0] : (Transform[])value.Clone(); } }

        /// <summary>Bounds relative to the root bone; the mesh's bounds until set.</summary>
        public Bounds localBounds
        {
            get { return _hasLocalBounds || sharedMesh == null ? _localBounds : sharedMesh.bounds; }
            set { _localBounds = value; _hasLocalBounds = true; }
        }

        public override Bounds bounds { get { return ToWorld(localBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix); } }

        internal override Mesh DrawnMesh { get { return sharedMesh; } }

        /// <summary>Skins the vertices with the bones' current poses (weighted sum of bone * bind pose).</summary>
        internal override Vector3[] WorldVertices(Mesh m)
        {
            Vector3[] v = m.vertices;
            BoneWeight[] w = m.boneWeights;
            Matrix4x4[] bind = m.bindposes;
            if (w.Length != v.Length || _bones.Length == 0 || bind.Length < _bones.Length) return base.WorldVertices(m);
            var skin = new Matrix4x4[_bones.Length];
            for (int i = 0; i < skin.Length; i++) skin[i] = _bones[i] != null ? _bones[i].localToWorldMatrix * bind[i] : Matrix4x4.zero;
            Matrix4x4 l2w = transform.localToWorldMatrix;
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight b = w[i];
                if (b.weight0 + b.weight1 + b.weight2 + b.weight3 < 1e-6f) { v[i] = l2w.MultiplyPoint3x4(v[i]); continue; }
                Vector3 p = v[i];
                v[i] = Skin(skin, b.boneIndex0, p) * b.weight0 + Skin(skin, b.boneIndex1, p) * b.weight1
                    + Skin(skin, b.boneIndex2, p) * b.weight2 + Skin(skin, b.boneIndex3, p) * b.weight3;
            }
            return v;
        }

        static Vector3 Skin(Matrix4x4[] skin, int bone, Vector3 p) { return bone >= 0 && bone < skin.Length ? skin[bone].MultiplyPoint3x4(p) : Vector3.zero; }
    }

    public sealed class MeshFilter : Component
    {
        /// <summary>
        /// Unity's MeshFilter also has a mesh property that gives a per-filter copy; here there is
        /// only this shared field.
        /// </summary>
        public Mesh sharedMesh;
    }
}
