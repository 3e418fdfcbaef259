/*
 * Finds overlaps between tooth meshes and gaps between neighbouring teeth, turns them into
 * on-screen markers through CollisionVisualizer, and triggers occlusal heatmap refreshes once a
 * round of checks is complete. The state lives in a per-jaw, per-tooth status grid
 * (calculatedTeeth) and in dictionaries keyed by tooth pairs that hold the marker objects, the
 * neighbour visibility toggles and the user's forced show/hide choices. Marking a tooth for
 * recalculation resets its status and destroys its markers. Update then rechecks waiting teeth, a
 * few per frame when budgeted, and refreshes heatmaps once none are left. rebuild must run before
 * any marking or checking, because the status grid is null until then. computeCollisionsForBake
 * and computeMaxSameJawOverlapAt run the same geometry without creating markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using g3;
using UnityEngine.Profiling;

public class CollisionDetector : MonoBehaviour
{
    /// <summary>
    /// Read directly by checkToothByFastCheck on every pair. Assigning these fields directly,
    /// rather than through the setter-only properties below, changes later checks but does not
    /// show, hide or recalculate existing markers.
    /// </summary>
    public bool _computeSameJawCollisions;
    public bool _computeDifferentJawCollisions;
    /// <summary>
    /// Marker per tooth pair, stored as (checked tooth, other tooth). The key order matters:
    /// checkToothByFastCheck skips a pair when the other tooth already stored (other, this), and
    /// getCollisionObject searches both orders. A marker may be present but inactive, for example a
    /// small same-jaw overlap.
    /// </summary>
    private volatile Dictionary<(ToothIdentification, ToothIdentification), GameObject> collisions = new Dictionary<(ToothIdentification, ToothIdentification), GameObject>();
    /// <summary>
    /// One visibility toggle per same-jaw arch-neighbour pair, keyed (toothIndex2, toothIndex).
    /// Unlike collisions, these are not destroyed when a tooth is marked; createCollisionOverrider
    /// moves the existing object on the next check.
    /// </summary>
    private volatile Dictionary<(ToothIdentification, ToothIdentification), GameObject> collisionOverriders = new Dictionary<(ToothIdentification, ToothIdentification), GameObject>();
    /// <summary>
    /// User-forced visibility per same-jaw pair, true for shown and false for hidden. When present
    /// it replaces the size threshold in checkToothByFastCheck. Both key orders are searched, and
    /// the stored orientation is reused on update so a reversed duplicate is never added.
    /// </summary>
    private volatile Dictionary<(ToothIdentification, ToothIdentification), bool> overriddenVisibilities = new Dictionary<(ToothIdentification, ToothIdentification), bool>();
    /// <summary>
    /// Written only by the projection branch of getCollisionSize: the surface point on the first
    /// tooth, the matching point on the second tooth, and the collision center, all in world space.
    /// </summary>
    private Vector3 lastP1 = Vector3.zero;
    private Vector3 lastP2 = Vector3.zero;
    private Vector3 lastP3 = Vector3.zero;
    public WorkspaceLoader workspaceLoader;

    /// <summary>
    /// Setter-only. It stores the flag and then shows or hides the existing same-jaw markers and
    /// toggles. Enabling also drops forced visibilities and recalculates every tooth, so it needs
    /// the status grid to exist.
    /// </summary>
    public bool computeSameJawCollisions
    {
        set
        {
            _computeSameJawCollisions = value;
            if (value)
                OnEnableFunc(forSameJaw : true, forDifferentJaw : false);
            else
                OnDisableFunc(forSameJaw: true, forDifferentJaw: false);
        }
    }

    /// <summary>
    /// Same pattern as above for cross-jaw pairs. Disabling only hides the existing cross-jaw
    /// markers; later checks skip those pairs because checkToothByFastCheck reads the backing flag.
    /// </summary>
    public bool computeDifferentJawCollisions
    {
        set
        {
            _computeDifferentJawCollisions = value;
            if (value)
                OnEnableFunc(forSameJaw: false, forDifferentJaw: true);
            else
                OnDisableFunc(forSameJaw: false, forDifferentJaw: true);
        }
    }

    /// <summary>
    /// Cut-off compared against getCollisionSize and getPositiveCollision results, which the doc
    /// comments treat as millimetres. Overlaps pass at &gt;=, gaps only at strictly &gt;, so a gap
    /// of exactly 0.05 is not shown.
    /// </summary>
    private const float MINIMAL_INTERSECTION_HEIGHT = 0.05f;
    private const float MINIMAL_INTERSECTION_VOLUME = 0.0001f;
    /// <summary>
    /// Half-width of the cube around the collision center that preselects vertices in
    /// getMaxPenetrationOfXIntoY; 2.0 gives a 4-unit cube.
    /// </summary>
    private const double TRUE_PENETRATION_SEARCH_RADIUS = 2.0;

    public JawModelInitializer jmi;

    /// <summary>
    /// Indexed [jaw][tooth] and sized from jmi.jawComposites by rebuildCalculatedTeethArray. Only
    /// NOT_CHECKED means work is pending. checkAllTeethByFastCheck treats null as nothing to do,
    /// while markToothToRecalculation and markAllTeethToRecalculation index into it without a null
    /// check.
    /// </summary>
    private volatile ToothCollisionStatus[][] calculatedTeeth;

    public CollisionVisualizer collisionVisualizer;

    public OcclusalHeatmap occlusalHeatmap;

    /// <summary>
    /// jmi must already be assigned here, because the heatmap is initialised with it. The heatmap
    /// component is added when the GameObject has none, so occlusalHeatmap is non-null after Start.
    /// </summary>
    private void Start()
    {
        collisionVisualizer = GetComponent<CollisionVisualizer>();
        occlusalHeatmap = GetComponent<OcclusalHeatmap>();
        if (occlusalHeatmap == null)
            occlusalHeatmap = gameObject.AddComponent<OcclusalHeatmap>();
        occlusalHeatmap.init(this, jmi);
    }

    /// <summary>
    /// Debug geometry drawn on the next Update and then cleared, so each assignment is drawn
    /// exactly once.
    /// </summary>
    private DMesh3 debugDMesh;
    private List<(Vector3, Vector3)> debugLines = new List<(Vector3, Vector3)>();

    private void Update()
    {
        // A refresh happens only on a frame that ran checks and left no tooth waiting. The partial
        // path is used when the flag is on, no full refresh was requested and 1 to 4 teeth are
        // pending. For example, marking teeth 3 and 4 gives two refreshHeatmapsAround calls, while
        // marking 5 teeth or calling markAllTeethToRecalculation gives one refreshAllHeatmaps.
        if (checkForToothToRecalculate())
            if (occlusalHeatmap != null)
            {
                if (TeldezoFeatureFlags.OcclusalHeatmapPerfV2 && !heatmapPendingFull
                    && heatmapPendingTeeth.Count > 0 && heatmapPendingTeeth.Count <= 4)
                {
                    foreach (var tooth in heatmapPendingTeeth)
                        occlusalHeatmap.refreshHeatmapsAround(tooth);
                }
                else
                    occlusalHeatmap.refreshAllHeatmaps();
                // The pending set keeps growing across frames while budgeted checks are spread
                // out; it is emptied only here, after the refresh that ends a complete round.
                heatmapPendingTeeth.Clear();
                heatmapPendingFull = false;
            }
        // Debug drawings are lifted 20 units so they are not hidden inside the real meshes; the
        // 100000-second duration keeps them on screen.
        Vector3 shiftVectorDebug = Vector3.up * 20;
        if (debugLines.Count > 0)
        {
            debugLines.ForEach(line => {
                Debug.DrawLine(line.Item1 + shiftVectorDebug, line.Item2 + shiftVectorDebug, Color.red, 100000);
            }
            );
            debugLines.Clear();
        }
        if (debugDMesh != null)
        {
            debugDrawDMesh3d(debugDMesh, Color.yellow, shiftVectorDebug);
            debugDMesh = null;
        }
    }

    /// <summary>
    /// Draws each triangle as its three edges, with every vertex shifted by the same offset.
    /// </summary>
    private void debugDrawDMesh3d(DMesh3 mesh, Color color, Vector3 shift)
    {
        foreach (var index in mesh.Triangles())
        {
            Vector3 vertex1 = (Vector3)mesh.GetVertex(index.a) + shift;
            Vector3 vertex2 = (Vector3)mesh.GetVertex(index.b) + shift;
            Vector3 vertex3 = (Vector3)mesh.GetVertex(index.c) + shift;
            Debug.DrawLine(vertex1, vertex2, color, 100000);
            Debug.DrawLine(vertex1, vertex3, color, 100000);
            Debug.DrawLine(vertex3, vertex2, color, 100000);
        }
    }

    /// <summary>
    /// Draws a cross of three axis-aligned segments, each 0.2 long and centred on pos.
    /// </summary>
    private void debugDrawPoint(Vector3 pos, Color color, float duration)
    {
        Debug.DrawLine(pos - new Vector3(0.1f, 0, 0), pos + new Vector3(0.1f, 0, 0), color, duration);
        Debug.DrawLine(pos - new Vector3(0, 0.1f, 0), pos + new Vector3(0, 0.1f, 0), color, duration);
        Debug.DrawLine(pos - new Vector3(0, 0, 0.1f), pos + new Vector3(0, 0, 0.1f), color, duration);
    }

    /// <summary>
    /// The first pass reactivates existing markers in the chosen category.
    /// markAllTeethToRecalculation at the end then destroys every marker and resets every status,
    /// so the markers rebuilt on the following frames decide what is finally shown. Enabling
    /// same-jaw also discards all forced visibilities, after re-marking the teeth they covered.
    /// </summary>
    private void OnEnableFunc(bool forSameJaw, bool forDifferentJaw)
        {
        foreach (var collision in collisions)
            if (collision.Value != null)
                if ((forSameJaw && collision.Key.Item1.jawIndex == collision.Key.Item2.jawIndex) ||
                   (forDifferentJaw && collision.Key.Item1.jawIndex != collision.Key.Item2.jawIndex))
                    collision.Value.SetActive(true);
        if (forSameJaw)
        {
            foreach (var collisionOverrider in collisionOverriders)
                if (collisionOverrider.Value != null)
                    collisionOverrider.Value.SetActive(true);
            foreach (var overridedVisibility in overriddenVisibilities)
            {
                // markToothToRecalculation does not touch overriddenVisibilities, so the loop can
                // run over it before it is cleared.
                markToothToRecalculation(overridedVisibility.Key.Item1.jawIndex, overridedVisibility.Key.Item1.toothIndex);
                markToothToRecalculation(overridedVisibility.Key.Item2.jawIndex, overridedVisibility.Key.Item2.toothIndex);
            }
            overriddenVisibilities.Clear();
        }
        markAllTeethToRecalculation();
    }

    /// <summary>
    /// Only hides markers: nothing is destroyed or recalculated, so re-enabling can show the same
    /// objects again. Toggles are hidden only for same-jaw, because they exist only for same-jaw
    /// neighbour pairs.
    /// </summary>
    private void OnDisableFunc(bool forSameJaw, bool forDifferentJaw)
    {
        foreach (var collision in collisions)
            if (collision.Value != null)
                if ((forSameJaw && collision.Key.Item1.jawIndex == collision.Key.Item2.jawIndex) ||
                   (forDifferentJaw && collision.Key.Item1.jawIndex != collision.Key.Item2.jawIndex))
                    collision.Value.SetActive(false);
        if (forSameJaw)
            foreach (var collisionOverrider in collisionOverriders)
                if (collisionOverrider.Value != null)
                    collisionOverrider.Value.SetActive(false);
    }

    /// <summary>
    /// The value drives the heatmap refresh in Update: true means a round of checks finished this
    /// frame.
    /// </summary>
    private bool checkForToothToRecalculate()
    {
        return checkAllTeethByFastCheck();
    }

    /// <summary>
    /// Rebuilding resets every tooth to NOT_CHECKED but leaves the collisions dictionary and its
    /// markers in place.
    /// </summary>
    internal void rebuild()
        {
        rebuildCalculatedTeethArray();
        }

    /// <summary>
    /// Teeth whose surroundings need a heatmap refresh. heatmapPendingFull overrides them with a
    /// full refresh; Update clears both after refreshing.
    /// </summary>
    HashSet<ToothModel> heatmapPendingTeeth = new HashSet<ToothModel>();
    bool heatmapPendingFull = false;

    /// <summary>
    /// Under the heatmap flag, the tooth model is queued for a partial refresh; a bad index, a null
    /// model or an exception inside the lookup asks for a full refresh instead. The status reset
    /// below is outside the try, so out-of-range indices still throw there. Every marker whose key
    /// holds this tooth on either side is destroyed. Toggles and forced visibilities are kept.
    /// </summary>
    public void markToothToRecalculation(int jawIndex, int toothIndex)
    {
        if (TeldezoFeatureFlags.OcclusalHeatmapPerfV2)
        {
            try
            {
                var jc = jmi.jawComposites[jawIndex];
                if (toothIndex >= 0 && toothIndex < jc.teethModels.Count && jc.teethModels[toothIndex] != null)
                    heatmapPendingTeeth.Add(jc.teethModels[toothIndex]);
                else
                    heatmapPendingFull = true;
            }
            catch { heatmapPendingFull = true; }
        }
        calculatedTeeth[jawIndex][toothIndex] = ToothCollisionStatus.NOT_CHECKED;
        // Keys are collected first because removing entries from a Dictionary while enumerating it
        // throws.
        var keysToRemove = new HashSet<(ToothIdentification, ToothIdentification)>();
        foreach (var collision in collisions)
            if ((collision.Key.Item1.jawIndex == jawIndex && collision.Key.Item1.toothIndex == toothIndex) ||
                (collision.Key.Item2.jawIndex == jawIndex && collision.Key.Item2.toothIndex == toothIndex))
            {
                keysToRemove.Add(collision.Key);
                GameObject.Destroy(collision.Value);
            }
        foreach (var key in keysToRemove)
            collisions.Remove(key);
    }

    /// <summary>
    /// Resets every tooth and destroys every marker, so the next frames recheck all pairs and the
    /// resulting refresh is a full one.
    /// </summary>
    public void markAllTeethToRecalculation()
    {
        heatmapPendingFull = true;
        for (int i = 0; i < calculatedTeeth.Length; i++)
            for (int j = 0; j < calculatedTeeth[i].Length; j++)
                calculatedTeeth[i][j] = ToothCollisionStatus.NOT_CHECKED;
        //i.e. first we remove
        var keysToRemove = new HashSet<(ToothIdentification, ToothIdentification)>();
        foreach (var collision in collisions)
        {
            keysToRemove.Add(collision.Key);
            GameObject.Destroy(collision.Value);
        }
        foreach (var key in keysToRemove)
            collisions.Remove(key);
    }

    /// <summary>
    /// Scans jaws and then teeth in index order. With CollisionFrameBudget on, at most 6 teeth are
    /// checked per call. The break at the tooth loop only leaves that loop, which is why the same
    /// test repeats after it. Example with 28 waiting teeth and the budget on: four calls check 6
    /// each and return false, the fifth checks 4 and returns true. Without the budget, a single
    /// call checks all 28.
    /// </summary>
    private bool checkAllTeethByFastCheck()
    {
        if (calculatedTeeth == null) return false;
        bool somethingWasCompiled = false;

        // Budget — допустим только N ToothCollisionStatus.NOT_CHECKED-проверок
        // за один Update.
        const int TOOTH_CHECK_BUDGET_PER_FRAME = 6;
        int checkedCount = 0;
        for (int ji = 0; ji < calculatedTeeth.Length; ji++)
        {
            for (int ti = 0; ti < calculatedTeeth[ji].Length; ti++)
            {
                if (TeldezoFeatureFlags.CollisionFrameBudget && checkedCount >= TOOTH_CHECK_BUDGET_PER_FRAME) break;
                if (waitsForCheck(ji, ti))
                {
                    checkToothByFastCheck(ji, ti);
                    somethingWasCompiled = true;
                    checkedCount++;
                }
            }
            if (TeldezoFeatureFlags.CollisionFrameBudget && checkedCount >= TOOTH_CHECK_BUDGET_PER_FRAME) break;
        }

        // Runs on every call, even when nothing was checked, so a '?' same-jaw marker is hidden
        // again on each frame even if something else activated it.
        forceHideCollisionBubble();
        // A frame that checked teeth but left some waiting reports false, so the heatmap is
        // refreshed once per completed round rather than per batch.
        if (somethingWasCompiled)
        {
            for (int ji = 0; ji < calculatedTeeth.Length; ji++)
                for (int ti = 0; ti < calculatedTeeth[ji].Length; ti++)
                    if (waitsForCheck(ji, ti))
                        return false;
        }
        return somethingWasCompiled;
    }

    //same-jaw collisions with "?" text are force-hidden.
    private void forceHideCollisionBubble()
    {
        foreach (var collision in collisions)
            if (collision.Value.GetComponent<CollisionPlace>().text.text.Contains("?"))
                if (collision.Key.Item1.jawIndex == collision.Key.Item2.jawIndex)
                    collision.Value.SetActive(false);
    }

    // True iff (jawIndex, a) and (jawIndex, b) should be treated as archwise neighbours —
    // they're directly adjacent positions in the arch, OR (with tooth removal enabled) every
    // position strictly between them is a removed or missing tooth.
    private bool areArchNeighbours(int jawIndex, int a, int b)
    {
        int lo = Mathf.Min(a, b);
        int hi = Mathf.Max(a, b);
        if (hi - lo == 1) return true;
        if (hi - lo < 1) return false;
        if (!TeldezoFeatureFlags.ToothRemoval) return false;
        if (jawIndex < 0 || jawIndex >= jmi.jawComposites.Count) return false;
        var gaps = jmi.jawComposites[jawIndex].teethModels;
        if (gaps == null) return false;
        for (int i = lo + 1; i < hi; i++)
        {
            if (i < 0 || i >= gaps.Count) return false;
            var g = gaps[i];
            if (g != null && !g.isRemovedNow) return false;
        }
        return true;
    }

    // A removed tooth keeps the NOT_CHECKED status, so it is checked once it is back; until then it
    // costs no budget and holds back no completion.
    private bool waitsForCheck(int ji, int ti) =>
        calculatedTeeth[ji][ti] == ToothCollisionStatus.NOT_CHECKED && !(jmi.jawComposites[ji].teethModels[ti]?.isRemovedNow ?? false);

    /// <summary>
    /// Pairs one tooth with every other position in all jaws, skipping removed teeth. Same-jaw
    /// pairs run only with _computeSameJawCollisions and cross-jaw pairs only with
    /// _computeDifferentJawCollisions. A mesh overlap yields an outlined marker; same-jaw arch
    /// neighbours with no overlap are measured for a gap. Status ends FAST_COMPUTED if any overlap
    /// was found, otherwise NOT_COLLIDING; gaps do not change it. The other tooth's status is left
    /// for its own check.
    /// </summary>
    private void checkToothByFastCheck(int jawIndex, int toothIndex)
    {
        JawComposite jc = jmi.jawComposites[jawIndex];
        var firstTooth = jc.teethModels[toothIndex];
        for (int jn = 0; jn < calculatedTeeth.Length; jn++)
            for (int tn = 0; tn < calculatedTeeth[jn].Length; tn++)
                if (!(jawIndex == jn && toothIndex == tn))
                {
                    var jmiToothModel = jmi.jawComposites[jn].teethModels[tn];
                    if (jmiToothModel != null && jmiToothModel.isRemovedNow) continue;
                    if (_computeSameJawCollisions || jawIndex != jn)
                    if (_computeDifferentJawCollisions || jawIndex == jn)
                        {
                            // Skips the pair when the other tooth already stored a marker for it
                            // as (other, this), so an overlap found from one side is not drawn
                            // twice. Pairs with no stored marker are evaluated again from the
                            // other tooth's side.
                            if (!collisions.ContainsKey((new ToothIdentification(jn, tn), new ToothIdentification(jawIndex, toothIndex))))
                            {
                                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                                sw.Start();
                                var res = areModelsColliding(jawIndex, toothIndex, jn, tn);
                                // Segments come from areModelsColliding in the first tooth's local
                                // frame, so worldPos is the mean of segment start points in that
                                // frame, not in world space. For example, start points (0,0,1) and
                                // (0,2,1) give (0,1,1). getCollisionSize and the visualizer
                                // receive the first tooth's pose to place it.
                                if (res.Segments.Count > 0)
                                {
                                    calculatedTeeth[jawIndex][toothIndex] = ToothCollisionStatus.FAST_COMPUTED;
                                    Vector3d worldPos = new Vector3d();
                                    for (int i = 0; i < res.Segments.Count; i++)
                                        worldPos += res.Segments[i].point0;
                                    worldPos /= res.Segments.Count;
                                    // Cross-jaw markers hang under this component's transform, and
                                    // same-jaw markers under the jaw's transform, so they move
                                    // with that jaw.
                                    Transform jawTransform = transform;
                                    if (jn == jawIndex)
                                        jawTransform = jmi.jawComposites[jn].transform;
                                    //draw collisions onto orientation model
                                    var firstToothPos = firstTooth.boundModelGO.transform.position;
                                    var firstToothRotation = firstTooth.boundModelGO.transform.rotation;
                                    GameObject collisionObject = collisionVisualizer.createCollisionWithOutline(res, jc, firstToothPos, firstToothRotation, jawTransform, toothIndex, tn, this, hasMetLicense());
                                    // The marker is stored before the visibility decision, so even
                                    // a hidden small overlap counts as existing. That blocks the
                                    // reverse check, and createCollisionOverrider reads its active
                                    // state.
                                    collisions[(new ToothIdentification(jawIndex, toothIndex), new ToothIdentification(jn, tn))] = collisionObject;
                                    if (jn == jawIndex)
                                    {
                                        // A forced show or hide wins; otherwise a size of 0.05 or
                                        // more is shown. For example, a size of 0.03 deactivates
                                        // the marker, and the neighbour toggle then shows the
                                        // not-shown state.
                                        float collisionSize = getCollisionSize(jawIndex, toothIndex, jn, tn, (Vector3)worldPos);
                                        bool isVisible = false;
                                        var visibilityState = getCollisionForcedVisibilityState(jawIndex, toothIndex, jn, tn);
                                        if (visibilityState.HasValue)
                                            isVisible = visibilityState.Value.Value;
                                        else
                                            //this is a new feature that allows us to remove small intersect points from UI, similarly to Itero software
                                            isVisible = collisionSize >= MINIMAL_INTERSECTION_HEIGHT;
                                        if (isVisible)
                                        {
                                            collisionVisualizer.drawAsSameJawCollision(collisionObject, collisionSize);
                                            // Even a visible marker is displayed only while the
                                            // whole jaw is FULLY_VISIBLE.
                                            collisionObject.GetComponent<CollisionPlace>().setVisibility(jc.visibilityState == JawComposite.VisibilityState.FULLY_VISIBLE ? true : false);
                                        }
                                        else
                                            collisionObject.SetActive(false);
                                    }
                                    else
                                        collisionVisualizer.drawAsDifferentJawsCollision(collisionObject);
                                    sw.Stop();
                                }
                                else if (jawIndex == jn && areArchNeighbours(jawIndex, toothIndex, tn))
                                {
                                    sw.Stop();
                                    sw.Reset();
                                    sw.Start();
                                    var secondTooth = jmi.jawComposites[jn].teethModels[tn];
                                    var resPositive = getPositiveCollision(firstTooth, secondTooth);
                                    bool isVisible = false;
                                    var visibilityState = getCollisionForcedVisibilityState(jawIndex, toothIndex, jn, tn);
                                    if (visibilityState.HasValue)
                                        isVisible = visibilityState.Value.Value;
                                    else
                                        //this is a new feature that allows us to remove small intersect points from UI, similarly to Itero software
                                        isVisible = resPositive.Item1 > MINIMAL_INTERSECTION_HEIGHT;
                                    if (isVisible)
                                    {
                                        Transform jawTransform = jmi.jawComposites[jn].transform;
                                        GameObject spaceCollision = collisionVisualizer.createCollisionWithoutOutline(jc, (Vector3)resPositive.Item2, jawTransform, toothIndex, tn, this, hasMetLicense());
                                        // Gap markers share the collisions dictionary, so a
                                        // recalculation destroys them and they also block the
                                        // reverse check. Gaps at or below the threshold store
                                        // nothing and are measured again from the other side.
                                        collisions[(new ToothIdentification(jawIndex, toothIndex), new ToothIdentification(jn, tn))] = spaceCollision;
                                        collisionVisualizer.drawAsPositiveCollision(spaceCollision, resPositive.Item1);
                                        spaceCollision.GetComponent<CollisionPlace>().setVisibility(jc.visibilityState == JawComposite.VisibilityState.FULLY_VISIBLE ? true : false);
                                    }
                                    sw.Stop();
                                }
                                // Runs for every neighbour pair evaluated here, whether it
                                // overlaps, has a gap or neither, after the marker decision so the
                                // toggle reflects it.
                                if ((jawIndex == jn) && areArchNeighbours(jawIndex, toothIndex, tn))
                                    createCollisionOverrider(jawIndex, toothIndex, tn);
                            }
                        }
                }
        // An overlap found in the loop has already set FAST_COMPUTED; only a tooth with none
        // reaches NOT_COLLIDING.
        if (calculatedTeeth[jawIndex][toothIndex] == ToothCollisionStatus.NOT_CHECKED)
            calculatedTeeth[jawIndex][toothIndex] = ToothCollisionStatus.NOT_COLLIDING;
    }

    /// <summary>
    /// Collects all current tooth-pair collisions without creating any visual objects:
    /// same-jaw overlaps (type 0), arch-neighbour gaps (type 1) and different-jaw overlaps (type 2).
    /// </summary>
    public List<BakedToothCollision> computeCollisionsForBake()
    {
        var result = new List<BakedToothCollision>();
        if (jmi == null || jmi.jawComposites == null) return result;

        // Each unordered pair is checked once.
        var pairsDone = new HashSet<(int, int, int, int)>();

        for (int ji = 0; ji < jmi.jawComposites.Count; ji++)
        {
            var jc = jmi.jawComposites[ji];
            for (int ti = 0; ti < jc.teethModels.Count; ti++)
            {
                var firstTooth = jc.teethModels[ti];
                if (firstTooth != null && firstTooth.isRemovedNow) continue;
                for (int jn = 0; jn < jmi.jawComposites.Count; jn++)
                {
                    for (int tn = 0; tn < jmi.jawComposites[jn].teethModels.Count; tn++)
                    {
                        if (ji == jn && ti == tn) continue;
                        var secondTooth = jmi.jawComposites[jn].teethModels[tn];
                        if (secondTooth != null && secondTooth.isRemovedNow) continue;

                        // Normalises the pair so both visiting orders share one key, for example
                        // (0,5,0,3) becomes (0,3,0,5), and HashSet.Add rejects the second visit.
                        var key = (ji < jn || (ji == jn && ti < tn))
                            ? (ji, ti, jn, tn)
                            : (jn, tn, ji, ti);
                        if (!pairsDone.Add(key)) continue;

                        var res = areModelsColliding(ji, ti, jn, tn);
                        if (res.Segments.Count > 0)
                        {
                            if (jn == ji)
                            {
                                Vector3d worldPos = new Vector3d();
                                for (int s = 0; s < res.Segments.Count; s++)
                                    worldPos += res.Segments[s].point0;
                                worldPos /= res.Segments.Count;
                                // Same-jaw overlaps reuse the marker threshold; cross-jaw overlaps
                                // below are always reported, with size 0.
                                float size = getCollisionSize(ji, ti, jn, tn, (Vector3)worldPos);
                                if (size >= MINIMAL_INTERSECTION_HEIGHT)
                                    result.Add(new BakedToothCollision
                                    {
                                        aJaw = ji, aTooth = ti, bJaw = jn, bTooth = tn,
                                        type = 0, sizeMm = size
                                    });
                            }
                            else
                            {
                                result.Add(new BakedToothCollision
                                {
                                    aJaw = ji, aTooth = ti, bJaw = jn, bTooth = tn,
                                    type = 2, sizeMm = 0f
                                });
                            }
                        }
                        else if (ji == jn && areArchNeighbours(ji, ti, tn))
                        {
                            var resPositive = getPositiveCollision(firstTooth, secondTooth);
                            if (resPositive.Item1 > MINIMAL_INTERSECTION_HEIGHT)
                                result.Add(new BakedToothCollision
                                {
                                    aJaw = ji, aTooth = ti, bJaw = jn, bTooth = tn,
                                    type = 1,
                                    sizeMm = resPositive.Item1
                                });
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Largest same-jaw collision size over all tooth pairs, evaluated at caller-supplied
    /// per-tooth world positions / rotations. Tooth transforms are not modified.
    /// Sizes below MINIMAL_INTERSECTION_HEIGHT are ignored; returns 0 when nothing collides.
    /// </summary>
    /// <param name="worldPositions">
    /// <c>worldPositions[ji][ti]</c> — world position of tooth (ji, ti).
    /// </param>
    /// <param name="worldRotations">
    /// <c>worldRotations[ji][ti]</c> — world rotation of tooth (ji, ti).
    /// </param>
    public float computeMaxSameJawOverlapAt(Vector3[][] worldPositions, Quaternion[][] worldRotations)
    {
        float maxMm = 0f;
        if (jmi == null || jmi.jawComposites == null || worldPositions == null || worldRotations == null)
            return 0f;

        for (int ji = 0; ji < jmi.jawComposites.Count; ji++)
        {
            if (ji >= worldPositions.Length || ji >= worldRotations.Length) break;
            var jc = jmi.jawComposites[ji];
            var posArr = worldPositions[ji];
            var rotArr = worldRotations[ji];
            if (posArr == null || rotArr == null) continue;

            int n = jc.teethModels.Count;
            for (int ti = 0; ti < n && ti < posArr.Length; ti++)
            {
                for (int tn = ti + 1; tn < n && tn < posArr.Length; tn++)
                {
                    var firstTooth = jc.teethModels[ti];
                    var secondTooth = jc.teethModels[tn];
                    if (firstTooth == null || secondTooth == null) continue;
                    if (firstTooth.isRemovedNow || secondTooth.isRemovedNow) continue;

                    var mpcdA = firstTooth.boundModelGO != null
                        ? firstTooth.boundModelGO.GetComponent<ModelPreciseClickDetector>()
                        : null;
                    var mpcdB = secondTooth.boundModelGO != null
                        ? secondTooth.boundModelGO.GetComponent<ModelPreciseClickDetector>()
                        : null;
                    if (mpcdA == null || mpcdB == null) continue;

                    // Radii are measured from each mesh's local origin, which is the point the
                    // supplied position places, so the sphere test below compares like with like.
                    float rA = boundingRadiusOf(firstTooth);
                    float rB = boundingRadiusOf(secondTooth);
                    float radiusSum = rA + rB;

                    var pa = posArr[ti];
                    var pb = posArr[tn];
                    float dx = pa.x - pb.x;
                    float dy = pa.y - pb.y;
                    float dz = pa.z - pb.z;
                    float d2 = dx * dx + dy * dy + dz * dz;

                    // Cheap reject: bounding spheres separated by more than the summed radii cannot collide.
                    if (d2 > radiusSum * radiusSum) continue;

                    var qA = rotArr[ti];
                    var qB = rotArr[tn];
                    var res = areModelsColliding(ji, ti, ji, tn
                        , (Vector3d)pa, (Quaterniond)qA
                        , (Vector3d)pb, (Quaterniond)qB);
                    if (res.Segments.Count == 0) continue;

                    Vector3d loc = new Vector3d();
                    for (int s = 0; s < res.Segments.Count; s++)
                        loc += res.Segments[s].point0;
                    loc /= res.Segments.Count;

                    float heightMm = getCollisionSize((Vector3)loc
                        , (Vector3d)pa, (Quaterniond)qA
                        , (Vector3d)pb, (Quaterniond)qB
                        , mpcdA, mpcdB, firstTooth, secondTooth);
                    // The projection and plane-cut paths can return a signed value; the magnitude
                    // is what is compared.
                    if (heightMm < 0f) heightMm = -heightMm;

                    if (heightMm >= MINIMAL_INTERSECTION_HEIGHT && heightMm > maxMm) maxMm = heightMm;
                }
            }
        }

        return maxMm;
    }

    /// <summary>
    /// Approximate per-tooth bounding-sphere radius for the fast reject, computed from the
    /// dMesh bounds and cached per tooth. Falls back to 100 when the mesh is missing or empty.
    /// </summary>
    private float boundingRadiusOf(ToothModel tooth)
    {
        float cached;
        if (boundingRadiusCache.TryGetValue(tooth, out cached)) return cached;

        float r = 0f;
        var dMesh = tooth.dMesh;
        if (dMesh != null)
        {
            var aabb = dMesh.CachedBounds;
            r = (float)(aabb.Center.Length + aabb.Extents.Length);
        }
        if (r <= 0f) r = 100f; // loose fallback — never gates.
        boundingRadiusCache[tooth] = r;
        return r;
    }

    /// <summary>
    /// Places the toggle midway between the two teeth, lifted 2 units away from the occlusal side:
    /// up for an UPPER jaw, down otherwise. For example, teeth at (0,0,0) and (8,0,0) on an upper
    /// jaw give (4,2,0). An existing toggle is only moved; a new one is stored under (toothIndex2,
    /// toothIndex).
    /// </summary>
    public void createCollisionOverrider(int jawIndex, int toothIndex, int toothIndex2)
    {
        var key = (new ToothIdentification(jawIndex, toothIndex2), new ToothIdentification(jawIndex, toothIndex));
        JawComposite jc = jmi.jawComposites[jawIndex];
        Transform jawTransform = jc.transform;
        Vector3 centralPointOfUnion = (jc.teethModels[toothIndex].boundModelGO.transform.position +
            jc.teethModels[toothIndex2].boundModelGO.transform.position) / 2;
        centralPointOfUnion += (jc.mh.jawType == ModelHandler.ModelJawType.UPPER ? Vector3.up : Vector3.down) * 2;
        var gameObject = getCollisionOverriderObject(jawIndex, toothIndex, jawIndex, toothIndex2);
        if (gameObject != null)
            gameObject.transform.position = centralPointOfUnion;
        else
        {
            gameObject = collisionVisualizer.createVisibilityOverrider(jmi.jawComposites[jawIndex], centralPointOfUnion, jawTransform, this, toothIndex, toothIndex2, hasMetLicense());
            collisionOverriders[key] = gameObject;
        }
        // Like markers, the toggle is visible only while its jaw is FULLY_VISIBLE.
        gameObject.GetComponent<CollisionVisibilityOverrideController>().setVisibility(jc.visibilityState == JawComposite.VisibilityState.FULLY_VISIBLE);
        // The shown state mirrors the pair's marker: shown only when one exists and is active, so
        // a hidden small overlap or a gap under the threshold displays as not shown.
        if (getCollisionObject(jawIndex, toothIndex, jawIndex, toothIndex2)?.activeSelf ?? false)
            collisionVisualizer.setCollisionVisibilityOverriderAsShown(gameObject);
        else
            collisionVisualizer.setCollisionVisibilityOverriderAsNotShown(gameObject);
    }

    /// <summary>
    /// Linear search that accepts the pair in either order and returns the first match, or null
    /// when there is none.
    /// </summary>
    private GameObject getCollisionObject(int jawIndex, int toothIndex, int jawIndex2, int toothIndex2)
    {
        foreach (var collision in collisions)
        {
            if ((collision.Key.Item1.jawIndex == jawIndex && collision.Key.Item1.toothIndex == toothIndex &&
                        collision.Key.Item2.jawIndex == jawIndex2 && collision.Key.Item2.toothIndex == toothIndex2) ||
                    (collision.Key.Item2.jawIndex == jawIndex && collision.Key.Item2.toothIndex == toothIndex &&
                        collision.Key.Item1.jawIndex == jawIndex2 && collision.Key.Item1.toothIndex == toothIndex2))
            {
                return collision.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Same two-order search as getCollisionObject, over the neighbour toggles.
    /// </summary>
    private GameObject getCollisionOverriderObject(int jawIndex, int toothIndex, int jawIndex2, int toothIndex2)
    {
        foreach (var collision in collisionOverriders)
        {
            if ((collision.Key.Item1.jawIndex == jawIndex && collision.Key.Item1.toothIndex == toothIndex &&
                        collision.Key.Item2.jawIndex == jawIndex2 && collision.Key.Item2.toothIndex == toothIndex2) ||
                    (collision.Key.Item2.jawIndex == jawIndex && collision.Key.Item2.toothIndex == toothIndex &&
                        collision.Key.Item1.jawIndex == jawIndex2 && collision.Key.Item1.toothIndex == toothIndex2))
            {
                return collision.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the whole entry rather than just the bool, so callers can update or remove it under
    /// the key orientation it was stored with. Null means the pair is not forced.
    /// </summary>
    private KeyValuePair<(ToothIdentification, ToothIdentification), bool>? getCollisionForcedVisibilityState(
        int jawIndex, int toothIndex, int jawIndex2, int toothIndex2)
    {
        foreach (var collisionVisibilityPair in overriddenVisibilities)
        {
            if ((collisionVisibilityPair.Key.Item1.jawIndex == jawIndex && collisionVisibilityPair.Key.Item1.toothIndex == toothIndex &&
                        collisionVisibilityPair.Key.Item2.jawIndex == jawIndex2 && collisionVisibilityPair.Key.Item2.toothIndex == toothIndex2) ||
                    (collisionVisibilityPair.Key.Item2.jawIndex == jawIndex && collisionVisibilityPair.Key.Item2.toothIndex == toothIndex &&
                        collisionVisibilityPair.Key.Item1.jawIndex == jawIndex2 && collisionVisibilityPair.Key.Item1.toothIndex == toothIndex2))
            {
                return collisionVisibilityPair;
            }
        }
        return null;
    }

    /// <summary>
    /// Only same-jaw pairs can be forced. Re-marking both teeth destroys their markers, so the next
    /// check rebuilds them with the new state.
    /// </summary>
    public void markTeethCollisionAsForcedShown(int jawIndex, int toothIndex, int toothIndex2)
    {
        var keyValue = getCollisionForcedVisibilityState(jawIndex, toothIndex, jawIndex, toothIndex2);
        if (keyValue.HasValue)
            overriddenVisibilities[keyValue.Value.Key] = true;
        else
            overriddenVisibilities.Add((new ToothIdentification(jawIndex, toothIndex), new ToothIdentification(jawIndex, toothIndex2)), true);
        markToothToRecalculation(jawIndex, toothIndex);
        markToothToRecalculation(jawIndex, toothIndex2);
    }

    /// <summary>
    /// Removing the entry returns the pair to the size threshold, applied when both teeth are
    /// checked again.
    /// </summary>
    public void unmarkTeethCollisionAsForcedShown(int jawIndex, int toothIndex, int toothIndex2)
    {
        var keyValue = getCollisionForcedVisibilityState(jawIndex, toothIndex, jawIndex, toothIndex2);
        if (keyValue.HasValue)
            overriddenVisibilities.Remove(keyValue.Value.Key);
        markToothToRecalculation(jawIndex, toothIndex);
        markToothToRecalculation(jawIndex, toothIndex2);
    }

    /// <summary>
    /// Hidden is stored as false rather than by removing the entry, so it keeps winning over the
    /// threshold.
    /// </summary>
    public void markTeethCollisionAsForcedHidden(int jawIndex, int toothIndex, int toothIndex2)
    {
        var keyValue = getCollisionForcedVisibilityState(jawIndex, toothIndex, jawIndex, toothIndex2);
        if (keyValue.HasValue)
            overriddenVisibilities[keyValue.Value.Key] = false;
        else
            overriddenVisibilities.Add((new ToothIdentification(jawIndex, toothIndex), new ToothIdentification(jawIndex, toothIndex2)), false);
        markToothToRecalculation(jawIndex, toothIndex);
        markToothToRecalculation(jawIndex, toothIndex2);
    }

    /// <summary>
    /// Runs up to 5 simulated rounds. In each round it measures the overlap or gap at the simulated
    /// poses, adds an overlap size to moveAmount or subtracts a gap size, and then simulates the
    /// move with the running total. It stops early once the residual is below 0.05. For example, an
    /// overlap of 0.3 followed by a gap of 0.1 gives 0.2, and a later overlap of 0.02 ends the
    /// loop. The real move happens only above 0.025, and the forced-shown state is then cleared,
    /// which re-marks both teeth.
    /// </summary>
    public void autoCancelCollision(int jawIndex, int toothIndex1, int toothIndex2)
    {
        //for now we do it with a fixed amount of simulations
        float moveAmount = 0;
        const int moveAmounts = 5;
        Vector3d modelPos = jmi.jawComposites[jawIndex].teethModels[toothIndex1].boundModelGO.transform.position;
        Quaterniond modelRot = jmi.jawComposites[jawIndex].teethModels[toothIndex1].boundModelGO.transform.rotation;
        Vector3d modelPos2 = jmi.jawComposites[jawIndex].teethModels[toothIndex2].boundModelGO.transform.position;
        Quaterniond modelRot2 = jmi.jawComposites[jawIndex].teethModels[toothIndex2].boundModelGO.transform.rotation;
        ModelPreciseClickDetector mpcd1 = jmi.jawComposites[jawIndex].teethModels[toothIndex1].boundModelGO.GetComponent<ModelPreciseClickDetector>();
        ModelPreciseClickDetector mpcd2 = jmi.jawComposites[jawIndex].teethModels[toothIndex2].boundModelGO.GetComponent<ModelPreciseClickDetector>();
        for (int i = 0; i < moveAmounts; i++)
        {
            var collResult = areModelsColliding(jawIndex, toothIndex1, jawIndex, toothIndex2, modelPos, modelRot, modelPos2, modelRot2);
            if (collResult.Segments.Count > 0)
            {
                Vector3d worldPos = new Vector3d();
                for (int si = 0; si < collResult.Segments.Count; si++)
                    worldPos += collResult.Segments[si].point0;
                worldPos /= collResult.Segments.Count;
                float collisionSize = getCollisionSize((Vector3)worldPos, modelPos, modelRot, modelPos2, modelRot2, mpcd1, mpcd2,
                    jmi.jawComposites[jawIndex].teethModels[toothIndex1],
                    jmi.jawComposites[jawIndex].teethModels[toothIndex2]);
                if (Mathf.Abs(collisionSize) < MINIMAL_INTERSECTION_HEIGHT)
                    break;
                else moveAmount += collisionSize;
            }
            else
            {
                ToothModel firstTooth = jmi.jawComposites[jawIndex].teethModels[toothIndex1];
                ToothModel secondTooth = jmi.jawComposites[jawIndex].teethModels[toothIndex2];
                //only positive collisions here
                var positiveCollision = getPositiveCollision(firstTooth, secondTooth, modelPos, modelRot, modelPos2, modelRot2);
                // The gap branch also uses the simulated poses, so each round measures the result
                // of the previous simulated move.
                if (Mathf.Abs(positiveCollision.Item1) < MINIMAL_INTERSECTION_HEIGHT)
                    break;
                else moveAmount -= positiveCollision.Item1;
            }
            (Vector3 newFirstJawModelPos, Quaternion newFirstJawModelRotation, Vector3 newSecondJawModelPos, Quaternion newSecondJawModelRotation) = 
                simulateMoveTeeth(jawIndex, toothIndex1, toothIndex2, moveAmount);
            Debug.Log($"FinalShift: {moveAmount} | {modelPos} | {modelRot} || {modelPos2} | {modelRot2}");
            modelPos = newFirstJawModelPos;
            modelRot = newFirstJawModelRotation;
            modelPos2 = newSecondJawModelPos;
            modelRot2 = newSecondJawModelRotation;
            Debug.Log($"FinalShift: {moveAmount} | {modelPos} | {modelRot} || {modelPos2} | {modelRot2}");
        }
        if (Mathf.Abs(moveAmount) > 0.025f)
            moveTeeth(jawIndex, toothIndex1, toothIndex2, moveAmount);
        unmarkTeethCollisionAsForcedShown(jawIndex, toothIndex1, toothIndex2);
    }

    /// <summary>
    /// Performs the real move through the align stage controller with the accumulated amount.
    /// </summary>
    private void moveTeeth(int jawIndex, int toothIndex1, int toothIndex2, float amount)
    {
        jmi.stateManager.alignStageController.moveCollisionSpace(jawIndex, toothIndex1, toothIndex2, amount);
    }

    /// <summary>
    /// Returns the poses both teeth would have after a move of amount, without changing their
    /// transforms.
    /// </summary>
    private (Vector3, Quaternion, Vector3, Quaternion) simulateMoveTeeth(int jawIndex, int toothIndex1, int toothIndex2, float amount)
    {
        return jmi.stateManager.alignStageController.simulateMoveCollisionSpace(jawIndex, toothIndex1, toothIndex2, amount);
    }

    /// <summary>
    /// Convenience overload that measures the gap at the teeth's current world transforms.
    /// </summary>
    private (float, Vector3d) getPositiveCollision(ToothModel firstTooth, ToothModel secondTooth)
    {
        Vector3d modelPos = firstTooth.boundModelGO.transform.position;
        Quaterniond modelRot = firstTooth.boundModelGO.transform.rotation;
        Vector3d modelPos2 = secondTooth.boundModelGO.transform.position;
        Quaterniond modelRot2 = secondTooth.boundModelGO.transform.rotation;
        return getPositiveCollision(firstTooth, secondTooth, modelPos, modelRot, modelPos2, modelRot2);
    }

    /// <summary>
    /// Returns the gap size and a world-space midpoint. The precise path is used when its flag is
    /// on and it yields a result. The fallback maps each second-tooth lite vertex into the first
    /// tooth's local frame, R1⁻¹(R2·v + p2 − p1), and takes the nearest first-tooth lite vertex.
    /// Its result is vertex-to-vertex, so it is never smaller than the distance from that vertex to
    /// the surface. With no second-tooth vertices, minDist stays at double.MaxValue, which casts to
    /// float infinity.
    /// </summary>
    private (float, Vector3d) getPositiveCollision(ToothModel firstTooth, ToothModel secondTooth, Vector3d firstMeshPosition, Quaterniond firstMeshRotation, Vector3d secondMeshPosition, Quaterniond secondMeshRotation)
    {
        // Precise path via closest-point distance.
        if (TeldezoFeatureFlags.CollisionPreciseGaps)
        {
            var precise = getPreciseGap(firstTooth, secondTooth, firstMeshPosition, firstMeshRotation, secondMeshPosition, secondMeshRotation);
            if (precise.HasValue) return precise.Value;
        }
        // Legacy approximate path (fallback when precise fails).
        Vector3d closestPointd = new Vector3d();
        Vector3d secondagonalClosestPointd = new Vector3d();
        double minDist = double.MaxValue;
        var derotationQuaternion = firstMeshRotation.Inverse();
        foreach (var vert in secondTooth.liteDMesh.Vertices())
        {
            // to local coordinates of the main tooth
            Vector3d vertInTree = derotationQuaternion * (secondMeshRotation * vert + secondMeshPosition - firstMeshPosition);
            var tree = firstTooth.liteDTreeMesh;
            var vertInOtherMesh = firstTooth.liteDMesh.GetVertex(tree.FindNearestVertex(vertInTree, double.MaxValue));
            double dist = vertInTree.DistanceSquared(vertInOtherMesh);
            if (dist < minDist)
            {
                minDist = dist;
                closestPointd = vertInOtherMesh;
                secondagonalClosestPointd = vert;
            }
        }
        // Like the precise path, both points are mapped into world space before taking the
        // midpoint.
        return (Mathf.Sqrt((float)minDist), (firstMeshRotation * closestPointd + firstMeshPosition + secondMeshRotation * secondagonalClosestPointd + secondMeshPosition) / 2);
    }

    /// <summary>
    /// Prefers the crown DMesh + its AABB tree when enabled and available; otherwise
    /// the full DMesh and its fresh tree.
    /// </summary>
    private (DMesh3, DMeshAABBTree3) getCollisionMeshAndTree(ToothModel tooth)
    {
        if (TeldezoFeatureFlags.CollisionCrownOnly)
        {
            var tree = tooth.getCrownCollisionTree();
            if (tree != null && tooth.crownDMesh != null)
                return (tooth.crownDMesh, tree);
        }
        return (tooth.dMesh, tooth.getFreshFullTree());
    }

    /// <summary>
    /// Precise gap: for each vertex of the second tooth's lite mesh, compute the
    /// distance to the closest point on the first tooth's collision mesh; the minimum over
    /// all vertices gives the gap. Returns null when a mesh / tree is unavailable or nothing
    /// was found — caller falls back to the legacy path.
    /// </summary>
    private (float, Vector3d)? getPreciseGap(ToothModel firstTooth, ToothModel secondTooth,
        Vector3d firstMeshPosition, Quaterniond firstMeshRotation,
        Vector3d secondMeshPosition, Quaterniond secondMeshRotation)
    {
        var (firstDMesh, firstTree) = getCollisionMeshAndTree(firstTooth);
        if (firstDMesh == null || firstTree == null || secondTooth.liteDMesh == null) return null;

        var derotationQuaternion = firstMeshRotation.Inverse();
        double minDist = double.MaxValue;
        Vector3d bestProbe = Vector3d.Zero;
        Vector3d bestSurface = Vector3d.Zero;
        bool found = false;
        // Step 1: nearest-triangle search for every lite-mesh vertex.
        foreach (var probe in secondTooth.liteDMesh.Vertices())
        {
            // Transform probe into firstMesh's local frame.
            Vector3d probeInFirst = derotationQuaternion *
                (secondMeshRotation * probe + secondMeshPosition - firstMeshPosition);
            int tri = firstTree.FindNearestTriangle(probeInFirst, double.MaxValue);
            if (tri < 0) continue;
            var dp = g3.MeshQueries.TriangleDistance(firstDMesh, tri, probeInFirst);
            if (dp == null) continue;
            double d2 = dp.DistanceSquared;
            if (d2 < minDist)
            {
                minDist = d2;
                bestProbe = probe;
                bestSurface = dp.TriangleClosest;
                found = true;
            }
        }

        if (!found) return null;

        // Step 2: mid-point between the two witness points, in world space.
        Vector3d surfaceWorld = firstMeshRotation * bestSurface + firstMeshPosition;
        Vector3d probeWorld = secondMeshRotation * bestProbe + secondMeshPosition;
        Vector3d mid = (surfaceWorld + probeWorld) / 2.0;
        return ((float)System.Math.Sqrt(minDist), mid);
    }

    /// <summary>
    /// Reads both teeth's current world poses and click detectors and delegates to the private
    /// overload. collisionCenter must be in the first tooth's local frame.
    /// </summary>
    public float getCollisionSize(int firstJawIndex, int firstModelIndex, int secondJawIndex, int secondModelIndex, Vector3 collisionCenter)
    {
        Vector3d modelPos = jmi.jawComposites[firstJawIndex].teethModels[firstModelIndex].boundModelGO.transform.position;
        Quaterniond modelRot = jmi.jawComposites[firstJawIndex].teethModels[firstModelIndex].boundModelGO.transform.rotation;
        Vector3d modelPos2 = jmi.jawComposites[secondJawIndex].teethModels[secondModelIndex].boundModelGO.transform.position;
        Quaterniond modelRot2 = jmi.jawComposites[secondJawIndex].teethModels[secondModelIndex].boundModelGO.transform.rotation;
        ModelPreciseClickDetector mpcd1 = jmi.jawComposites[firstJawIndex].teethModels[firstModelIndex].boundModelGO.GetComponent<ModelPreciseClickDetector>();
        ModelPreciseClickDetector mpcd2 = jmi.jawComposites[secondJawIndex].teethModels[secondModelIndex].boundModelGO.GetComponent<ModelPreciseClickDetector>();

        return getCollisionSize(collisionCenter, modelPos, modelRot, modelPos2, modelRot2,
            mpcd1, mpcd2,
            jmi.jawComposites[firstJawIndex].teethModels[firstModelIndex],
            jmi.jawComposites[secondJawIndex].teethModels[secondModelIndex]);
    }

    /// <summary>
    /// Uses the true penetration depth when its flag is on and both teeth have meshes;
    /// otherwise the projection algorithm, falling back to the middle-plane cut.
    /// </summary>
    private float getCollisionSize(Vector3 collisionCenter, Vector3d firstMeshPosition, Quaterniond firstMeshRotation, Vector3d secondMeshPosition, Quaterniond secondMeshRotation, ModelPreciseClickDetector mpcd1, ModelPreciseClickDetector mpcd2,
        ToothModel firstTooth = null, ToothModel secondTooth = null)
    {
        if (TeldezoFeatureFlags.CollisionTruePenetration &&
            firstTooth != null && secondTooth != null &&
            firstTooth.dTreeMesh != null && secondTooth.dTreeMesh != null &&
            firstTooth.liteDMesh != null && secondTooth.liteDMesh != null)
        {
            return getTruePenetrationDepth(firstTooth, secondTooth, collisionCenter,
                firstMeshPosition, firstMeshRotation, secondMeshPosition, secondMeshRotation);
        }

        // Legacy projection algorithm.
        Vector3 up = collisionCenter;
        Ray ray1 = new Ray(up, collisionCenter.normalized);
        ray1 = new Ray(ray1.origin + ray1.direction * 100, -ray1.direction);
        var pos1 = mpcd1.getPositionByRayUntransformed(ray1, true, 100d);
        Quaterniond derotationQuaternion = firstMeshRotation.Inverse();
        Vector3d posA = secondMeshRotation.Inverse() * (firstMeshPosition - secondMeshPosition + firstMeshRotation * (Vector3d)collisionCenter);
        Ray ray2 = new Ray((Vector3)posA, ((Vector3)posA).normalized);
        var pos2 = mpcd2.getPositionByRayUntransformed(ray2, forced: true);
        if (pos1.wasHit && pos2.wasHit)
        {
            // The second hit is moved from the second tooth's local frame into the first's, so
            // both points share a frame before the distance is taken.
            Vector3d vertInTree = derotationQuaternion * (secondMeshRotation * (pos2.pos) + (secondMeshPosition - firstMeshPosition));
            lastP1 = (Vector3)(firstMeshRotation * pos1.pos + firstMeshPosition);
            lastP2 = (Vector3)(firstMeshRotation * vertInTree + firstMeshPosition);
            lastP3 = (Vector3)(firstMeshRotation * (Vector3d)collisionCenter + firstMeshPosition);
            return (float)vertInTree.Distance(pos1.pos);
        }
        else
            return getCollisionSizeByMiddlePlaneCut(collisionCenter, firstMeshPosition, firstMeshRotation, secondMeshPosition, secondMeshRotation, mpcd1, mpcd2);
    }

    /// <summary>
    /// Copies both assigned meshes and rotates and then translates each into world space; this
    /// order places rotation about the mesh origin. It intersects the two copies, trims the
    /// intersection to a slab 0.04 thick across the center, and casts a ray from each tooth origin
    /// toward the slab centroid. The size is the distance between the two points found. An empty
    /// slab returns 0.
    /// </summary>
    public float getCollisionSizeByMiddlePlaneCut(Vector3 collisionCenter, Vector3d firstMeshPosition, Quaterniond firstMeshRotation, Vector3d secondMeshPosition, Quaterniond secondMeshRotation, ModelPreciseClickDetector mpcd1, ModelPreciseClickDetector mpcd2)
    {
        DMesh3 toothMesh1 = new DMesh3(mpcd1.assignedMesh, false, true, true, true);
        DMesh3 toothMesh2 = new DMesh3(mpcd2.assignedMesh, false, true, true, true);

        MeshTransforms.Rotate(toothMesh1, (Quaternionf)firstMeshRotation);
        MeshTransforms.Rotate(toothMesh2, (Quaternionf)secondMeshRotation);

        MeshTransforms.Translate(toothMesh1, firstMeshPosition);
        MeshTransforms.Translate(toothMesh2, secondMeshPosition);
        MeshBoolean combine = new MeshBoolean()
        {
            Target = toothMesh1,
            Tool = toothMesh2
        };
        combine.Compute(MeshBoolean.boolOperation.Intersection);
        var collisionDmesh = new DMesh3(combine.Result, true, true, true, true);
        DMeshAABBTree3 tree = new DMeshAABBTree3(collisionDmesh);
        tree.Build();

        var toothMesh3 = new DMesh3(combine.Result, false, true, true, true);
        // The normal is perpendicular both to the vertical axis and to the line between the two
        // tooth origins, so the slab is an upright sheet around the center. Two cuts with opposite
        // normals at +0.02 and −0.02 along it trim away both sides.
        Vector3d normDir = Vector3d.Cross(Vector3d.AxisY, secondMeshPosition - firstMeshPosition).Normalized;
        Vector3d centerWorld = firstMeshRotation * (Vector3d)collisionCenter + firstMeshPosition;
        MeshPlaneCut cut = new MeshPlaneCut(toothMesh3, centerWorld + normDir * (0.02f), normDir);
        cut.Cut();
        cut.PlaneOrigin = centerWorld + normDir * (-0.02f);
        cut.PlaneNormal = -normDir;
        cut.Cut();
        var middlePlane = MeshMeasurements.Centroid(cut.Mesh);
        Ray someRay1 = new Ray((Vector3)firstMeshPosition, (Vector3)(middlePlane - firstMeshPosition).Normalized);
        Ray someRay2 = new Ray((Vector3)secondMeshPosition, (Vector3)(middlePlane - secondMeshPosition).Normalized);

        var posOnMesh1 = getPositionByRayUntransformed(tree, collisionDmesh, someRay1, true);
        var posOnMesh2 = getPositionByRayUntransformed(tree, collisionDmesh, someRay2, true);

        if (cut.Mesh.TriangleCount > 0)
        {
            // A ray that misses the intersection mesh falls back to the slab vertex closest to
            // that ray; getClosestPointToRay is reached only when the slab has triangles, so it
            // never sees an empty mesh.
            var closestPointToRay1 = posOnMesh1.wasHit ? posOnMesh1.pos : getClosestPointToRay(cut.Mesh, new Ray3d((Vector3d)someRay1.origin, (Vector3d)someRay1.direction, true));
            var closestPointToRay2 = posOnMesh2.wasHit ? posOnMesh2.pos : getClosestPointToRay(cut.Mesh, new Ray3d((Vector3d)someRay2.origin, (Vector3d)someRay2.direction, true));
            return (float)closestPointToRay1.Distance(closestPointToRay2);
        }
        else
            return 0;
    }

    // ============================================================
    // TRUE PENETRATION.
    // Bidirectional maximum of the one-way kernel: rays from the vertices of each
    // tooth that lie inside the other tooth, measured in mesh-local units.
    // ============================================================
    private float getTruePenetrationDepth(ToothModel firstTooth, ToothModel secondTooth,
        Vector3 collisionCenter,
        Vector3d firstMeshPosition, Quaterniond firstMeshRotation,
        Vector3d secondMeshPosition, Quaterniond secondMeshRotation)
    {
        // ---- one-way kernel: firstTooth's vertices INTO secondTooth ----
        double maxPenetration = getMaxPenetrationOfXIntoY(
            toothX: firstTooth,
            xPos: firstMeshPosition,
            xRot: firstMeshRotation,
            centerInXLocal: (Vector3d)collisionCenter,
            toothY: secondTooth,
            yPos: secondMeshPosition,
            yRot: secondMeshRotation);

        // Symmetric one-way: secondTooth's vertices INTO firstTooth.
        double maxPenetrationReverse = getMaxPenetrationOfXIntoY(
            toothX: secondTooth,
            xPos: secondMeshPosition,
            xRot: secondMeshRotation,
            // Transform collisionCenter into secondTooth's LOCAL frame:
            //   p_in_second = secondRot⁻¹ · (firstRot · p_local + firstPos − secondPos)
            centerInXLocal: secondMeshRotation.Inverse() *
                (firstMeshRotation * (Vector3d)collisionCenter + firstMeshPosition - secondMeshPosition),
            toothY: firstTooth,
            yPos: firstMeshPosition,
            yRot: firstMeshRotation);

        return (float)Math.Max(maxPenetration, maxPenetrationReverse);
    }

    /// <summary>
    /// One-way penetration kernel: every vertex of toothX's collision mesh near the collision
    /// center that lies inside toothY becomes a ray origin in toothY's local frame; returns the
    /// max ray parameter of the hits on toothY's collision mesh (hits beyond 3 are ignored).
    /// </summary>
    private double getMaxPenetrationOfXIntoY(
        ToothModel toothX, Vector3d xPos, Quaterniond xRot,
        Vector3d centerInXLocal,
        ToothModel toothY, Vector3d yPos, Quaterniond yRot)
    {
        var yRotInv = yRot.Inverse();

        // Prefilter: only vertices of X within the search radius of the collision center are used.
        var prefilterBox = new AxisAlignedBox3d(centerInXLocal, TRUE_PENETRATION_SEARCH_RADIUS);
        double maxT = 0.0;

        var (xDense, _) = getCollisionMeshAndTree(toothX);
        var (yDense, yCollisionTree) = getCollisionMeshAndTree(toothY);
        var yTree = toothY.getFreshFullTree();

        // Direction: from Y's origin toward X's origin, expressed in Y's local frame.
        Vector3d dirInYLocal = (yRotInv * (xPos - yPos));
        if (dirInYLocal.LengthSquared < 1e-9) return 0.0;
        dirInYLocal = dirInYLocal.Normalized;

        foreach (var v in xDense.Vertices())
        {
            if (!prefilterBox.Contains(v)) continue;
            // Same change of frame as elsewhere: into world with X's pose, then into Y's local
            // frame with the inverse of Y's rotation.
            Vector3d vInY = yRotInv * (xRot * v + xPos - yPos);
            if (!yTree.IsInside(vInY)) continue;
            var ray = new Ray3d(vInY, dirInYLocal);
            int hitTriId = yCollisionTree.FindNearestHitTriangle(ray, 3.0);
            if (hitTriId == DMesh3.InvalidID) continue;
            var hi = MeshQueries.TriangleIntersection(yDense, hitTriId, ray);
            if (hi == null || hi.RayParameter <= 0) continue;
            double tMm = hi.RayParameter;
            // Hard ceiling: anything beyond 3 is treated as pathological geometry.
            if (tMm > 3.0) continue;
            if (tMm > maxT) maxT = tMm;
        }

        return maxT;
    }

    /// <summary>
    /// Linear scan of all vertices that returns the one with the smallest squared distance to its
    /// closest point on the ray. First() throws on a mesh without vertices.
    /// </summary>
    private Vector3d getClosestPointToRay(DMesh3 mesh, Ray3d ray)
    {
        int minI = mesh.VertexIndices().First();
        double minDist = double.MaxValue;
        foreach (var ti in mesh.VertexIndices())
        {
            var vert = mesh.GetVertex(ti);
            var cp = ray.ClosestPoint(vert);
            var currDist = vert.DistanceSquared(cp);
            if (minDist > currDist)
            {
                minDist = currDist;
                minI = ti;
            }
        }
        return mesh.GetVertex(minI);
    }

    /// <summary>
    /// Plain mean of the loop's vertices.
    /// </summary>
    private Vector3d getAveragePointFromEdgeLoop(EdgeLoop loop)
    {
        Vector3d point = new Vector3d();
        for (int loopI = 0; loopI < loop.VertexCount; loopI++)
            point += loop.GetVertex(loopI);
        return point / loop.VertexCount;
    }

    /// <summary>
    /// After the tree finds the nearest hit triangle, the hit point comes from Unity's
    /// Plane.Raycast against the plane through that triangle's centroid along its normal. It
    /// returns the point, the triangle id, the nearest vertex id and the ray distance. A null tree,
    /// a miss, a ray parallel to the plane or pointing away from it, or a disabled component
    /// without forced all return a miss.
    /// </summary>
    private RayHitInfo getPositionByRayUntransformed(DMeshAABBTree3 treeMesh, DMesh3 mesh, Ray _ray, bool forced = false)
    {
        if (treeMesh == null || (!enabled && !forced))
            return new RayHitInfo(false, Vector3d.Zero, -1, -1, -1f);
        Ray3f ray = new Ray3f((Vector3f)_ray.origin, (Vector3f)_ray.direction, true);
        int closestTri = treeMesh.FindNearestHitTriangle(ray);
        if (closestTri == -1)
        {
            return new RayHitInfo(false, Vector3d.Zero, -1, -1, -1f);
        }
        var tri = mesh.GetTriCentroid(closestTri);
        var tNormal = mesh.GetTriNormal(closestTri);
        var plane = new Plane((Vector3)tNormal, (Vector3)tri);
        float rayEnter = 0;
        if (plane.Raycast(_ray, out rayEnter))
        {
            var hitPoint = _ray.GetPoint(rayEnter);
            var closestVert = treeMesh.FindNearestVertex((Vector3d)hitPoint);
            return new RayHitInfo(true, (Vector3d)hitPoint, closestTri, closestVert, rayEnter);
        }
        return new RayHitInfo(false, Vector3d.Zero, -1, -1, -1f);
    }

    /// <summary>
    /// Convenience overload that tests the two teeth at their current world transforms.
    /// </summary>
    public DMeshAABBTree3.IntersectionsQueryResult areModelsColliding(int firstJawIndex, int firstModelIndex, int secondJawIndex, int secondModelIndex)
    {
        Vector3d modelPos = jmi.jawComposites[firstJawIndex].teethModels[firstModelIndex].boundModelGO.transform.position;
        Quaterniond modelRot = jmi.jawComposites[firstJawIndex].teethModels[firstModelIndex].boundModelGO.transform.rotation;

        Vector3d modelPos2 = jmi.jawComposites[secondJawIndex].teethModels[secondModelIndex].boundModelGO.transform.position;
        Quaterniond modelRot2 = jmi.jawComposites[secondJawIndex].teethModels[secondModelIndex].boundModelGO.transform.rotation;
        return areModelsColliding(firstJawIndex, firstModelIndex, secondJawIndex, secondModelIndex, modelPos, modelRot, modelPos2, modelRot2);
    }

    /// <summary>
    /// Crown trees are used only when both teeth have one, so both sides always come from the same
    /// kind of mesh. The lambda maps each second-tree vertex into the first tooth's local frame, so
    /// the result segments are in that frame. For example, with identity rotations, p1 = (0,0,0)
    /// and p2 = (10,0,0), a second vertex at (−9,0,0) maps to (1,0,0).
    /// </summary>
    public DMeshAABBTree3.IntersectionsQueryResult areModelsColliding(int firstJawIndex, int firstModelIndex, int secondJawIndex, int secondModelIndex,
        Vector3d firstMeshPosition, Quaterniond firstMeshRotation, Vector3d secondMeshPosition, Quaterniond secondMeshRotation)
    {
        var firstTooth = jmi.jawComposites[firstJawIndex].teethModels[firstModelIndex];
        var secondTooth = jmi.jawComposites[secondJawIndex].teethModels[secondModelIndex];
        // Prefer crown-only trees when both are available; otherwise full-mesh trees.
        var tree = firstTooth.getFreshFullTree();
        var tree2 = secondTooth.getFreshFullTree();
        if (TeldezoFeatureFlags.CollisionCrownOnly)
        {
            var crownTreeA = firstTooth.getCrownCollisionTree();
            var crownTreeB = secondTooth.getCrownCollisionTree();
            if (crownTreeA != null && crownTreeB != null)
            {
                tree = crownTreeA;
                tree2 = crownTreeB;
            }
        }
        Quaterniond fmDerotation = firstMeshRotation.Inverse();
        return tree.FindAllIntersections(tree2,
            vec => fmDerotation * ((secondMeshRotation) * vec
            + (secondMeshPosition - firstMeshPosition)));
    }

    /// <summary>
    /// Allocates the grid from the current jaw and tooth counts with every entry NOT_CHECKED, so
    /// the next Updates recheck everything. It must run again whenever those counts change, since
    /// every index into the grid assumes they match.
    /// </summary>
    public void rebuildCalculatedTeethArray()
    {
        calculatedTeeth = new ToothCollisionStatus[jmi.jawComposites.Count][];
        for (int ji = 0; ji < calculatedTeeth.Length; ji++)
        {
            calculatedTeeth[ji] = new ToothCollisionStatus[jmi.jawComposites[ji].teethModels.Count];
            for (int ti = 0; ti < calculatedTeeth[ji].Length; ti++)
                calculatedTeeth[ji][ti] = ToothCollisionStatus.NOT_CHECKED;
        }
    }

    /// <summary>
    /// Returns false when the workspace app info is read-only; the value is passed to the
    /// visualizer for every marker and toggle it creates.
    /// </summary>
    private bool hasMetLicense()
    {
        return !workspaceLoader.getIosAppInfo().isReadOnly;
    }

    /// <summary>
    /// Keyed by ToothModel reference and filled lazily by boundingRadiusOf.
    /// </summary>
    private readonly Dictionary<ToothModel, float> boundingRadiusCache = new Dictionary<ToothModel, float>();

    /// <summary>
    /// A value type with default field-wise equality, so keys made from the same indices match.
    /// (A,B) and (B,A) are different keys, which is why the lookups above search both orders.
    /// </summary>
    private struct ToothIdentification
    {
        public int jawIndex;
        public int toothIndex;

        public ToothIdentification(int jawIndex, int toothIndex)
        {
            this.jawIndex = jawIndex;
            this.toothIndex = toothIndex;
        }
    }

    /// <summary>
    /// a is always the lexicographically lower (jaw, tooth) of the pair. sizeMm is the overlap size
    /// for type 0, the gap size for type 1, and 0 for type 2.
    /// </summary>
    public struct BakedToothCollision
    {
        public int aJaw;
        public int aTooth;
        public int bJaw;
        public int bTooth;
        public int type;
        public float sizeMm;
    }

    /// <summary>
    /// Only NOT_CHECKED marks a tooth as waiting; checkToothByFastCheck sets NOT_COLLIDING or
    /// FAST_COMPUTED.
    /// </summary>
    private enum ToothCollisionStatus
    {
        NOT_CHECKED = 0,
        NOT_COLLIDING = 1,
        FAST_COMPUTED = 2,
        FULL_COMPUTED = 3,
    }
}
