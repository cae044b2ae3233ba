// Stand-in for Unity's immediate-mode GUI (skeleton, to be filled in).
namespace UnityEngine
{
    public static class GUI
    {
        internal static void BeginFrame()
        {
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        Layout = 8,
        Repaint = 7
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }
}
