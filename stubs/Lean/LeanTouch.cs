// Stand-in for Lean Touch's Lean.Touch.LeanTouch: turns the Unity stand-in's Input (touches, else the left mouse
// button) into fingers once per frame, fires the finger events and selects LeanSelectables under a new finger.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Lean.Touch
{
    public class LeanTouch : MonoBehaviour
    {
        public const string HelpUrlPrefix = "LeanTouch#";
        public const string ComponentPathPrefix = "Lean/Touch/";

        public static List<LeanFinger> Fingers { get { Poll(); return fingers; } }
        public static event Action<LeanFinger> OnFingerDown;
        public static event Action<LeanFinger> OnFingerSet;
        public static event Action<LeanFinger> OnFingerUp;

        static readonly List<LeanFinger> fingers = new List<LeanFinger>();
        static readonly List<LeanTouch> instances = new List<LeanTouch>();
        static int polledFrame = -1;

        protected virtual void OnEnable() => instances.Add(this);
        // With no LeanTouch left enabled there are no fingers: their selections end and gestures stop.
        protected virtual void OnDisable()
        {
            instances.Remove(this);
            if (instances.Count > 0) return;
            foreach (var f in fingers) LeanSelectable.FingerUp(f);
            fingers.Clear();
        }
        protected virtual void Update() => Poll();

        public static float GetDampenFactor(float dampening, float deltaTime)
            => dampening < 0.0f ? 1.0f : 1.0f - Mathf.Exp(-dampening * deltaTime);

        public static Camera GetCamera(Camera camera, GameObject gameObject = null)
        {
            if (camera != null) return camera;
            if (gameObject != null)
            {
                var own = gameObject.GetComponent<Camera>();
                if (own != null) return own;
            }
            return Camera.main;
        }

        public static List<LeanFinger> GetFingers(bool ignoreIfStartedOverGui, bool ignoreIfOverGui = false, int requiredFingerCount = 0)
        {
            var list = Fingers.Where(f => !(ignoreIfStartedOverGui && f.StartedOverGui) && !(ignoreIfOverGui && f.IsOverGui)).ToList();
            if (requiredFingerCount > 0 && list.Count != requiredFingerCount) list.Clear();
            return list;
        }

        // Reads Input once per frame (whoever asks first), so the finger state is the same for every component.
        static void Poll()
        {
            if (polledFrame == Time.frameCount || !instances.Any(i => i != null && i.isActiveAndEnabled)) return;
            polledFrame = Time.frameCount;
            fingers.RemoveAll(f => f.Up);

            var current = new List<(int index, Vector2 position)>();
            if (Input.touchCount > 0)
                foreach (var t in Input.touches) { if (t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled) current.Add((t.fingerId, t.position)); }
            else if (Input.GetMouseButton(0))
                current.Add((-1, Input.mousePosition));

            foreach (var f in fingers)
            {
                f.Down = false;
                f.LastScreenPosition = f.ScreenPosition;
                int i = current.FindIndex(c => c.index == f.Index);
                if (i < 0) { f.Set = false; f.Up = true; continue; }
                f.ScreenPosition = current[i].position;
                current.RemoveAt(i);
            }
            foreach (var (index, position) in current)
            {
                bool overGui = PointerOverGui();
                fingers.Add(new LeanFinger
                {
                    Index = index, Down = true, Set = true, StartedOverGui = overGui, IsOverGui = overGui,
                    StartScreenPosition = position, LastScreenPosition = position, ScreenPosition = position
                });
            }

            foreach (var f in fingers.ToList())
            {
                if (f.Down)
                {
                    OnFingerDown?.Invoke(f);
                    if (!f.StartedOverGui) LeanSelectable.SelectUnder(f);
                }
                if (f.Set)
                {
                    f.IsOverGui = PointerOverGui();
                    OnFingerSet?.Invoke(f);
                    LeanSelectable.FingerSet(f);
                }
                if (f.Up)
                {
                    OnFingerUp?.Invoke(f);
                    LeanSelectable.FingerUp(f);
                }
            }
        }

        /// <summary>
        /// With no pointer id, IsPointerOverGameObject checks the mouse pointer only, so every
        /// finger gets the same answer, even a touch at another position. Lean Touch instead
        /// raycasts the UI at each finger's own screen position.
        /// </summary>
        static bool PointerOverGui() => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
    }
}
