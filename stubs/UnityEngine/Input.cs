// Stand-in for Unity's Input System keyboard (skeleton, to be filled in).
namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; private set; }

        internal static void EndFrame()
        {
        }

        internal static void ResetKeys()
        {
        }
    }
}
