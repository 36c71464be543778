// Stand-in for Unity's Mesh and BoneWeight (UnityEngine): headless; keeps vertex data and sub-mesh indices (lists or strips).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Vector2[] _uv = new Vector2[0];
        Vector2[] _uv2 = new Vector2[0];
        Color32[] _colors = new Color32[0];
        BoneWeight[] _boneWeights = new BoneWeight[0];
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        List<int[]> _indices = new List<int[]> { new int[0] };
        List<bool> _strip = new List<bool> { false };
        Bounds _bounds;

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        public Vector3[] vertices { get { return Copy(_vertices); } set { _vertices = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get { return Copy(_normals); } set { _normals = Copy(value); } }
        public Vector4[] tangents { get { return Copy(_tangents); } set { _tangents = Copy(value); } }
        public Vector2[] uv { get { return Copy(_uv); } set { _uv = Copy(value); } }
        public Vector2[] uv2 { get { return Copy(_uv2); } set { _uv2 = Copy(value); } }
        public Color32[] colors32 { get { return Copy(_colors); } set { _colors = Copy(value); } }
        public BoneWeight[] boneWeights { get { return Copy(_boneWeights); } set { _boneWeights = Copy(value); } }
        public Matrix4x4[] bindposes { get { return Copy(_bindposes); } set { _bindposes = Copy(value); } }
        public int vertexCount { get { return _vertices.Length; } }
        public Bounds bounds { get { return _bounds; } set { _bounds = value; } }

        public Color[] colors
        {
            get { return Array.ConvertAll(_colors, c => (Color)c); }
            // Colors are stored only as Color32 here, so floats set through this property come
            // back rounded to Color32 precision. Unity keeps float colours assigned this way.
            set { _colors = value == null ? new Color32[0] : Array.ConvertAll(value, c => (Color32)c); }
        }

        public int subMeshCount
        {
            get { return _indices.Count; }
            set
            {
                while (_indices.Count > value) { _indices.RemoveAt(_indices.Count - 1); _strip.RemoveAt(_strip.Count - 1); }
                while (_indices.Count < value) { _indices.Add(new int[0]); _strip.Add(false); }
            }
        }

        /// <summary>All sub-meshes as one triangle list.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < _indices.Count; i++) all.AddRange(GetTriangles(i));
                return all.ToArray();
            }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public void SetTriangles(int[] triangles, int submesh) { Set(triangles, submesh, false); }

        public void SetTriangleStrip(int[] triangles, int submesh) { Set(triangles, submesh, true); }

        void Set(int[] indices, int submesh, bool strip)
        {
            if (submesh < 0 || submesh >= _indices.Count) throw new ArgumentException("Failed setting triangles. Submesh index is out of bounds.");
            foreach (int i in indices)
                if (i < 0 || i >= _vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            _indices[submesh] = Copy(indices);
            _strip[submesh] = strip;
        }

        /// <summary>The sub-mesh as a triangle list; a strip is unrolled with alternating winding and its degenerate triangles dropped.</summary>
        public int[] GetTriangles(int submesh)
        {
            int[] s = _indices[submesh];
            if (!_strip[submesh]) return Copy(s);
            var list = new List<int>();
            for (int i = 0; i + 2 < s.Length; i++)
            {
                int a = s[i], b = s[i + 1], c = s[i + 2];
                if (a == b || b == c || a == c) continue;
                if ((i & 1) == 0) list.AddRange(new[] { a, b, c });
                else list.AddRange(new[] { b, a, c });
            }
            return list.ToArray();
        }

        /// <summary>The sub-mesh as a strip; a triangle list is joined into one strip with degenerate triangles.</summary>
        public int[] GetTriangleStrip(int submesh)
        {
            int[] t = _indices[submesh];
            if (_strip[submesh]) return Copy(t);
            var s = new List<int>();
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                if (s.Count > 0)
                {
                    s.Add(s[s.Count - 1]);
                    s.Add(t[i]);
                    if (s.Count % 2 != 0) s.Add(t[i]);
                }
                s.Add(t[i]);
                s.Add(t[i + 1]);
                s.Add(t[i + 2]);
            }
            return s.ToArray();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            _bounds = b;
        }

        internal override void OnCloned()
        {
            base.OnCloned();
            _indices = _indices.ConvertAll(Copy);
            _strip = new List<bool>(_strip);
        }
    }
}
