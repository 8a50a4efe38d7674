// Stand-in for UnityEngine's Time, Input and KeyCode: the frame step (StandIn.Frames) advances the
// clocks and feeds the keys held in each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> Held = new(), Before = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        /// <summary>True for the whole frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !Before.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    }

    public enum KeyCode
    {
        None, Backspace, Return, Escape, Space,
        Alpha1, Alpha2, Alpha3, Keypad1, Keypad2, Keypad3, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        A, D, E, F, J, K, L, P, S, W,
        Mouse0, Mouse1,
    }
}
