// Stand-in for the Unity Input System (not the real package): Keyboard.current and its keys.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        // Host side: settable (null = no keyboard); keys are pressed with KeyControl.Press().
        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl f6Key { get; } = new KeyControl();
        public KeyControl f7Key { get; } = new KeyControl();
        public KeyControl f8Key { get; } = new KeyControl();
        public KeyControl f9Key { get; } = new KeyControl();
        public KeyControl f10Key { get; } = new KeyControl();
        public KeyControl f11Key { get; } = new KeyControl();
        public KeyControl insertKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();

        internal static void NewFrame()
        {
            var k = current;
            if (k == null) return;
            foreach (var key in new[] { k.f6Key, k.f7Key, k.f8Key, k.f9Key, k.f10Key, k.f11Key, k.insertKey, k.escapeKey })
                key.wasPressedThisFrame = false;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; internal set; }

        // Host side: Press() holds the key down and counts as pressed this frame (until the next Time.Advance).
        public void Press() { wasPressedThisFrame = !isPressed; isPressed = true; }
        public void Release() => isPressed = false;
    }
}
