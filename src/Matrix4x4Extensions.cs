/*
 * Reads and writes position, rotation and scale through matrix columns. Column 3 is position;
 * columns 0–2 are the rotated axes scaled per axis, so scale is each column's length and rotation
 * comes from columns 2 and 1 as forward and up. Setters take the matrix by reference and log a
 * warning on every call. FromString builds a matrix from space-separated floats.
 */
using System;
using System.Linq;

using UnityEngine;

public static class Matrix4x4Extensions {
    /// <summary>
    /// The Set methods take the matrix by reference, so they change the caller's matrix.
    /// </summary>
    public static void SetLocalPosition(this ref Matrix4x4 m, Vector3 pos) {
        Debug.LogWarning("Untested method: Matrix4x4.SetLocalPosition()");
        m.SetColumn(3, new Vector4(pos.x, pos.y, pos.z, 1f));
    }

    public static Vector3 GetLocalPosition(this Matrix4x4 m) {
        return m.GetColumn(3);
    }
    
    public static void SetLocalRotation(this ref Matrix4x4 m, Quaternion rot) {
        Debug.LogWarning("Untested method: Matrix4x4.SetLocalRotation()");
        // Scale is read before the columns are overwritten, so the axes keep their lengths under
        // the new rotation.
        var scale = m.GetLocalScale();
        m.SetColumn(2, rot * Vector3.forward * scale.z);
        m.SetColumn(1, rot * Vector3.up * scale.y);
        m.SetColumn(0, rot * Vector3.right * scale.x);
    }
    
    public static Quaternion GetLocalRotation(this Matrix4x4 m) {
        return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
    }
    
    public static void SetLocalScale(this ref Matrix4x4 m, Vector3 scale) {
        Debug.LogWarning("Untested method: Matrix4x4.SetLocalScale()");
        var pos = m.GetLocalPosition();
        var rot = m.GetLocalRotation();
        // SetTRS rebuilds the whole matrix, so the position and rotation read first are preserved.
        m.SetTRS(pos, rot, scale);
    }
    
    public static Vector3 GetLocalScale(this Matrix4x4 m) {
        return new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
    }

    /// <summary>
    /// Needs at least 16 values separated by single spaces; Unity's indexer fills column-major, so
    /// the first four form column 0. float.Parse uses the current culture.
    /// </summary>
    public static Matrix4x4 FromString(string str) {
        var comps = str.Split(" ".ToCharArray()).Select(s => float.Parse(s)).ToArray();
        var m = new Matrix4x4();
        for (int i = 0; i < 16; ++i) {
            m[i] = comps[i];
        }
        return m;
    }
}
