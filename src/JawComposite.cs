/*
 * Holds a jaw's outline editing state and turns it into separate teeth and a gum. Outline edits
 * mark the interior map dirty so it is rebuilt lazily. buildTeeth copies the mesh and cuts it on a
 * worker thread; Update then finishes the work on the main thread once the volatile buildDone flag
 * is set. Gum bending goes through the lazily added JawGumDeformer, and ensureGumLocks keeps the
 * bonds and base-plane locks current. Any change of gum vertex ids must be followed by
 * recalculateDeformMap so the bonds and papilla runs follow. Loading must run
 * loadStructureFromStream, then loadDataFromStream, then prepareSync or prepareSyncPhased, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using g3;
using UnityEngine;

/// <summary>
/// The per-jaw container that sits next to ModelHandler on a jaw's GameObject. Before separation
/// it holds the tooth seed points and the tooth outlines computed from them; buildTeeth cuts the
/// jaw along the outlines into separate ToothModels and leaves the rest of the jaw mesh as the gum,
/// which JawGumProcessor bonds to the teeth and JawGumDeformer bends as the teeth move. It also
/// keeps the jaw's pontics, milling base, vertical print cones, refinement bookkeeping and click
/// events, and saves all of it in the .vis file under "JawComposite:&lt;jawIndex&gt;/...".
/// Successor of SeparatedComposite (teeth + JawGumModel).
/// </summary>
public class JawComposite : MonoBehaviour, IWorkspaceLoadable
{
    /// <summary>
    /// Saved as its integer value in saveStructureToStream, so reordering the members changes how
    /// existing files are read.
    /// </summary>
    public enum VisibilityState
    {
        HIDDEN,
        FULLY_VISIBLE,
        TRANSPARENT_TEETH
    }

    /// <summary>
    /// Gum vertices between two neighbouring teeth (the interdental papilla), in ring order.
    /// </summary>
    public class PapillaRun
    {
        /// <summary>
        /// findPapillaRuns only pairs consecutive teeth, so rightToothIndex is always
        /// leftToothIndex + 1 for runs built there.
        /// </summary>
        public int leftToothIndex;
        public int rightToothIndex;
        /// <summary>
        /// Ids of gum vertices in the ring of the left tooth; remapGum rewrites them and drops
        /// vertices that no longer exist.
        /// </summary>
        public int[] vIds;
    }

    /// <summary>
    /// Largest distance between a left-ring vertex and a right-ring vertex for the left one to join
    /// a papilla run.
    /// </summary>
    private const double PAPILLA_REACH_MM = 1.5;

    /// <summary>
    /// Optional templates; without one, a plain GameObject is created and given the components it
    /// needs.
    /// </summary>
    public GameObject emptyToothModelTemplateGO;
    public GameObject emptyVerticalPrintCodeTemplateGO;
    public GameObject toothControlPointsGroupGO;
    public GameObject toothOutlinesGroupGO;
    public GameObject axisGroupGO;
    public GameObject occlusalPlaneGroupGO;
    public GameObject millingBaseGO;
    public GameObject verticalPrintConesGroupGO;
    public GameObject modifyOcclusionGizmoGO;

    // The jaw's slot in JawModelInitializer's lists: its ModelHandler's modelIndex unless set here (loading, refinement).
    private int assignedJawIndex = -1;
    /// <summary>
    /// Example: assignedJawIndex 1 gives 1. If it is unassigned and the ModelHandler's modelIndex
    /// is 0, the result is 0. If it is unassigned and there is no ModelHandler, the result is -1.
    /// </summary>
    public int jawIndex { get => assignedJawIndex >= 0 || mh == null ? assignedJawIndex : mh.modelIndex; set => assignedJawIndex = value; }
    public List<ToothModel> teethModels = new List<ToothModel>();
    public List<ToothOutline> toothOutlines = new List<ToothOutline>();
    public Dictionary<string, ToothSeparationPoint> toothSeparationPoints = new Dictionary<string, ToothSeparationPoint>();
    public VisibilityState visibilityState = VisibilityState.FULLY_VISIBLE;

    public JawGumProcessor gumProcessor;
    public List<PapillaRun> papillaRuns;
    public bool useWideGumDeform;
    /// <summary>
    /// Receives -1 after a successful build, or the index of the failing tooth when the build was
    /// dropped.
    /// </summary>
    public Action<int> OnBuildingDoneCallBack;

    public PonticSet ponticSet;
    public bool hasPontics => ponticSet != null && ponticSet.instances.Count > 0;

    public string millingBaseID = "";
    public float millingDistance;
    public float millingContours;
    public bool verticalPrintEnabled;
    public Vector3 verticalPrintNormalVector = Vector3.up;

    public int refinementStartStep = -1;
    public bool refinementInsertedKeystep;
    /// <summary>
    /// Null and an empty list are kept apart in the file by a separate RefinementFrozen flag.
    /// </summary>
    public List<int> refinementFrozenCounts;
    public bool refinementHasNewModel;
    public int manufactureFromStep;
    public int preRefinementManufactureFrom;

    public ModelWithIndexSelectedEvent onJawClick = new ModelWithIndexSelectedEvent();
    public ToothWithIndexSelectedEvent onToothClick = new ToothWithIndexSelectedEvent();
    public AttachementRelocationEvent onAttachementRelocation = new AttachementRelocationEvent();

    private ModelHandler _mh;
    /// <summary>
    /// Cached GetComponent; Unity's null check makes the lookup run again if the cached component
    /// was destroyed.
    /// </summary>
    public ModelHandler mh => _mh != null ? _mh : (_mh = GetComponent<ModelHandler>());
    private JawGumDeformer _deformer;
    /// <summary>
    /// Returns the cached deformer, else an existing one on the object, else a newly added one, so
    /// callers never get null on a live object.
    /// </summary>
    public JawGumDeformer deformer => _deformer != null ? _deformer : (_deformer = GetComponent<JawGumDeformer>()) != null ? _deformer : (_deformer = gameObject.AddComponent<JawGumDeformer>());
    /// <summary>
    /// Looked up on every access and may be null, hence the ?. calls when saving and loading.
    /// </summary>
    public ModifiedOcclusionHandler modifiedOcclusionHandler => GetComponent<ModifiedOcclusionHandler>();
    public bool isSeparated => mh != null && mh.isSeparated;

    /// <summary>
    /// Built from the current mesh and outlines by ensureOutlineInteriorMap; interiorMapDirty
    /// forces a rebuild after any outline change.
    /// </summary>
    private OutlineInteriorMap interiorMap;
    private bool interiorMapDirty = true;
    /// <summary>
    /// Set when the preview submeshes were applied, so clearing does nothing if no preview was ever
    /// shown.
    /// </summary>
    private bool interiorPreviewApplied;
    private GameObject occlusalPlaneControlGO;
    /// <summary>
    /// Coefficients a, b, c of z = a x² + b x + c. teethCurveCount starts at -1, so the first query
    /// always fits the curve.
    /// </summary>
    private double[] teethCurve;
    private int teethCurveCount = -1;
    private bool basePlaneLockValid;
    /// <summary>
    /// Starts true; invalidateSkinWeights clears it, and ensureGumLocks recomputes the bonds on the
    /// next deformation.
    /// </summary>
    private bool skinWeightsValid = true;
    /// <summary>
    /// Gum vertex ids at or beyond the base plane, rebuilt whenever basePlaneLockValid is false.
    /// </summary>
    private HashSet<int> basePlaneLockedVids;

    private Thread buildThread;
    private volatile bool buildDone;
    /// <summary>
    /// Written by the worker thread before buildDone is set, and read and cleared on the main
    /// thread in finishBuildingTeeth.
    /// </summary>
    private BuildResult buildResult;

    private class BuildResult
    {
        public int failedToothIndex = -1;
        public DMesh3 gum;
        public List<int>[] rings;
        public DMesh3[] crowns;
        public List<Vector3d>[] margins;
        public JawGumProcessor gumProcessor;
    }

    private void Awake()
    {
        // The pontic set and gum processor exist from the start, so load and destroy paths can use
        // them before any build.
        ponticSet = new PonticSet(this);
        gumProcessor = new JawGumProcessor(this);
        // Group objects not assigned in the inspector are created as inactive children of the jaw.
        toothControlPointsGroupGO = toothControlPointsGroupGO ?? group("ToothControlPoints");
        toothOutlinesGroupGO = toothOutlinesGroupGO ?? group("ToothOutlines");
        axisGroupGO = axisGroupGO ?? group("ToothAxes");
        occlusalPlaneGroupGO = occlusalPlaneGroupGO ?? group("OcclusalPlane");
        verticalPrintConesGroupGO = verticalPrintConesGroupGO ?? group("VerticalPrintCones");
        modifyOcclusionGizmoGO = modifyOcclusionGizmoGO ?? group("ModifyOcclusionGizmo");
        millingBaseGO = millingBaseGO ?? group("MillingBase");
        // The milling base needs a MeshFilter and a MeshRenderer whether it came from the
        // inspector or was created here.
        ensure<MeshFilter>(millingBaseGO);
        ensure<MeshRenderer>(millingBaseGO);
    }

    /// <summary>
    /// Returns the component already on go, or adds one, so templates that already carry a
    /// component do not get a second copy.
    /// </summary>
    private static T ensure<T>(GameObject go) where T : Component
    {
        T c = go.GetComponent<T>();
        return c != null ? c : go.AddComponent<T>();
    }

    private GameObject group(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.SetActive(false);
        return go;
    }

    private void Update()
    {
        // Polled every frame. The flag is cleared before finishing, so each worker result is
        // finished exactly once, on the main thread.
        if (buildDone)
        {
            buildDone = false;
            finishBuildingTeeth();
        }
    }

    /*
     * Seed points and outlines
     */

    /// <summary>
    /// Creates the outline object of one tooth (its line GameObject and the ToothOutline started
    /// from the seed point); outline indices follow the call order.
    /// </summary>
    public void createOutlineBaseObjects(string name, ToothSeparationPoint point)
    {
        GameObject go = newOutlineGO(name);
        // An axis that is almost zero length falls back to straight up.
        Vector3 axis = point.longAxisVector.sqrMagnitude > 1e-8f ? point.longAxisVector.normalized : Vector3.up;
        // When the axis is near vertical, an up hint of Vector3.up would be almost parallel to it,
        // so forward is used instead. Example: axis (0, 1, 0) has |y| = 1 > 0.9, so the hint is
        // forward.
        Quaternion rotation = Quaternion.LookRotation(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up);
        // toothOutlines.Count, read before the Add, becomes the new outline's index.
        var outline = new ToothOutline(name, point.centerPointPos, axis, rotation, mh, go, jawIndex, toothOutlines.Count);
        go.GetComponent<ToothOutlineObjectController>()?.assingToothOutlinePack(outline);
        toothOutlines.Add(outline);
        markOutlineInteriorMapDirty();
    }

    private GameObject newOutlineGO(string name)
    {
        GameObject template = GameObjectTemplates.instance != null ? GameObjectTemplates.instance.outlineControlObjectTemplateGO : null;
        // Instantiated under the outlines group; the SetParent after it also places objects
        // created without a template there.
        GameObject go = template != null ? Instantiate(template, toothOutlinesGroupGO.transform) : new GameObject();
        go.name = "Outline " + name;
        go.transform.SetParent(toothOutlinesGroupGO.transform, false);
        ensure<TubeRenderer>(go);
        return go;
    }

    public void calcualteOutline(int index, List<Vrtx> flow, List<Vector3d> ballCenters, List<float> coreSizes)
    {
        // The short form passes no vertex owners, no expansion tooth and no drop, so the control
        // points are used as given apart from the territory step.
        calcualteOutline(index, flow, ballCenters, coreSizes, null, -1, null, null, 0f);
    }

    /// <summary>
    /// Background thread: the region loop of tooth `index` becomes its control points (reduced by
    /// arc length), the outline is detected between them inside the tooth's territory (the union
    /// of seed balls), and for a terminal molar the distal part may be dropped by dropMM along
    /// dropDir.
    /// </summary>
    public void calcualteOutline(int index, List<Vrtx> flow, List<Vector3d> ballCenters, List<float> coreSizes,
        Dictionary<int, int> vertexOwner, int expansionToothIndex, Vector3d? dropDir, Vector3d? dropAxis, float dropMM)
    {
        // Bad indices, missing flows and flows of fewer than three vertices are ignored and leave
        // the outline as it was.
        if (index < 0 || index >= toothOutlines.Count || flow == null || flow.Count < 3)
            return;
        ToothOutline outline = toothOutlines[index];
        // The flow is copied so later edits to the caller's list do not reach the outline.
        outline.controlPoints = new List<Vrtx>(flow);
        outline.expansionVertexOwner = vertexOwner;
        // A negative expansionToothIndex keeps the outline's previous value.
        if (expansionToothIndex >= 0)
            outline.expansionToothIndex = expansionToothIndex;
        if (TeldezoFeatureFlags.OutlineTerritoryFromBalls && ballCenters != null && ballCenters.Count >= 2)
        {
            Vector3d center = new Vector3d(outline.centerPoint.x, outline.centerPoint.y, outline.centerPoint.z);
            int slot = 0;
            // The seed ball nearest to the outline's centre point becomes this tooth's slot in the
            // territory.
            for (int i = 1; i < ballCenters.Count; i++)
                if (ballCenters[i].Distance(center) < ballCenters[slot].Distance(center))
                    slot = i;
            outline.territoryView = new ToothTerritory(ballCenters).viewFor(mh.modelGraph, slot, vertexOwner, flow[0]);
        }
        if (dropDir.HasValue && dropMM > 0f)
            dropControlPoints(outline, dropDir.Value, dropAxis ?? dropDir.Value, dropMM);
        outline.reduceOutlineByArcLength();
        // The points are thinned by arc length before the outline is computed from them, and the
        // interior map is marked dirty afterwards.
        outline.startComputeOutlineBlocking();
        markOutlineInteriorMapDirty();
    }

    /// <summary>
    /// Moves the control points on the dropDir side of the tooth by up to dropMM along dropAxis
    /// (fully at the far end, fading to zero at the centre), snapped back to graph vertices.
    /// </summary>
    private void dropControlPoints(ToothOutline outline, Vector3d dropDir, Vector3d dropAxis, float dropMM)
    {
        Vector3d center = new Vector3d(outline.centerPoint.x, outline.centerPoint.y, outline.centerPoint.z);
        // The length of dropDir cancels out in t below, so it does not need to be normalised.
        double reach = outline.controlPoints.Max(v => (v.position - center).Dot(dropDir));
        if (reach <= 1e-6)
            return;
        var graph = mh.modelGraph;
        for (int i = 0; i < outline.controlPoints.Count; i++)
        {
            Vrtx v = outline.controlPoints[i];
            // Example: reach 4, a point projecting 2 along dropDir gives t = 0.5; with dropMM 1 it
            // moves 0.5 along the normalised dropAxis. Points at or behind the centre (t ≤ 0) stay
            // put.
            double t = (v.position - center).Dot(dropDir) / reach;
            if (t <= 0)
                continue;
            Vrtx moved = graph.getNearestToPointFast(v.position + dropAxis.Normalized * dropMM * t);
            if (moved != null)
                outline.controlPoints[i] = moved;
        }
    }

    public void setNewControlPointsAndRecomputeOutline(int index, Vrtx[] controlPoints)
    {
        ToothOutline outline = toothOutlines[index];
        // The array is copied into a new list, and the outline is recomputed right away.
        outline.controlPoints = new List<Vrtx>(controlPoints);
        outline.recomputeOutline();
        markOutlineInteriorMapDirty();
    }

    public int runningThreadsCount()
    {
        int count = toothOutlines.Count(o => o != null && o.isOutlineThreadRunning);
        // The build thread counts as one more running thread while it is alive.
        if (buildThread != null && buildThread.IsAlive)
            count++;
        return count;
    }

    /// <summary>
    /// Records where outline `index` runs along another outline (shared vertices in a row): the
    /// gum between the two teeth is stitched there when the teeth are built.
    /// </summary>
    public void detectOverlappingEdgesForOutline(int index)
    {
        ToothOutline outline = toothOutlines[index];
        outline.overlapRanges.Clear();
        if (outline.outline == null || outline.outline.Count == 0)
            return;
        // Maps each vertex of every other outline to the first outline containing it. A vertex
        // shared by several other outlines is credited to the lowest index.
        var owners = new Dictionary<int, int>();
        for (int j = 0; j < toothOutlines.Count; j++)
        {
            if (j == index || toothOutlines[j].outline == null)
                continue;
            foreach (Vrtx v in toothOutlines[j].outline)
                if (!owners.ContainsKey(v.id))
                    owners[v.id] = j;
        }
        int n = outline.outline.Count;
        // Start the walk at a vertex that is not shared, so a run never wraps across the start.
        int start = 0;
        while (start < n && owners.ContainsKey(outline.outline[start].id))
            start++;
        // If every vertex is shared, the walk starts at 0 and a run may span the start of the
        // loop.
        if (start == n)
            start = 0;
        ToothOutline.ToothOutlineOverlapRange run = null;
        for (int k = 0; k < n; k++)
        {
            Vrtx v = outline.outline[(start + k) % n];
            if (owners.TryGetValue(v.id, out int other))
            {
                // A change of owning outline starts a new range even without a gap, so each range
                // touches exactly one other outline.
                if (run == null || run.secondOutlineIndex != other)
                {
                    run = new ToothOutline.ToothOutlineOverlapRange { secondOutlineIndex = other };
                    outline.overlapRanges.Add(run);
                }
                run.vrtxesInThisRange.Add(v);
            }
            else
            {
                // Example: vertices A B C D E, where C and D also lie on outline 2 and E on
                // outline 3. The ranges are {C, D} with outline 2 and {E} with outline 3.
                run = null;
            }
        }
    }

    /// <summary>
    /// After the model graph was rebuilt: outline vertices are looked up again by id in the new
    /// graph.
    /// </summary>
    public void rereferenceOutlines()
    {
        var vertices = mh.modelGraph?.vertices;
        if (vertices == null)
            return;
        // Vertices whose id is missing from the new graph are dropped, so outlines can get
        // shorter. A null list stays null.
        List<Vrtx> remap(List<Vrtx> list) => list?.Where(v => v != null && vertices.ContainsKey(v.id)).Select(v => vertices[v.id]).ToList();
        foreach (ToothOutline outline in toothOutlines)
        {
            outline.mh = mh;
            outline.outline = remap(outline.outline);
            // Control points never stay null, even when the outline had none.
            outline.controlPoints = remap(outline.controlPoints) ?? new List<Vrtx>();
            foreach (var range in outline.overlapRanges)
                range.vrtxesInThisRange = remap(range.vrtxesInThisRange);
        }
        markOutlineInteriorMapDirty();
    }

    public void markOutlineInteriorMapDirty()
    {
        interiorMapDirty = true;
    }

    public OutlineInteriorMap ensureOutlineInteriorMap()
    {
        if (interiorMapDirty || interiorMap == null)
        {
            // Rebuilt only when an outline changed since the last build, or when no map exists
            // yet.
            interiorMap = OutlineInteriorMap.build(mh.dMesh, mh.treeMesh, toothOutlines);
            interiorMapDirty = false;
        }
        return interiorMap;
    }

    /// <summary>
    /// Colours the jaw by outline interiors: inside any outline in submesh 1, inside the selected
    /// one in submesh 2, the rest in submesh 0 (the outline preview colour schemes).
    /// </summary>
    public void applyOutlineInteriorPreview(int selectedIndex)
    {
        if (!TeldezoFeatureFlags.OutlineInteriorPreview)
            return;
        OutlineInteriorMap map = ensureOutlineInteriorMap();
        MeshFilter mf = GetComponent<MeshFilter>();
        // DMesh3 vertex ids are written straight into the Unity mesh's index lists, so the mesh
        // must be compact, with ids from 0 and no gaps.
        if (map == null || mf == null || mf.mesh == null || !mh.dMesh.IsCompact)
            return;
        var gum = new List<int>();
        var teeth = new List<int>();
        var selected = new List<int>();
        foreach (int tid in mh.dMesh.TriangleIndices())
        {
            Index3i t = mh.dMesh.GetTriangle(tid);
            int owner = map.outlineAt(tid);
            // Triangles outside every outline go to submesh 0, those in the selected outline to 2,
            // and those in other outlines to 1.
            var list = owner < 0 ? gum : owner == selectedIndex ? selected : teeth;
            list.Add(t.a); list.Add(t.b); list.Add(t.c);
        }
        Mesh mesh = mf.mesh;
        mesh.subMeshCount = 3;
        mesh.SetTriangles(gum, 0);
        mesh.SetTriangles(teeth, 1);
        mesh.SetTriangles(selected, 2);
        interiorPreviewApplied = true;
        // A selectedIndex below 0 marks nothing as selected, so the alternate scheme is used.
        GetComponent<ModelColorizer>()?.applyColorScheme(selectedIndex >= 0
            ? ModelColorizer.ColorScheme.OUTLINE_PREVIEW_SELECTED
            : ModelColorizer.ColorScheme.OUTLINE_PREVIEW_ALTERNATE);
    }

    public void clearOutlineInteriorPreview()
    {
        if (!interiorPreviewApplied)
            return;
        interiorPreviewApplied = false;
        // The Unity mesh is refreshed from dMesh through the ModelHandler, which leaves the
        // preview submeshes behind.
        mh.updateMeshFromDmesh();
    }

    /*
     * Building the teeth
     */

    /// <summary>
    /// Cuts the jaw along the outlines on a background thread. Update then puts the teeth and the
    /// gum in place (the crowns get their roots from ToothCervicalFillReconstruction, the gum is
    /// touched up by InterproximalReconstruction) and calls OnBuildingDoneCallBack with -1, or
    /// with the index of the first tooth whose interior could not be found (nothing is changed).
    /// </summary>
    public void buildTeeth()
    {
        // The worker thread cuts its own deep copy of the DMesh3, so the main thread can keep
        // using mh.dMesh meanwhile. The outline list is copied too, but the outline objects in it
        // are shared.
        DMesh3 jaw = new DMesh3(mh.dMesh);
        var outlines = new List<ToothOutline>(toothOutlines);
        buildDone = false;
        buildThread = new Thread(() =>
        {
            try
            {
                buildResult = cutTeeth(jaw, outlines);
                if (buildResult.failedToothIndex < 0)
                {
                    // The new gum processor is prepared on the worker, so finishBuildingTeeth only
                    // swaps it in.
                    buildResult.gumProcessor = new JawGumProcessor(this);
                    buildResult.gumProcessor.buildFromRings(buildResult.gum, buildResult.rings);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // Any exception becomes a failure at tooth 0, so the callback still fires and
                // nothing is changed.
                buildResult = new BuildResult { failedToothIndex = 0 };
            }
            // Set last, after buildResult has been assigned, so Update never sees the flag without
            // a result.
            buildDone = true;
        });
        buildThread.Start();
    }

    private static BuildResult cutTeeth(DMesh3 jaw, List<ToothOutline> outlines)
    {
        var result = new BuildResult();
        int n = outlines.Count;
        var tree = new DMeshAABBTree3(jaw, true);
        // Every jaw triangle is given to the outline whose interior contains it. With no map,
        // every outline stays empty and tooth 0 is reported as failed.
        OutlineInteriorMap map = OutlineInteriorMap.build(jaw, tree, outlines);
        var trisOf = new List<int>[n];
        for (int i = 0; i < n; i++)
            trisOf[i] = new List<int>();
        if (map != null)
            foreach (int tid in jaw.TriangleIndices())
            {
                int o = map.outlineAt(tid);
                if (o >= 0)
                    trisOf[o].Add(tid);
            }
        result.crowns = new DMesh3[n];
        result.margins = new List<Vector3d>[n];
        var ringsInJaw = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            if (trisOf[i].Count == 0)
            {
                result.failedToothIndex = i;
                return result;
            }
            var sub = new DSubmesh3(jaw, trisOf[i]);
            DMesh3 crown = sub.SubMesh;
            EdgeLoop margin = new MeshBoundaryLoops(crown, true).Loops
                .OrderByDescending(l => loopLength(l)).FirstOrDefault();
            if (margin == null || margin.VertexCount < 3)
            {
                result.failedToothIndex = i;
                return result;
            }
            result.crowns[i] = crown;
            result.margins[i] = margin.Vertices.Select(v => crown.GetVertex(v)).ToList();
            // The margin is stored twice: as positions on the crown, and as jaw vertex ids through
            // SubToBaseV, so it can be found in the gum later.
            ringsInJaw[i] = margin.Vertices.Select(v => sub.SubToBaseV[v]).ToList();
        }
        var editor = new MeshEditor(jaw);
        // All tooth triangles are removed at once. The true argument also removes vertices left
        // without triangles.
        editor.RemoveTriangles(trisOf.SelectMany(t => t).ToList(), true);
        var gum = new DMesh3();
        // The remaining gum is compacted into a fresh mesh, and info.MapV translates old jaw
        // vertex ids to new gum ids.
        DMesh3.CompactInfo info = gum.CompactCopy(jaw, true, true, true);
        result.gum = gum;
        result.rings = new List<int>[n];
        for (int i = 0; i < n; i++)
            result.rings[i] = ringsInJaw[i].Where(jaw.IsVertex).Select(v => info.MapV[v]).Where(v => v >= 0).ToList();
        return result;
    }

    private static double loopLength(EdgeLoop loop)
    {
        // Sums the edges of the closed loop, including the edge from the last vertex back to the
        // first. Example: a unit square gives 4.
        double len = 0;
        for (int i = 0; i < loop.VertexCount; i++)
            len += loop.GetVertex(i).Distance(loop.GetVertex((i + 1) % loop.VertexCount));
        return len;
    }

    private void finishBuildingTeeth()
    {
        BuildResult r = buildResult;
        buildResult = null;
        if (r == null || r.failedToothIndex >= 0)
        {
            // A failed build leaves the existing teeth and gum untouched; a missing result is
            // reported as tooth 0.
            OnBuildingDoneCallBack?.Invoke(r?.failedToothIndex ?? 0);
            return;
        }
        // The old teeth are destroyed only once a successful result is known.
        destroySeparatedTeeth();
        int n = r.crowns.Length;
        Vector3d archCenter = Vector3d.Zero;
        foreach (var crown in r.crowns)
            archCenter += MeshMeasurements.Centroid(crown, false);
        // Math.Max keeps the division defined when there are no crowns.
        archCenter /= Math.Max(1, n);
        for (int i = 0; i < n; i++)
        {
            ToothModel tm = newToothModel(i);
            ToothOutline outline = toothOutlines[i];
            tm.medicalIndex = outline.name;
            tm.setCrown(r.crowns[i], r.margins[i]);
            // The horizontal direction from the arch centre to the tooth; its y is dropped below
            // before it is passed as the tooth's buccal side.
            Vector3d buccal = tm.centroid - archCenter;
            tm.axisVisualGO = newAxisGO(tm);
            tm.setLongAxis(outline.longAxisVector, new Vector3((float)buccal.x, 0f, (float)buccal.z));
        }
        // The gum mesh must be in place before both reconstructions run, since they act on this
        // jaw's teeth and gum.
        mh.dMesh = r.gum;
        ToothCervicalFillReconstruction.runCervicalFillReconstruction(this);
        InterproximalReconstruction.runExperimentalInterproximalReconstruction(this);
        mh.rebuildFoundationObjectsFromDmesh(false);
        foreach (ToothModel tm in teethModels)
        {
            // Roots are closed and the meshes pushed to the GameObjects only after the
            // reconstructions have changed them.
            tm.closeRoot();
            tm.applyDmeshToGO();
            tm.boundModelGO.GetComponent<ToothSurfaceAxisVisualizer>()?.initialize(tm, tm.axisVisualGO);
        }
        mh.updateMeshFromDmesh();
        gumProcessor = r.gumProcessor;
        // Reads mh.dMesh, so it has to run after the gum has been assigned and reconstructed.
        papillaRuns = findPapillaRuns(r.rings);
        invalidateBasePlaneLock();
        // The new teeth get a fresh base-plane lock, a reset deformer and pontic caches rebuilt
        // from scratch.
        deformer.reset();
        ponticSet.invalidateCaches();
        OnBuildingDoneCallBack?.Invoke(-1);
    }

    // A tooth object is named by its jaw and index, e.g. "UPPER TOOTH #2".
    private string toothName(int index)
    {
        // Any jaw type other than UPPER is named as lower.
        return (mh.jawType == ModelHandler.ModelJawType.UPPER ? "UPPER TOOTH #" : "LOWER TOOTH #") + index;
    }

    private ToothModel newToothModel(int index)
    {
        var tm = new ToothModel();
        GameObject go = emptyToothModelTemplateGO != null
            ? Instantiate(emptyToothModelTemplateGO, Vector3.zero, Quaternion.identity, transform)
            : new GameObject();
        go.transform.SetParent(transform, false);
        ensure<MeshFilter>(go);
        ensure<MeshRenderer>(go);
        ensure<ModelPreciseClickDetector>(go);
        ensure<ToothRotateHelper>(go);
        go.name = toothName(index);
        go.SetActive(true);
        tm.boundModelGO = go;
        tm.jawIndex = jawIndex;
        tm.toothIndex = index;
        // The tooth is added to teethModels and given its indices before init runs.
        teethModels.Add(tm);
        tm.init();
        // Tooth clicks are forwarded through _onToothClick, and attachment relocations are
        // re-raised on this jaw's event.
        tm.onToothClick.AddListener(_onToothClick);
        tm.onAttachementRelocation.AddListener((data) => onAttachementRelocation.Invoke(data));
        return tm;
    }

    /// <summary>
    /// The tooth's axis gizmo under axisGroupGO, at the centroid; its forward is the long axis.
    /// </summary>
    private GameObject newAxisGO(ToothModel tm)
    {
        GameObject template = GameObjectTemplates.instance != null ? GameObjectTemplates.instance.axisVisualTemplateGO : null;
        GameObject go = template != null ? Instantiate(template, axisGroupGO.transform) : new GameObject();
        go.name = "Axis " + tm.medicalIndex;
        go.transform.SetParent(axisGroupGO.transform, false);
        // Placed at the tooth's centroid, in the jaw's local space.
        go.transform.localPosition = (Vector3)tm.centroid;
        ensure<ToothRotateHelper>(go).targetTooth = tm;
        ToothAxisHandler handler = ensure<ToothAxisHandler>(go);
        if (handler.handlersGO == null)
        {
            handler.handlersGO = new GameObject("Handlers");
            handler.handlersGO.transform.SetParent(go.transform, false);
            handler.handlersGO.SetActive(false);
        }
        return go;
    }

    private List<PapillaRun> findPapillaRuns(List<int>[] rings)
    {
        var runs = new List<PapillaRun>();
        DMesh3 gum = mh.dMesh;
        // Only consecutive rings are compared, so papilla runs exist only between teeth i and i +
        // 1.
        for (int i = 0; i + 1 < rings.Length; i++)
        {
            var other = rings[i + 1].Where(gum.IsVertex).Select(v => gum.GetVertex(v)).ToList();
            if (other.Count == 0)
                continue;
            // Example: a ring-0 vertex 1.2 from some ring-1 vertex joins the run; at 1.6 from
            // every ring-1 vertex it does not. Vertices no longer in the gum are skipped.
            var ids = rings[i].Where(v => gum.IsVertex(v) && other.Any(p => p.Distance(gum.GetVertex(v)) < PAPILLA_REACH_MM)).ToArray();
            if (ids.Length > 0)
                runs.Add(new PapillaRun { leftToothIndex = i, rightToothIndex = i + 1, vIds = ids });
        }
        return runs;
    }

    public void destroySeparatedTeeth()
    {
        // Both the tooth object and its axis gizmo are destroyed.
        foreach (ToothModel tm in teethModels)
        {
            if (tm.axisVisualGO != null)
                Destroy(tm.axisVisualGO);
            if (tm.boundModelGO != null)
                Destroy(tm.boundModelGO);
        }
        teethModels.Clear();
        // A fresh, empty gum processor replaces the old bonds, and the papilla runs, pontics and
        // deformer state are cleared with the teeth.
        gumProcessor = new JawGumProcessor(this);
        papillaRuns = null;
        ponticSet.removeAll();
        deformer.reset();
    }

    /*
     * Gum deformation
     */

    public void deformByTooth(int toothIndex)
    {
        deformer.deform(new[] { toothIndex });
    }

    public void deformByAllTeeth()
    {
        // Passing null deforms by every tooth instead of a given list.
        deformer.deform(null);
    }

    /// <summary>
    /// Interactive dragging: with the cache on, the mesh is only re-uploaded per move; turning it
    /// off finishes a batch that deformed something with a full deformation and fresh normals.
    /// </summary>
    public void deformCacheSet(bool enabled = true)
    {
        // The pending state is read before the cache setting changes. Turning the cache off with
        // moves pending runs one full deformation.
        bool pending = deformer.cachedDeformPending;
        deformer.setCacheEnabled(enabled);
        if (!enabled && pending)
            deformByAllTeeth();
    }

    public void invalidateSkinWeights()
    {
        skinWeightsValid = false;
        deformer.invalidateWeights();
    }

    public void invalidateSocketRelax()
    {
        deformer.reset();
    }

    public void invalidateBasePlaneLock()
    {
        basePlaneLockValid = false;
    }

    /// <summary>
    /// Called before each deformation: bonds invalidated by a gum edit are recomputed, and gum
    /// vertices at or beyond the base plane stay put (their bonds are dropped once per base plane,
    /// again after invalidateBasePlaneLock).
    /// </summary>
    internal void ensureGumLocks()
    {
        // Nothing to lock before the teeth exist or while there is no gum mesh or gum processor.
        if (gumProcessor == null || mh.dMesh == null || teethModels.Count == 0)
            return;
        if (!skinWeightsValid)
        {
            skinWeightsValid = true;
            // Recomputed bonds would again reach the locked vertices, so the base-plane lock must
            // be rebuilt after them.
            basePlaneLockValid = false;
            gumProcessor.computeBonds();
            deformer.invalidateWeights();
        }
        if (basePlaneLockValid)
            return;
        // Marked valid before the early returns below, so a jaw without a base plane does not
        // retry on every deformation.
        basePlaneLockValid = true;
        basePlaneLockedVids = new HashSet<int>();
        var jawBase = mh.jawBase;
        if (jawBase == null || !mh.modelBaseEnabled)
            return;
        Vector3d origin = (Vector3d)jawBase.planePosition;
        Vector3d normal = (Vector3d)jawBase.planeNormal;
        if (normal.LengthSquared < 1e-12)
            return;
        normal.Normalize();
        DMesh3 gum = mh.dMesh;
        foreach (int vid in gum.VertexIndices())
            if ((gum.GetVertex(vid) - origin).Dot(normal) >= 0)
                basePlaneLockedVids.Add(vid);
        if (basePlaneLockedVids.Count == 0)
            return;
        foreach (var bonds in gumProcessor.deformationMap)
            foreach (int vid in basePlaneLockedVids)
                bonds.Remove(vid);
        deformer.invalidateWeights();
    }

    public void recalculateDeformMap(int[] newToOld)
    {
        // Each stored gum id is looked up in the array; ids outside it map to -1 and are dropped.
        remapGum(id => id >= 0 && id < newToOld.Length ? newToOld[id] : -1);
    }

    public void recalculateDeformMap(DMesh3.CompactInfo compactInfo)
    {
        recalculateDeformMap(compactInfo.MapV);
    }

    public void recalculateDeformMap(IIndexMap map)
    {
        remapGum(id => id >= 0 ? map[id] : -1);
    }

    private void remapGum(Func<int, int> map)
    {
        gumProcessor?.remap(map);
        if (papillaRuns != null)
            foreach (var run in papillaRuns)
                run.vIds = run.vIds.Select(map).Where(v => v >= 0).ToArray();
        // Changed ids make the base-plane lock and the deformer's weights stale.
        invalidateBasePlaneLock();
        deformer.invalidateWeights();
    }

    /*
     * Highlights, curve, milling base, occlusal plane
     */

    public void highlightTooth(int toothIndex)
    {
        // Out-of-range indices are ignored, and nothing happens without a ModelColorizer.
        if (toothIndex >= 0 && toothIndex < teethModels.Count)
            GetComponent<ModelColorizer>()?.setToothHighlighted(teethModels[toothIndex]);
    }

    public void cancelHighlightTooth(int toothIndex)
    {
        if (toothIndex >= 0 && toothIndex < teethModels.Count)
            GetComponent<ModelColorizer>()?.setToothNormalSeparated(teethModels[toothIndex]);
    }

    public void cancelHighlightAllTeeth()
    {
        var colorizer = GetComponent<ModelColorizer>();
        if (colorizer != null)
            foreach (ToothModel tm in teethModels)
                colorizer.setToothNormalSeparated(tm);
    }

    /// <summary>
    /// The arch as z = f(x): a least-squares parabola through the teeth's rest centroids.
    /// </summary>
    public float getTeethDirectionFunction(float x)
    {
        // Refit only when the number of teeth changes; moving teeth keeps the old curve.
        if (teethCurve == null || teethCurveCount != teethModels.Count)
            fitTeethCurve();
        return (float)(teethCurve[0] * x * x + teethCurve[1] * x + teethCurve[2]);
    }

    public Vector3 getJawCurvePos(float x)
    {
        float y = teethModels.Count > 0 ? (float)teethModels.Average(t => t.centroid.y) : 0f;
        return new Vector3(x, y, getTeethDirectionFunction(x));
    }

    private void fitTeethCurve()
    {
        teethCurveCount = teethModels.Count;
        // Uses each tooth's loadedPos, not its current centroid, so the curve follows the rest
        // positions.
        var pts = teethModels.Select(t => ((double)t.loadedPos.x, (double)t.loadedPos.z)).ToList();
        teethCurve = new double[3];
        if (pts.Count == 0)
            return;
        if (pts.Count < 3)
        {
            // With fewer than three teeth, the curve is flat at their mean z.
            teethCurve[2] = pts.Average(p => p.Item2);
            return;
        }
        // Normal equations of z = a x² + b x + c.
        double s0 = pts.Count, s1 = 0, s2 = 0, s3 = 0, s4 = 0, t0 = 0, t1 = 0, t2 = 0;
        foreach (var (px, pz) in pts)
        {
            double x2 = px * px;
            s1 += px; s2 += x2; s3 += x2 * px; s4 += x2 * x2;
            t0 += pz; t1 += px * pz; t2 += x2 * pz;
        }
        var m = new double[,] { { s4, s3, s2 }, { s3, s2, s1 }, { s2, s1, s0 } };
        var rhs = new[] { t2, t1, t0 };
        double det = det3(m);
        if (Math.Abs(det) < 1e-12)
        {
            teethCurve[2] = t0 / s0;
            return;
        }
        for (int c = 0; c < 3; c++)
        {
            var mc = (double[,])m.Clone();
            for (int r = 0; r < 3; r++)
                mc[r, c] = rhs[r];
            // Cramer's rule: each coefficient is the determinant with column c replaced by rhs,
            // divided by det. Example: the points (-1, 1), (0, 0), (1, 1) give det 4 and a = 1, b
            // = 0, c = 0, so z = x².
            teethCurve[c] = det3(mc) / det;
        }
    }

    private static double det3(double[,] m)
    {
        // Cofactor expansion along the first row.
        return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
             - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
             + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
    }

    /// <summary>
    /// Puts the milling base under the middle of the teeth on the base plane; with a new base
    /// (resetRotation) its rotation is reset too.
    /// </summary>
    public void resetMillingBasePosition(bool resetRotation)
    {
        if (millingBaseGO == null)
            return;
        Vector3 center = teethModels.Count > 0
            ? new Vector3((float)teethModels.Average(t => t.centroid.x), 0f, (float)teethModels.Average(t => t.centroid.z))
            : Vector3.zero;
        var jawBase = mh != null ? mh.jawBase : null;
        // Height is the base plane's y, unless that is exactly 0, in which case floorY is used.
        // Without a jaw base it is 0.
        center.y = jawBase != null ? (jawBase.planePosition.y != 0f ? jawBase.planePosition.y : jawBase.floorY) : 0f;
        millingBaseGO.transform.localPosition = center;
        if (resetRotation)
            millingBaseGO.transform.localRotation = Quaternion.identity;
    }

    public GameObject getOcclusalPlaneControlObject()
    {
        if (occlusalPlaneControlGO == null)
        {
            GameObject template = GameObjectTemplates.instance != null ? GameObjectTemplates.instance.occlusalPlaneObjectTemplateGO : null;
            // Created once and reused. The OcclusalPlane component is added if the template lacks
            // it.
            occlusalPlaneControlGO = template != null ? Instantiate(template, occlusalPlaneGroupGO.transform) : new GameObject("OcclusalPlaneControl");
            occlusalPlaneControlGO.transform.SetParent(occlusalPlaneGroupGO.transform, false);
            if (occlusalPlaneControlGO.GetComponent<OcclusalPlane>() == null)
                occlusalPlaneControlGO.AddComponent<OcclusalPlane>();
        }
        return occlusalPlaneControlGO;
    }

    public void markManufactureFrom(int step)
    {
        manufactureFromStep = step;
    }

    /*
     * Clicks
     */

    internal void _onToothClick(int toothIndex, RayHitInfo rayHitInfo)
    {
        // The jaw click fires before the tooth click.
        onJawClick.Invoke(jawIndex, rayHitInfo);
        onToothClick.Invoke(jawIndex, toothIndex, rayHitInfo);
    }

    /*
     * Saving and loading
     */

    private string getVisDataName(string append)
    {
        // Example: jaw 1 and "TeethCount" give "JawComposite:1/TeethCount", so both jaws can share
        // one file.
        return "JawComposite:" + jawIndex + "/" + append;
    }

    public void saveStructureToStream(VisFileWriter vfw)
    {
        // Points are written in dictionary order, and loading reads the names back by position in
        // that same order.
        var points = toothSeparationPoints.ToList();
        vfw.write(points.Count, getVisDataName("SeparationPointsCount"));
        for (int i = 0; i < points.Count; i++)
        {
            vfw.write(points[i].Key, getVisDataName("SeparationPointName:" + i));
            // Indices are written into the objects before they save, so their own keys match their
            // position in this jaw.
            points[i].Value.jawIndex = jawIndex;
            points[i].Value.separationPointIndex = i;
            points[i].Value.saveStructureToStream(vfw);
        }
        vfw.write(toothOutlines.Count, getVisDataName("OutlinesCount"));
        for (int i = 0; i < toothOutlines.Count; i++)
        {
            toothOutlines[i].jawIndex = jawIndex;
            toothOutlines[i].outlineIndex = i;
            vfw.write(toothOutlines[i].name ?? "", getVisDataName("OutlineName:" + i));
        }
        vfw.write(teethModels.Count, getVisDataName("TeethCount"));
        for (int i = 0; i < teethModels.Count; i++)
        {
            teethModels[i].jawIndex = jawIndex;
            teethModels[i].toothIndex = i;
            teethModels[i].saveStructureToStream(vfw);
        }
        // The pontics get the bare jaw prefix, e.g. "JawComposite:1/".
        ponticSet.saveToStream(vfw, getVisDataName(""));
        modifiedOcclusionHandler?.saveStructureToStream(vfw);
        vfw.write((int)visibilityState, getVisDataName("VisibilityState"));
    }

    public void saveDataToStream(VisFileWriter vfw)
    {
        foreach (ToothOutline outline in toothOutlines)
            outline.saveDataToStream(vfw);
        foreach (ToothModel tm in teethModels)
            tm.saveDataToStream(vfw);
        // The flag is written even without a processor; loadDataFromStream also uses this key to
        // tell whether any data exists.
        vfw.write(gumProcessor != null, getVisDataName("GumProcessorExists"));
        gumProcessor?.saveDataToStream(vfw);
        vfw.write(papillaRuns?.Count ?? 0, getVisDataName("PapillaRunsCount"));
        for (int i = 0; papillaRuns != null && i < papillaRuns.Count; i++)
        {
            vfw.write(papillaRuns[i].leftToothIndex, getVisDataName("PapillaLeft:" + i));
            vfw.write(papillaRuns[i].rightToothIndex, getVisDataName("PapillaRight:" + i));
            vfw.write(papillaRuns[i].vIds, getVisDataName("PapillaVids:" + i));
        }
        vfw.write(useWideGumDeform, getVisDataName("UseWideGumDeform"));
        vfw.write(millingBaseID ?? "", getVisDataName("MillingBaseID"));
        vfw.write(millingDistance, getVisDataName("MillingDistance"));
        vfw.write(millingContours, getVisDataName("MillingContours"));
        vfw.write(verticalPrintEnabled, getVisDataName("VerticalPrintEnabled"));
        vfw.write(verticalPrintNormalVector, getVisDataName("VerticalPrintNormal"));
        vfw.write(refinementStartStep, getVisDataName("RefinementStartStep"));
        vfw.write(refinementInsertedKeystep, getVisDataName("RefinementInsertedKeystep"));
        // An empty array is written when the list is null, and the flag after it tells null apart
        // from an empty list.
        vfw.write(refinementFrozenCounts != null ? refinementFrozenCounts.ToArray() : new int[0], getVisDataName("RefinementFrozenCounts"));
        vfw.write(refinementFrozenCounts != null, getVisDataName("RefinementFrozen"));
        vfw.write(refinementHasNewModel, getVisDataName("RefinementHasNewModel"));
        vfw.write(manufactureFromStep, getVisDataName("ManufactureFromStep"));
        vfw.write(preRefinementManufactureFrom, getVisDataName("PreRefinementManufactureFrom"));
    }

    /// <summary>
    /// Main thread: recreates seed points, outline objects and tooth GameObjects with their
    /// attachments; meshes follow in loadDataFromStream and reach the GameObjects in
    /// prepareSyncPhased.
    /// </summary>
    public void loadStructureFromStream(VisFileReader vfr)
    {
        // The old points, outlines and teeth are cleared first, even when the file has no data for
        // this jaw.
        clearForLoad();
        // A missing TeethCount key means the file holds no structure for this jaw, so the jaw
        // stays empty.
        if (!vfr.hasKey(getVisDataName("TeethCount")))
            return;
        int pointsCount = vfr.readInt(getVisDataName("SeparationPointsCount"));
        var stage = FindAnyObjectByType<SeparationToothPointsSelectionStageController>(FindObjectsInactive.Include);
        for (int i = 0; i < pointsCount; i++)
        {
            string name = vfr.readString(getVisDataName("SeparationPointName:" + i));
            // Without the stage, the name is still read but the seed point is not created.
            if (stage == null)
            {
                Debug.LogWarning("[JawComposite] no seed point stage in the scene, seed point " + name + " skipped");
                continue;
            }
            var point = new ToothSeparationPoint(stage, mh, toothControlPointsGroupGO, jawIndex, i);
            point.loadStructureFromStream(vfr);
            toothSeparationPoints[name] = point;
        }
        int outlinesCount = vfr.readInt(getVisDataName("OutlinesCount"));
        for (int i = 0; i < outlinesCount; i++)
        {
            string name = vfr.readString(getVisDataName("OutlineName:" + i));
            GameObject go = newOutlineGO(name);
            // Outlines start with a zero centre, a forward axis and an identity rotation; their
            // saved data is read in loadDataFromStream.
            var outline = new ToothOutline(name, Vector3.zero, Vector3.forward, Quaternion.identity, mh, go, jawIndex, i);
            go.GetComponent<ToothOutlineObjectController>()?.assingToothOutlinePack(outline);
            toothOutlines.Add(outline);
        }
        int teethCount = vfr.readInt(getVisDataName("TeethCount"));
        for (int i = 0; i < teethCount; i++)
            newToothModel(i).loadStructureFromStream(vfr);
        ponticSet.loadFromStream(vfr, getVisDataName(""));
        modifiedOcclusionHandler?.loadStructureFromStream(vfr);
        visibilityState = (VisibilityState)vfr.readInt(getVisDataName("VisibilityState"));
    }

    private void clearForLoad()
    {
        foreach (var point in toothSeparationPoints.Values)
            point.deletePoints();
        toothSeparationPoints.Clear();
        foreach (var outline in toothOutlines)
            outline.clear();
        toothOutlines.Clear();
        destroySeparatedTeeth();
        markOutlineInteriorMapDirty();
    }

    /// <summary>
    /// Loading thread: outline paths (the model graph is loaded by then), tooth meshes and
    /// movements, the gum bonds and the jaw's bookkeeping.
    /// </summary>
    public void loadDataFromStream(VisFileReader vfr)
    {
        // No GumProcessorExists key means no data section for this jaw, so nothing is read.
        if (!vfr.hasKey(getVisDataName("GumProcessorExists")))
            return;
        foreach (ToothOutline outline in toothOutlines)
            outline.loadDataFromStream(vfr);
        foreach (ToothModel tm in teethModels)
            tm.loadDataFromStream(vfr);
        // A fresh processor is made even when the file says none was saved, so gumProcessor is
        // never null after loading.
        gumProcessor = new JawGumProcessor(this);
        if (vfr.readBoolean(getVisDataName("GumProcessorExists")))
            gumProcessor.loadDataFromStream(vfr);
        int runs = vfr.readInt(getVisDataName("PapillaRunsCount"));
        // Zero runs loads as null, matching a null list saved as count 0.
        papillaRuns = runs > 0 ? new List<PapillaRun>() : null;
        for (int i = 0; i < runs; i++)
        {
            papillaRuns.Add(new PapillaRun
            {
                leftToothIndex = vfr.readInt(getVisDataName("PapillaLeft:" + i)),
                rightToothIndex = vfr.readInt(getVisDataName("PapillaRight:" + i)),
                vIds = vfr.readIntArray(getVisDataName("PapillaVids:" + i))
            });
        }
        useWideGumDeform = vfr.readBoolean(getVisDataName("UseWideGumDeform"));
        millingBaseID = vfr.readString(getVisDataName("MillingBaseID"));
        millingDistance = vfr.readFloat(getVisDataName("MillingDistance"));
        millingContours = vfr.readFloat(getVisDataName("MillingContours"));
        verticalPrintEnabled = vfr.readBoolean(getVisDataName("VerticalPrintEnabled"));
        verticalPrintNormalVector = vfr.readVector3(getVisDataName("VerticalPrintNormal"));
        refinementStartStep = vfr.readInt(getVisDataName("RefinementStartStep"));
        refinementInsertedKeystep = vfr.readBoolean(getVisDataName("RefinementInsertedKeystep"));
        int[] frozen = vfr.readIntArray(getVisDataName("RefinementFrozenCounts"));
        // The frozen counts are read first, then kept only when the RefinementFrozen flag says the
        // list was not null.
        refinementFrozenCounts = vfr.readBoolean(getVisDataName("RefinementFrozen")) ? frozen.ToList() : null;
        refinementHasNewModel = vfr.readBoolean(getVisDataName("RefinementHasNewModel"));
        manufactureFromStep = vfr.readInt(getVisDataName("ManufactureFromStep"));
        preRefinementManufactureFrom = vfr.readInt(getVisDataName("PreRefinementManufactureFrom"));
        // Loaded gum ids may differ from the ones the lock was built for, so it is rebuilt on the
        // next deformation.
        invalidateBasePlaneLock();
    }

    public void prepareSync()
    {
        // Enumerates every phase at once, so the whole preparation runs synchronously.
        foreach (var _ in prepareSyncPhased()) { }
    }

    /// <summary>
    /// Main thread, one step per tooth: meshes and poses onto the GameObjects, then the gum is
    /// bent to the loaded poses and the pontics are placed.
    /// </summary>
    public IEnumerable<string> prepareSyncPhased()
    {
        // An iterator: nothing runs until the caller enumerates it, and each yield ends one step.
        foreach (ToothModel tm in teethModels)
        {
            tm.prepareSync();
            // Loaded teeth were made before the jaw's type was read; named now that it is known.
            tm.boundModelGO.name = toothName(tm.toothIndex);
            if (tm.axisVisualGO == null)
            {
                tm.axisVisualGO = newAxisGO(tm);
                // Teeth without an axis gizmo get one, and their loaded long axis is applied
                // again, with the forward of longAxisRotation as the side direction.
                tm.setLongAxis(tm.longAxis, tm.longAxisRotation * Vector3.forward);
                tm.boundModelGO.GetComponent<ToothSurfaceAxisVisualizer>()?.initialize(tm, tm.axisVisualGO);
            }
            // A progress label with the jaw index and the tooth's medicalIndex.
            yield return "čelist " + jawIndex + ": zub " + tm.medicalIndex;
        }
        foreach (ToothOutline outline in toothOutlines)
            outline.drawOutlineLines();
        // The deformer is reset and the pontics updated after all teeth have their loaded poses.
        deformer.reset();
        ponticSet.invalidateCaches();
        ponticSet.updateAll();
        yield return "čelist " + jawIndex + ": dáseň";
    }

    public void finishLoadingAsync() { }
}
