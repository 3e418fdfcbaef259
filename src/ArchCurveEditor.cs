/*
 * Lets the user reshape a jaw's tooth layout by dragging spheres placed along a Catmull-Rom curve
 * that runs through the teeth. Init creates the materials and a hidden LineRenderer, and it must
 * run before Activate. Activate gathers the built teeth from the JawComposite, sorts them by angle
 * around their centroid, and places one control point per tooth plus a virtual midline point. It
 * then spawns the draggable spheres and draws the curve. ArchCurveControlPointDrag reports drags:
 * each update moves the dragged point and up to two neighbours on each side, shifts the matching
 * teeth and redeforms the jaw, and drag end hands the net move to AlignStageController.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Interactive spline editor that allows the user to reshape the dental arch curve
/// by dragging control points.
/// </summary>
public class ArchCurveEditor : MonoBehaviour
{
    private LineRenderer lineRenderer;
    private JawComposite jawComposite;
    /// <summary>
    /// Both values are used directly as the spheres' uniform localScale, so anchors are drawn
    /// larger than ordinary points.
    /// </summary>
    private const float SPHERE_RADIUS = 1.5f;
    private const float ANCHOR_RADIUS = 1.8f;
    /// <summary>
    /// Each span between consecutive control points gets 6 samples, and the last point is appended
    /// once, so n points give (n-1)*6+1 line vertices; for example, 5 points give 25.
    /// </summary>
    private const int SPLINE_SEGMENTS_PER_SPAN = 6;

    private Material sphereMat;
    private Material anchorMat;
    private Material sphereSelectedMat;
    private Material lineMat;

    /// <summary>
    /// Holds the teeth in arch order after Activate; cpToToothIdx and the drag-begin tooth lists
    /// use these list indices, not ToothModel.toothIndex.
    /// </summary>
    private List<ToothModel> teeth = new List<ToothModel>();
    private List<Vector3> controlPoints = new List<Vector3>();
    private List<GameObject> sphereGOs = new List<GameObject>();
    private bool isActive;
    private bool isVisible = true;

    // Each control point maps to a tooth index (-1 = virtual)
    private List<int> cpToToothIdx = new List<int>();
    /// <summary>
    /// Holds the index of the virtual midline point in controlPoints, or -1 before
    /// ComputeControlPoints has placed it; IsAnchor compares against it.
    /// </summary>
    private int midlineCpIdx = -1;

    // Stored state for undo on drag end
    private AlignStageController alignStageController;
    /// <summary>
    /// Holds the centroid of the tooth positions. SortTeethByArchOrder sets it, and
    /// GetVestibularMDCenter then uses it as the origin of each tooth's radial direction.
    /// </summary>
    private Vector3 jawCenter;
    /// <summary>
    /// These snapshots are taken in OnDragBegin. The tooth lists are parallel to teeth and
    /// dragBeginControlPoints is parallel to controlPoints.
    /// </summary>
    private List<Vector3> dragBeginToothLocalPos = new List<Vector3>();
    private List<Quaternion> dragBeginToothLocalRot = new List<Quaternion>();
    private List<Vector3> dragBeginControlPoints = new List<Vector3>();

    /// <summary>
    /// Must run before Activate and before any drag callback, because those use lineRenderer and
    /// the materials created here.
    /// </summary>
    public void Init(JawComposite jc, AlignStageController asc)
    {
        jawComposite = jc;
        alignStageController = asc;

        // Falls back to Sprites/Default when the custom shader cannot be found.
        Shader overlayShader = Shader.Find("Custom/AlwaysVisibleWithShading");
        if (overlayShader == null)
            overlayShader = Shader.Find("Sprites/Default");

        sphereMat = new Material(overlayShader);
        sphereMat.color = new Color(0f, 0.0f, 0.6f, 1f);
        sphereMat.SetFloat("_Glossiness", 0.7f);

        anchorMat = new Material(overlayShader);
        anchorMat.color = new Color(0f, 0.15f, 0.85f, 1f);
        anchorMat.SetFloat("_Glossiness", 0.8f);

        sphereSelectedMat = new Material(overlayShader);
        sphereSelectedMat.color = new Color(1f, 0.8f, 0.1f, 1f);
        sphereSelectedMat.SetFloat("_Glossiness", 0.8f);

        lineMat = new Material(Shader.Find("Sprites/Default"));
        lineMat.color = new Color(0.2f, 0.5f, 1f, 1f);

        // Uses world space because control points are world positions; the line stays hidden until
        // Activate finds at least two teeth.
        lineRenderer = gameObject.AddComponent<LineRenderer>();
        lineRenderer.material = lineMat;
        lineRenderer.startWidth = 0.5f;
        lineRenderer.endWidth = 0.5f;
        lineRenderer.useWorldSpace = true;
        lineRenderer.enabled = false;
    }

    // Collects the teeth, computes the control points and shows the curve.
    public void Activate()
    {
        if (jawComposite == null)
            return;

        // isActive is set before the tooth-count check, so with fewer than two teeth LateUpdate
        // still syncs visibility even though no spheres or curve exist.
        isActive = true;

        // Collect all built teeth
        teeth.Clear();
        foreach (ToothModel tm in jawComposite.teethModels)
        {
            if (tm != null && tm.isBuilt && tm.boundModelGO != null)
                teeth.Add(tm);
        }

        // At least two teeth are needed because ComputeControlPoints reads teeth[midSpan + 1] to
        // place the midline point.
        if (teeth.Count < 2)
        {
            return;
        }

        // The order matters: sorting sets jawCenter, which the vestibular point search reads, and
        // spheres and the line are built from the finished controlPoints.
        SortTeethByArchOrder();
        ComputeControlPoints();
        CreateSpheres();
        UpdateCurveVisual();

        lineRenderer.enabled = true;
        isVisible = true;
    }

    // Called every frame while active — syncs overlay visibility with
    // JawComposite visibility state so arch tab change is mirrored automatically.
    private void LateUpdate()
    {
        if (!isActive || jawComposite == null)
            return;

        // Every state except HIDDEN shows the overlay; SetVisible is only called when that result
        // differs from the current isVisible.
        bool shouldBeVisible = jawComposite.visibilityState != JawComposite.VisibilityState.HIDDEN;
        if (shouldBeVisible != isVisible)
            SetVisible(shouldBeVisible);
    }

    // Show or hide the curve and spheres without destroying state.
    public void SetVisible(bool visible)
    {
        isVisible = visible;
        if (lineRenderer != null)
            lineRenderer.enabled = visible;
        foreach (GameObject sphereGO in sphereGOs)
            if (sphereGO != null) sphereGO.SetActive(visible);
    }

    /// <summary>
    /// Destroys the spheres and clears the control points, but keeps the teeth list, materials and
    /// LineRenderer so that a later Activate can rebuild everything.
    /// </summary>
    public void Deactivate()
    {
        isActive = false;
        lineRenderer.enabled = false;
        foreach (GameObject sphereGO in sphereGOs)
        {
            if (sphereGO != null)
                Destroy(sphereGO);
        }
        sphereGOs.Clear();
        controlPoints.Clear();
        cpToToothIdx.Clear();
    }

    // --- Sorting & Control Point Computation ---

    private void SortTeethByArchOrder()
    {
        // Takes the centroid of the tooth positions, then sorts by Atan2(x, z), the angle in the
        // XZ plane measured from +Z toward +X. For example, a tooth at (-10, 0, 5) from the centre
        // gives about -1.11 and sorts before one at (10, 0, 5), which gives about 1.11.
        jawCenter = Vector3.zero;
        foreach (ToothModel tm in teeth)
            jawCenter += tm.boundModelGO.transform.position;
        jawCenter /= teeth.Count;

        teeth.Sort((a, b) =>
        {
            Vector3 dirA = a.boundModelGO.transform.position - jawCenter;
            Vector3 dirB = b.boundModelGO.transform.position - jawCenter;
            float angleA = Mathf.Atan2(dirA.x, dirA.z);
            float angleB = Mathf.Atan2(dirB.x, dirB.z);
            return angleA.CompareTo(angleB);
        });
    }

    private void ComputeControlPoints()
    {
        controlPoints.Clear();
        cpToToothIdx.Clear();
        midlineCpIdx = -1;

        // Compute cumulative arc length by summing inter-tooth distances
        float[] arcDist = new float[teeth.Count];
        arcDist[0] = 0f;
        // Accumulates straight-line distances between consecutive sorted teeth. For gaps of 10, 10
        // and 20 this gives arcDist = 0, 10, 20, 40.
        for (int i = 1; i < teeth.Count; i++)
            arcDist[i] = arcDist[i - 1] + Vector3.Distance(
                teeth[i - 1].boundModelGO.transform.position,
                teeth[i].boundModelGO.transform.position);

        float totalArc = arcDist[teeth.Count - 1];

        // Find span containing the midpoint of total arc length
        int midSpan = 0;
        float bestDiff = float.MaxValue;
        // Picks the span whose midpoint lies nearest half the total arc. With arcDist 0, 10, 20,
        // 40 the span midpoints are at fractions 0.125, 0.375 and 0.75, so midSpan is 1. If all
        // teeth coincide, totalArc is 0, every diff is NaN and midSpan stays 0.
        for (int i = 0; i < teeth.Count - 1; i++)
        {
            float mid = (arcDist[i] + arcDist[i + 1]) / 2f;
            float diff = Mathf.Abs(mid / totalArc - 0.5f);
            if (diff < bestDiff) { bestDiff = diff; midSpan = i; }
        }

        for (int i = 0; i < teeth.Count; i++)
        {
            // Vestibular surface point near the tooth's mesio-distal center
            controlPoints.Add(GetVestibularMDCenter(teeth[i]));
            // Records which tooth each control point drives, so OnDragUpdate can move the right
            // tooth; the midline point gets -1. In the example above the points are tooth0,
            // tooth1, midline, tooth2, tooth3, so midlineCpIdx is 2.
            cpToToothIdx.Add(i);

            if (i == midSpan)
            {
                // Virtual arch-midline control point between midSpan and midSpan+1
                Vector3 mid = (GetVestibularMDCenter(teeth[i]) + GetVestibularMDCenter(teeth[i + 1])) / 2f;
                midlineCpIdx = controlPoints.Count;
                controlPoints.Add(mid);
                cpToToothIdx.Add(-1);
            }
        }
    }

    // Returns the vertex furthest out along the arch radial among those in the middle
    // of the tooth's mesio-distal extent, at the height of the tooth's center.
    private Vector3 GetVestibularMDCenter(ToothModel tooth)
    {
        // Without a mesh the tooth's transform position is used as its control point.
        MeshFilter mf = tooth.boundModelGO.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null)
            return tooth.boundModelGO.transform.position;

        Mesh mesh = mf.sharedMesh;
        Vector3[] verts = mesh.vertices;
        Transform t = tooth.boundModelGO.transform;
        Vector3 worldCenter = t.TransformPoint(mesh.bounds.center);

        // The radial direction is flattened to the horizontal plane; when the tooth centre is
        // almost directly above or below jawCenter, that centre is returned instead.
        Vector3 radial = worldCenter - jawCenter;
        radial.y = 0f;
        if (radial.sqrMagnitude < 0.001f)
            return worldCenter;
        radial.Normalize();

        // This axis is horizontal and perpendicular to the radial direction, so a projection onto
        // it measures position along the arch.
        Vector3 labialAxis = Vector3.Cross(radial, Vector3.up);

        // Compute MD extent of all vertices; clamp candidates to inner 50% of range
        // so back corners (partially vestibular due to arch curvature) are excluded.
        float mdMin = float.MaxValue;
        float mdMax = float.MinValue;
        for (int i = 0; i < verts.Length; i++)
        {
            float md = Vector3.Dot(t.TransformPoint(verts[i]) - worldCenter, labialAxis);
            if (md < mdMin) mdMin = md;
            if (md > mdMax) mdMax = md;
        }
        // Keeps the middle half of the along-arch extent. For md values from -4 to 6 the centre is
        // 1 and the margin is 2.5, so vertices with md between -1.5 and 3.5 qualify.
        float mdMargin = (mdMax - mdMin) * 0.25f; // exclude outer 25% on each side
        float mdControlCenter = (mdMax + mdMin) / 2f;

        // Among inner-range candidates, pick the one with greatest arch radial
        float bestRadial = float.MinValue;
        Vector3 nearestCenter = worldCenter;
        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 wp = t.TransformPoint(verts[i]);
            float md = Vector3.Dot(wp - worldCenter, labialAxis);
            if (Mathf.Abs(md - mdControlCenter) > mdMargin) continue;

            // Among the qualifying vertices, the one projecting farthest from jawCenter along the
            // radial direction wins.
            float r = Vector3.Dot(wp - jawCenter, radial);
            if (r > bestRadial)
            {
                bestRadial = r;
                nearestCenter = wp;
            }
        }
        // The height is taken from the bounds centre, so every control point sits at the tooth's
        // mid-height, not at the chosen vertex's height.
        nearestCenter.y = worldCenter.y;
        return nearestCenter;
    }

    /// <summary>
    /// The first, last and midline points are anchors. Being an anchor changes only the sphere's
    /// scale and material; anchors still get a drag component and can be moved like the other
    /// points.
    /// </summary>
    private bool IsAnchor(int cpIdx)
    {
        return cpIdx == 0 || cpIdx == midlineCpIdx || cpIdx == controlPoints.Count - 1;
    }

    // --- Spheres ---

    private void CreateSpheres()
    {
        // Existing spheres are destroyed first, so calling Activate again does not stack duplicate
        // spheres.
        foreach (GameObject sphereGO in sphereGOs)
        {
            if (sphereGO != null)
                Destroy(sphereGO);
        }
        sphereGOs.Clear();

        for (int i = 0; i < controlPoints.Count; i++)
        {
            GameObject sphereGO = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bool anchor = IsAnchor(i);
            sphereGO.name = anchor ? "ArchAnchor_" + i : "ArchCP_" + i;
            sphereGO.transform.position = controlPoints[i];
            sphereGO.transform.localScale = Vector3.one * (anchor ? ANCHOR_RADIUS : SPHERE_RADIUS);
            // worldPositionStays is true, so the world position set above survives parenting.
            sphereGO.transform.SetParent(transform, true);

            sphereGO.GetComponent<Renderer>().material = anchor ? anchorMat : sphereMat;

            ArchCurveControlPointDrag drag = sphereGO.AddComponent<ArchCurveControlPointDrag>();
            drag.editor = this;
            // The sphere index equals the control-point index, which is what the drag component
            // passes back to OnDragBegin, OnDragUpdate and OnDragEnd.
            drag.pointIndex = i;

            sphereGOs.Add(sphereGO);
        }
    }

    // --- Drag lifecycle ---

    public void OnDragBegin(int pointIndex)
    {
        // Snapshots the control points and tooth local transforms. OnDragUpdate always works from
        // this snapshot, applying the total offset since the drag began rather than accumulating
        // per-frame steps, so OnDragBegin must be called first.
        dragBeginControlPoints = new List<Vector3>(controlPoints);

        dragBeginToothLocalPos.Clear();
        dragBeginToothLocalRot.Clear();
        foreach (ToothModel tm in teeth)
        {
            dragBeginToothLocalPos.Add(tm.boundModelGO.transform.localPosition);
            dragBeginToothLocalRot.Add(tm.boundModelGO.transform.localRotation);
        }

        if (pointIndex >= 0 && pointIndex < sphereGOs.Count)
            sphereGOs[pointIndex].GetComponent<Renderer>().material = sphereSelectedMat;
    }

    public void OnDragUpdate(int pointIndex, Vector3 newWorldPos)
    {
        if (pointIndex < 0 || pointIndex >= controlPoints.Count) return;

        // The offset is measured from the dragged point's position at drag begin, not from its
        // previous frame.
        Vector3 worldDelta = newWorldPos - dragBeginControlPoints[pointIndex];

        // Restore control points to drag-begin state
        for (int i = 0; i < controlPoints.Count; i++)
            controlPoints[i] = dragBeginControlPoints[i];

        // Apply delta to dragged point with falloff on neighbors
        float[] falloff = { 1.0f, 0.5f, 0.2f };
        // The dragged point moves by the full offset, neighbours one step away by half and two
        // steps away by a fifth. For example, dragging point 3 by (4,0,0) moves point 3 by 4,
        // points 2 and 4 by 2, and points 1 and 5 by 0.8. Neighbours are counted in control-point
        // order, so the virtual midline point takes a falloff slot.
        for (int d = 0; d < falloff.Length; d++)
        {
            if (d == 0)
            {
                controlPoints[pointIndex] = dragBeginControlPoints[pointIndex] + worldDelta;
                continue;
            }
            int left = pointIndex - d;
            int right = pointIndex + d;
            if (left >= 0) controlPoints[left] = dragBeginControlPoints[left] + worldDelta * falloff[d];
            if (right < controlPoints.Count) controlPoints[right] = dragBeginControlPoints[right] + worldDelta * falloff[d];
        }

        // Apply deltas to teeth (virtual control points have no tooth index, skip)
        for (int i = 0; i < controlPoints.Count; i++)
        {
            int toothIdx = cpToToothIdx[i];
            if (toothIdx < 0) continue;
            Vector3 delta = controlPoints[i] - dragBeginControlPoints[i];
            // A tooth is skipped when its point moved less than 0.01 units from the snapshot.
            if (delta.sqrMagnitude < 0.0001f) continue; // skip unaffected teeth

            // The world offset is converted into the parent's local space and added to the
            // snapshot local position; the tooth's rotation is not changed.
            Vector3 localDelta = teeth[toothIdx].boundModelGO.transform.parent
                .InverseTransformDirection(delta);
            teeth[toothIdx].boundModelGO.transform.localPosition =
                dragBeginToothLocalPos[toothIdx] + localDelta;

            // The jaw is deformed by the ToothModel's own toothIndex, which is not its position in
            // the teeth list.
            jawComposite.deformByTooth(teeth[toothIdx].toothIndex);
        }

        for (int i = 0; i < sphereGOs.Count && i < controlPoints.Count; i++)
            sphereGOs[i].transform.position = controlPoints[i];

        UpdateCurveVisual();
    }

    public void OnDragEnd(int pointIndex)
    {
        // Restore sphere color
        if (pointIndex >= 0 && pointIndex < sphereGOs.Count)
        {
            bool anchor = IsAnchor(pointIndex);
            sphereGOs[pointIndex].GetComponent<Renderer>().material = anchor ? anchorMat : sphereMat;
        }

        if (alignStageController == null || teeth.Count == 0)
        {
            return;
        }

        List<(int, int)> jawAndToothLst = new List<(int, int)>();
        List<Vector3> endPos = new List<Vector3>();
        List<Quaternion> endRot = new List<Quaternion>();
        bool anyMoved = false;

        // Every tooth is included in the record, not just the ones that moved, as long as at least
        // one local position changed by more than 0.001.
        for (int i = 0; i < teeth.Count; i++)
        {
            Vector3 newPos = teeth[i].boundModelGO.transform.localPosition;
            if (Vector3.Distance(dragBeginToothLocalPos[i], newPos) > 0.001f)
                anyMoved = true;
            jawAndToothLst.Add((teeth[i].jawIndex, teeth[i].toothIndex));
            endPos.Add(newPos);
            endRot.Add(teeth[i].boundModelGO.transform.localRotation);
        }

        if (anyMoved)
        {
            // The begin lists and end lists are parallel to jawAndToothLst, in sorted arch order.
            // Rotations are passed unchanged because dragging only moves positions.
            alignStageController.recordMoveAndRotationMultipleTeeth(
                jawAndToothLst,
                dragBeginToothLocalPos,
                endPos,
                dragBeginToothLocalRot,
                endRot);
        }
    }

    // --- Curve Visual ---

    private void UpdateCurveVisual()
    {
        // With fewer than two points the line is emptied instead of evaluating a spline.
        if (controlPoints.Count < 2)
        {
            lineRenderer.positionCount = 0;
            return;
        }
        List<Vector3> splinePts = CatmullRomSpline(controlPoints, SPLINE_SEGMENTS_PER_SPAN);
        lineRenderer.positionCount = splinePts.Count;
        lineRenderer.SetPositions(splinePts.ToArray());
    }

    /// <summary>
    /// Uses a uniform Catmull-Rom spline. At each end the first or last point is repeated as the
    /// missing outer neighbour. t runs from 0 to (segs-1)/segs within each span, and t = 0 gives
    /// exactly p1, so the curve passes through every control point; the last point is appended
    /// after the loop.
    /// </summary>
    private List<Vector3> CatmullRomSpline(List<Vector3> pts, int segs)
    {
        List<Vector3> result = new List<Vector3>();
        for (int i = 0; i < pts.Count - 1; i++)
        {
            Vector3 p0 = pts[Mathf.Max(i - 1, 0)];
            Vector3 p1 = pts[i];
            Vector3 p2 = pts[Mathf.Min(i + 1, pts.Count - 1)];
            Vector3 p3 = pts[Mathf.Min(i + 2, pts.Count - 1)];

            for (int s = 0; s < segs; s++)
            {
                float t = s / (float)segs;
                float t2 = t * t, t3 = t2 * t;
                result.Add(0.5f * (2f * p1
                    + (-p0 + p2) * t
                    + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                    + (-p0 + 3f * p1 - 3f * p2 + p3) * t3));
            }
        }
        result.Add(pts.Last());
        return result;
    }

    /// <summary>
    /// Destroys the spheres and the four materials created in Init; the LineRenderer is a component
    /// of this GameObject and goes with it.
    /// </summary>
    private void OnDestroy()
    {
        foreach (GameObject sphereGO in sphereGOs)
        {
            if (sphereGO != null)
                Destroy(sphereGO);
        }
        if (sphereMat != null) { Destroy(sphereMat); }
        if (anchorMat != null) { Destroy(anchorMat); }
        if (sphereSelectedMat != null) { Destroy(sphereSelectedMat); }
        if (lineMat != null) { Destroy(lineMat); }
    }
}
