// Stand-in for Unity's Light (UnityEngine): headless; lights nothing.
namespace UnityEngine
{
    public class Light : Behaviour
    {
    }
}
