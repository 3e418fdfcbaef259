/*
 * Lets the user drag one control point of an arch curve with the mouse. On press it picks a drag
 * plane through the point and pauses LeanTouch; each drag frame it projects the cursor onto that
 * plane and passes the world point to the editor. Release restores LeanTouch. The editor receives
 * OnDragBegin, OnDragUpdate and OnDragEnd for pointIndex, in that order.
 */
using UnityEngine;

public class ArchCurveControlPointDrag : MonoBehaviour
{
    public ArchCurveEditor editor;
    public int pointIndex;

    private Camera mainCamera;
    private Plane dragPlane;
    private bool isDragging;

    // Above this |cos| between camera forward and world up the camera counts as a top view.
    private const float TOP_VIEW_THRESHOLD = 0.5f;

    void Start()
    {
        mainCamera = Camera.main;
    }

    void OnMouseDown()
    {
        if (mainCamera == null)
        {
            mainCamera = Camera.main;
        }
        // Without a camera no drag begins, so the later drag and release handlers do nothing.
        if (mainCamera == null) return;

        isDragging = true;

        var leanTouch = FindObjectOfType<Lean.Touch.LeanTouch>();
        if (leanTouch != null)
        {
            // Disabled so its gestures do not act while a point is dragged; OnMouseUp re-enables
            // whichever LeanTouch it finds then.
            leanTouch.enabled = false;
        }

        // In top view (camera from above) use plane parallel to XZ, otherwise plane perpendicular to forward.
        if (Mathf.Abs(Vector3.Dot(mainCamera.transform.forward, Vector3.up)) > TOP_VIEW_THRESHOLD)
        {
            // Example: a camera pitched 45° down gives |dot| ≈ 0.707 > 0.5, so the point moves on
            // a horizontal plane at its current height, while a side view gives about 0 and uses
            // the camera-facing plane.
            dragPlane = new Plane(Vector3.up, transform.position);
        }
        else
        {
            dragPlane = new Plane(mainCamera.transform.forward, transform.position);
        }

        if (editor != null)
        {
            editor.OnDragBegin(pointIndex);
        }
    }

    void OnMouseDrag()
    {
        if (!isDragging || mainCamera == null) return;

        Ray ray = mainCamera.ScreenPointToRay(Input.mousePosition);
        float dist;

        // No update is sent when the ray misses the plane, such as when it runs parallel to it.
        if (dragPlane.Raycast(ray, out dist))
        {
            Vector3 worldPoint = ray.GetPoint(dist);

            if (editor != null)
            {
                editor.OnDragUpdate(pointIndex, worldPoint);
            }
        }
    }

    void OnMouseUp()
    {
        if (isDragging)
        {
            isDragging = false;

            var leanTouch = FindObjectOfType<Lean.Touch.LeanTouch>();
            if (leanTouch != null)
            {
                leanTouch.enabled = true;
            }

            if (editor != null)
            {
                editor.OnDragEnd(pointIndex);
            }
        }
    }
}
