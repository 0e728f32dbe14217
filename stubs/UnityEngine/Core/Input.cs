// Stand-in for Unity's Input and KeyCode (UnityEngine): keys and mouse buttons (Mouse0, Mouse1) held for one frame by EngineHost.HoldKeys,
// mouse movement and scroll for one frame by EngineHost.MoveMouse.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public class Input
    {
        internal static HashSet<KeyCode> Held = new HashSet<KeyCode>(), Next = new HashSet<KeyCode>();
        internal static Dictionary<string, float> Axes = new Dictionary<string, float>(), NextAxes = new Dictionary<string, float>();
        internal static void BeginFrame() { Held = Next; Next = new HashSet<KeyCode>(); Axes = NextAxes; NextAxes = new Dictionary<string, float>(); }
        internal static void EndFrame() { Held = new HashSet<KeyCode>(); Axes = new Dictionary<string, float>(); }
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis name that is not set gives 0 here, whereas Unity throws an ArgumentException.
        /// </summary>
        public static float GetAxis(string axisName) => Axes.TryGetValue(axisName, out float v) ? v : 0f;
        /// <summary>
        /// This is the same test as GetKey, so it is true on every frame the key is held, whereas
        /// Unity gives true only on the frame the press begins.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key);
    }
}
