/*
 * Maintains one tooth's closed outline on a mesh graph. A detection call on the model graph turns
 * a list of control vertices into a ring of vertices, which is then smoothed, projected back onto
 * the mesh surface and optionally re-snapped so the cut path follows the displayed tube. Detection
 * runs on a background worker guarded by outlineThreadLock and outlineWorkerActive. Requests that
 * arrive while it runs set volatile flags that make the worker repeat rather than start a second
 * thread, and the readiness flags are set only when the worker leaves. Other methods reduce or
 * re-snap control points, close gaps, prune repeats, pick a flow region, draw the curve, and
 * persist it under keys built from the jaw and outline indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using g3;
using UnityEngine;

/**
 * trida reprezentujici objekt s kontrolnimi body a odvozenou outline krivkou,
 * ktera obepina mesh
 * */
public class ToothOutline : IWorkspaceLoadable
{
    public static int HEIGHT_DISTANCE_COUNT = 6;

    /// <summary>
    /// Creates the worker thread without starting it; startComputeOutline starts it later.
    /// updateAxisVectors runs last, so longAxisVector is recomputed from startupRotation and the
    /// longAxis argument is overwritten.
    /// </summary>
    public ToothOutline(string name, Vector3 centerPoint, Vector3 longAxis, Quaternion startupRotation, ModelHandler mh, GameObject outlineControlGO, int jawIndex, int outlineIndex)
    {
        this.name = name;
        this.centerPoint = centerPoint;
        longAxisVector = longAxis;
        this.mh = mh;
        this.outlineControlGO = outlineControlGO;
        this.startupRotation = startupRotation;

        this.jawIndex = jawIndex;
        this.outlineIndex = outlineIndex;

        outlineComputeThread = new Thread(computeOutline);

        updateAxisVectors();
    }

    /// <summary>
    /// Saved part of an overlap with another outline: that outline's index, the vertices inside the
    /// overlap, and triangles stored as integer lists. Save reads entries 0 to 2 of every triangle,
    /// and load builds each one with exactly three.
    /// </summary>
    public class ToothOutlineOverlapRange
    {
        public int secondOutlineIndex = 0;
        public List<Vrtx> vrtxesInThisRange = new List<Vrtx>();
        public List<List<int>> builtTriangles = new List<List<int>>();

        private string getVisDataName(string prepend, int overlapIndex, string append)
        {
            // Example: prepend "P", overlapIndex 1 and append "SecondOutlineIndex" give
            // "POverlapRange:1/SecondOutlineIndex".
            return prepend + "OverlapRange:" + overlapIndex.ToString() + '/' + append;
        }

        public void saveDataToStream(VisFileWriter vfw, ModelGraph mg, int overlapIndex, string outlineName)
        {
            vfw.write(secondOutlineIndex, getVisDataName(outlineName, overlapIndex, ToothOutlineVisKeys.SecondOutlineIndex));
            vfw.writeByIds(vrtxesInThisRange ?? new List<Vrtx>(), getVisDataName(outlineName, overlapIndex, ToothOutlineVisKeys.VrtxesInThisRange));
            // The triangle count is written before the triangles so that loadDataFromStream knows
            // how many triplets to read.
            vfw.write(builtTriangles.Count, getVisDataName(outlineName, overlapIndex, ToothOutlineVisKeys.BuiltTrianglesCount));

            // Each triangle becomes three int entries, keyed by triangle index and corner 0 to 2.
            for (int i = 0; i < builtTriangles.Count; i++)
            {
                vfw.write(builtTriangles[i][0], getVisDataName(outlineName, overlapIndex, "BuildTriangle:" + i.ToString() + '/' + "0"));
                vfw.write(builtTriangles[i][1], getVisDataName(outlineName, overlapIndex, "BuildTriangle:" + i.ToString() + '/' + "1"));
                vfw.write(builtTriangles[i][2], getVisDataName(outlineName, overlapIndex, "BuildTriangle:" + i.ToString() + '/' + "2"));
            }
        }

        public void loadDataFromStream(VisFileReader vfr, ModelGraph mg, int overlapIndex, string outlineName)
        {
            secondOutlineIndex = vfr.readInt(getVisDataName(outlineName, overlapIndex, ToothOutlineVisKeys.SecondOutlineIndex));
            // Vertices are resolved by id against the passed graph's vertex list.
            vrtxesInThisRange = vfr.readListVrtxByIds(mg.vertices, getVisDataName(outlineName, overlapIndex, ToothOutlineVisKeys.VrtxesInThisRange));

            int builtTrianglesCount = vfr.readInt(getVisDataName(outlineName, overlapIndex, ToothOutlineVisKeys.BuiltTrianglesCount));
            // Appends to builtTriangles, so loading into an instance that already holds triangles
            // keeps the earlier ones.
            for (int i = 0; i < builtTrianglesCount; i++)
            {
                List<int> builtTriangle = new List<int>();
                builtTriangle.Add(vfr.readInt(getVisDataName(outlineName, overlapIndex, "BuildTriangle:" + i.ToString() + '/' + "0")));
                builtTriangle.Add(vfr.readInt(getVisDataName(outlineName, overlapIndex, "BuildTriangle:" + i.ToString() + '/' + "1")));
                builtTriangle.Add(vfr.readInt(getVisDataName(outlineName, overlapIndex, "BuildTriangle:" + i.ToString() + '/' + "2")));
                builtTriangles.Add(builtTriangle);
            }
        }
    }

    /// <summary>
    /// drawOutlineLines uses these as the tube radius; the larger one applies to a selected outline
    /// when the highlight flag is on.
    /// </summary>
    public const float NORMAL_LINE_RADIUS = 0.3f;
    public const float SELECTED_LINE_RADIUS = 0.45f;
    private const int SPIKE_SMOOTH_PASSES = 3;
    private const double SPIKE_SMOOTH_W = 0.6;

    public string name;
    public Vector3 centerPoint;
    public Vector3 longAxisVector;
    public Vector3 upVector = Vector3.up;
    public Quaternion startupRotation;
    public ModelHandler mh;
    public GameObject outlineControlGO;
    private Thread outlineComputeThread;
    // Guards the hand-over between a finishing worker and a new request.
    private readonly object outlineThreadLock = new object();
    /// <summary>
    /// True from the moment a worker starts, or a blocking run begins, until releaseOutlineWorker
    /// runs. In this class it is read and written only under outlineThreadLock.
    /// </summary>
    private bool outlineWorkerActive = false;
    public List<Vrtx> outline;
    /// <summary>
    /// Surface-projected float positions of the smoothed curve, with the same count as outline at
    /// the moment they are built. Each compute pass first resets them to null, so drawing falls
    /// back to raw vertex positions meanwhile.
    /// </summary>
    public Vector3[] smoothedOutlinePositions;
    public List<Vrtx> controlPoints = new List<Vrtx>();
    public List<GameObject> outlineObjects = new List<GameObject>();
    public List<ToothOutlineOverlapRange> overlapRanges = new List<ToothOutlineOverlapRange>();
    /// <summary>
    /// These flags are set together by releaseOutlineWorker or by the blocking control-point path;
    /// recomputeOutline clears outlineReady.
    /// </summary>
    public bool isOutlineThreadRunning = false;
    public bool outlineReady = false;
    public bool outlineDrawn = false;
    // Debug lines are drawn and cleared in drawOutlineLines().
    public List<(Vector3 start, Vector3 end, int group)> debugPositions = new List<(Vector3, Vector3, int)>();
    /// <summary>
    /// Restart makes the detection loop in computeOutlineFromControlPoints run again and is passed
    /// by ref to the detection call. Abort ends that loop. Recreate makes the worker loop run one
    /// more whole pass.
    /// </summary>
    internal volatile bool outlineRestartRequested = false;
    internal volatile bool outlineAbortRequested = false;
    internal volatile bool outlineRecreateRequested = false;
    public Dictionary<int, int> expansionVertexOwner;
    public int outlineIndex = -1;
    public int jawIndex = -1;
    public int expansionToothIndex = -1;
    public bool isSelected = false;

    // Pohled na uzemi zubu pro detekci krivky; pokud null nebo nepouzitelny, pouzije se puvodni 3D Dijkstra.
    public ToothTerritory.View territoryView = null;

    /// <summary>
    /// Control point ids whose adjoining outline segments applyTautTensionToLockedSegments pulls
    /// toward a straight chord: weight 0.3 for locked ids, 0.2 for dragged ones.
    /// </summary>
    public System.Collections.Generic.HashSet<int> tautLockedVertexIds = new System.Collections.Generic.HashSet<int>();
    public System.Collections.Generic.HashSet<int> tautDraggedVertexIds = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// Passed unchanged to the territory-based detection.
    /// </summary>
    public System.Collections.Generic.HashSet<int> territoryExemptIds;
    public bool wasRetainerCut = false;

    private string getVisDataName(string append)
    {
        // Example: jawIndex 0, outlineIndex 3 and append "Name" give "ToothOutline:0,3/Name".
        return "ToothOutline:" + jawIndex.ToString() + ',' + outlineIndex.ToString() + '/' + append;
    }

    /// <summary>
    /// Key suffixes appended to the per-outline prefix. Save and load must use the same ones.
    /// </summary>
    private static class ToothOutlineVisKeys
    {
        public const string Name = "Name";
        public const string CenterPoint = "CenterPoint";
        public const string LongAxisVector = "LongAxisVector";
        public const string OutlinePoints = "OutlinePoints";
        public const string ControlPoints = "ControlPoints";
        public const string OverlapRangesCount = "OverlapRangesCount";
        public const string OverlapRange = "OverlapRange";
        public const string StartupRotation = "StartupRotation";
        public const string SecondOutlineIndex = "SecondOutlineIndex";
        public const string VrtxesInThisRange = "VrtxesInThisRange";
        public const string BuiltTrianglesCount = "BuiltTrianglesCount";
    }

    /// <summary>
    /// Writes vertex lists by id, with null lists written as empty. Then each overlap range is
    /// written under the prefix ending in "OverlapRange", and the rotation comes last.
    /// </summary>
    public void saveDataToStream(VisFileWriter vfw)
    {
        vfw.write(name, getVisDataName(ToothOutlineVisKeys.Name));
        vfw.write(centerPoint, getVisDataName(ToothOutlineVisKeys.CenterPoint));
        vfw.write(longAxisVector, getVisDataName(ToothOutlineVisKeys.LongAxisVector));
        vfw.writeByIds(outline ?? new List<Vrtx>(), getVisDataName(ToothOutlineVisKeys.OutlinePoints));
        vfw.writeByIds(controlPoints ?? new List<Vrtx>(), getVisDataName(ToothOutlineVisKeys.ControlPoints));
        vfw.write(overlapRanges.Count, getVisDataName(ToothOutlineVisKeys.OverlapRangesCount));

        for (int overlapIndex = 0; overlapIndex < overlapRanges.Count; overlapIndex++)
        {
            // The range index goes into every nested key, so entries of different ranges don't
            // collide.
            overlapRanges[overlapIndex].saveDataToStream(vfw, mh.peekModelGraph, overlapIndex, getVisDataName(ToothOutlineVisKeys.OverlapRange));
        }

        vfw.write(startupRotation, getVisDataName(ToothOutlineVisKeys.StartupRotation));
    }

    public void saveStructureToStream(VisFileWriter vfw)
    {
        // No structure data to save for ToothOutline.
    }

    /// <summary>
    /// Reads back what saveDataToStream writes. Vertex ids are resolved against mh.modelGraph, so
    /// that graph's vertices must already be present.
    /// </summary>
    public void loadDataFromStream(VisFileReader vfr)
    {
        name = vfr.readString(getVisDataName(ToothOutlineVisKeys.Name));
        centerPoint = vfr.readVector3(getVisDataName(ToothOutlineVisKeys.CenterPoint));
        longAxisVector = vfr.readVector3(getVisDataName(ToothOutlineVisKeys.LongAxisVector));
        outline = vfr.readListVrtxByIds(mh.modelGraph.vertices, getVisDataName(ToothOutlineVisKeys.OutlinePoints));
        controlPoints = vfr.readListVrtxByIds(mh.modelGraph.vertices, getVisDataName(ToothOutlineVisKeys.ControlPoints));

        int overlapRangesCount = vfr.readInt(getVisDataName(ToothOutlineVisKeys.OverlapRangesCount));
        // Ranges are appended to overlapRanges without clearing it first.
        for (int i = 0; i < overlapRangesCount; i++)
        {
            ToothOutlineOverlapRange overlapRange = new ToothOutlineOverlapRange();
            overlapRange.loadDataFromStream(vfr, mh.modelGraph, i, getVisDataName(ToothOutlineVisKeys.OverlapRange));
            overlapRanges.Add(overlapRange);
        }

        startupRotation = vfr.readQuaternion(getVisDataName(ToothOutlineVisKeys.StartupRotation));
        // Recomputes longAxisVector and upVector from the loaded rotation, which replaces the
        // longAxisVector read just above.
        updateAxisVectors();
        // Marks the outline usable without running detection. smoothedOutlinePositions is left as
        // it was, so drawing uses it or raw vertex positions until a recompute.
        outlineReady = true;
        isOutlineThreadRunning = false;
    }

    public void loadStructureFromStream(VisFileReader vfr)
    {
        // No structure data to load for ToothOutline.
    }

    public void prepareSync()
    {
    }

    public void finishLoadingAsync()
    {
    }

    internal void stopComputeOutline()
    {
    }

    /// <summary>
    /// Worker body for full passes. Each pass runs detection and smoothing, then removes
    /// consecutive repeated vertices, and passes repeat while finishOutlineWorker reports a queued
    /// recreate request.
    /// </summary>
    private void computeOutline()
    {
        isOutlineThreadRunning = true;
        smoothedOutlinePositions = null;
        // finished tells the finally block whether finishOutlineWorker has already released the
        // worker, so the release happens once either way.
        bool finished = false;

        // Jakakoli neosetrena vyjimka v detekci se zaloguje a UI jede dal.
        try
        {
            do
            {
                // Cleared before the pass, so only requests made during this pass force another
                // loop.
                outlineRecreateRequested = false;
                computeOutlineFromControlPoints();
                removeDuplicitiesInOutline();
            }
            while (!(finished = finishOutlineWorker()));
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[outline] výpočet křivky selhal (křivka zůstává z minulých pozic): " + ex);
        }
        finally
        {
            // After an exception the finally block still sets readiness, so callers waiting on
            // outlineReady never hang. The outline then keeps whatever the failed pass left.
            if (!finished)
                releaseOutlineWorker();
        }
    }

    /// <summary>
    /// Runs detection from controlPoints into outline. For more than three vertices it then builds
    /// smoothedOutlinePositions: an optional taut pull, 40 smoothing passes with control points
    /// pinned, optional uniform resampling, and projection onto the nearest mesh triangle.
    /// </summary>
    private void computeOutlineFromControlPoints()
    {
        isOutlineThreadRunning = true;
        smoothedOutlinePositions = null;
        // Detection repeats while a restart request arrived during it, unless clear() has set the
        // abort flag.
        do
        {
            outlineRestartRequested = false;
            // The territory-based detection is used only when its feature flag is on and a usable
            // territory view exists; otherwise the 3D path detection runs.
            if (TeldezoFeatureFlags.OutlineTerritoryFromBalls
                && territoryView != null && territoryView.isUsable)
            {
                outline = mh.modelGraph.detectOutlineByControlPointsTerritory(controlPoints, ref outlineRestartRequested, territoryView, territoryExemptIds, "zub " + name);
            }
            else
            {
                // Vypnuto nebo nedostupné — původní 3D Dijkstra.
                outline = mh.modelGraph.detectOutlineByControlPoints(controlPoints, ref outlineRestartRequested);
            }
        }
        while (outlineRestartRequested && !outlineAbortRequested);

        logTerritoryDiagnostics();

        // Four or more vertices are required; a smaller result leaves smoothedOutlinePositions
        // null.
        if (outline != null && outline.Count > 3)
        {
            int n = outline.Count;

            g3.Vector3d[] fp = new g3.Vector3d[n];
            for (int i = 0; i < n; ++i) fp[i] = outline[i].position;

            // The taut pull acts on the raw vertex positions, before any smoothing.
            if (TeldezoFeatureFlags.OutlineTautEditing) applyTautTensionToLockedSegments(fp);

            // Kontrolni body drzi svou pozici behem vyhlazovani.
            System.Collections.Generic.HashSet<int> lockedPos = null;
            // lockedPos holds outline indices rather than vertex ids, because the smoothing loop
            // works by index. Every occurrence of a control vertex in the outline is pinned.
            if (TeldezoFeatureFlags.OutlineTautEditing && controlPoints != null)
            {
                var controlIds = new System.Collections.Generic.HashSet<int>();
                foreach (Vrtx c in controlPoints) if (c != null) controlIds.Add(c.id);
                lockedPos = new System.Collections.Generic.HashSet<int>();
                for (int i = 0; i < n; ++i)
                    if (controlIds.Contains(outline[i].id))
                        lockedPos.Add(i);
            }

            // Each pass replaces a point with 0.4 of itself plus 0.3 of each ring neighbour,
            // wrapping around the closed curve. Example: neighbours at x=0 and x=2 and the point
            // at x=4 give 1.6+0.6=2.2. Writing into next makes every point use the previous pass's
            // values.
            for (int it = 0; it < 40; ++it)
            {
                g3.Vector3d[] next = new g3.Vector3d[n];
                for (int i = 0; i < n; ++i)
                {
                    if (lockedPos != null && lockedPos.Contains(i))
                    {
                        next[i] = fp[i];
                        continue;
                    }
                    g3.Vector3d prev = fp[(i - 1 + n) % n];
                    g3.Vector3d cur = fp[i];
                    g3.Vector3d nxt = fp[(i + 1) % n];
                    next[i] = cur * 0.4 + (prev + nxt) * 0.3;
                }
                fp = next;
            }

            // Resampling keeps the count at n, so the indexes below stay valid. It also moves the
            // pinned control positions along the curve.
            if (TeldezoFeatureFlags.OutlineTautEditing) fp = resampleClosedCurveUniform(fp);

            // Without the spatial tree, projection is skipped and the smoothed points are used
            // unprojected.
            if(mh.modelGraph.treeMesh != null)
            {
                for (int i = 0; i < n; ++i)
                {
                    // treeMesh supplies the nearest triangle index, and the closest point on that
                    // triangle of mh.dMesh becomes the new position.
                    int tri = mh.modelGraph.treeMesh.FindNearestTriangle(fp[i], double.MaxValue);
                    if (tri >= 0)
                    {
                        var res = MeshQueries.TriangleDistance(mh.dMesh, tri, fp[i]);
                        fp[i] = res.TriangleClosest;
                    }
                }
            }


            smoothedOutlinePositions = new Vector3[n];
            for (int i = 0; i < n; ++i)
                smoothedOutlinePositions[i] = new Vector3((float)fp[i].x, (float)fp[i].y, (float)fp[i].z);
        }

        // Runs even when no smoothed positions were built; in that case
        // snapOutlineToDisplayedCurve returns at once.
        if (TeldezoFeatureFlags.SegmentCutFollowsDisplayedCurve)
            snapOutlineToDisplayedCurve();

        // Readiness is set by the caller once its whole pass is done.
    }
 
    /// <summary>
    /// Under the lock, this either queues one more full pass on the running worker or starts a new
    /// thread. Because the check and the set share the lock with finishOutlineWorker, a request
    /// can't fall between the worker's last check and its release.
    /// </summary>
    public void recreateOutlineFromToothPoints()
    {
        lock (outlineThreadLock)
        {
            if (outlineWorkerActive)
            {
                outlineRecreateRequested = true;
            }
            else
            {
                outlineWorkerActive = true;
                outlineComputeThread = new Thread(computeOutline);
                outlineComputeThread.Start();
            }
        }
    }

    /// <summary>
    /// Starts only the thread created by the constructor, and only once. Later calls do nothing, as
    /// do calls after recreate has replaced the thread with an already started one.
    /// </summary>
    public void startComputeOutline()
    {
        if(outlineComputeThread.ThreadState == ThreadState.Unstarted)
        {
            lock (outlineThreadLock) outlineWorkerActive = true;
            outlineComputeThread.Start();
        }
    }

    public void startComputeOutlineBlocking()
    {
        // Runs on the caller's thread, including the recreate loop; marked active so that a
        // request meanwhile queues one more pass instead of starting a second thread.
        lock (outlineThreadLock) outlineWorkerActive = true;
        computeOutline();
    }

    /// <summary>
    /// Runs detection and smoothing on the caller's thread, without the worker lock or duplicate
    /// removal, then marks the outline ready.
    /// </summary>
    public void startComputeOutlineFromControlPointsBlocking()
    {
        computeOutlineFromControlPoints();
        outlineReady = true;
        isOutlineThreadRunning = false;
    }

    /// <summary>
    /// Picks 12 control points at evenly spaced outline indices; for 100 vertices these are 0, 8,
    /// 16, 25, 33, 41, 50, 58, 66, 75, 83, 91. outline must not be empty, and with fewer than 12
    /// vertices some are picked twice.
    /// </summary>
    public void makeOutlineControlPointsEvenlyDistributed()
    {
        int count = 12;
        controlPoints.Clear();

        for (int i = 0; i < count; ++i)
        {
            int index = Mathf.FloorToInt(outline.Count / (float)count * i);
            controlPoints.Add(outline[index]);
        }
    }

    // Prichyti reznou cestu (outline) na zobrazenou vyhlazenou krivku; mezery mezi body premosti.
    public void snapOutlineToDisplayedCurve()
    {
        // Needs at least four smoothed positions and a graph; otherwise outline stays as it is.
        if (smoothedOutlinePositions == null || smoothedOutlinePositions.Length < 4) return;
        if (mh == null || mh.modelGraph == null || outline == null) return;

        var mg = mh.modelGraph;
        var v2 = new List<Vrtx>(smoothedOutlinePositions.Length);
        // Each smoothed point maps to its nearest graph vertex, and consecutive hits on the same
        // vertex collapse to one.
        for (int i = 0; i < smoothedOutlinePositions.Length; ++i)
        {
            var p = smoothedOutlinePositions[i];
            var v = mg.getNearestToPointFast(new g3.Vector3d(p.x, p.y, p.z));
            if (v == null) continue;
            if (v2.Count == 0 || v2[v2.Count - 1].id != v.id) v2.Add(v);
        }
        while (v2.Count > 1 && v2[v2.Count - 1].id == v2[0].id) v2.RemoveAt(v2.Count - 1);
        // Trailing copies of the first vertex have been dropped at this point. Fewer than four
        // distinct snaps leave outline unchanged.
        if (v2.Count < 4)
        {
            UnityEngine.Debug.LogWarning("[ToothOutline] snapOutlineToDisplayedCurve: degenerovaný snap (" + v2.Count + " vrcholů) — ponechávám původní outline");
            return;
        }

        // Builds the new cut path: each snap vertex, followed by a graph bridge to the next one
        // whenever the two aren't neighbours. The wrap from the last vertex back to the first is
        // bridged too.
        var prod = new List<Vrtx>(v2.Count * 2);
        int bridged = 0;
        for (int i = 0; i < v2.Count; ++i)
        {
            Vrtx A = v2[i];
            Vrtx B = v2[(i + 1) % v2.Count];
            prod.Add(A);
            if (A.id != B.id && !A.next.Contains(B))
            {
                var bridge = mg.findShortBridge(A, B, 2000);
                if (bridge == null)
                {
                    // Bez mostu se outline nestavi — radeji ponechame puvodni Dijkstra outline.
                    UnityEngine.Debug.LogWarning("[ToothOutline] snapOutlineToDisplayedCurve: most " + A.id + "→" + B.id
                        + " selhal — ponechávám původní Dijkstra outline");
                    // A single failed bridge aborts the whole snap before outline is assigned, so
                    // this method stores no partial path.
                    return;
                }
                bridged += bridge.Count;
                prod.AddRange(bridge);
            }
        }
        outline = prod;
        // Collapses any consecutive repeated vertices produced where snap vertices and bridges
        // join.
        removeDuplicitiesInOutline();
        UnityEngine.Debug.Log("[ToothOutline] řezná cesta přichycena k zobrazené křivce: " + v2.Count + " snap bodů, +" + bridged + " můstkových vrcholů, outline=" + outline.Count);
    }

    // Rovnomerne prevzorkovani uzavrene krivky podle delky oblouku na stejny pocet bodu.
    public static g3.Vector3d[] resampleClosedCurveUniform(g3.Vector3d[] pts)
    {
        // Returns pts itself for fewer than four points or a near-zero length; otherwise returns a
        // new array with the same count.
        int n = pts.Length;
        if (n < 4) return pts;
        var cum = new double[n + 1];
        // cum[i] is the arc length up to point i; cum[n] also includes the closing segment back to
        // pts[0].
        for (int i = 0; i < n; ++i) cum[i + 1] = cum[i] + (pts[i]).Distance(pts[(i + 1) % n]);
        double total = cum[n];
        if (total < 1e-9) return pts;
        var ret = new g3.Vector3d[n];
        int seg = 0;
        // Output k sits at arc length total*k/n, interpolated within its segment. Example: segment
        // lengths 1,3,1,3 give cum 0,1,4,5,8, and output 1 at target 2 lies a third of the way
        // from pts[1] to pts[2].
        for (int k = 0; k < n; ++k)
        {
            double target = total * k / n;
            while (seg < n - 1 && cum[seg + 1] < target) seg++;
            double denom = cum[seg + 1] - cum[seg];
            // A zero-length segment yields its start point, which avoids dividing by zero.
            double p = denom > 1e-12 ? (target - cum[seg]) / denom : 0.0;
            ret[k] = pts[seg] * (1.0 - p) + pts[(seg + 1) % n] * p;
        }
        return ret;
    }

    // Useky mezi kontrolnimi body, z nichz aspon jeden je pripnuty nebo odtazeny, se pritahnou
    // k primce mezi temito kotvami.
    private void applyTautTensionToLockedSegments(g3.Vector3d[] fp)
    {
        // Does nothing unless some id is locked or dragged, there are at least three control
        // points, and positions align with outline by index.
        var lockedIds = tautLockedVertexIds;
        var dragged = tautDraggedVertexIds;
        bool hasLocked = lockedIds != null && lockedIds.Count > 0;
        bool hasDragged = dragged != null && dragged.Count > 0;
        if (!hasLocked && !hasDragged) return;
        if (controlPoints == null || controlPoints.Count < 3 || outline == null) return;
        int n = fp.Length;
        if (outline.Count != n) return;

        // kotvy na outline — indexy kontrolnich bodu
        var controlIds = new System.Collections.Generic.HashSet<int>();
        foreach (Vrtx c in controlPoints) if (c != null) controlIds.Add(c.id);
        var anchors = new System.Collections.Generic.List<int>();
        // Anchors are the outline indices of control vertices, in curve order, with immediate
        // repeats of the same vertex skipped.
        for (int i = 0; i < n; ++i) if (controlIds.Contains(outline[i].id)) { if (anchors.Count == 0 || outline[anchors[anchors.Count - 1]].id != outline[i].id) anchors.Add(i); }
        if (anchors.Count < 2) return;

        for (int k = 0; k < anchors.Count; ++k)
        {
            int ia = anchors[k];
            int ib = anchors[(k + 1) % anchors.Count];
            // A segment is processed if either end anchor is locked or dragged. Locked takes
            // precedence and uses the stronger weight 0.3.
            bool locked = hasLocked && (lockedIds.Contains(outline[ia].id) || lockedIds.Contains(outline[ib].id));
            bool pulled = hasDragged && (dragged.Contains(outline[ia].id) || dragged.Contains(outline[ib].id));
            if (!locked && !pulled) continue;
            double protectT = locked ? 0.3 : 0.2;
            // cnt counts forward steps from ia to ib around the ring; for example n=20, ia=18,
            // ib=3 gives 5. Below 2 there is no interior point to move.
            int cnt = ((ib - ia) % n + n) % n;
            if (cnt < 2) continue;
            var cumS = new double[cnt + 1];
            for (int j = 0; j < cnt; ++j)
            {
                int fi = (ia + j) % n, ti = (ia + j + 1) % n;
                cumS[j + 1] = cumS[j] + fp[fi].Distance(fp[ti]);
            }
            double totalS = cumS[cnt];
            if (totalS < 1e-9) continue;

            // lerp-etalon: kotvy A→B lerpuje jejich pozice.
            var A = fp[ia]; var B = fp[ib];
            // Each interior point moves protectT of the way toward the point at the same
            // arc-length fraction on the straight chord from A to B. With protectT 0.3, a point at
            // fraction 0.5 moves 30 percent toward the chord midpoint. The anchors themselves
            // don't move.
            for (int j = 1; j < cnt; ++j)
            {
                int fi = (ia + j) % n;
                double s = cumS[j] / totalS;
                var lerpPos = A * (1.0 - s) + B * s;
                fp[fi] = fp[fi] * (1.0 - protectT) + lerpPos * protectT;
            }
        }
    }

    /// <summary>
    /// Smooths outline with weights 0.5 and 0.25 and projects it onto the mesh, storing
    /// smoothedOutlinePositions. It then replaces each outline vertex with the graph vertex nearest
    /// its smoothed point, so the outline itself moves.
    /// </summary>
    public void smoothOutlineAndSnap(int passes = 15)
    {
        // With fewer than five vertices nothing changes.
        if (outline == null || outline.Count < 5) return;
        int n = outline.Count;

        g3.Vector3d[] fp = new g3.Vector3d[n];
        for (int i = 0; i < n; ++i) fp[i] = outline[i].position;

        for (int it = 0; it < passes; ++it)
        {
            g3.Vector3d[] next = new g3.Vector3d[n];
            for (int i = 0; i < n; ++i)
            {
                g3.Vector3d prev = fp[(i - 1 + n) % n];
                g3.Vector3d cur = fp[i];
                g3.Vector3d nxt = fp[(i + 1) % n];
                next[i] = cur * 0.5 + (prev + nxt) * 0.25;
            }
            fp = next;
        }

        if (mh != null && mh.modelGraph != null && mh.modelGraph.treeMesh != null)
        {
            for (int i = 0; i < n; ++i)
            {
                int tri = mh.modelGraph.treeMesh.FindNearestTriangle(fp[i], double.MaxValue);
                if (tri >= 0)
                {
                    var res = MeshQueries.TriangleDistance(mh.dMesh, tri, fp[i]);
                    fp[i] = res.TriangleClosest;
                }
            }
        }

        smoothedOutlinePositions = new Vector3[n];
        for (int i = 0; i < n; ++i)
            smoothedOutlinePositions[i] = new Vector3((float)fp[i].x, (float)fp[i].y, (float)fp[i].z);

        // Replacement is by index, so outline and smoothedOutlinePositions stay aligned until
        // repeats are removed below; after that their counts can differ.
        if (mh != null && mh.modelGraph != null)
        {
            for (int i = 0; i < n; ++i)
            {
                Vrtx nearest = mh.modelGraph.getNearestToPoint(fp[i], null);
                if (nearest != null) outline[i] = nearest;
            }
        }

        removeDuplicitiesInOutline();
    }

    /// <summary>
    /// Spawns one copy of the template per outline vertex, with the hue stepping from 0 toward 1
    /// along the list so the start and direction are visible. The copies are tracked in
    /// outlineObjects so clearOutline can remove them.
    /// </summary>
    public void drawOutline(GameObject pointTemplateGO)
    {
        outlineDrawn = true;

        for (int i = 0; i < outline.Count; i++)
        {
            GameObject point = GameObject.Instantiate(pointTemplateGO, new Vector3(), Quaternion.identity);
            point.GetComponent<MeshRenderer>().material.color = Color.HSVToRGB(((float)i / (float)outline.Count), 1f, 1f);
            point.transform.localPosition = (Vector3)outline[i].position;

            outlineObjects.Add(point);
        }
    }

    public void drawOutlineLines()
    {
        if (outline == null)
            return;

        Vector3[] outlinePositions;
        // Prefers smoothed positions. While a compute pass has them reset to null, raw vertex
        // positions are drawn instead.
        if (smoothedOutlinePositions != null && smoothedOutlinePositions.Length > 0)
        {
            outlinePositions = smoothedOutlinePositions;
        }
        else
        {
            outlinePositions = new Vector3[outline.Count];
            for (int i = 0; i < outline.Count; ++i)
                outlinePositions[i] = (Vector3)outline[i].position;
        }

        // outlineControlGO must carry a TubeRenderer component.
        TubeRenderer tubeRenderer = outlineControlGO.GetComponent<TubeRenderer>();
        float radius = TeldezoFeatureFlags.OutlineSelectedHighlight && isSelected ? SELECTED_LINE_RADIUS : NORMAL_LINE_RADIUS;
        tubeRenderer.SetRadius(radius);
        tubeRenderer.SetPositions(outlinePositions);

        // Debug segments are drawn with a very long duration, then cleared so the next call
        // doesn't add them again.
        if (debugPositions.Count > 0)
        {
            foreach ((Vector3 start, Vector3 end, int group) in debugPositions)
            {
                Debug.DrawLine(start, end, getDebugColor(group), 1000000f);
            }

            debugPositions.Clear();
        }
    }

    /// <summary>
    /// Groups cycle through eight colours. A negative group gives a negative remainder in C# and
    /// falls through to the light grey default.
    /// </summary>
    Color getDebugColor(int group)
    {
        switch (group % 8)
        {
            case 0: return Color.red;
            case 1: return Color.green;
            case 2: return Color.black;
            case 3: return Color.yellow;
            case 4: return Color.cyan;
            case 5: return Color.magenta;
            case 6: return new Color32(255, 128, 0, 255);
            case 7: return new Color32(0, 128, 0, 255);
            default: return new Color32(240, 240, 240, 255);
        }
    }

    /// <summary>
    /// Destroys only the point markers created by drawOutline; the tube object stays.
    /// </summary>
    public void clearOutline()
    {
        outlineObjects.ForEach((obj) => GameObject.Destroy(obj));
        outlineObjects.Clear();
    }

    /// <summary>
    /// The abort flag ends the detection loop in computeOutlineFromControlPoints after its current
    /// call. Restart is also set, and that is the flag passed by ref into detection. The tube's
    /// game object is destroyed.
    /// </summary>
    public void clear()
    {
        clearOutline();
        outlineAbortRequested = true;
        outlineRestartRequested = true;
        GameObject.Destroy(outlineControlGO);
    }

    /// <summary>
    /// Clears readiness, then either redirects the running worker or starts recomputeOutlineWorker
    /// on a new thread.
    /// </summary>
    public void recomputeOutline()
    {
        lock (outlineThreadLock)
        {
            outlineReady = false;

            // An active worker is asked to restart its detection and run one more pass. A new
            // thread runs computeOutlineFromControlPoints without duplicate removal.
            if (outlineWorkerActive)
            {
                Debug.Log("Thread restarted");
                outlineRestartRequested = true;
                outlineRecreateRequested = true;
            }
            else
            {
                Debug.Log("Thread Recreated");
                outlineWorkerActive = true;
                outlineComputeThread = new Thread(recomputeOutlineWorker);
                outlineComputeThread.Start();
            }
        }
    }

    /// <summary>
    /// Runs the same loop as computeOutline, but without duplicate removal and without catching
    /// exceptions. The finally block still releases the worker if an exception leaves the loop.
    /// </summary>
    private void recomputeOutlineWorker()
    {
        bool finished = false;
        try
        {
            do
            {
                outlineRecreateRequested = false;
                computeOutlineFromControlPoints();
            }
            while (!(finished = finishOutlineWorker()));
        }
        finally
        {
            if (!finished)
                releaseOutlineWorker();
        }
    }

    // Leaves the worker loop only if no request arrived meanwhile.
    private bool finishOutlineWorker()
    {
        // Checked under the same lock that recreate and recompute requests take, so a request is
        // either seen here or arrives after the release and starts a new thread.
        lock (outlineThreadLock)
        {
            if (outlineRecreateRequested) return false;
            releaseOutlineWorker();
            return true;
        }
    }

    /// <summary>
    /// The only place in the shown code where a worker's readiness flags are set back after a
    /// threaded pass.
    /// </summary>
    private void releaseOutlineWorker()
    {
        lock (outlineThreadLock)
        {
            outlineWorkerActive = false;
            outlineReady = true;
            isOutlineThreadRunning = false;
        }
    }

    // Diagnostika pro presnost rozdeleni: spocita, kolik bodu outline se nachazi za polovinou
    // k sousedovi, kolik az za jeho kulickou, a kolik patri dle expanze cizimu zubu.
    private void logTerritoryDiagnostics()
    {
        // Only runs when diagnostics are enabled and a usable territory view and a non-empty
        // outline exist. It counts outline vertices whose progressAt value reaches 0.5 or 0.92.
        if (!TeldezoFeatureFlags.OutlineTerritoryDiagnostics) return;
        if (territoryView == null || !territoryView.isUsable || outline == null || outline.Count == 0) return;

        int pastMidpoint = 0;
        int foreignReady = 0;
        int isforeignCount = 0;
        float maxShare = 0f;
        foreach (Vrtx v in outline)
        {
            if (v == null) continue;
            float p = territoryView.progressAt(v.id);
            if (p > maxShare) maxShare = p;
            if (p >= 0.5f) pastMidpoint++;
            if (p >= 0.92f) foreignReady++;
            if (territoryView.isForeignByOwner(v.id)) isforeignCount++;
        }

        Debug.Log("[territory] zub " + name + ": " + pastMidpoint + "/" + outline.Count + " bodů za polovinou k sousedovi, "
            + "z toho " + foreignReady + " až za jeho kuličkou (max podíl " + maxShare.ToString("F2") + ")"
            + (territoryView.hasOwner ? ", dle expanze cizích: " + isforeignCount : ""));
    }
    
    /// <summary>
    /// Resamples the closed polygon of controlPoints to about targetCount vertices by arc length,
    /// taking the vertex that starts each segment rather than interpolating. It smooths the picks
    /// for three passes, snaps them to the nearest graph vertices, then moves each to the
    /// highest-normalHeight vertex nearby. Any stage left with fewer than six distinct vertices
    /// falls back to reduceToConvexOutline.
    /// </summary>
    public void reduceOutlineByArcLength(int targetCount = 24)
    {
        var srcList = new List<Vrtx>();
        foreach (var p in controlPoints) if (p != null) srcList.Add(p);
        if (srcList.Count < 6) { reduceToConvexOutline(); return; }
        int m = srcList.Count;
        var cum = new double[m + 1];
        for (int i = 0; i < m; ++i) cum[i + 1] = cum[i] + srcList[i].position.Distance(srcList[(i + 1) % m].position);
        double total = cum[m];
        if (total < 1e-6) { reduceToConvexOutline(); return; }

        var resampled = new List<Vrtx>(targetCount);
        int seg = 0;
        for (int i = 0; i < targetCount; ++i)
        {
            // Example: total 24 and targetCount 24 give targets 0,1,...,23. Several targets inside
            // one long segment return the same start vertex and collapse to one pick.
            double target = total * i / targetCount;
            while (seg < m - 1 && cum[seg + 1] < target) seg++;
            var v = srcList[seg];
            if (resampled.Count == 0 || resampled[resampled.Count - 1].id != v.id) resampled.Add(v);
        }
        while (resampled.Count > 1 && resampled[0].id == resampled[resampled.Count - 1].id)
            resampled.RemoveAt(resampled.Count - 1);
        if (resampled.Count < 6) { reduceToConvexOutline(); return; }

        int k = resampled.Count;
        g3.Vector3d[] fp = new g3.Vector3d[k];
        for (int i = 0; i < k; ++i) fp[i] = resampled[i].position;
        for (int it = 0; it < 3; ++it)
        {
            g3.Vector3d[] next = new g3.Vector3d[k];
            for (int i = 0; i < k; ++i)
            {
                var prev = fp[(i - 1 + k) % k];
                var nxt = fp[(i + 1) % k];
                next[i] = fp[i] * 0.4 + (prev + nxt) * 0.3;
            }
            fp = next;
        }

        var snapped = new List<Vrtx>(k);
        for (int i = 0; i < k; ++i)
        {
            // Without a graph, each smoothed point keeps its pre-smoothing vertex.
            Vrtx near = mh != null && mh.modelGraph != null
                ? mh.modelGraph.getNearestToPointFast(fp[i])
                : resampled[i];
            if (near == null) near = resampled[i];
            if (snapped.Count == 0 || snapped[snapped.Count - 1].id != near.id) snapped.Add(near);
        }
        while (snapped.Count > 1 && snapped[0].id == snapped[snapped.Count - 1].id)
            snapped.RemoveAt(snapped.Count - 1);
        if (snapped.Count < 6) { reduceToConvexOutline(); return; }
        controlPoints = snapToSulcusOrderSafe(snapped);
    }

    /// <summary>
    /// Moves each point to the highest-normalHeight vertex within half its distance to the nearer
    /// ring neighbour. Two neighbours' radii then add up to no more than their spacing. If fewer
    /// than six distinct points remain, the input list is returned unchanged.
    /// </summary>
    private List<Vrtx> snapToSulcusOrderSafe(List<Vrtx> pts)
    {
        int k = pts.Count;
        if (k < 4) return pts;

        var ret = new List<Vrtx>(k);
        for (int i = 0; i < k; ++i)
        {
            Vrtx curr = pts[i];
            double dPrev = curr.position.Distance(pts[(i - 1 + k) % k].position);
            double dNext = curr.position.Distance(pts[(i + 1) % k].position);
            double radius = 0.5 * Math.Min(dPrev, dNext);

            Vrtx snappedVr = findBestVrtxWithinRadius(curr, radius) ?? curr;
            if (ret.Count == 0 || ret[ret.Count - 1].id != snappedVr.id) ret.Add(snappedVr);
        }
        while (ret.Count > 1 && ret[0].id == ret[ret.Count - 1].id) ret.RemoveAt(ret.Count - 1);
        if (ret.Count < 6) return pts;
        return ret;
    }

    /// <summary>
    /// Breadth-first search over graph edges from start, visiting only vertices within radius of
    /// start's position. A vertex outside the radius isn't expanded, so only the connected patch
    /// around start is searched. Start is returned if no vertex is strictly higher.
    /// </summary>
    private Vrtx findBestVrtxWithinRadius(Vrtx start, double radius)
    {
        if (start == null || radius <= 0.0001) return start;
        Vrtx best = start;
        double bestH = start.normalHeight;
        var visited = new HashSet<int> { start.id };
        var q = new Queue<Vrtx>();
        q.Enqueue(start);
        while (q.Count > 0)
        {
            var cur = q.Dequeue();
            foreach (var nb in cur.next)
            {
                if (!visited.Add(nb.id)) continue;
                if (nb.position.Distance(start.position) > radius) continue;
                if (nb.normalHeight > bestH) { bestH = nb.normalHeight; best = nb; }
                q.Enqueue(nb);
            }
        }
        return best;
    }

    /// <summary>
    /// Rotates each control point so longAxisVector maps to world up, drops the up coordinate by
    /// taking xz, and keeps only the control points on the 2D convex hull, in hull order. Fewer
    /// than three points or a degenerate hull leave controlPoints untouched.
    /// </summary>
    public void reduceToConvexOutline()
    {
        List<Vrtx> ret = new List<Vrtx>();
        List<Vector2d> points = new List<Vector2d>();
        // backRef[i] is the control vertex behind points[i]; skipped nulls would otherwise shift
        // hull indices away from controlPoints.
        List<Vrtx> backRef = new List<Vrtx>(); 
        Quaternion rotation = Quaternion.FromToRotation(longAxisVector, Vector3.up);
        foreach (Vrtx p in controlPoints)
        {
            if(p != null)
            {
                Vector3 rotated = rotation * (Vector3)p.position;
                points.Add((Vector2d)((Vector3f)rotated).xz);
                backRef.Add(p);
            }
        }

        if (points.Count < 3)
            return;

        ConvexHull2 hull = new ConvexHull2(points, 0.01);
        int[] vertices = hull.HullIndices;

        if (vertices == null || vertices.Length < 3)
        {
            Debug.LogWarning("[outline] zub " + name + ": konvexní obal degeneroval ("
                + (vertices == null ? "null" : vertices.Length.ToString()) + " bodů z " + points.Count
                + ") — ponechávám původní kontrolní body");
            return;
        }

        foreach (var v in vertices)
            if(v >= 0 && v < backRef.Count)
                ret.Add(backRef[v]);

        if (ret.Count < 3)
            return;

        controlPoints = ret;
    }

    /// <summary>
    /// Replaces each control point with the highest-normalHeight vertex within three edges,
    /// dropping null results and repeats while keeping the original order.
    /// </summary>
    public void snapOutlineToItsBestVrtxes()
    {
        List<Vrtx> temp = new List<Vrtx>();
        foreach (Vrtx p in controlPoints)
        {
            Vrtx b = findBestVrtx(p, 3);
            if (!temp.Contains(b) && b != null)
                temp.Add(b);
        }
        controlPoints = temp;
    }

    /// <summary>
    /// Collects start and every vertex within depth edge hops, ring by ring, removing already-seen
    /// vertices from each new ring. Only a positive normalHeight can win, so it returns null when
    /// no vertex is above zero.
    /// </summary>
    private Vrtx findBestVrtx(Vrtx start, int depth = 2)
    {
        HashSet<Vrtx> all = new HashSet<Vrtx>();

        HashSet<Vrtx> last = new HashSet<Vrtx>();
        all.Add(start);
        last.Add(start);
        for (int d = 0; d < depth; d++)
        {
            HashSet<Vrtx> temp = new HashSet<Vrtx>();
            foreach (Vrtx l in last)
            {
                foreach (Vrtx x in l.next)
                {
                    temp.Add(x);
                }
            }

            foreach (Vrtx a in all)
            {
                if (temp.Contains(a))
                    temp.Remove(a);
            }


            foreach (Vrtx a in temp)
            {
                all.Add(a);
            }

            last = temp;
        }

        double bestHeight = 0;
        Vrtx bestVrtx = null;
        foreach (Vrtx a in all)
        {
            if (a.normalHeight > bestHeight)
            {
                bestHeight = a.normalHeight;
                bestVrtx = a;
            }
        }

        return bestVrtx;
    }

    /// <summary>
    /// Removes repeats from outline first, then tries three seeds in turn: flowSelect with no seed,
    /// the midpoint of a path across the outline, and the neighbours of outline vertex 10. The
    /// while loop runs once, because isWorking starts at 1 and stops before 2.
    /// </summary>
    public List<Vrtx> selectFlow(List<List<Vrtx>> otherFlows)
    {
        removeDuplicitiesInOutline();
        List<Vrtx> ret = mh.modelGraph.flowSelect(outline, (Vector3d)centerPoint, otherFlows, null);
        if (ret.Count == 0)
        {
            ret = selectFlowByDiagonalPath(otherFlows);

            int isWorking = 1;
            while (ret.Count == 0 && isWorking < 2)
            {
                ret = selectFlowByOutlineNeighbors(otherFlows, isWorking++ * 10);
            }

            if (ret.Count == 0)
            {
                Debug.LogError($"Cannot find tooth flow by any possible ways");
            }
        }

        return ret;
    }

    public List<Vrtx> selectFlowByDiagonalPath(List<List<Vrtx>> otherFlows)
    {
        bool converged = false;
        // Takes the path from outline vertex 0 to the vertex halfway around, and uses that path's
        // middle vertex as the seed. The path must not be empty.
        VrtxPath path = mh.modelGraph.getPathToPointDj(outline[0], outline[outline.Count / 2], ref converged);
        return mh.modelGraph.flowSelect(outline, (Vector3d)centerPoint, otherFlows, path.path[path.path.Count / 2]);
    }

    /// <summary>
    /// Tries each graph neighbour of the chosen outline vertex as a seed until one gives a
    /// non-empty result. An index outside outline returns an empty list.
    /// </summary>
    public List<Vrtx> selectFlowByOutlineNeighbors(List<List<Vrtx>> otherFlows, int chosenOutlineVrtxIndex)
    {
        List<Vrtx> ret = new List<Vrtx>();

        if (chosenOutlineVrtxIndex < 0 || chosenOutlineVrtxIndex >= outline.Count)
            return new List<Vrtx>();

        List<Vrtx> neighbours = outline[chosenOutlineVrtxIndex].next.ToList();
        for (int isworking = 0; ret.Count == 0 && isworking < neighbours.Count; isworking++)
        {
            ret = mh.modelGraph.flowSelect(outline, (Vector3d)centerPoint, otherFlows, neighbours[isworking]);
        }

        return ret;
    }

    public List<Vrtx> selectFlowUsingoutline()
    {
        return mh.modelGraph.flowSelect(outline, (Vector3d)centerPoint, null, null);
    }

    /// <summary>
    /// Finds each break where consecutive outline vertices, wrap included, aren't graph neighbours,
    /// and inserts a shortest path after the first vertex of the pair.
    /// </summary>
    public void closeOutline()
    {
        removeDuplicitiesInOutline();

        List<int> toInsertAt = new List<int>();
        for (int i = 0; i < outline.Count; i++)
        {
            if(!outline[i].next.Contains(outline[(i + 1) % outline.Count]))
            {
                toInsertAt.Add(i);
            }
        }

        // Filling from the last break backwards keeps the earlier recorded indices valid, since
        // each insertion only shifts later entries.
        for (int i = toInsertAt.Count - 1; i >= 0; i--)
        {
            var from = outline[toInsertAt[i]];
            var to = outline[(toInsertAt[i] + 1) % outline.Count];
            bool hasConverged = false;
            VrtxPath path = mh.modelGraph.getPathToPointDj(from, to, ref hasConverged);
            outline.InsertRange(toInsertAt[i] + 1, path.path);
        }

       UnityEngine.Debug.Log($"Closing outline with {toInsertAt.Count} missing segment");
        // Removes consecutive repeats left at the joins, then loops that return to an earlier
        // vertex.
        removeDuplicitiesInOutline(true);
        UnityEngine.Debug.Log($"----------");
    }

    /// <summary>
    /// Removes consecutive equal vertices, comparing the last with the first as well. Trace:
    /// [a,b,b,a] loses the second b, then the last a, ending as [a,b].
    /// </summary>
    public void removeDuplicitiesInOutline(bool removeReturnSegment = false)
    {
        int i = 0;
        while (i < outline.Count)
        {
            while (i < outline.Count && outline[i]==outline[(i + 1) % outline.Count])
            {
                outline.RemoveAt(i);
                UnityEngine.Debug.Log($"Removed duplicate at {i}");
            }
            i++;
        }

        if (removeReturnSegment)
            removeReturningSegments();
    }

    /// <summary>
    /// Finds the first vertex id seen twice, trims the shorter of the two loops between its
    /// occurrences, then rescans. The dictionary maps each id to its first index.
    /// </summary>
    private void removeReturningSegments()
    {
        Dictionary<int, int> dictionary = new Dictionary<int, int>();
        for(int i = 0; i<outline.Count; i++)
        {
            int id = outline[i].id;
            if (dictionary.ContainsKey(id))
            {
                trimReturningSegment(id, dictionary[id], i);
                dictionary.Clear();
                i = 0;
            }
            else
            {
                dictionary.Add(id, i);
            }
        }
    }

    /// <summary>
    /// Keeps the longer side. Example: count 10 with repeats at 2 and 5 gives lengths 3 and 7, so
    /// positions 2 to 4 are removed. Repeats at 1 and 8 give 7 and 3, so positions 8, 9 and then 0
    /// are removed, leaving 1 to 7.
    /// </summary>
    private void trimReturningSegment(int targetId, int index1, int index2)
    {
        int normalSegmentLength = Mathf.Abs(index1 - index2);
        int returnSegmentLength = ((index2 > index1) ? (index1 + outline.Count - index2) : (index2 + outline.Count - index1));

        if (normalSegmentLength < returnSegmentLength)
        {
            outline.RemoveRange((index1 < index2) ? index1 : index2, normalSegmentLength);
        }
        else
        {
            outline.RemoveRange((index1 < index2) ? index2 : index1, outline.Count - ((index1 > index2) ? index1 : index2));
            outline.RemoveRange(0, (index1 < index2) ? index1 : index2);
        }
    }

    /// <summary>
    /// Both vectors come from the same rotation, so they stay perpendicular unit vectors.
    /// </summary>
    private void updateAxisVectors()
    {
        longAxisVector = startupRotation * Vector3.forward;
        upVector = startupRotation * Vector3.up;
    }

    /// <summary>
    /// The outline counts as closed when each consecutive pair, last to first included, is the same
    /// vertex or graph neighbours. The first break found is logged.
    /// </summary>
    public bool isOutlineClosed()
    {
        for (int i = 0; i < outline.Count; ++i)
        {
            if (!outline[i].next.Contains(outline[(i + 1) % outline.Count]) && outline[i] != outline[(i + 1) % outline.Count])
            {
                Debug.Log($"Outline is not closed at index: {i}"); 
                return false;
            }
        }

        return true;
    }
}
