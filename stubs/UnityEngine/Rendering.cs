// Stand-in for Unity's renderers, materials and cameras (skeleton, to be filled in).
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class Camera : Behaviour
    {
    }
}
