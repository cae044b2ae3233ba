// Stand-in for Unity's Input System keyboard: the keys the code reads. A host presses and releases
// keys; a press or release is seen until the end of the next frame that runs.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Drives one fixed keyboard whose twelve keys are indexed by this enum, numbered from zero,
    /// unlike the Input System's Key, which starts at None and has many more members; a host sets
    /// key state through Press and Release.
    /// </summary>
    public enum Key
    {
        F8,
        Backspace,
        RightArrow,
        LeftArrow,
        UpArrow,
        DownArrow,
        PageUp,
        PageDown,
        RightCtrl,
        LeftAlt,
        RightShift,
        R
    }

    public class Keyboard
    {
        readonly KeyControl[] keys = new KeyControl[12];

        Keyboard()
        {
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = new KeyControl();
            }
        }

        /// <summary>
        /// Never null here, whereas the Input System gives null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f8Key { get { return keys[(int)Key.F8]; } }
        public KeyControl backspaceKey { get { return keys[(int)Key.Backspace]; } }
        public KeyControl rightArrowKey { get { return keys[(int)Key.RightArrow]; } }
        public KeyControl leftArrowKey { get { return keys[(int)Key.LeftArrow]; } }
        public KeyControl upArrowKey { get { return keys[(int)Key.UpArrow]; } }
        public KeyControl downArrowKey { get { return keys[(int)Key.DownArrow]; } }
        public KeyControl pageUpKey { get { return keys[(int)Key.PageUp]; } }
        public KeyControl pageDownKey { get { return keys[(int)Key.PageDown]; } }
        public KeyControl rightCtrlKey { get { return keys[(int)Key.RightCtrl]; } }
        public KeyControl leftAltKey { get { return keys[(int)Key.LeftAlt]; } }
        public KeyControl rightShiftKey { get { return keys[(int)Key.RightShift]; } }
        public KeyControl rKey { get { return keys[(int)Key.R]; } }

        public void Press(Key key)
        {
            KeyControl control = keys[(int)key];
            if (!control.isPressed)
            {
                control.isPressed = true;
                control.wasPressedThisFrame = true;
            }
        }

        public void Release(Key key)
        {
            KeyControl control = keys[(int)key];
            if (control.isPressed)
            {
                control.isPressed = false;
                control.wasReleasedThisFrame = true;
            }
        }

        /// <summary>
        /// Called by EngineHost at the end of each frame.
        /// </summary>
        internal static void EndFrame()
        {
            foreach (KeyControl control in current.keys)
            {
                control.wasPressedThisFrame = false;
                control.wasReleasedThisFrame = false;
            }
        }

        internal static void ResetKeys()
        {
            foreach (KeyControl control in current.keys)
            {
                control.isPressed = false;
            }
            EndFrame();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
        public bool wasReleasedThisFrame { get; internal set; }
    }
}
