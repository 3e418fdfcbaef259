/*
 * Rotates target transforms around a pivot by the angle a finger sweeps around an axis that turns
 * with this object. When a touch begins, Update stores where the first finger's ray meets a plane
 * through the pivot. On each frame the finger moves, Rotate measures the signed angle from that
 * start point to the current hit and applies only the change since the last frame. pAngle carries
 * the previous angle between frames, and GetAverageRotatePoint supplies the pivot to both steps.
 */
using Lean.Common;
using Lean.Touch;
using UnityEngine;
using UnityEngine.UI;

/// <summary>This component will rotate the target transforms around the local X, Y or Z axis, allowing you to easily construct wheel controls.</summary>
[HelpURL(LeanTouch.HelpUrlPrefix + "LeanDragRotateAlongAxis")]
[AddComponentMenu(LeanTouch.ComponentPathPrefix + "Lean Drag Rotate Along Axis")]
public class DragRotateToothAroundAxis : DragGizmoBase
{
    /// <summary>
    /// Used with targetTransform: its rotateTooth performs the single-target rotation, and its
    /// rotatePoint is the pivot for the X and Y axes when no primaryPivotHelper is set.
    /// </summary>
    public ToothRotateHelper toothRotateHelper;
    public Transform targetTransform;
    public System.Collections.Generic.List<ToothRotateHelper> targetRotateHelpers;
    public System.Collections.Generic.List<Transform> targetTransforms;          // Optional: multiple roots to rotate around a shared pivot
    public ToothRotateHelper primaryPivotHelper;                         // Optional: single helper defining shared pivot

    /// <summary>
    /// Angle in degrees from the previous Rotate call; each call turns the targets by the
    /// difference, so 10 followed by 14 gives a 4 degree turn. The value 1000 marks that no
    /// previous angle exists yet.
    /// </summary>
    public float pAngle = 0.0f;
    /// <summary>
    /// World point where the first finger's ray met the rotation plane when the touch began; null
    /// while no finger is down.
    /// </summary>
    public Vector3? beginVector = null;

    public float minValue = -10f;
    public float maxValue = 10f;
    public Axis targetAxis = Axis.AXIS_Y;

    protected virtual void Update()
    {
        // Get fingers
        var fingers = Use.GetFingers();

        // Get the screen delta of the fingers, this gets taken into account below!
        var screenDelta = LeanGesture.GetScreenDelta(fingers);

        if (fingers.Count > 0)
        {
            if (beginVector == null)
            {
                var targetWorldPos = GetAverageRotatePoint();
                // The axis is taken in this object's rotation, so both the plane normal and the
                // rotation axis turn with the gizmo.
                var rotatedDirForward = transform.rotation * AxisVector.getAxisVector(targetAxis);
                Plane plane = new Plane(rotatedDirForward, targetWorldPos);
                var ray = fingers[0].GetRay();

                float beginLineDistance = 0f;
                plane.Raycast(ray, out beginLineDistance);
                var beginWorldDistance = ray.GetPoint(beginLineDistance);

                beginVector = beginWorldDistance;
            }

            if (screenDelta != Vector2.zero)
            {
                Rotate(screenDelta, fingers[0]);
            }
        }
        else
        {
            beginVector = null;
            // Back at the marker, the first Rotate of the next touch takes its own angle as the
            // baseline, so the targets do not jump by the whole angle.
            pAngle = 1000;
        }
    }

    /// <summary>
    /// Pivot priority is primaryPivotHelper, then the mean position of targetTransforms, then
    /// targetTransform, then this object's position. For the Z axis, helpers use their transform
    /// position instead of rotatePoint.
    /// </summary>
    private Vector3 GetAverageRotatePoint()
    {
        if (primaryPivotHelper != null)
        {
            if (this.targetAxis != Axis.AXIS_Z)
                return primaryPivotHelper.rotatePoint;
            else
                return primaryPivotHelper.transform.position;
        }
        else if (targetTransforms != null && targetTransforms.Count > 0)
        {
            Vector3 total = Vector3.zero;
            for (int i = 0; i < targetTransforms.Count; i++)
                total += targetTransforms[i].position;

            return total / targetTransforms.Count;
        }
        else if (targetTransform != null)
        {
            if (this.targetAxis != Axis.AXIS_Z)
                return toothRotateHelper?.rotatePoint ?? targetTransform.position;
            else
                return targetTransform.position;
        }
        else
            return transform.position;
    }

    private void Rotate(Vector2 screenDelta, LeanFinger finger)
    {
        var targetWorldPos = GetAverageRotatePoint();
        var rotatedDirForward = transform.rotation * AxisVector.getAxisVector(targetAxis);
        Plane plane = new Plane(rotatedDirForward, targetWorldPos);
        var ray = finger.GetRay();

        float distance = 0f;
        plane.Raycast(ray, out distance);
        var worldDistance = ray.GetPoint(distance);

        // Signed angle around the axis from the start direction to the current direction, both
        // measured from the pivot.
        var angle = Vector3.SignedAngle((beginVector.Value - targetWorldPos).normalized, (worldDistance - targetWorldPos).normalized, rotatedDirForward);
        if (pAngle == 1000)
            pAngle = angle;
        if (targetTransforms != null && targetTransforms.Count > 0)
        {
            var pivot = GetAverageRotatePoint();
            for (int i = 0; i < targetTransforms.Count; i++)
                targetTransforms[i].RotateAround(pivot, rotatedDirForward, angle - pAngle);
        }
        else if (targetTransform != null)
        {
            toothRotateHelper.rotateTooth(targetTransform, rotatedDirForward, angle - pAngle);
        }
        pAngle = angle;
    }
}
