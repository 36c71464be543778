/*
 * Empty component; its attribute only makes a MeshFilter required on the same object.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
public class VertexNumbering : MonoBehaviour {
}
