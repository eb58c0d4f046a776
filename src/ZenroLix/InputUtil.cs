using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ZenroLix
{
    /// <summary>Mouse buttons from Unity's legacy Input, or from the Input System's mouse where only that
    /// is active (the same fallback MapPhoneApp.MousePos uses).</summary>
    internal static class InputUtil
    {
        public static bool MouseDown(int button)
        {
            try { return Input.GetMouseButtonDown(button); }
            catch { return Button(button)?.wasPressedThisFrame ?? false; }
        }

        public static bool MouseHeld(int button)
        {
            try { return Input.GetMouseButton(button); }
            catch { return Button(button)?.isPressed ?? false; }
        }

        // 0 is the left button, 1 the right, 2 the middle.
        private static ButtonControl Button(int button)
        {
            try
            {
                var m = Mouse.current;
                if (m == null) return null;
                return button == 0 ? m.leftButton : button == 1 ? m.rightButton : m.middleButton;
            }
            catch { return null; }
        }
    }
}
