using Lean.Touch;
using UnityEngine;

/// <summary>
/// Rotation ring of a gizmo that turns any target (the whole jaw when the occlusion is edited, a
/// comparison scan) around this ring's axis through the target's own position. The angle is
/// measured in the ring's plane from the point where the drag began.
/// </summary>
[HelpURL(LeanTouch.HelpUrlPrefix + "LeanDragRotateAlongAxis")]
[AddComponentMenu(LeanTouch.ComponentPathPrefix + "Drag Rotate Generic Around Axis")]
public class DragRotateGenericAroundAxis : DragGizmoBase
{
    public Transform targetTransform;

    /// <summary>Angle reached so far in this drag, measured from beginVector.</summary>
    public float pAngle = 0f;
    public Vector3? beginVector = null;

    public float minValue = -10f;
    public float maxValue = 10f;
    public Axis targetAxis = Axis.AXIS_Y;

    protected virtual void Update()
    {
        var fingers = Use.GetFingers();
        var screenDelta = LeanGesture.GetScreenDelta(fingers);

        if (fingers.Count > 0 && targetTransform != null)
        {
            // The begin point is captured once per touch; every later angle is measured from it.
            if (beginVector == null)
            {
                beginVector = getPointOnRotationPlane(fingers[0]);
                pAngle = 0f;
            }

            if (screenDelta != Vector2.zero)
            {
                Rotate(fingers[0]);
            }
        }
        else
        {
            beginVector = null;
        }
    }

    private Vector3 rotationAxis
    {
        get { return transform.rotation * AxisVector.getAxisVector(targetAxis); }
    }

    /// <summary>
    /// Where the finger's ray meets the plane through the target normal to the axis; when the ray
    /// misses the plane the point falls on the ray origin.
    /// </summary>
    private Vector3 getPointOnRotationPlane(LeanFinger finger)
    {
        Plane plane = new Plane(rotationAxis, targetTransform.position);
        var ray = finger.GetRay();
        float distance = 0f;
        plane.Raycast(ray, out distance);
        return ray.GetPoint(distance);
    }

    private void Rotate(LeanFinger finger)
    {
        var pivot = targetTransform.position;
        var axis = rotationAxis;
        var current = getPointOnRotationPlane(finger);

        // Only the change since the last frame is applied, so the target keeps any pose it had.
        var angle = Vector3.SignedAngle((beginVector.Value - pivot).normalized, (current - pivot).normalized, axis);
        targetTransform.RotateAround(pivot, axis, angle - pAngle);
        pAngle = angle;
    }
}
