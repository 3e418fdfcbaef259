// Stand-in for Lean Touch's Lean.Touch.LeanFinger, LeanFingerFilter and LeanGesture: one finger's screen state,
// the per-component finger selection, and the averaged gestures of a set of fingers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lean.Touch
{
    public class LeanFinger
    {
        public int Index;
        /// <summary>
        /// Down, Up and IsOverGui are plain fields in this stub that keep whatever is assigned. In
        /// Lean Touch they are computed properties: Down and Up compare Set this frame with last
        /// frame, and IsOverGui tests the current screen position against the UI.
        /// </summary>
        public bool Down, Set, Up, StartedOverGui, IsOverGui;
        public Vector2 StartScreenPosition, LastScreenPosition, ScreenPosition;

        public Vector2 ScreenDelta => ScreenPosition - LastScreenPosition;
        public Vector2 SwipeScreenDelta => ScreenPosition - StartScreenPosition;

        public Ray GetRay(Camera camera = null)
        {
            camera = LeanTouch.GetCamera(camera);
            if (camera != null) return camera.ScreenPointToRay(ScreenPosition);
            Debug.LogError("Failed to find camera. Either tag your cameras MainCamera, or set one in this component.");
            return default;
        }
    }

    [Serializable]
    public struct LeanFingerFilter
    {
        public bool IgnoreStartedOverGui;
        public LeanSelectable RequiredSelectable;
        [NonSerialized] List<LeanFinger> manualFingers;

        public LeanFingerFilter(bool ignoreStartedOverGui)
        {
            IgnoreStartedOverGui = ignoreStartedOverGui;
            RequiredSelectable = null;
            manualFingers = null;
        }

        public void AddFinger(LeanFinger finger)
        {
            if (manualFingers == null) manualFingers = new List<LeanFinger>();
            if (!manualFingers.Contains(finger)) manualFingers.Add(finger);
        }

        public void RemoveFinger(LeanFinger finger) => manualFingers?.Remove(finger);

        public void RemoveAllFingers() => manualFingers?.Clear();

        public void UpdateRequiredSelectable(GameObject gameObject)
        {
            if (RequiredSelectable == null && gameObject != null) RequiredSelectable = gameObject.GetComponentInParent<LeanSelectable>();
        }

        // The touching fingers (or, once fingers were added by hand, those still touching), limited to the finger
        // that selected RequiredSelectable when one is set.
        public List<LeanFinger> GetFingers(bool ignoreUpFingers = false)
        {
            List<LeanFinger> result;
            if (manualFingers != null && manualFingers.Count > 0)
            {
                manualFingers.RemoveAll(f => !LeanTouch.Fingers.Contains(f));
                result = new List<LeanFinger>(manualFingers);
            }
            else result = LeanTouch.GetFingers(IgnoreStartedOverGui);
            if (IgnoreStartedOverGui) result.RemoveAll(f => f.StartedOverGui);
            if (ignoreUpFingers) result.RemoveAll(f => f.Up);
            var selectable = RequiredSelectable;
            if (selectable != null) result.RemoveAll(f => !selectable.IsSelectedBy(f));
            return result;
        }
    }

    public static class LeanGesture
    {
        public static Vector2 GetScreenCenter(List<LeanFinger> fingers)
        {
            if (fingers.Count == 0) return Vector2.zero;
            Vector2 sum = Vector2.zero;
            foreach (var f in fingers) sum += f.ScreenPosition;
            return sum / fingers.Count;
        }

        public static Vector2 GetScreenDelta(List<LeanFinger> fingers)
        {
            if (fingers.Count == 0) return Vector2.zero;
            Vector2 sum = Vector2.zero;
            foreach (var f in fingers) sum += f.ScreenDelta;
            return sum / fingers.Count;
        }

        // Ratio of the fingers' mean distance from their centre now to that of the last frame; with fewer than two
        // fingers the mouse wheel scales by wheelSensitivity per notch.
        public static float GetPinchScale(List<LeanFinger> fingers, float wheelSensitivity = 0.0f)
        {
            float scale = 1.0f;
            if (fingers.Count >= 2)
            {
                Vector2 center = GetScreenCenter(fingers), lastCenter = Vector2.zero;
                foreach (var f in fingers) lastCenter += f.LastScreenPosition;
                lastCenter /= fingers.Count;
                float now = 0, last = 0;
                foreach (var f in fingers) { now += Vector2.Distance(f.ScreenPosition, center); last += Vector2.Distance(f.LastScreenPosition, lastCenter); }
                if (last > 0) scale = now / last;
            }
            else if (wheelSensitivity != 0.0f)
            {
                float scroll = Input.mouseScrollDelta.y;
                if (scroll > 0) scale = 1.0f - wheelSensitivity;
                else if (scroll < 0) scale = 1.0f + wheelSensitivity;
            }
            return scale;
        }
    }
}
