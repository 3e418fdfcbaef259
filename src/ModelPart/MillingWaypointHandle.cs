/*
 * Lets a touch drag move one waypoint sphere of a milling outline. setup must run first: it stores
 * the outline, index and lock flag, caches the main camera and hooks LeanSelectable select events
 * to start and end the drag. While dragging, Update moves the handle under the finger each frame,
 * and on release the handle becomes locked and reports its final position to the outline.
 */
using UnityEngine;
using Lean.Touch;

namespace ModelPart
{
    /// <summary>
    /// Draggable waypoint handle of a milling outline.
    /// </summary>
    public class MillingWaypointHandle : MonoBehaviour
    {
        public MillingOutline millingOutline;
        public int waypointIndex;
        public bool isLocked;
        private bool isDragging = false;
        private Camera mainCamera;
        private LeanFinger activeFinger;

        public void setup(MillingOutline outline, int index, bool locked)
        {
            this.millingOutline = outline;
            this.waypointIndex = index;
            this.isLocked = locked;
            this.mainCamera = Camera.main;

            // Setup LeanTouch selectable for dragging
            LeanSelectable selectable = GetComponent<LeanSelectable>();
            // Without a LeanSelectable component no listeners are added, so the handle can never
            // start dragging.
            if (selectable != null)
            {
                selectable.OnSelect.AddListener(onDragStart);
                selectable.OnSelectUp.AddListener(onDragEnd);
            }
        }

        private void onDragStart(LeanFinger finger)
        {
            this.isDragging = true;
            this.activeFinger = finger;

            // Visual feedback: show the locked material
            Renderer renderer = GetComponent<Renderer>();
            Material lockedMat = MillingOutline.getSphereMaterial(MillingOutline.SphereRole.Locked);
            if (renderer != null && lockedMat != null)
            {
                renderer.sharedMaterial = lockedMat;
            }
        }

        private void onDragEnd(LeanFinger finger)
        {
            // Ignores a release that arrives without a matching select, so no stray position is
            // reported to the outline.
            if (!isDragging) return;

            isDragging = false;
            activeFinger = null;
            isLocked = true; // Lock after drag

            if (millingOutline != null)
            {
                millingOutline.onWaypointDragged(waypointIndex, this.transform.position);
            }
        }

        private void Update()
        {
            if (isDragging && activeFinger != null && mainCamera != null)
            {
                // Keep handle at same distance from camera
                Vector3 currentScreenPos = mainCamera.WorldToScreenPoint(this.transform.position);
                // Reusing the handle's current screen depth keeps it at a fixed distance from the
                // camera, so the drag only moves it across the view.
                Vector3 newWorldPos = mainCamera.ScreenToWorldPoint(new Vector3(
                    activeFinger.ScreenPosition.x,
                    activeFinger.ScreenPosition.y,
                    currentScreenPos.z
                ));
                this.transform.position = newWorldPos;
            }
        }
    }
}
