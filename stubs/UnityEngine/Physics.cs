// Stand-in for Unity's physics (skeleton, to be filled in).
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
    }
}
