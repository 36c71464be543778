// Stand-in for Unity's Canvas (UnityEngine): headless; holds the camera it would draw with.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        [field: SerializeField] public Camera worldCamera { get; set; }
        [field: SerializeField] public float planeDistance { get; set; } = 100f;
    }
}
