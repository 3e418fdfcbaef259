// The start's input reader: the user's actions as lines (click, type, key, press, release, tap, drag, scroll, drop, pick, link,
// focus, wait, show, quit), with frames run in between.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Example
{
    public static class Player
    {
        // Frames run at most this fast (0: as fast as they go), so that `wait N` also gives the network N frames of time.
        public static double FrameMilliseconds = 1000.0 / 60.0;
        public static int FrameCap = 3600;

        public static void Run(TextReader input, TextWriter output)
        {
            string line;
            while (!Host.IsQuitting && (line = input.ReadLine()) != null) Do(line, output);
            Frames(FrameCap);
            Application.Quit();
        }

        public static void Frames(int count)
        {
            var clock = Stopwatch.StartNew();
            for (int i = 1; i <= count && !Host.IsQuitting; i++)
            {
                Host.Frame();
                int rest = (int)(i * FrameMilliseconds - clock.Elapsed.TotalMilliseconds);
                if (rest > 0) Thread.Sleep(rest);
            }
        }

        // One action; every action but `show`, `wait`, `tap` and `drag` is followed by one frame. `key LeftControl+Z` presses the
        // keys together for one frame; `press`/`release` hold them down across lines. A point is `X Y` in screen pixels or `x y z`
        // in the scene (where the main camera shows it); `drag` takes points separated by commas; `right` ends a right-button click or tap.
        public static void Do(string line, TextWriter output)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            string verb = parts[0], arg = parts.Length > 1 ? parts[1].Trim() : "";
            bool right = (verb == "click" || verb == "tap") && arg.EndsWith(" right");
            if (right) arg = arg.Substring(0, arg.Length - 6).Trim();
            switch (verb)
            {
                case "": case "#": return;
                case "wait": Frames(arg == "" ? 1 : int.Parse(arg)); return;
                case "show": Show(output); return;
                case "quit": Application.Quit(); return;
                case "click": Click(Find(arg, output), right); break;
                case "type":
                    var sp = arg.IndexOf(' ');
                    Type(Find(sp < 0 ? arg : arg.Substring(0, sp), output), sp < 0 ? "" : arg.Substring(sp + 1), output);
                    break;
                case "key": foreach (var k in Keys(arg)) Input.SetKeyDown(k); break;
                case "press": foreach (var k in Keys(arg)) Input.SetKey(k, true); break;
                case "release": foreach (var k in Keys(arg)) Input.SetKey(k, false); break;
                case "scroll": Input.SetMouseScroll(new Vector2(0, float.Parse(arg, CultureInfo.InvariantCulture))); break;
                case "tap": case "drag":
                    // A scene point needs the main camera that shows it (the workspace's).
                    if (Camera.main == null && arg.Split(',').Any(p => p.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length == 3))
                        output.WriteLine("? no camera shows the point: " + line);
                    else Drag(arg.Split(',').Select(Point).ToArray(), right ? 1 : 0);
                    return;
                case "drop": UniversalDragDrop.DragDrop.Drop(Path.GetFullPath(arg)); break;
                case "pick": SimpleFileBrowser.FileDialogAnswers.Enqueue(arg == "" ? null : Path.GetFullPath(arg)); break;
                case "link": Host.OpenDeepLink(arg); break;
                case "focus": Host.SetFocus(arg == "on"); break;
                default: output.WriteLine("? unknown action: " + line); return;
            }
            Frames(1);
        }

        // An active object by its path from a scene root, e.g. MainRouter/signInScreen/loginButton. A segment NAME[n] is the n-th
        // active object of that name under its parent (counted from 1, in the order `show` lists them); NAME alone is the first.
        public static GameObject Find(string path, TextWriter output)
        {
            GameObject g = null;
            var level = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null);
            foreach (var part in path.Trim('/').Split('/'))
            {
                var m = Regex.Match(part, @"^(.+)\[(\d+)\]$");
                string name = m.Success ? m.Groups[1].Value : part;
                g = level.Where(t => t.name == name && t.gameObject.activeInHierarchy).Skip(m.Success ? int.Parse(m.Groups[2].Value) - 1 : 0).FirstOrDefault()?.gameObject;
                if (g == null) break;
                level = g.transform.Cast<Transform>();
            }
            if (g == null) output.WriteLine("? no active object at " + path);
            return g;
        }

        static KeyCode[] Keys(string arg) => arg.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();

        // A screen point: `X Y` in pixels, or `x y z`, the scene point where the main camera shows it.
        static Vector3 Point(string text)
        {
            var n = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return n.Length == 3 ? Camera.main.WorldToScreenPoint(new Vector3(n[0], n[1], n[2])) : new Vector3(n[0], n[1], 0);
        }

        // The mouse button pressed at the first point, a frame, moved through the others in four frames each, released at the
        // last, two frames (one point: a tap).
        static void Drag(Vector3[] points, int button)
        {
            Input.SetMousePosition(points[0]);
            Input.SetMouseButton(button, true);
            Frames(1);
            for (int i = 1; i < points.Length; i++)
                for (int k = 1; k <= 4; k++) { Input.SetMousePosition(Vector3.Lerp(points[i - 1], points[i], k / 4f)); Frames(1); }
            Input.SetMouseButton(button, false);
            Frames(2);
        }

        // A pointer press and release on the object, as the event system sends them to the nearest handler up the hierarchy.
        public static void Click(GameObject g, bool right = false)
        {
            if (g == null) return;
            var data = new PointerEventData(EventSystem.current) { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left };
            ExecuteEvents.ExecuteHierarchy(g, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.ExecuteHierarchy(g, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.ExecuteHierarchy(g, data, ExecuteEvents.pointerClickHandler);
        }

        // Sets the field's text as the user's typing would and ends the edit; a slider's value as dragging its handle there
        // would: its value changes, then the pointer is released on it; a scroll view (a step dial) is dragged by the value in
        // pixels, up positive: pressed on it, its content moved, released a frame later.
        public static void Type(GameObject g, string text, TextWriter output)
        {
            var slider = g?.GetComponent<Slider>();
            if (slider != null)
            {
                slider.value = float.Parse(text, CultureInfo.InvariantCulture);
                ExecuteEvents.ExecuteHierarchy(g, new PointerEventData(EventSystem.current), ExecuteEvents.pointerUpHandler);
                return;
            }
            var scroll = g?.GetComponentInChildren<SimpleScrollSnap>();
            if (scroll != null)
            {
                var pointer = new PointerEventData(EventSystem.current);
                ExecuteEvents.ExecuteHierarchy(g, pointer, ExecuteEvents.pointerDownHandler);
                scroll.content.localPosition += new Vector3(0, float.Parse(text, CultureInfo.InvariantCulture), 0);
                Frames(1);
                ExecuteEvents.ExecuteHierarchy(g, pointer, ExecuteEvents.pointerUpHandler);
                return;
            }
            var field = g?.GetComponent<TMP_InputField>();
            if (field == null) { if (g != null) output.WriteLine("? no input field at " + g.name); return; }
            field.Select();
            field.ActivateInputField();
            field.text = text;
            field.DeactivateInputField();
        }

        // The active objects under the scene roots, indented, with their texts.
        public static void Show(TextWriter output)
        {
            foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)) Show(root, 0, output);
        }

        static void Show(Transform t, int depth, TextWriter output)
        {
            if (!t.gameObject.activeInHierarchy) return;
            string line = new string(' ', 2 * depth) + t.name;
            var field = t.GetComponent<TMP_InputField>();
            if (field != null) line += " [" + (field.inputType == TMP_InputField.InputType.Password ? new string('*', field.text.Length) : field.text) + "]" + (field.isFocused ? " (focused)" : "");
            else
            {
                var text = t.GetComponent<TMP_Text>()?.text ?? t.GetComponent<Text>()?.text;
                if (!string.IsNullOrEmpty(text)) line += ": " + text.Replace("\n", "\\n");
            }
            if (t.GetComponent<Button>() != null) line += " (button)";
            output.WriteLine(line);
            foreach (Transform c in t) Show(c, depth + 1, output);
        }
    }
}
