// Stand-in for Unity's Input and KeyCode (UnityEngine): headless; axes, buttons, keys and the mouse are set by the host,
// and Host.Frame calls Input.EndFrame() after each frame to clear the Down/Up edges and the mouse motion axes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();
        static readonly HashSet<object> _held = new HashSet<object>(), _down = new HashSet<object>(), _up = new HashSet<object>();

        public static Vector3 mousePosition { get; private set; }

        // Host side.
        public static void SetAxis(string name, float value) { _axes[name] = value; }
        public static void SetButton(string name, bool down) { Set(name, down); }
        public static void SetKey(KeyCode key, bool down) { Set(key, down); }
        public static void SetMouseButton(int button, bool down) { Set(KeyCode.Mouse0 + button, down); }
        public static void SetMousePosition(Vector3 p) { mousePosition = p; }

        static void Set(object id, bool down)
        {
            if (down && _held.Add(id)) _down.Add(id);
            if (!down && _held.Remove(id)) _up.Add(id);
        }

        /// <summary>Ends a frame: clears the Down/Up edges and resets the mouse motion axes ("Mouse X", "Mouse Y", "Mouse ScrollWheel"), which are per-frame deltas.</summary>
        public static void EndFrame()
        {
            _down.Clear();
            _up.Clear();
            foreach (string a in new List<string>(_axes.Keys)) if (a.StartsWith("Mouse ")) _axes[a] = 0f;
        }

        // Game side.
        public static float GetAxis(string axisName) { return _axes.TryGetValue(axisName, out float v) ? v : 0f; }
        public static bool GetButton(string buttonName) { return _held.Contains(buttonName); }
        public static bool GetButtonDown(string buttonName) { return _down.Contains(buttonName); }
        public static bool GetKey(KeyCode key) { return _held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return _down.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
    }
}
