namespace UnityEngine { public struct Ray { public Ray(Vector3 o, Vector3 d) { origin = o; direction = d; } public Vector3 origin, direction; } }
