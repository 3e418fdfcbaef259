namespace Lean.Touch
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Serialization;
    using Lean.Common;
    using Lean.Touch;

    /// <summary>This component allows you to translate the target transforms in 3D space along a specific axis of this GameObject based on finger input.
    /// The target transforms' positions are modified directly.</summary>
    /// <remarks>This code has been modified from the original Lean Touch source</remarks>
    [HelpURL(Lean.Touch.LeanTouch.HelpUrlPrefix + "LeanDragTranslateAlongAxis")]
    [AddComponentMenu(Lean.Touch.LeanTouch.ComponentPathPrefix + "Drag Translate Along Axis")]
    public class LeanDragTranslateAlongAxis : DragGizmoBase
    {
        /// <summary>
        /// minValue and maxValue are not applied to any movement in this class.
        /// </summary>
        public float minValue = -10.0f;
        public float maxValue = 10.0f;
        public Axis targetAxis = Axis.AXIS_Y;

        public List<Transform> targetTransforms;
        /// <summary>
        /// One offset per target, filled when a drag starts and cleared when every finger lifts;
        /// while non-empty the grab point stays fixed.
        /// </summary>
        public List<Vector3> beginVectors;

        /// <summary>
        /// true while the current ray was degenerate; consumed by the drag jump
        /// guard so that we don't compare one frame's projection against the
        /// previous frame's still-valid position. defaults to false so the very
        /// first real frame is not skipped.
        /// </summary>
        /// <remarks>
        /// Gizmo drag jump guard (T-12).
        /// </remarks>
        private bool rayWasDegenerate;

        protected virtual void Update()
        {
            // Get the fingers we want to use
            var fingers = Use.GetFingers(false);
            var screenDelta = LeanGesture.GetScreenDelta(fingers);

            if (fingers.Count > 0)
            {
                // Offsets are captured only on the first frame of a touch, so the object keeps its
                // grab offset for the whole drag.
                if (beginVectors.Count == 0)
                {
                    // Setting field on every frame since user may grab with one finger, drag to another, etc
                    // Choice of finger[0] is arbitrary. Another could have been chosen.
                    var controlRay = fingers[0].GetRay();

                    Ray targetRay = new Ray(transform.position, transform.rotation * AxisVector.getAxisVector(targetAxis));

                    // Get the closest point to the control ray
                    var beginVector = getClosestPointFromTwoRays(targetRay, controlRay);
                    // On a degenerate first ray no offsets are stored, so the next frame tries to
                    // capture them again.
                    if (!rayWasDegenerate)
                    {
                        // Add distance from transform position to begin vector
                        for (int i = 0; i < targetTransforms.Count; ++i)
                        {
                            beginVectors.Add(beginVector - targetTransforms[i].position);
                        }
                    }
                }

                // A finger held still neither moves the targets nor reprojects the ray.
                if (screenDelta != Vector2.zero)
                {
                    Translate(screenDelta, fingers[0]);
                }
            }
            else
            {
                beginVectors.Clear();
            }
        }

        private void Translate(Vector2 screenDelta, LeanFinger finger)
        {
            // Get the camera and ray from the finger
            var controlRay = finger.GetRay();

            // The axis follows this gizmo's rotation, so a rotated gizmo drags along its local
            // axis in world space.
            Ray ray = new Ray(transform.position, transform.rotation * AxisVector.getAxisVector(targetAxis));
            var worldDelta = getClosestPointFromTwoRays(ray, controlRay);

            // Guard against a missing/too-short begin vector list.
            if (beginVectors.Count < targetTransforms.Count) return;

            // With the guard off, getClosestPointFromTwoRays never sets rayWasDegenerate and can
            // divide by a near-zero denominator.
            if (TeldezoFeatureFlags.GizmoDragJumpGuard)
            {
                // Drop the frame entirely when the ray we just solved was
                // degenerate: projecting against a fallback ray causes snapping.
                if (rayWasDegenerate) return;

                // Squared once so the per-target check avoids a square root; a limit of 5 gives
                // maxSqr 25.
                float maxSqr = TeldezoFeatureFlags.GizmoMaxJumpMm
                             * TeldezoFeatureFlags.GizmoMaxJumpMm;
                for (int i = 0; i < targetTransforms.Count; ++i)
                {
                    var candidate = worldDelta - beginVectors[i];
                    // Rejection is per target, so during one frame some targets can move while
                    // others stay put.
                    if ((candidate - targetTransforms[i].position).sqrMagnitude > maxSqr)
                        continue; // reject this single implausible jump
                    targetTransforms[i].position = candidate;
                }
                return;
            }

            for (int i = 0; i < targetTransforms.Count; ++i)
            {
                targetTransforms[i].position = worldDelta - beginVectors[i];
            }
        }

        /// <summary>
        /// Return the point at which line1 and line2 are closest together, given unit vectors p and q as line directions
        /// from points P and Q, respectively.
        /// </summary>
        /// <returns>the closest vector point2 on line2</returns>
        /// <remarks>
        /// based on the standard closest-point formula for two lines.
        /// </remarks>
        private Vector3 getClosestPointFromTwoRays(Ray targetRay, Ray controlRay)
        {
            Vector3 q = targetRay.origin;
            Vector3 P = controlRay.origin;
            Vector3 q2 = targetRay.direction;
            Vector3 p = controlRay.direction;

            // b2 = p x (q2 x p) is q2 with its component along p removed, scaled by |p|^2, so
            // Dot(q2, b2) reaches zero when the axis is parallel to the view ray.
            Vector3 a2 = Vector3.Cross(q2, p);
            Vector3 b2 = Vector3.Cross(p, a2);

            float denominator = Vector3.Dot(q2, b2);
            // Negated comparison so a NaN denominator also counts as degenerate.
            if (TeldezoFeatureFlags.GizmoDragJumpGuard && !(denominator > 0.0001f))
            {
                rayWasDegenerate = true;
                return targetRay.origin;
            }
            rayWasDegenerate = false;

            // delta = r * Dot(b, (P - Q)) / den;
            // This is the location we want to place our GameObject:
            // u = Q + delta;
            return q + Vector3.Dot(P - q, b2) / denominator * q2;
        }
    }
}
