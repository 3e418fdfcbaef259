namespace Lean.Touch
{
    using System.Collections.Generic;
    using UnityEngine;

    // @file       LeanDragTranslateAlongPlane.cs
    // @brief      Component that allows translation of GameObjects along a plane via dragging
    using Lean.Common;

    /// ---------------------------------------------------------------------------
    /// @brief      Allows translation of target transforms along the plane perpendicular to targetAxis
    /// @details    Manipulates the position of the target transforms based on mouse/touch movement
    ///             along the two axes other than targetAxis.
    ///             AXIS_Y is typically selected, moving in the horizontal plane.
    ///
    /// @note       This code has been modified from the original Lean Touch source
    /// ---------------------------------------------------------------------------
    [HelpURL(Lean.Touch.LeanTouch.HelpUrlPrefix + "LeanDragTranslateAlongPlane")]
    [AddComponentMenu(Lean.Touch.LeanTouch.ComponentPathPrefix + "Drag Translate Along Plane")]
    public class LeanDragTranslateAlongPlane : DragGizmoBase
    {
        public Axis targetAxis = Axis.AXIS_Y;
        public List<Transform> targetTransforms;

        public List<Vector3> beginVectorsX;
        public List<Vector3> beginVectorsY;
        public List<Vector3> beginVectorsZ;

        /// <summary>true while the current ray was degenerate; used by the
        /// drag-jump guard. see LeanDragTranslateAlongAxis.</summary>
        /// <remarks>Gizmo drag jump guard (T-12).</remarks>
        private bool rayWasDegenerate;

        /// ---------------------------------------------------------------------------
        /// @brief      Unity Update lifecycle - moves the targets along the plane axes from finger drags
        /// ---------------------------------------------------------------------------
        protected virtual void Update()
        {
            // Get the fingers we want to use
            var fingers = Use.GetFingers(false);
            var screenDelta = LeanGesture.GetScreenDelta(fingers);

            if (fingers.Count > 0)
            {
                // Each in-plane axis keeps its own offsets and is moved in turn; the axis
                // perpendicular to the plane is skipped.
                if (targetAxis != Axis.AXIS_X) beginMove(Axis.AXIS_X, ref beginVectorsX, ref fingers);
                if (targetAxis != Axis.AXIS_Y) beginMove(Axis.AXIS_Y, ref beginVectorsY, ref fingers);
                if (targetAxis != Axis.AXIS_Z) beginMove(Axis.AXIS_Z, ref beginVectorsZ, ref fingers);

                if (screenDelta != Vector2.zero)
                {
                    // Every call writes full positions, so later axes overwrite earlier ones and
                    // the last axis applied wins.
                    if (targetAxis != Axis.AXIS_X) translateMove(fingers[0], ref beginVectorsX, Axis.AXIS_X);
                    if (targetAxis != Axis.AXIS_Y) translateMove(fingers[0], ref beginVectorsY, Axis.AXIS_Y);
                    if (targetAxis != Axis.AXIS_Z) translateMove(fingers[0], ref beginVectorsZ, Axis.AXIS_Z);
                }
            }
            else
            {
                // Null-conditional because the lists may be unset until beginMove first creates
                // them.
                beginVectorsX?.Clear();
                beginVectorsY?.Clear();
                beginVectorsZ?.Clear();
            }
        }

        /// <summary>
        /// The ref parameter lets the new list created here replace a null field.
        /// </summary>
        private void beginMove(Axis axis, ref List<Vector3> beginVectors, ref List<LeanFinger> fingers)
        {
            if (beginVectors == null) beginVectors = new List<Vector3>();

            if (beginVectors.Count == 0)
            {
                var controlRay = fingers[0].GetRay();
                Ray targetRay = new Ray(transform.position, transform.rotation * AxisVector.getAxisVector(axis));
                var beginVector = getClosestPointFromTwoRays(targetRay, controlRay);
                // rayWasDegenerate is shared by all axes and is rewritten by every solve, so it
                // reflects only the last axis solved.
                if (rayWasDegenerate) return;
                for (int i = 0; i < targetTransforms.Count; ++i)
                {
                    beginVectors.Add(beginVector - targetTransforms[i].position);
                }
            }
        }

        private void translateMove(LeanFinger finger, ref List<Vector3> beginVectors, Axis axis)
        {
            if (beginVectors == null || beginVectors.Count == 0) return;

            var controlRay = finger.GetRay();

            Ray ray = new Ray(transform.position, transform.rotation * AxisVector.getAxisVector(axis));
            var worldDelta = getClosestPointFromTwoRays(ray, controlRay);

            if (TeldezoFeatureFlags.GizmoDragJumpGuard)
            {
                if (rayWasDegenerate) return;

                float maxSqr = TeldezoFeatureFlags.GizmoMaxJumpMm
                             * TeldezoFeatureFlags.GizmoMaxJumpMm;
                // Bounded by both counts so an offset list shorter than targetTransforms cannot
                // index out of range.
                for (int i = 0; i < targetTransforms.Count && i < beginVectors.Count; ++i)
                {
                    var candidate = worldDelta - beginVectors[i];
                    if ((candidate - targetTransforms[i].position).sqrMagnitude > maxSqr)
                        continue;
                    targetTransforms[i].position = candidate;
                }
                return;
            }

            for (int i = 0; i < targetTransforms.Count && i < beginVectors.Count; ++i)
            {
                targetTransforms[i].position = worldDelta - beginVectors[i];
            }
        }

        /// <summary>
        /// Return the point at which line1 and line2 are closest together, given unit vectors p and q as line directions
        /// from points P and Q, respectively.
        /// </summary>
        /// <returns>the closest vector point2 on line2</returns>
        private Vector3 getClosestPointFromTwoRays(Ray targetRay, Ray controlRay)
        {
            Vector3 q = targetRay.origin;
            Vector3 P = controlRay.origin;
            Vector3 q2 = targetRay.direction;
            Vector3 p = controlRay.direction;

            Vector3 a2 = Vector3.Cross(q2, p);
            Vector3 b2 = Vector3.Cross(p, a2);

            float denominator = Vector3.Dot(q2, b2);
            if (TeldezoFeatureFlags.GizmoDragJumpGuard && !(denominator > 0.0001f))
            {
                rayWasDegenerate = true;
                return targetRay.origin;
            }
            rayWasDegenerate = false;

            return q + Vector3.Dot(P - q, b2) / denominator * q2;
        }
    }
}
