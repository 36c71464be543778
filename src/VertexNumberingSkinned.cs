/*
 * Empty component; its attribute only requires a SkinnedMeshRenderer on the same object.
 */
using UnityEngine;
using System.Collections.Generic;
using Coroutine = System.Collections.IEnumerator;

[RequireComponent(typeof(SkinnedMeshRenderer))]
public class VertexNumberingSkinned : MonoBehaviour {
}
