// Stand-in for the engine's keyboard and mouse input: the host holds, presses and releases keys;
// a press counts as "down" until the end of the next frame (Frame.Step). Only the calls the
// plugin makes, plus the host's part.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, PageDown = 281, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        // --- the host's part ---
        public static void Hold(params KeyCode[] keys) { foreach (var k in keys) Held.Add(k); }
        public static void Press(KeyCode key) { Held.Add(key); Down.Add(key); }
        public static void Release(params KeyCode[] keys) { foreach (var k in keys) Held.Remove(k); }
        public static void ReleaseAll() { Held.Clear(); Down.Clear(); }
        internal static void EndFrame() => Down.Clear();
    }
}
