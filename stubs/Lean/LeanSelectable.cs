// Stand-in for Lean Touch's Lean.Touch.LeanSelectable: selected by the finger that goes down over its collider,
// held while that finger is set, deselected when it goes up.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Lean.Touch
{
    public class LeanSelectable : MonoBehaviour
    {
        public UnityEvent<LeanFinger> OnSelect = new UnityEvent<LeanFinger>();
        public UnityEvent<LeanFinger> OnSelectSet = new UnityEvent<LeanFinger>();
        public UnityEvent<LeanFinger> OnSelectUp = new UnityEvent<LeanFinger>();
        public UnityEvent OnDeselect = new UnityEvent();

        static readonly List<LeanSelectable> selected = new List<LeanSelectable>();
        LeanFinger selectingFinger;

        public static int IsSelectedCount => selected.Count;
        public bool IsSelected => selected.Contains(this);
        public bool IsSelectedBy(LeanFinger finger) => IsSelected && selectingFinger == finger;

        public void Select(LeanFinger finger)
        {
            if (IsSelected) return;
            selected.Add(this);
            selectingFinger = finger;
            OnSelect.Invoke(finger);
        }

        public void Deselect()
        {
            if (!selected.Remove(this)) return;
            selectingFinger = null;
            OnDeselect.Invoke();
        }

        protected virtual void OnDisable() => Deselect();

        // The nearest collider under the finger that has (or whose parents have) an enabled LeanSelectable.
        internal static void SelectUnder(LeanFinger finger)
        {
            var camera = LeanTouch.GetCamera(null);
            if (camera == null) return;
            // Only 3D physics colliders are searched, nearest first. Lean Touch's own selection
            // can also be set to find 2D colliders or UI elements, which this stub never selects.
            foreach (var hit in Physics.RaycastAll(finger.GetRay(camera)).OrderBy(h => h.distance))
            {
                var selectable = hit.collider.GetComponentInParent<LeanSelectable>();
                if (selectable != null && selectable.isActiveAndEnabled) { selectable.Select(finger); return; }
            }
        }

        internal static void FingerSet(LeanFinger finger)
        {
            foreach (var s in selected.ToList()) if (s.selectingFinger == finger) s.OnSelectSet.Invoke(finger);
        }

        internal static void FingerUp(LeanFinger finger)
        {
            foreach (var s in selected.ToList())
                if (s.selectingFinger == finger) { s.OnSelectUp.Invoke(finger); s.Deselect(); }
        }
    }
}
