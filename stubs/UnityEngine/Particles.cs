// Stand-in for Unity's particle systems (skeleton, to be filled in).
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
