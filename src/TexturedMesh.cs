/*
 * Holds a material name and path as plain fields on a GameObject.
 */
using UnityEngine;
public class TexturedMesh : MonoBehaviour
{
    public string MaterialName;
    public string MaterialPath;
}
