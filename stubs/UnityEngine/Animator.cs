// Stand-in for Unity's Animator (skeleton, to be filled in).
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        /// <summary>
        /// Called by EngineHost once a frame, after coroutines and before LateUpdate.
        /// </summary>
        internal static void StepAll(float seconds)
        {
        }
    }
}
