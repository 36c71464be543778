// Stand-in for Unity's Collider and BoxCollider (UnityEngine): headless; they hold their state and give world bounds.
namespace UnityEngine
{
    public class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;

        /// <summary>World-space bounds.</summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds { get { return Renderer.ToWorld(new Bounds(center, size), transform.localToWorldMatrix); } }
    }
}
