// A plain stand-in for Unity's Input System (Keyboard, Mouse, ButtonControl, KeyControl), written
// from the plug-in's callers. The host sets each control's held state before a frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A button. SetHeld records the host's state; at the start of the next frame it becomes
    /// isPressed, and the change from the frame before gives wasPressedThisFrame and
    /// wasReleasedThisFrame.
    /// </summary>
    public class ButtonControl
    {
        private static readonly List<ButtonControl> All = new List<ButtonControl>();

        private bool _held;
        private bool _wasPressed;

        internal ButtonControl() { All.Add(this); }

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => isPressed && !_wasPressed;
        public bool wasReleasedThisFrame => !isPressed && _wasPressed;

        public void SetHeld(bool held) { _held = held; }

        internal static void LatchAll()
        {
            foreach (ButtonControl c in All)
            {
                c._wasPressed = c.isPressed;
                c.isPressed = c._held;
            }
        }

        internal static void ResetAll()
        {
            foreach (ButtonControl c in All) { c._held = c._wasPressed = c.isPressed = false; }
        }
    }

    /// <summary>A keyboard key; keyCode is the key as IMGUI events name it.</summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode keyCode) { this.keyCode = keyCode; }

        public KeyCode keyCode { get; }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f8Key { get; } = new KeyControl(KeyCode.F8);
        public KeyControl gKey { get; } = new KeyControl(KeyCode.G);

        internal IEnumerable<KeyControl> Keys => new[] { f8Key, gKey };
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }
}
