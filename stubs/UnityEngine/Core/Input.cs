// Stand-in for Unity's UnityEngine.Input, KeyCode and Touch (engine not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public enum TouchType { Direct, Indirect, Stylus }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public TouchType type { get; set; }
        public float pressure { get; set; }
        public float maximumPossiblePressure { get; set; }
        public float radius { get; set; }
        public float radiusVariance { get; set; }
        public float altitudeAngle { get; set; }
        public float azimuthAngle { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>(), tapped = new HashSet<KeyCode>();
        static Touch[] touchList = new Touch[0];
        static bool touchesOneFrame;
        static Vector3 mouse;
        static Vector2 mouseDelta;

        public static Vector3 mousePosition => mouse;
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";
        /// <summary>
        /// Stored only: touch lists are never cut to one touch here, unlike Unity, which reports a
        /// single touch when this is false.
        /// </summary>
        public static bool multiTouchEnabled { get; set; } = true;
        public static int touchCount => touchList.Length;
        public static Touch[] touches => (Touch[])touchList.Clone();
        public static Touch GetTouch(int index) => touchList[index];
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetKey(string name) => held.Contains(KeyFromName(name));
        public static bool GetKeyDown(string name) => down.Contains(KeyFromName(name));
        public static bool GetKeyUp(string name) => up.Contains(KeyFromName(name));
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

        /// <summary>
        /// No smoothing here: keyboard axes jump straight between -1, 0 and 1, unlike Unity's
        /// GetAxis, which eases them by the axis sensitivity and gravity.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                case "Mouse X": return mouseDelta.x * 0.1f;
                case "Mouse Y": return mouseDelta.y * 0.1f;
                case "Horizontal": return (Held(KeyCode.RightArrow, KeyCode.D) ? 1f : 0f) - (Held(KeyCode.LeftArrow, KeyCode.A) ? 1f : 0f);
                case "Vertical": return (Held(KeyCode.UpArrow, KeyCode.W) ? 1f : 0f) - (Held(KeyCode.DownArrow, KeyCode.S) ? 1f : 0f);
                case "Fire1": return Held(KeyCode.Mouse0, KeyCode.LeftControl) ? 1f : 0f;
                case "Submit": return Held(KeyCode.Return, KeyCode.KeypadEnter) ? 1f : 0f;
                case "Cancel": return Held(KeyCode.Escape, KeyCode.Escape) ? 1f : 0f;
                // The axis set is fixed in code, so axis names from Unity's default Input Manager
                // that are missing here, such as Jump, Fire2 and Fire3, throw in this stub.
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }
        static bool Held(KeyCode a, KeyCode b) => held.Contains(a) || held.Contains(b);

        public static KeyCode KeyFromName(string name)
        {
            string n = name.ToLowerInvariant();
            switch (n)
            {
                case "enter": return KeyCode.KeypadEnter;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left cmd": return KeyCode.LeftCommand;
                case "right cmd": return KeyCode.RightCommand;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
            }
            if (n.Length == 1 && char.IsDigit(n[0])) return KeyCode.Alpha0 + (n[0] - '0');
            if (n.StartsWith("[") && n.EndsWith("]") && n.Length == 3 && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            // Enum.TryParse also accepts any KeyCode member name with its spaces removed, and
            // numeric strings such as "65". So names that Unity rejects as unknown can return a
            // key here instead of throwing.
            if (Enum.TryParse(n.Replace(" ", ""), true, out KeyCode k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        // ---- stand-in setters, called by the start (and tests) between frames
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed) { if (held.Add(key)) down.Add(key); }
            else if (held.Remove(key)) up.Add(key);
        }
        public static void SetKeyDown(KeyCode key) { SetKey(key, true); tapped.Add(key); }
        public static void SetMouseButton(int button, bool pressed) => SetKey(KeyCode.Mouse0 + button, pressed);
        public static void SetMouseButtonDown(int button) => SetKeyDown(KeyCode.Mouse0 + button);
        public static void SetMousePosition(Vector3 position) { mouseDelta += (Vector2)(position - mouse); mouse = position; }
        public static void SetMouseScroll(Vector2 delta) => mouseScrollDelta = delta;
        public static void SetInputString(string text) => inputString = text ?? "";
        public static void SetTouches(params Touch[] current) { touchList = current ?? new Touch[0]; touchesOneFrame = false; }
        public static void SetTouchesForOneFrame(params Touch[] current) { SetTouches(current); touchesOneFrame = true; }

        internal static void EndFrame()
        {
            down.Clear(); up.Clear();
            foreach (var k in tapped) if (held.Remove(k)) up.Add(k);
            tapped.Clear();
            mouseScrollDelta = Vector2.zero; mouseDelta = Vector2.zero; inputString = "";
            if (touchesOneFrame) { touchList = new Touch[0]; touchesOneFrame = false; }
        }
        internal static void Reset()
        {
            held.Clear(); down.Clear(); up.Clear(); tapped.Clear();
            touchList = new Touch[0]; touchesOneFrame = false;
            mouse = Vector3.zero; mouseDelta = Vector2.zero; mouseScrollDelta = Vector2.zero; inputString = "";
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
