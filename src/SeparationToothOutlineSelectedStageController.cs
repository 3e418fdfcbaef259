using g3;
using Lean.Touch;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

public class SeparationToothOutlineSelectedStageController : _StageController
{
    public JawModelInitializer jawModelInitializer;

    public Material normalLineMaterial, selectedLineMaterial;
    public GameObject outlineControlPointTemplateGO;
    public GameObject temporaryOutlineTemplateGO;
    public TMPro.TextMeshProUGUI toothNameLabelGO;
    public CameraController cameraController;

    [HideInInspector]
    public int selectedJawIndex = -1;
    [HideInInspector]
    public int selectedToothIndex = -1;

    List<GameObject> controlPointsGO = new List<GameObject>();
    private HashSet<int> lockedVertexIds = new HashSet<int>();
    // Vertices added by the user's own freehand draw this session. Written to the
    // outline as ToothOutline.tautLockedVertexIds by setNewControlPointsVrtxIds.
    // Cleared in onBeginStage.
    private HashSet<int> drawnStrokeVertexIds = new HashSet<int>();
    // Vertices introduced by draw or drag edits. Written to the outline as
    // ToothOutline.territoryExemptIds by setNewControlPointsVrtxIds.
    // Cleared in onBeginStage.
    private HashSet<int> territoryExemptIds = new HashSet<int>();

    bool lastOutlineComputing = false;

    private List<Vrtx> outlineDrawVrtxs = new List<Vrtx>();

    bool outlineDrawingActive = false;
    private GameObject currentTemporaryOutline = null;

    protected override bool isJawSwitchingOnlyVisual
    {
        get
        {
            return true;
        }
    }

    public override string stageName
    {
        get
        {
            return "SeparationToothOutlineSelectedStageController";
        }
    }

    private GameObject activeJawModel
    {
        get
        {
            return jawModelInitializer.getJawGameObjectByIndex(selectedJawIndex);
        }
    }

    private JawComposite jawComposite
    {
        get
        {
            return this.activeJawModel.GetComponent<JawComposite>();
        }
    }

    private ToothOutline currentOutline
    {
        get
        {
            return this.jawComposite.toothOutlines[this.selectedToothIndex];
        }
    }

    private ModelPreciseClickDetector modelClickDetector
    {
        get
        {
            return this.activeJawModel.GetComponent<ModelPreciseClickDetector>();
        }
    }

    private ModelGraph mg
    {
        get
        {
            return this.currentOutline.mh.modelGraph;
        }
    }

    private ApplicationAction applicationAction
    {
        get
        {
            return GetComponentInParent<ApplicationAction>();
        }
    }

    protected override void onBeginStage()
    {
        this.activeJawModel.SetActive(true);
        this.jawComposite.toothOutlinesGroupGO.SetActive(true);
        this.currentOutline.outlineControlGO.GetComponent<TubeRenderer>().material = selectedLineMaterial;
        this.activeJawModel.GetComponent<ModelPreciseClickDetector>().clickEventTap.AddListener(onJawClick);

        this.lastOutlineComputing = false;

        // The interior map is marked dirty before setToothIndex repaints the preview. Outlines may
        // have changed while the stage was inactive.
        this.jawComposite.markOutlineInteriorMapDirty();
        this.setToothIndex(selectedToothIndex);
        // The lock and exemption sets belong to a single stage session. They are cleared here,
        // after setToothIndex.
        this.lockedVertexIds.Clear();
        this.drawnStrokeVertexIds.Clear();
        this.territoryExemptIds.Clear();

        // Initialize taut lock set for taut editing (TeldezoFeatureFlags.OutlineTautEditing).
        if (TeldezoFeatureFlags.OutlineTautEditing)
        {
            this.currentOutline.tautLockedVertexIds = new HashSet<int>();
        }
    }

    protected override void onEndStage()
    {
        this.jawComposite.clearOutlineInteriorPreview();
        this.activeJawModel.SetActive(false);
        this.jawComposite.toothOutlinesGroupGO.SetActive(false);
        this.setOutlineSelectedVisual(this.selectedToothIndex, false);
        this.currentOutline.outlineControlGO.GetComponent<TubeRenderer>().material = normalLineMaterial;
        // The control-point objects are destroyed when the stage ends. setToothIndex rebuilds them
        // when the stage begins.
        this.clearOulineControlPointsObjects();
        this.activeJawModel.GetComponent<ModelPreciseClickDetector>().clickEventTap.RemoveListener(onJawClick);
    }

    float lastTapTime = -1;
    Vector3 lastTapPosition = Vector3.zero;
    const float DOUBLE_TAP_THRESHOLD = 0.4f;
    const float DOUBLE_TAP_DISTANCE = 2f;

    private void Update()
    {
        // Repaint the interior preview once a background outline recompute has finished.
        if (!this.isStageActive)
        {
            return;
        }
        if (this.jawModelInitializer == null || this.selectedJawIndex < 0)
        {
            return;
        }
        GameObject jawGO = this.jawModelInitializer.getJawGameObjectByIndex(this.selectedJawIndex);
        if (jawGO == null)
        {
            return;
        }
        JawComposite jc = jawGO.GetComponent<JawComposite>();
        if (jc == null || jc.toothOutlines.Count == 0)
        {
            return;
        }
        bool computing = jc.runningThreadsCount() > 0;
        // The preview is repainted once, on the frame where background work goes from running to
        // done.
        if (this.lastOutlineComputing && !computing)
        {
            // Outline finished recomputing: the connectivity map is now stale.
            // Invalidate so the next preview/selection hit test rebuilds against the
            // new outlines, then repaint.
            jc.markOutlineInteriorMapDirty();
            jc.applyOutlineInteriorPreview(this.selectedToothIndex);
        }
        this.lastOutlineComputing = computing;
    }

    #region Jaw Events

    private void onJawClick(RayHitInfo rayHitInfo)
    {
        // Ignore clicks when not in drag tool mode
        if (this.outlineTool != OutlineTool.DRAG)
        {
            return;
        }

        // Primary selection path (interior map): a single tap on any part of a tooth's
        // interior or outline selects that tooth's outline for editing. The precise
        // ray hit triangle looks up its outline in the connectivity map; a miss falls
        // through to the double-tap centroid path below only when the map is leaky.
        if (TeldezoFeatureFlags.OutlineSelectByInterior)
        {
            int outlineIndex = this.outlineIndexByHitTriangle(rayHitInfo);
            if (outlineIndex >= 0)
            {
                if (outlineIndex != this.selectedToothIndex)
                {
                    applicationAction.PERFORM_SelectedOutline_RequestTooth(outlineIndex, selectedToothIndex);
                }
                return;
            }
            // Map healthy: a miss here really is empty space.
            OutlineInteriorMap map = this.jawComposite.ensureOutlineInteriorMap();
            // A map with no leaks is trusted: a miss means the tap was on empty space. A leaky
            // map, or a lookup that does not apply (-2), falls back to the double-tap path.
            if (map != null && map.leakedOutlines == 0 && outlineIndex != -2)
            {
                return;
            }
        }

        // Fallback: double-tap inside a tooth outline selects that tooth.
        float currentTime = Time.time;
        Vector3 tapPos = rayHitInfo.pos;

        // A double tap needs two taps within 0.4 s and less than 2 units apart.
        bool isDoubleTap = (currentTime - lastTapTime) < DOUBLE_TAP_THRESHOLD &&
                           Vector3.Distance(tapPos, lastTapPosition) < DOUBLE_TAP_DISTANCE;

        lastTapTime = currentTime;
        lastTapPosition = tapPos;

        if (!isDoubleTap)
        {
            return;
        }

        // Find all outlines that contain the tapped XZ position
        List<(int index, float distance)> candidates = new List<(int index, float distance)>();

        for (int i = 0; i < this.jawComposite.toothOutlines.Count; i++)
        {
            ToothOutline outline = this.jawComposite.toothOutlines[i];
            if (outline.outline == null || outline.outline.Count < 3)
            {
                continue;
            }

            // Build polygon from outline points (XZ plane)
            List<Vector2> polygonPoints = new List<Vector2>();
            foreach (Vrtx v in outline.outline)
            {
                var pos = v.position.xz;
                polygonPoints.Add(new Vector2((float)pos.x, (float)pos.y));
            }

            // Check if point is inside polygon using XZ plane
            var point2D = rayHitInfo.pos.xz;
            // The test uses only X and Z. Outlines that overlap when seen from above can both
            // contain the tap.
            if (ContainsPoint(polygonPoints.ToArray(), point2D))
            {
                // Calculate distance from tap position to outline centroid
                float distance = Vector3.Distance(tapPos, outline.centerPoint);
                candidates.Add((i, distance));
            }
        }

        if (candidates.Count == 0)
        {
            return;
        }

        // If multiple outlines overlap at this point, select the closest one (by centroid distance)
        candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
        int selectedIndex = candidates[0].index;

        if (selectedIndex != this.selectedToothIndex)
        {
            Debug.Log("Double-tap selecting outline " + selectedIndex + " (from " + candidates.Count + " candidates)");
            applicationAction.PERFORM_SelectedOutline_RequestTooth(selectedIndex, this.selectedToothIndex);
        }
    }

    // Maps a precise hit triangle to the tooth outline whose connectivity component
    // owns it. Returns -1 when there is no hit or no map, -2 when the lookup does not apply
    // to the hit mesh.
    private int outlineIndexByHitTriangle(RayHitInfo rayHitInfo)
    {
        if (rayHitInfo == null || !rayHitInfo.wasHit)
        {
            return -1;
        }
        if (rayHitInfo.tId < 0)
        {
            return -2;
        }
        var modelHandler = this.jawComposite.mh;
        // Triangle ids are only meaningful for the mesh the map was built from. A detector on
        // another mesh leaves the tap to the double-tap path.
        if (modelHandler == null || this.modelClickDetector == null ||
            this.modelClickDetector.assignedMesh != modelHandler.dMesh)
        {
            return -2;
        }
        OutlineInteriorMap map = this.jawComposite.ensureOutlineInteriorMap();
        if (map == null)
        {
            return -1;
        }
        return map.outlineAt(rayHitInfo.tId);
    }

    // Ray-casting algorithm to check if point is inside polygon
    public static bool ContainsPoint(Vector2[] polyPoints, Vector2d p)
    {
        var j = polyPoints.Length - 1;
        var inside = false;
        for (int i = 0; i < polyPoints.Length; j = i++)
        {
            var pi = polyPoints[i];
            var pj = polyPoints[j];
            // The half-open test (<= on one side, < on the other) counts a vertex on the ray only
            // once. The condition also makes sure pj.y != pi.y before the division.
            if (((pi.y <= p.y && p.y < pj.y) || (pj.y <= p.y && p.y < pi.y)) &&
                (p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x))
                inside = !inside;
        }
        return inside;
    }

    #endregion

    #region ControlPoint Functions
    private void rebuildOutlineControlPointsObjects()
    {
        this.clearOulineControlPointsObjects();

        this.currentOutline.controlPoints.ForEach(cp => {
            GameObject cpGO = Instantiate(outlineControlPointTemplateGO, cp.position, Quaternion.identity);
            cpGO.transform.localScale = cpGO.transform.localScale * 1.7f;
            MovableAlongModel mArituclatedModel = cpGO.GetComponent<MovableAlongModel>();
            mArituclatedModel.nearestVertexID = cp.id;
            mArituclatedModel.modelToBeMovedAlong = this.modelClickDetector;

            cpGO.GetComponent<LeanSelectable>().OnSelect.AddListener((LeanFinger lf) =>
            {
                // In draw mode, deselect any control points that might get selected
                if (this.outlineTool != OutlineTool.DRAG)
                {
                    cpGO.GetComponent<LeanSelectable>().Deselect();
                }
            });

            cpGO.GetComponent<LeanSelectable>().OnDeselect.AddListener(() =>
            {
                // Only apply edits in drag mode
                if (this.outlineTool == OutlineTool.DRAG)
                {
                    // An edit is applied when the user lets go of a point, not while dragging.
                    // Every release creates one edit action.
                    this.applyOutlineEditFromControlPointsLocations();
                }
            });

            this.controlPointsGO.Add(cpGO);
        });
    }

    private void clearOulineControlPointsObjects()
    {
        this.controlPointsGO.ForEach(cp => Destroy(cp));
        this.controlPointsGO.Clear();
    }

    public void centerCameraToActiveOutlinePack()
    {
        cameraController.centerOnPoint(this.currentOutline.centerPoint);
    }
    #endregion

    #region selected Tooth Outline Functions - OnDraw
    public void onFingerDown(LeanFinger finger)
    {
        if (!this.isStageActive || finger.Index == -2 || this.outlineTool != OutlineTool.DRAW || this.outlineDrawingActive)
        {
            return;
        }
        RayHitInfo hitInfo = this.modelClickDetector.getPositionByRay(finger.GetRay());
        if (hitInfo.wasHit)
        {
            outlineDrawVrtxs.Clear();
            this.outlineDrawingActive = true;
            this.currentTemporaryOutline = GameObject.Instantiate(temporaryOutlineTemplateGO);
            // Each increase here is paired with exactly one decrease, in onFingerUp or in
            // cancelDrawOutline. This holds camera rotation while a stroke is being drawn.
            LeanRotate.LeanRotateHoldCounter++;
        }
    }

    public void onFingerSwipe(LeanFinger finger)
    {
        if (!this.isStageActive || finger.Index == -2)
        {
            return;
        }
        if (outlineDrawingActive)
        {
            // A selected control point or a second finger cancels the stroke.
            if (LeanSelectable.IsSelectedCount > 0 || LeanTouch.Fingers.Count > 1)
            {
                this.cancelDrawOutline();
                return;
            }
            RayHitInfo hitInfo = this.modelClickDetector.getPositionByRay(finger.GetRay());
            if (hitInfo.wasHit)
            {
                // A vertex already in the stroke is not added again. This avoids duplicate ids
                // when the finger lingers or crosses back.
                if (!outlineDrawVrtxs.Contains(this.mg.vertices[hitInfo.vId]))
                {
                    outlineDrawVrtxs.Add(this.mg.vertices[hitInfo.vId]);
                    Vector3[] poss = new Vector3[outlineDrawVrtxs.Count];

                    for (int i = 0; i < outlineDrawVrtxs.Count; i++)
                    {
                        poss[i] = outlineDrawVrtxs[i].position;
                    }

                    this.currentTemporaryOutline.GetComponent<TubeRenderer>().SetPositions(poss);
                }
            }
            else
            {
                this.cancelDrawOutline();
            }
        }
    }

    public void onFingerUp(LeanFinger finger)
    {
        if (!this.isStageActive || finger.Index == -2)
        {
            return;
        }
        if (outlineDrawingActive)
        {
            if (this.outlineDrawVrtxs.Count == 0)
            {
                this.cancelDrawOutline();
                return;
            }
            this.outlineDrawingActive = false;
            this.applyDrawOutline();
            // The decrease comes after applyDrawOutline. A stroke already cancelled never reaches
            // this point, because cancelling clears outlineDrawingActive.
            LeanRotate.LeanRotateHoldCounter--;
        }
    }

    private void cancelDrawOutline()
    {
        this.outlineDrawVrtxs.Clear();
        GameObject.Destroy(currentTemporaryOutline);
        this.outlineDrawingActive = false;
        LeanRotate.LeanRotateHoldCounter--;
    }

    private void applyDrawOutline()
    {
        // When tautening is enabled, turn the freehand stroke into a cleaned, resampled
        // and smoothed run of mesh vertices before it is applied.
        if (TeldezoFeatureFlags.OutlineTautEditing && this.outlineDrawVrtxs.Count >= 4)
        {
            this.tautCleanupDrawnStroke();
        }

        // Capture old CP IDs (source for unchanged lookup)
        int[] oldControlPointIds = new int[this.currentOutline.controlPoints.Count];
        for (int i = 0; i < this.currentOutline.controlPoints.Count; i++)
        {
            oldControlPointIds[i] = this.currentOutline.controlPoints[i].id;
        }

        // This must run before outlineDrawVrtxs is cleared, because it reads the stroke.
        int[] newControlPointIds = getDrawedOutlineVrtxIds();
        outlineDrawVrtxs.Clear();

        GameObject.Destroy(currentTemporaryOutline);

        // Smooth the outline around the junctions where drawn vertices meet kept ones.
        newControlPointIds = this.smoothDrawnPathJunctions(oldControlPointIds, newControlPointIds);

        // Vertices that were not control points before are exempt from territory splitting.
        System.Collections.Generic.HashSet<int> oldCpIdSet = new System.Collections.Generic.HashSet<int>(oldControlPointIds);
        foreach (int newId in newControlPointIds)
        {
            if (!oldCpIdSet.Contains(newId))
            {
                this.territoryExemptIds.Add(newId);
            }
        }

        // Track the drawn vertices as locked and as drawn-stroke vertices.
        if (TeldezoFeatureFlags.OutlineTautEditing)
        {
            System.Collections.Generic.HashSet<int> oldIdSet = new System.Collections.Generic.HashSet<int>(oldControlPointIds);
            foreach (int newId in newControlPointIds)
            {
                if (!oldIdSet.Contains(newId))
                {
                    this.lockedVertexIds.Add(newId);
                    this.drawnStrokeVertexIds.Add(newId);
                }
            }
        }

        this.applicationAction.PERFORM_EditOutlineControlPoints(oldControlPointIds, newControlPointIds);
    }

    // Junctions are the places where a new (drawn) vertex borders a kept old control
    // point. Each junction and its neighbours within a small radius are blended toward
    // the midpoint of their own neighbours, with a weight that fades with distance from
    // the junction, over two passes. The result is snapped back to mesh vertices.
    private int[] smoothDrawnPathJunctions(int[] oldIds, int[] newIds)
    {
        // With fewer than 5 points, a radius of 3 on each side would cover the whole ring, so no
        // smoothing is done.
        if (newIds.Length < 5)
        {
            return newIds;
        }

        HashSet<int> oldIdSet = new HashSet<int>();
        foreach (int id in oldIds)
        {
            oldIdSet.Add(id);
        }

        bool[] isReplaced = new bool[newIds.Length];
        for (int i = 0; i < newIds.Length; i++)
        {
            isReplaced[i] = !oldIdSet.Contains(newIds[i]);
        }

        HashSet<int> junctions = new HashSet<int>();
        for (int i = 0; i < newIds.Length; i++)
        {
            // The wrap from the last point to the first also counts as a neighbour pair, because
            // the outline is closed.
            int next = (i + 1) % newIds.Length;
            if (isReplaced[i] != isReplaced[next])
            {
                junctions.Add(i);
                junctions.Add(next);
            }
        }

        if (junctions.Count == 0)
        {
            return newIds;
        }

        int n = newIds.Length;
        Vector3d[] positions = new Vector3d[n];
        for (int i = 0; i < n; i++)
        {
            positions[i] = this.mg.vertices[newIds[i]].position;
        }

        int radius = 3;
        for (int pass = 0; pass < 2; pass++)
        {
            Vector3d[] smoothed = new Vector3d[n];
            Array.Copy(positions, smoothed, n);
            foreach (int j in junctions)
            {
                for (int s = 0; s <= radius; s++)
                {
                    // The weight fades from 0.4 at the junction down to 0.1 at a distance of 3, in
                    // steps of radius+1=4. Example: s=2 gives 0.4*(1-2/4)=0.2.
                    float w = 0.4f * (1f - (float)s / (float)(radius + 1));
                    // Both indices wrap around the closed outline. The ((x % n) + n) % n form
                    // keeps negative indices inside 0..n-1, because C# % keeps the sign of its
                    // left side.
                    int[] targets = s == 0 ? new int[] { j } : new int[] { ((j - s) % n + n) % n, (j + s) % n };
                    foreach (int u in targets)
                    {
                        int prev = ((u - 1) % n + n) % n;
                        int next = (u + 1) % n;
                        // The midpoint always reads the previous pass's positions, never the new
                        // smoothed values. This keeps every junction's result independent of the
                        // order the set is walked in.
                        Vector3d mid = (positions[prev] + positions[next]) * 0.5;
                        smoothed[u] = positions[u] * (1.0 - w) + mid * (double)w;
                    }
                }
            }
            positions = smoothed;
        }

        int[] result = new int[n];
        for (int i = 0; i < n; i++)
        {
            // A smoothed point may lie off the mesh, so it is snapped to a vertex. If no vertex is
            // found, the unsmoothed id is kept.
            Vrtx nearest = this.mg.getNearestToPoint(positions[i], null);
            result[i] = nearest != null ? nearest.id : newIds[i];
        }
        return result;
    }


    // --- Draw-stroke cleanup (taut editing only) ------------
    //
    // Drops stroke samples that do not advance along the previously kept heading,
    // resamples the remaining polyline uniformly by arc length, smooths it, pulls each
    // point halfway toward a clearly more concave vertex nearby, and finally snaps the
    // points to unique mesh vertices in stroke order.
    private void tautCleanupDrawnStroke()
    {
        int n = this.outlineDrawVrtxs.Count;

        List<UnityEngine.Vector3> pts = new List<UnityEngine.Vector3>();
        pts.Add(this.outlineDrawVrtxs[0].position);
        for (int i = 1; i < n; i++)
        {
            Vector3 p = this.outlineDrawVrtxs[i].position;
            if (pts.Count >= 2)
            {
                // Drop a sample that does not move forward along the previously kept heading.
                Vector3 prevDir = (pts[pts.Count - 1] - pts[pts.Count - 2]).normalized;
                // A sample that goes sideways or backward against the last kept direction is
                // dropped. This removes back-tracks and jitter from the stroke.
                if (Vector3.Dot(p - pts[pts.Count - 1], prevDir) <= 0f)
                    continue;
            }
            pts.Add(p);
        }

        // Fewer than 4 points is too little to resample and smooth. The raw stroke is then used as
        // drawn.
        if (pts.Count < 4)
        {
            return;
        }

        UnityEngine.Vector3[] fitted = resampleOpenPolylineUniform(pts);
        for (int pass = 0; pass < 4; pass++)
        {
            UnityEngine.Vector3[] sm = new UnityEngine.Vector3[fitted.Length];
            sm[0] = fitted[0];
            sm[fitted.Length - 1] = fitted[fitted.Length - 1];
            for (int i = 1; i < fitted.Length - 1; i++)
            {
                // The end points stay fixed. Each inner point is blended with weights 1/4, 1/2,
                // 1/4 over four passes.
                sm[i] = fitted[i] * 0.5f + (fitted[i - 1] + fitted[i + 1]) * 0.25f;
            }
            fitted = sm;
        }

        double[] concaveArray = this.mg.getConcaveCurvatureArray();
        for (int i = 1; i < fitted.Length - 1; i++)
        {
            Vector3d mPos = new Vector3d(fitted[i].x, fitted[i].y, fitted[i].z);
            Vrtx nearV = this.mg.getNearestToPointFast(mPos);
            if (nearV == null) continue;

            double nearConcave = (nearV.id >= 0 && nearV.id < concaveArray.Length) ? concaveArray[nearV.id] : 0.0;

            Vrtx bestV = null;
            double bestConcave = nearConcave;

            HashSet<int> visited = new HashSet<int>();
            Queue<Vrtx> queue = new Queue<Vrtx>();
            visited.Add(nearV.id);
            queue.Enqueue(nearV);

            while (queue.Count > 0)
            {
                Vrtx curr = queue.Dequeue();
                double concaveVal = (curr.id >= 0 && curr.id < concaveArray.Length) ? concaveArray[curr.id] : 0.0;
                if (concaveVal > bestConcave)
                {
                    bestConcave = concaveVal;
                    bestV = curr;
                }

                foreach (Vrtx nv in curr.next)
                {
                    // The search stays within 0.4 of the smoothed point, so a point is only pulled
                    // toward concave vertices nearby.
                    if (!visited.Contains(nv.id) && nv.position.Distance(mPos) <= 0.4f)
                    {
                        visited.Add(nv.id);
                        queue.Enqueue(nv);
                    }
                }
            }

            // Only reroute if significantly concave (> 1.5x original, and at least 0.02)
            if (bestV != null && bestConcave > nearConcave * 1.5 + 0.02)
            {
                // Blend halfway toward the concave vertex
                fitted[i] = Vector3.Lerp(fitted[i], (Vector3)bestV.position, 0.5f);
            }
        }

        // Snap each polyline point to its nearest mesh vertex and drop duplicates
        // while keeping stroke order.
        HashSet<int> added = new HashSet<int>();
        List<Vrtx> fittedVrtxs = new List<Vrtx>();
        for (int i = 0; i < fitted.Length; i++)
        {
            Vrtx nearest = this.mg.getNearestToPointFast(new Vector3d(fitted[i].x, fitted[i].y, fitted[i].z));
            if (nearest != null && !added.Contains(nearest.id))
            {
                added.Add(nearest.id);
                fittedVrtxs.Add(nearest);
            }
        }

        // If snapping to unique vertices leaves fewer than 4, the original stroke is kept.
        if (fittedVrtxs.Count < 4)
        {
            return;
        }

        this.outlineDrawVrtxs = fittedVrtxs;
    }

    // Arc-length-uniform open-polyline resample keeping the FIRST and LAST points pinned.
    private static UnityEngine.Vector3[] resampleOpenPolylineUniform(List<UnityEngine.Vector3> pts)
    {
        int n = pts.Count;
        float[] cum = new float[n];
        for (int i = 1; i < n; i++)
        {
            cum[i] = cum[i - 1] + UnityEngine.Vector3.Distance(pts[i - 1], pts[i]);
        }
        float L = cum[n - 1];
        UnityEngine.Vector3[] outp = new UnityEngine.Vector3[n];
        // A stroke with almost no length would divide by zero later, so the points are copied
        // unchanged.
        if (L < 1e-5f)
        {
            pts.CopyTo(outp);
            return outp;
        }
        outp[0] = pts[0];
        outp[n - 1] = pts[n - 1];
        int seg = 0;
        for (int i = 1; i < n - 1; i++)
        {
            // The targets are evenly spaced along the arc. Example: L=9 with n=4 gives targets at
            // 3 and 6, with both ends kept.
            float S = (L * i) / (n - 1);
            // seg only moves forward, because the targets only increase. The cap at n-2 keeps
            // seg+1 inside the array.
            while (seg < n - 2 && cum[seg + 1] < S) { seg++; }
            float t = (cum[seg + 1] - cum[seg]) > 1e-9f ? (S - cum[seg]) / (cum[seg + 1] - cum[seg]) : 0f;
            outp[i] = UnityEngine.Vector3.Lerp(pts[seg], pts[seg + 1], t);
        }
        return outp;
    }

    int[] getDrawedOutlineVrtxIds()
    {
        List<int> vertIds = new List<int>();
        List<Vrtx> cVertices = new List<Vrtx>();
        cVertices.AddRange(this.currentOutline.controlPoints);

        int indexOf = this.findClosesVrtxToPos(cVertices, outlineDrawVrtxs[0].position);
        int indexOl = this.findClosesVrtxToPos(cVertices, outlineDrawVrtxs[outlineDrawVrtxs.Count - 1].position);
        // Both stroke ends landed on the same control point, so the end is moved to the next one.
        // This gives a non-empty span to replace.
        if (indexOf == indexOl)
        {
            indexOl = (indexOl + 1) % cVertices.Count;
        }

        // Fragment of the drawn stroke to insert: its ends plus every 8th sample
        List<Vrtx> fragmentVertices = new List<Vrtx>();
        for (int i = 0; i < outlineDrawVrtxs.Count; i++)
        {
            // Only both ends and every 8th sample become control points. Example: 20 samples give
            // indices 0, 8, 16 and 19.
            if (i == 0 || i == outlineDrawVrtxs.Count - 1 || i % 8 == 0)
            {
                fragmentVertices.Add(outlineDrawVrtxs[i]);
            }
        }

        // The indices are put in ascending order. The fragment is reversed with them, so it still
        // runs from indexOf to indexOl.
        if (indexOf > indexOl)
        {
            int tmp = indexOl;
            indexOl = indexOf;
            indexOf = tmp;
            fragmentVertices.Reverse();
        }

        // The middle of the inner arc and the point opposite it on the ring are both tested.
        // Whichever is farther from the stroke's middle sample decides which arc gets replaced.
        int indexOfMidle = indexOf + (indexOl - indexOf) / 2;
        int indexOlMidle = (indexOfMidle + cVertices.Count / 2) % cVertices.Count;

        double distIn_0 = this.outlineDrawVrtxs[this.outlineDrawVrtxs.Count / 2].position.DistanceSquared(cVertices[indexOfMidle].position);
        double distIn_1 = this.outlineDrawVrtxs[this.outlineDrawVrtxs.Count / 2].position.DistanceSquared(cVertices[indexOlMidle].position);

        if (distIn_1 > distIn_0)
        {
            UnityEngine.Debug.Log("Inside CP:" + cVertices.Count.ToString() + " | iof: " + indexOf.ToString() + " | iol: " + indexOl.ToString() + "| Fl:" + fragmentVertices.Count.ToString());
            // The inner arc between the two ends is replaced. Both end control points are kept.
            cVertices.RemoveRange(indexOf + 1, indexOl - indexOf - 1);
            cVertices.InsertRange(indexOf + 1, fragmentVertices);
        }
        else
        {
            UnityEngine.Debug.Log("Overlap");
            // The outer arc that wraps around the seam is replaced. The kept middle section runs
            // from indexOf to indexOl, and the fragment is put in front of it.
            fragmentVertices.Reverse();
            cVertices.RemoveRange(indexOl, cVertices.Count - indexOl);
            cVertices.RemoveRange(0, indexOf);
            cVertices.InsertRange(0, fragmentVertices);
        }

        foreach (Vrtx v in cVertices)
        {
            vertIds.Add(v.id);
        }

        return vertIds.ToArray();
    }

    private int findClosesVrtxToPos(List<Vrtx> vrtxes, Vector3d pos)
    {
        int vrtxIndex = -1;
        double resDist = double.MaxValue;
        for (int i = 0; i < vrtxes.Count; i++)
        {
            double dist = vrtxes[i].position.DistanceSquared(pos);
            if (dist < resDist)
            {
                resDist = dist;
                vrtxIndex = i;
            }
        }
        return vrtxIndex;
    }
    #endregion

    #region selected Tooth Outline Functions - taut pivot tug relax
    private void applyOutlineEditFromControlPointsLocations()
    {
        // Collect old vertex IDs (before edit)
        int[] oldIds = new int[this.currentOutline.controlPoints.Count];
        for (int i = 0; i < this.currentOutline.controlPoints.Count; i++)
        {
            oldIds[i] = this.currentOutline.controlPoints[i].id;
        }

        // Collect new vertex IDs (after drag)
        int[] newIds = new int[this.controlPointsGO.Count];
        for (int i = 0; i < this.controlPointsGO.Count; i++)
        {
            newIds[i] = this.controlPointsGO[i].GetComponent<MovableAlongModel>().nearestVertexID;
        }

        // Range guard: the dragged points may slide only within the band between
        // their neighbours on the displayed outline.
        if (TeldezoFeatureFlags.OutlineTautEditing)
        {
            // Clamping runs before smoothing, so tugs and snapping start from positions that lie
            // inside the band.
            newIds = this.clampMovedPointsBetweenNeighbors(oldIds, newIds);
        }

        // Smooth the neighbours of the displaced points after every tooth drag.
        newIds = this.smoothNeighborsOfMovedPoints(oldIds, newIds);

        this.applicationAction.PERFORM_EditOutlineControlPoints(oldIds, newIds);
    }

    private int[] smoothNeighborsOfMovedPoints(int[] oldIds, int[] newIds)
    {
        // This smoothing works slot by slot, so it needs both arrays to list the same control
        // points in the same order.
        if (oldIds.Length != newIds.Length || oldIds.Length < 3)
        {
            return newIds;
        }

        int n = newIds.Length;

        // Detect moved points from control-point ids (the grab points the user dragged)
        HashSet<int> movedPointIndices = new HashSet<int>();
        for (int i = 0; i < n; i++)
        {
            if (oldIds[i] != newIds[i])
            {
                movedPointIndices.Add(i);
            }
        }

        if (movedPointIndices.Count == 0)
        {
            return newIds;
        }

        // Mark moved control points as locked so later smoothing keeps them still
        foreach (int idx in movedPointIndices)
        {
            this.lockedVertexIds.Add(newIds[idx]);
        }

        // Moved control points are exempt from territory splitting.
        foreach (int idx in movedPointIndices)
        {
            this.territoryExemptIds.Add(newIds[idx]);
        }

        // Initialize smoothed positions from current slot positions
        Vector3d[] positions = new Vector3d[n];
        for (int i = 0; i < n; i++)
        {
            positions[i] = this.mg.vertices[newIds[i]].position;
        }

        // Tug: carry part of each moved point's displacement to its unlocked
        // neighbours, fading with the distance in rows.
        if (TeldezoFeatureFlags.OutlineTautEditing)
        {
            float[] falloff = new float[] { 0.55f, 0.3f, 0.15f, 0.06f };
            foreach (int m in movedPointIndices)
            {
                if (!this.mg.vertices.ContainsKey(oldIds[m]))
                {
                    continue;
                }
                Vector3d delta = positions[m] - this.mg.vertices[oldIds[m]].position;
                if (delta.LengthSquared < 1e-10)
                {
                    continue;
                }
                for (int o = 1; o <= falloff.Length; o++)
                {
                    foreach (int r in new int[] { ((m - o) % n + n) % n, (m + o) % n })
                    {
                        // A neighbour is checked against the lock set by its old id. Points locked
                        // by earlier edits never receive a tug.
                        if (!movedPointIndices.Contains(r) && !this.lockedVertexIds.Contains(oldIds[r]))
                        {
                            // Each of the first four neighbours on both sides takes 55%, 30%, 15%
                            // and then 6% of the moved point's displacement. Example: a move of
                            // 1.0 shifts the neighbour right next to it by 0.55.
                            positions[r] += delta * (double)falloff[o - 1];
                        }
                    }
                }
            }
        }

        // Laplacian smoothing of the unlocked neighbours around each moved point.
        int radius = 3;
        int passes = 2;
        for (int pass = 0; pass < passes; pass++)
        {
            Vector3d[] smoothed = new Vector3d[n];
            Array.Copy(positions, smoothed, n);
            foreach (int u in movedPointIndices)
            {
                for (int v = 1; v <= radius; v++)
                {
                    // The weight is half of 1 - v/4, giving 0.375, 0.25 and 0.125 for neighbours
                    // 1, 2 and 3 away.
                    float w = 1f - (float)v / (float)(radius + 1);
                    w *= 0.5f;
                    foreach (int x in new int[] { ((u - v) % n + n) % n, (u + v) % n })
                    {
                        if (!movedPointIndices.Contains(x) && !this.lockedVertexIds.Contains(oldIds[x]))
                        {
                            int prev = ((x - 1) % n + n) % n;
                            int next = (x + 1) % n;
                            Vector3d mid = (positions[prev] + positions[next]) * 0.5;
                            smoothed[x] = positions[x] * (1.0 - w) + mid * (double)w;
                        }
                    }
                }
            }
            positions = smoothed;
        }

        // Build output: moved points use exact control-point ids, others snap to nearest vertex
        int[] result = new int[n];
        for (int i = 0; i < n; i++)
        {
            if (movedPointIndices.Contains(i))
            {
                // Dragged points keep the exact vertex the user dropped them on. Only the points
                // around them are snapped after smoothing.
                result[i] = newIds[i];
            }
            else
            {
                Vrtx nearest = this.mg.getNearestToPoint(positions[i], null);
                result[i] = nearest != null ? nearest.id : newIds[i];
            }
        }

        return result;
    }



    // Returns the polyline used for range clamping: the displayed smoothed outline
    // when available, else the raw outline.
    private UnityEngine.Vector3[] getCurrentDisplayedCurve()
    {
        var sm = this.currentOutline.smoothedOutlinePositions;
        // At least 4 points are needed, so the band between neighbours has a real curve to work
        // on.
        if (sm != null && sm.Length >= 4)
        {
            return sm;
        }
        var op = this.currentOutline.outline;
        if (op == null || op.Count < 4)
        {
            return null;
        }
        UnityEngine.Vector3[] res = new UnityEngine.Vector3[op.Count];
        for (int k = 0; k < op.Count; k++)
        {
            res[k] = op[k].position;
        }
        return res;
    }

    private static float[] buildCumulativeLengths(UnityEngine.Vector3[] curve)
    {
        float[] cum = new float[curve.Length + 1];
        for (int k = 0; k < curve.Length; k++)
        {
            // The curve is treated as closed: the last segment runs back to curve[0]. Example: for
            // a unit square, cum is 0,1,2,3,4.
            cum[k + 1] = cum[k] + UnityEngine.Vector3.Distance(curve[k], curve[(k + 1) % curve.Length]);
        }
        return cum;
    }

    // Arc parameter (remapped [0..total]) of the point on the curve closest to `p`.
    private static float arcParamOfPoint(UnityEngine.Vector3[] curve, float[] cum, UnityEngine.Vector3 p)
    {
        float best = float.MaxValue;
        float res = 0f;
        for (int k = 0; k < curve.Length; k++)
        {
            UnityEngine.Vector3 a = curve[k];
            UnityEngine.Vector3 ab = curve[(k + 1) % curve.Length] - a;
            float denom = ab.sqrMagnitude;
            float t = denom > 1e-12f ? UnityEngine.Mathf.Clamp01(UnityEngine.Vector3.Dot(p - a, ab) / denom) : 0f;
            UnityEngine.Vector3 proj = a + ab * t;
            float d2 = (proj - p).sqrMagnitude;
            if (d2 < best)
            {
                best = d2;
                // This is the arc position of the projected point. It is the cumulative length up
                // to segment k plus the fraction t of that segment.
                res = cum[k] + (cum[k + 1] - cum[k]) * t;
            }
        }
        return res;
    }

    // Point on the curve at an (already remapped) forward arc parameter.
    private static UnityEngine.Vector3 pointAtArcParam(UnityEngine.Vector3[] curve, float[] cum, float s)
    {
        float total = cum[curve.Length];
        // This brings s into the range [0, total) even when s is negative or more than one lap.
        s = ((s % total) + total) % total;  // fmod-safe positive modulo
        for (int k = 0; k < curve.Length; k++)
        {
            // The k == last check catches rounding at the seam, so a value of s just over
            // cum[last] still returns a point.
            if (s <= cum[k + 1] || k == curve.Length - 1)
            {
                float segLen = cum[k + 1] - cum[k];
                float t = segLen > 1e-9f ? (s - cum[k]) / segLen : 0f;
                return UnityEngine.Vector3.Lerp(curve[k], curve[(k + 1) % curve.Length], t);
            }
        }
        return curve[0];
    }

    // Forward (increasing-s) distance from a to b on a closed curve of length total, in [0..total).
    private static float forwardArc(float a, float b, float total)
    {
        // C# % can return a negative value, so a negative remainder is moved into the range [0,
        // total).
        float d = (b - a) % total;
        if (d < 0f) d += total;
        return d;
    }

    // Keeps each dragged point inside the band between its neighbours on the displayed
    // curve, leaving 10% of the gap to each neighbour free. A point dragged past the
    // band snaps to the nearer band end, or back to its old vertex when that end falls
    // on a neighbour. Works in arc space on the displayed curve.
    private int[] clampMovedPointsBetweenNeighbors(int[] oldIds, int[] newIds)
    {
        if (oldIds.Length != newIds.Length || newIds.Length < 3)
        {
            return newIds;
        }

        UnityEngine.Vector3[] curve = this.getCurrentDisplayedCurve();
        if (curve == null)
        {
            return newIds;
        }

        float[] cum = buildCumulativeLengths(curve);
        float total = cum[curve.Length];
        if (total < 0.0001f)
        {
            return newIds;
        }

        int n = newIds.Length;
        for (int i = 0; i < n; i++)
        {
            if (oldIds[i] == newIds[i])
            {
                continue;
            }
            // Here "after" is the previous slot and "before" is the next slot in ring order. The
            // band arithmetic below relies on this direction, so don't swap them.
            int after = (i - 1 + n) % n;
            int before = (i + 1) % n;
            float ca = arcParamOfPoint(curve, cum, this.mg.vertices[newIds[after]].position);
            float cb = arcParamOfPoint(curve, cum, this.mg.vertices[newIds[before]].position);
            float oldS = arcParamOfPoint(curve, cum, this.mg.vertices[oldIds[i]].position);
            float newS = arcParamOfPoint(curve, cum, this.mg.vertices[newIds[i]].position);

            // The band starts 10% of the way from the previous neighbour to the old position.
            // Example: ca=10, oldS=20, so low=11. The modulo wraps a low that passes the curve's
            // seam.
            float low = (ca + 0.1f * forwardArc(ca, oldS, total)) % total;
            // The band ends 10% short of the next neighbour, measured back from it. Example:
            // oldS=20, cb=40, so high=38. A negative result wraps by total on the next line.
            float high = (cb - 0.1f * forwardArc(oldS, cb, total));
            if (high < 0f) high += total;
            float bandArc = forwardArc(low, high, total);
            // If the band has almost no length, the neighbours are too close to clamp between, so
            // the drag is left as is.
            if (bandArc < 1e-3f)
            {
                continue;
            }

            // The new position is inside the band when its forward distance from low does not
            // exceed the band length. This test holds even when the band crosses the seam at arc
            // zero.
            if (forwardArc(low, newS, total) <= bandArc)
            {
                continue;
            }

            // Outside the band: move to the nearer band end.
            float toLow = forwardArc(newS, low, total);
            float pastHigh = forwardArc(high, newS, total);
            float target = toLow <= pastHigh ? low : high;
            UnityEngine.Vector3 q = pointAtArcParam(curve, cum, target);
            Vrtx nearest = this.mg.getNearestToPointFast(new Vector3d(q.x, q.y, q.z));
            // Snapping to a neighbour's vertex would merge two control points, so the point goes
            // back to its old vertex instead. It also goes back when no vertex is found.
            if (nearest == null || nearest.id == newIds[after] || nearest.id == newIds[before])
            {
                newIds[i] = oldIds[i];
            }
            else
            {
                newIds[i] = nearest.id;
            }
        }

        return newIds;
    }
    #endregion

    public void setNewControlPointsVrtxIds(int[] vrtxIds)
    {
        Vrtx[] vOutline = new Vrtx[vrtxIds.Length];
        for (int i = 0; i < vrtxIds.Length; i++)
        {
            vOutline[i] = this.currentOutline.mh.modelGraph.vertices[vrtxIds[i]];
        }

        // Persist the lock and exemption state on the outline before recompute.
        if (TeldezoFeatureFlags.OutlineTautEditing)
        {
            // Copies are stored, so later edits to the stage's sets do not change an outline
            // already saved.
            this.currentOutline.tautLockedVertexIds = new HashSet<int>(this.drawnStrokeVertexIds);
            this.currentOutline.tautDraggedVertexIds = new HashSet<int>(this.lockedVertexIds);
        }
        this.currentOutline.territoryExemptIds = new HashSet<int>(this.territoryExemptIds);

        // The control-point objects are rebuilt after the recompute call, so they match the new
        // control points.
        this.jawComposite.setNewControlPointsAndRecomputeOutline(this.selectedToothIndex, vOutline);
        this.rebuildOutlineControlPointsObjects();
    }

    public void nextToothIndex()
    {
        this.setToothIndex(this.selectedToothIndex + 1);
    }

    public void previousToothIndex()
    {
        this.setToothIndex(this.selectedToothIndex - 1);
    }

    public void setToothIndex(int index)
    {
        if (TeldezoFeatureFlags.OutlineSelectedHighlight)
        {
            int prevIndex = this.selectedToothIndex;
            // cIndex wraps the index around the list, so next and previous cycle through all
            // outlines. It needs at least one outline, because a count of zero divides by zero.
            this.selectedToothIndex = this.cIndex(index, this.jawComposite.toothOutlines.Count);
            if (prevIndex != this.selectedToothIndex)
            {
                this.setOutlineSelectedVisual(prevIndex, false);
            }
            this.setOutlineSelectedVisual(this.selectedToothIndex, true);
        }
        else
        {
            // The old outline is reset to the normal material before the index changes. Otherwise
            // currentOutline would point at the new tooth.
            this.currentOutline.outlineControlGO.GetComponent<TubeRenderer>().material = normalLineMaterial;
            this.selectedToothIndex = this.cIndex(index, this.jawComposite.toothOutlines.Count);
            this.currentOutline.outlineControlGO.GetComponent<TubeRenderer>().material = selectedLineMaterial;
        }

        this.toothNameLabelGO.text = this.currentOutline.name;
        this.rebuildOutlineControlPointsObjects();

        if (isStageActive)
        {
            this.jawComposite.applyOutlineInteriorPreview(this.selectedToothIndex);
        }
    }

    private static readonly Color NORMAL_LINE_COLOR = new Color(0.357f, 0.604f, 0.973f);
    private static readonly Color SELECTED_LINE_COLOR = new Color(0.1f, 0.95f, 1f);

    private void setOutlineSelectedVisual(int index, bool selected)
    {
        if (index < 0 || this.jawComposite == null || index >= this.jawComposite.toothOutlines.Count)
        {
            return;
        }
        ToothOutline outline = this.jawComposite.toothOutlines[index];
        if (outline == null || outline.outlineControlGO == null)
        {
            return;
        }
        outline.isSelected = selected;
        TubeRenderer tube = outline.outlineControlGO.GetComponent<TubeRenderer>();
        if (tube == null)
        {
            return;
        }
        tube.material = selected ? selectedLineMaterial : normalLineMaterial;
        if (TeldezoFeatureFlags.OutlineSelectedHighlight)
        {
            tube.material.color = selected ? SELECTED_LINE_COLOR : NORMAL_LINE_COLOR;
            tube.SetRadius(selected ? 0.45f : 0.3f);
        }
    }

    private enum OutlineTool
    {
        DRAG,  // Drag control points to adjust outline
        DRAW   // Draw new outline by dragging finger
    }

    private OutlineTool outlineTool = OutlineTool.DRAG;

    public void switchTool(int index)
    {
        switch (index)
        {
            case 0: this.switchToDragTool(); break;
            case 1: this.switchToDrawTool(); break;
        }
    }

    public void switchToDragTool()
    {
        this.outlineTool = OutlineTool.DRAG;
    }

    public void switchToDrawTool()
    {
        this.outlineTool = OutlineTool.DRAW;
    }

    private int cIndex(int i, int count)
    {
        // This is a positive modulo. Example: i=-1 with count=5 gives 4.
        return (i % count + count) % count;
    }

    public override void saveDataToStream(VisFileWriter vfw)
    {
        vfw.write(selectedJawIndex, getVisDataName("SelectedJawIndex"));
        vfw.write(selectedToothIndex, getVisDataName("SelectedToothIndex"));
        vfw.write(outlineDrawingActive, getVisDataName("OutlineDrawingActive"));
    }

    public override void loadDataFromStream(VisFileReader vfr)
    {
        selectedJawIndex = vfr.readInt(getVisDataName("SelectedJawIndex"));
        selectedToothIndex = vfr.readInt(getVisDataName("SelectedToothIndex"));
        outlineDrawingActive = vfr.readBoolean(getVisDataName("OutlineDrawingActive"));
    }

}
