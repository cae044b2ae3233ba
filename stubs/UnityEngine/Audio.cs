// Stand-in for Unity's audio (skeleton, to be filled in).
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
    }

    public class AudioClip : Object
    {
    }
}
