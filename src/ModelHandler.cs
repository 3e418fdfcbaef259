/*
 * Loads one jaw scan on a background thread, cleans it, and hands it to Update, which applies it
 * on the main thread to the renderer, click detector, gum deformer and optional base. The working
 * mesh dMesh and its AABB tree treeMesh are shared by these steps, and loadFailed is the only
 * signal the worker thread sends besides its own stopped state. The same handler saves and
 * restores its data through VisFileWriter/VisFileReader under keys prefixed with modelIndex. When
 * a graph is restored lazily, its height, spread and Dijkstra passes wait until something first
 * reads modelGraph or calls ensureModelGraphReady.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using g3;
using gs;
using Lean.Touch;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ModelHandler : MonoBehaviour, IWorkspaceLoadable
{
    /// <summary>
    /// Raised by Update the first time the load thread is seen stopped, or readyToUpdateMesh is
    /// set, before the mesh is applied, so it fires even when the load failed.
    /// </summary>
    public delegate void OnLoaded();
    public event ModelHandler.OnLoaded onLoadedDone;
    
    public ModelPreciseClickDetector clickDetector;
    public JawModelInitializer initializer;
    
    public GameObject compareObjectGO;
    public bool compareObjectLoaded;
    /// <summary>
    /// Rebuilt by rebuildFoundationObjectsFromDmesh and reloadMeshFromUnbasedSMesh. Methods that
    /// replace dMesh, such as compactDmesh, fillSmallHoles and applyTransform, leave it as it was;
    /// loadActionImpl rebuilds it after its own replacements.
    /// </summary>
    public DMeshAABBTree3 treeMesh;
    public DMesh3 dMesh;
    /// <summary>
    /// Snapshot of dMesh taken by saveMeshToUnbasedSMesh and restored by
    /// reloadMeshFromUnbasedSMesh; it is also written to and read from the vis stream.
    /// </summary>
    public SMesh preparedUnbasedMesh;
    [HideInInspector]
    public LetterCreator letterCreator;
	[HideInInspector] 
	public UnityAction onMeshUpdate;
    /// <summary>
    /// Lazy: po načtení z .vis se dopočet ModelGraphu (Dijkstra) odkládá do ensureModelGraphReady
    /// nebo do prvního čtení modelGraph.
    /// </summary>
    private ModelGraph _modelGraph;
    /// <summary>
    /// May return a graph whose height, spread and Dijkstra passes have not run yet.
    /// </summary>
    public ModelGraph peekModelGraph { get { return _modelGraph; } } // bez dopočtu
    /// <summary>
    /// The getter starts the deferred computation, except inside the load window. The setter clears
    /// the deferred flag, so assigning a graph marks it as complete.
    /// </summary>
    public ModelGraph modelGraph
    {
        get
        {
            if (modelGraphComputeDeferred && !modelGraphLoadWindow) ensureModelGraphReady();
            return _modelGraph;
        }
        set { _modelGraph = value; modelGraphComputeDeferred = false; }
    }
    private readonly object modelGraphEnsureLock = new object();
    /// <summary>
    /// Volatile so that the unlocked first check in ensureModelGraphReady sees a value written on
    /// another thread.
    /// </summary>
    private volatile bool modelGraphComputeDeferred; // loadDataFromStream lazy cesta → compute až vyžádáno
    /// <summary>
    /// Set only while jawComposite.loadDataFromStream runs, so reads of modelGraph from there
    /// return the raw graph without computing.
    /// </summary>
    private bool modelGraphLoadWindow;               // uvnitř load-okna se dopočet nespouští

    /// <summary>Idempotentní dopočet ModelGraphu. </summary>
    public void ensureModelGraphReady()
    {
        if (!modelGraphComputeDeferred) return;
        lock (modelGraphEnsureLock)
        {
            if (!modelGraphComputeDeferred) return; // mezitím dopočteno
            if (_modelGraph == null) { modelGraphComputeDeferred = false; return; }
            UnityEngine.Debug.Log("[S1a] ensureModelGraphReady: odložený dopočet ModelGraph startuje");
            if (_modelGraph.treeMesh != null && !_modelGraph.treeMesh.IsValid)
                _modelGraph.treeMesh.Build(DMeshAABBTree3.BuildStrategy.TopDownMidpoint, DMeshAABBTree3.ClusterPolicy.Default);
            try {
                _modelGraph.computeHeightOmniDirectional();
                _modelGraph.computeSpreads();
                _modelGraph.computeDijkstra();
                UnityEngine.Debug.Log("[S1a] ensureModelGraphReady: hotovo");
            } finally { modelGraphComputeDeferred = false; }
        }
    }
    /// <summary>
    /// One thread per instance, created unstarted; load starts it at most once, because a Thread
    /// cannot be restarted.
    /// </summary>
    private ModelHandler()
    {
        loadThread = new Thread(loadAction);
    }
    public string path = "";
    public bool isSeparated;
    public bool loadFailed; // set by a background load that struck an error — never touch the mesh, never spin forever
    private Thread loadThread;
    /// <summary>
    /// Last observed thread state, so Update reacts only to the transition into Stopped and not on
    /// every frame afterwards.
    /// </summary>
    ThreadState previousState = ThreadState.Unstarted;
    public Material objectMaterial;
    private bool isLoaded;
    /// <summary>
    /// Filled by saveInverseIndexMap and used once by reloadMeshFromUnbasedSMesh, which then
    /// empties it; an empty array means there is nothing to remap.
    /// </summary>
    public int[] unbasedSMeshInvertIndexMap = new int[] { };
    
    public JawBase jawBase;
    private JawComposite jawComposite;
    public enum ModelJawType : int
    {
        UPPER = 0, LOWER = 1, UNDEFINED = -1
    }
    public ModelJawType jawType = ModelJawType.UNDEFINED;
    public int modelIndex = -1;
    /// <summary>
    /// Set from the mesh geometry in loadActionImpl, while jawType comes from load or from the vis
    /// file.
    /// </summary>
    public ModelJawType detectedJawType = ModelJawType.UNDEFINED;
	/// <summary>
	/// Lets other code make the next Update reapply the current dMesh without a new load.
	/// </summary>
	public bool readyToUpdateMesh = false;
    
    private bool _modelBaseEnabled = false;
    /// <summary>
    /// The setter also toggles the base holder object; loadDataFromStream and Update use the
    /// backing field directly and leave that object alone.
    /// </summary>
    public bool modelBaseEnabled
    {
        set
        {
            GetComponent<JawBase>().baseModelHolderGO.SetActive(value);
            _modelBaseEnabled = value;
        }
        get
        {
            return _modelBaseEnabled;
        }
    }
    public bool usesClosedDeformableGum
    {
        get
        {
            return jawComposite != null && jawComposite.useWideGumDeform;
        }
    }
    public bool isAlignedByOcclusalBase = false;

	public bool preferColoredModel = false;
	public bool jawTypeMismatchDetected = false;
    

    /// <summary>
    /// compareObjectGO must be assigned before this runs, because setupCompareGizmo dereferences
    /// it.
    /// </summary>
    private void Awake()
    {
        jawBase = GetComponent<JawBase>();
        clickDetector = GetComponent<ModelPreciseClickDetector>();
        jawComposite = GetComponent<JawComposite>();
        letterCreator = GetComponent<LetterCreator>();
        setupCompareGizmo();
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the block runs when the thread has just become Stopped,
    /// or whenever readyToUpdateMesh is set. Setting isLoaded here also keeps load from starting
    /// again.
    /// </summary>
    private void Update()
    {
        if(loadThread.ThreadState == ThreadState.Stopped && previousState != ThreadState.Stopped
           || readyToUpdateMesh)
        {
            previousState = loadThread.ThreadState;
            readyToUpdateMesh = false;
            if (!isLoaded)
            {
                onLoadedDone?.Invoke();
                isLoaded = true;
            }
            // onLoadedDone has already fired at this point, so listeners are told about a failed
            // load too.
            if (loadFailed || dMesh == null)
            {
                // Background load failed and published a stopped thread with no usable mesh.
                // Never read a null dMesh.
                Debug.LogWarning("[NEWCASE] Skipping mesh update — model failed to load: " + path);
                return;
            }
            // [PERF-diag] rozlišit, který úsek hlavního vlákna drží UI: mesh upload vs. jaw deform+mapy vs. base.
            System.Diagnostics.Stopwatch perfMain = System.Diagnostics.Stopwatch.StartNew();
            updateMeshFromDmesh();
            long msMesh = perfMain.ElapsedMilliseconds;
// [PERF] --- Callback[onMeshUpdate] ---
			onMeshUpdate?.Invoke();
            onMeshUpdate = null;
            GetComponent<JawComposite>().deformer.reset();
            long msDeform = perfMain.ElapsedMilliseconds;
            // The teeth extremes are refreshed before setGOMesh, so the base mesh is built from
            // current limits.
            if (_modelBaseEnabled)
            {
                refreshEndingPointsOfTeethForJawBase();
                GetComponent<JawBase>().setGOMesh();
            }
            UnityEngine.Debug.Log("[PERF] main-thread apply " + jawType + ": mesh=" + msMesh + " ms, +deform=" + (msDeform - msMesh) + " ms, +base=" + (perfMain.ElapsedMilliseconds - msDeform) + " ms, celkem " + perfMain.ElapsedMilliseconds + " ms (" + path + ")");
        }
        else
        {
            // Tracks the state frame by frame, for example Unstarted, then Running, then Stopped,
            // so that Stopped is detected once.
            previousState = loadThread.ThreadState;
        }
    }
    /// <summary>
    /// Points every rotator and translator under the compare object at the compare object's own
    /// transform, so dragging its handles moves the compare mesh.
    /// </summary>
    private void setupCompareGizmo()
    {
        foreach (var dragRotator in compareObjectGO.GetComponentsInChildren<DragRotateGenericAroundAxis>())
        {
            dragRotator.targetTransform = compareObjectGO.transform;
        }
        foreach (var translator in compareObjectGO.GetComponentsInChildren<LeanDragTranslateAlongAxis>())
        {
            translator.targetTransforms = new List<Transform>()
            {
                compareObjectGO.transform
            };
        }
        foreach (var translator in compareObjectGO.GetComponentsInChildren<LeanDragTranslateAlongPlane>())
        {
            translator.targetTransforms = new List<Transform>()
            {
                compareObjectGO.transform
            };
        }
        
    }
    /// <summary>
    /// For example, modelIndex 1 and "dMesh" give "ModelHandler:1/dMesh"; modelIndex must match
    /// between save and load for the keys to be found.
    /// </summary>
    private string getVisDataName(string append)
    {
        return "ModelHandler:" + modelIndex + "/" + append;
    }
    /// <summary>
    /// jawIndex is set on the composite and on the name gizmo before they save, so their own keys
    /// are scoped to this jaw as well.
    /// </summary>
    public void saveStructureToStream(VisFileWriter vfw)
    {
        jawComposite.jawIndex = modelIndex;
        jawComposite.saveStructureToStream(vfw);
        vfw.write(jawBase.floorY, getVisDataName("JawBaseFloorY"));
        vfw.write(isGizmoVisible(), getVisDataName("IsGizmoVisible"));
        vfw.write(jawBase.jawHeightSetterGO.transform.position, getVisDataName("JawBaseHeight"));
        vfw.write(jawBase.jawHeightSetterGO.transform.rotation, getVisDataName("JawBaseRotation"));
        NamePositionGizmoController namePositionGizmoController = jawBase.lettersWithBase.GetComponent<NamePositionGizmoController>();
        namePositionGizmoController.jawIndex = modelIndex;
        namePositionGizmoController.saveStructureToStream(vfw);
        vfw.write(jawBase.lettersWithBase.activeSelf, getVisDataName("JawNameEnabled"));
        vfw.write(isAlignedByOcclusalBase, getVisDataName("IsAlignedByOcclusalBase"));
        vfw.write((int)jawType, getVisDataName("ModelJawType"));
    }

    /// <summary>
    /// The existence flag and the base flag are written before their optional data;
    /// loadDataFromStream checks the same flags to know whether to read that data.
    /// </summary>
    public void saveDataToStream(VisFileWriter vfw)
    {
        vfw.write(isSeparated, getVisDataName("IsSeparated"));
        vfw.write(dMesh, getVisDataName("dMesh"));
        vfw.write(_modelGraph != null, getVisDataName("ModelGraphExists"));
        if(_modelGraph != null)
            vfw.write(_modelGraph.dMesh, getVisDataName("ModelGraphDMesh"));
        jawComposite.saveDataToStream(vfw);
        vfw.write(_modelBaseEnabled, getVisDataName("ModelBaseEnabled"));
        if(_modelBaseEnabled)
        {
            vfw.write(jawBase.planePosition, getVisDataName("ModelBasePlanePosition"));
            vfw.write(jawBase.planeNormal, getVisDataName("ModelBasePlaneNormal"));
        }

        vfw.write(preparedUnbasedMesh, getVisDataName("PreparedUnbasedMesh"));
        vfw.write(unbasedSMeshInvertIndexMap, getVisDataName("UnbasedSMeshInvertIndexMap"));
    }

    /// <summary>
    /// Reading depends on the file's visDataVersion. Below 2, the rotation is reset to identity and
    /// the name gizmo keeps its state. From 3 on, jawType is read, with a guess if the read throws.
    /// Older files are guessed only when jawType is still UNDEFINED. A closed deformable gum always
    /// hides the height gizmo, whatever flag was saved.
    /// </summary>
    public void loadStructureFromStream(VisFileReader vfr)
    {
        jawComposite = GetComponent<JawComposite>();
        jawComposite.jawIndex = modelIndex;
        jawComposite.loadStructureFromStream(vfr);
        jawBase.floorY = vfr.readFloat(getVisDataName("JawBaseFloorY"));
        bool gizmoVisible = vfr.readBoolean(getVisDataName("IsGizmoVisible"));
        if (usesClosedDeformableGum)
        {
            hideGizmos();
        }
        else if (gizmoVisible)
        {
            showGizmos();
        }
        else
        {
            hideGizmos();
        }
        jawBase.jawHeightSetterGO.transform.position = vfr.readVector3(getVisDataName("JawBaseHeight"));
        isAlignedByOcclusalBase = vfr.readBoolean(getVisDataName("IsAlignedByOcclusalBase"));
        NamePositionGizmoController namePositionGizmoController = jawBase.lettersWithBase.GetComponent<NamePositionGizmoController>();
        namePositionGizmoController.jawIndex = modelIndex;
        if (vfr.visDataVersion >= 2)
        {
            namePositionGizmoController.loadStructureFromStream(vfr);
            jawBase.jawHeightSetterGO.transform.rotation = vfr.readQuaternion(getVisDataName("JawBaseRotation"));
            jawBase.lettersWithBase.SetActive(vfr.readBoolean(getVisDataName("JawNameEnabled")));
        }
        else
        {
            jawBase.jawHeightSetterGO.transform.rotation = Quaternion.identity;
        }

        if (vfr.visDataVersion >= 3)
        {
            try
            {
                jawType = (ModelJawType)vfr.readInt(getVisDataName("ModelJawType"));
            }
            catch
            {
                Debug.LogWarning("Unable to load jawType from vis file. Guessing then.");
                jawType = guessJawType();
            }
        }
        else if (jawType == ModelJawType.UNDEFINED)
        {
            jawType = guessJawType();
        }
    }

    /// <summary>
    /// The dMesh tree is built before the composite loads, and the graph is never built from dMesh
    /// here. The lazy branch assigns _modelGraph directly so the deferred flag stays set; the eager
    /// branch goes through the property, which clears it.
    /// </summary>
    public void loadDataFromStream(VisFileReader vfr)
    {
        dMesh = vfr.readDMesh3(getVisDataName("dMesh"));
        isSeparated = vfr.readBoolean(getVisDataName("IsSeparated"));
        bool graphExistsBool = false;
        if (vfr.visDataVersion >= 2)
        {
            graphExistsBool = vfr.readBoolean(getVisDataName("ModelGraphExists"));
            unbasedSMeshInvertIndexMap = vfr.readIntArray(getVisDataName("UnbasedSMeshInvertIndexMap"));
        }
        if (graphExistsBool)
        {
            var modelGraphDMesh = vfr.readDMesh3(getVisDataName("ModelGraphDMesh"));
            if (TeldezoFeatureFlags.LoadPerfLazyStructures) {
                // lazy: struktura + Dijkstra odložené do ensureModelGraphReady (první přístup)
                var mgTree = new DMeshAABBTree3(modelGraphDMesh, false);
                _modelGraph = new ModelGraph();
                _modelGraph.init(modelGraphDMesh, mgTree);
                modelGraphComputeDeferred = true;
            } else {
                var modelGraphTree = new DMeshAABBTree3(modelGraphDMesh, true);
                modelGraph = new ModelGraph();
                modelGraph.init(modelGraphDMesh, modelGraphTree);
                modelGraph.computeHeightOmniDirectional();
                modelGraph.computeSpreads();
                modelGraph.computeDijkstra();
            }
        }
        rebuildFoundationObjectsFromDmesh(buildModelGraph: false); // ModelGraph — lazy
        modelGraphLoadWindow = true;
        // try/finally closes the load window even if the composite's load throws, so later reads
        // of modelGraph still start the deferred computation.
        try { jawComposite.loadDataFromStream(vfr); }
        finally { modelGraphLoadWindow = false; }
        _modelBaseEnabled = vfr.readBoolean(getVisDataName("ModelBaseEnabled"));
        if (_modelBaseEnabled)
        {
            // Files older than version 2 hold no plane, so the base is regenerated from the plane
            // values already on jawBase.
            if(vfr.visDataVersion >= 2)
            {
                jawBase.planePosition = vfr.readVector3(getVisDataName("ModelBasePlanePosition"));
                jawBase.planeNormal = vfr.readVector3(getVisDataName("ModelBasePlaneNormal"));
            }
            rebuildBase();
        }
        preparedUnbasedMesh = vfr.readSMesh(getVisDataName("PreparedUnbasedMesh"));
    }
    /// <summary>
    /// The order changes the result. With a shift of (1,0,0) and a 90° turn about Y, a vertex at
    /// the origin moves to (1,0,0) and is then swung onto the Z axis, one unit out. Rotating first
    /// leaves it at (1,0,0). Only dMesh changes; the tree and the Unity mesh are left as they were.
    /// </summary>
    public void applyTransform(Vector3 shiftVector, Quaternion rotation, bool posBeforeRot = true)
    {
        if (posBeforeRot)
        {
            MeshTransforms.Translate(dMesh, shiftVector);
            MeshTransforms.Rotate(dMesh, rotation);
            return;
        }
        MeshTransforms.Rotate(dMesh, rotation);
        MeshTransforms.Translate(dMesh, shiftVector);
    }
    /// <summary>
    /// Always builds a fresh AABB tree for the current dMesh. The graph, when requested, goes
    /// through the property setter, which clears any deferred flag, and is then computed in the
    /// same order as in ensureModelGraphReady: height, spreads, Dijkstra.
    /// </summary>
    public void rebuildFoundationObjectsFromDmesh(bool buildModelGraph = true)
    {
        UnityEngine.Debug.Log("[RBF] start: dMesh tris=" + (dMesh != null ? dMesh.TriangleCount : -1) + " buildGraph=" + buildModelGraph + " — AABB build");
        treeMesh = new DMeshAABBTree3(dMesh, autoBuild: false);
        treeMesh.Build(DMeshAABBTree3.BuildStrategy.TopDownMidpoint, DMeshAABBTree3.ClusterPolicy.Default);
        if (buildModelGraph)
        {
            UnityEngine.Debug.Log("[RBF] AABB done — modelGraph.init");
            modelGraph = new ModelGraph();
            modelGraph.init(dMesh, treeMesh);
            UnityEngine.Debug.Log("[RBF] init done — computeHeightOmniDirectional");
            modelGraph.computeHeightOmniDirectional();
            UnityEngine.Debug.Log("[RBF] height done — computeSpreads");
            modelGraph.computeSpreads();
            UnityEngine.Debug.Log("[RBF] spreads done — computeDijkstra");
            modelGraph.computeDijkstra();
            UnityEngine.Debug.Log("[RBF] computeDijkstra done");
        }
        UnityEngine.Debug.Log("[RBF] DONE");
    }

    /// <summary>
    /// Copies dMesh into a new mesh with dense ids. The inverse map is built before dMesh is
    /// replaced, because its length uses the old MaxVertexID. The returned CompactInfo maps old
    /// vertex ids to new ones, and callers can feed it to recalculateJawCompositeGumDeformMap.
    /// </summary>
    public DMesh3.CompactInfo compactDmesh(IIndexMap additionalMap, bool saveToInverseMap)
    {
        UnityEngine.Debug.Log("MADE COMPACT!");
        DMesh3 newMesh = new DMesh3(true, false, false, false);
        var retCompactInfo = newMesh.CompactCopy(dMesh, true, true, true);
        if (additionalMap != null && saveToInverseMap)
        {
            saveInverseIndexMap(retCompactInfo, dMesh.MaxVertexID, additionalMap);
        }
        dMesh = newMesh;
        return retCompactInfo;
    }

    /// <summary>
    /// additionalMap is chained with the compaction's vertex map. For each source index i with a
    /// non-negative result val, inverseMap[val] = i; for example, if index 5 maps to 2,
    /// inverseMap[2] becomes 5. Entries that no index reaches stay 0. The length is the larger of
    /// additionalMap's MaxIndex (0 if it is not an IndexMap) and the given length.
    /// </summary>
    void saveInverseIndexMap(DMesh3.CompactInfo compactInfo, int length, IIndexMap additionalMap)
    {
        int additionalMaxVal = additionalMap is IndexMap ? ((IndexMap)additionalMap).MaxIndex : 0;
        ChainedIndexMap chainedIndexMap = new ChainedIndexMap(additionalMap, compactInfo.MapV);
        length = Mathf.Max(additionalMaxVal, length);
        int[] inverseMap = new int[length];
        inverseMap[0] = 0;
        for (int i = 0; i < length; i++)
        {
            int val = chainedIndexMap[i];
            if(val >= 0)
                inverseMap[val] = i;
        }
        unbasedSMeshInvertIndexMap = inverseMap;
    }
    
    /// <summary>
    /// Runs every phase at once by draining the phased enumerator.
    /// </summary>
    public void prepareSync()
    {
        foreach (var _ in prepareSyncPhased()) { /* bez splashe: vše jedním zavoláním */ }
    }

    /// <summary>
    /// Jako prepareSync, ale po dílčích fázích yield (popisek pro splash).
    /// </summary>
    public IEnumerable<string> prepareSyncPhased()
    {
        updateMeshFromDmesh();
        gameObject.SetActive(false); //máme připraveno, tak můžeme model skrýt
        if (_modelBaseEnabled) {
            jawBase.baseModelHolderGO.SetActive(true);
            refreshEndingPointsOfTeethForJawBase();
            jawBase.setGOMesh();
        }
        if (dMesh.HasVertexColors)
        {
            preferColoredModel = true;
        }
        yield return "čelist " + modelIndex + ": jaw mesh";
		foreach (string zubStep in jawComposite.prepareSyncPhased())
			yield return zubStep;
    }
    public void finishLoadingAsync()
    {
        
    }
    /// <summary>
    /// Only a floorY of exactly 0.1 reaches the index rule, where modelIndex 0 gives UPPER and any
    /// other index gives LOWER.
    /// </summary>
    private ModelJawType guessJawType()
    {
        if (jawBase.floorY > 0.1f)
        {
            return ModelJawType.UPPER;
        }
        if (jawBase.floorY < 0.1f)
        {
            return ModelJawType.LOWER;
        }

        if (modelIndex != 0)
            return ModelJawType.LOWER;
        return ModelJawType.UPPER;
    }
    /// <summary>
    /// Ignored once the load has finished or the thread has left Unstarted; jawType is set before
    /// the start because loadActionImpl compares it with the detected type.
    /// </summary>
    public void load(ModelJawType type)
    {
        if (!isLoaded && loadThread.ThreadState == ThreadState.Unstarted)
        {
            jawType = type;
            loadThread.Start();
        }
    }
    private void loadAction()
    {
        try
        {
            loadActionImpl();
        }
        catch (Exception e)
        {
            // This runs on a background thread — an escaping exception would kill the thread
            // silently and leave Update waiting on a mesh that never comes.
            loadFailed = true;
            dMesh = null;
            UnityEngine.Debug.LogError("[NEWCASE] loadAction threw on background thread for '" + path + "' (handled, no crash): " + e);
        }
    }

    /// <summary>
    /// Timing for one background load; logMem reports the time since its previous call.
    /// </summary>
    System.Diagnostics.Stopwatch loadPerfWatch;
    long loadPerfLastMs;
    // [MEM-diag] log each big load phase with mesh size + managed heap.
    private void logMem(string stage)
    {
        long ms = -1, dmsMs = -1;
        if (loadPerfWatch != null) { ms = loadPerfWatch.ElapsedMilliseconds; dmsMs = ms - loadPerfLastMs; loadPerfLastMs = ms; }
        long managedMb = System.GC.GetTotalMemory(false) / (1024 * 1024);
        long nativeMb = -1;
        try { nativeMb = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / (1024 * 1024); } catch { }
        int tris = dMesh != null ? dMesh.TriangleCount : -1;
        UnityEngine.Debug.Log("[MEM] " + stage + " — " +
            (dmsMs < 0 ? "" : ("+" + dmsMs + " ms (celkem " + ms + " ms), ")) +
            "managed " + managedMb + " MB, total(native) " + (nativeMb < 0 ? "n/a(bg)" : nativeMb + " MB") + ", tris=" + tris + " (" + path + ")");
    }
    /// <summary>
    /// Runs on the load thread and writes only to fields. The steps run in order: read, remove
    /// degenerate triangles, compact, decimate (before or after cleaning, depending on the flag),
    /// detect and fix orientation, convert coordinates, keep the largest part, fill holes, build
    /// the AABB tree. Nothing touches Unity objects; Update applies the result.
    /// </summary>
    private void loadActionImpl()
    {
        loadPerfWatch = System.Diagnostics.Stopwatch.StartNew();
        loadPerfLastMs = 0;
        logMem("00 before ReadMesh");
        (DMesh3 dMesh, IOReadResult) ioResult = StandardMeshReader.ReadMesh(path);
        Debug.Log(ioResult.Item2.message);
        dMesh = ioResult.Item1;
        if (dMesh == null)
        {
            // Reader failed — flag it so Update publishes the failed load instead of spinning forever.
            loadFailed = true;
            UnityEngine.Debug.LogError("[NEWCASE] StandardMeshReader returned null mesh for '" + path + "' (" + ioResult.Item2.message + ")");
            return;
        }
        Debug.Log($"Mesh loaded: {dMesh.TriangleCount} triangles, {dMesh.VertexCount} vertices");
        logMem("01 after ReadMesh");
        int removedCount = 0;
        var degenerateTris = new List<int>();
        // Ids are collected first and removed afterwards, so the mesh is not changed while its
        // triangle indices are being enumerated. Triangles with an area below 1e-10 count as
        // degenerate.
        foreach (int tid in dMesh.TriangleIndices()) {
            var tri = dMesh.GetTriangle(tid);
            var v0 = dMesh.GetVertex(tri.a);
            var v1 = dMesh.GetVertex(tri.b);
            var v2 = dMesh.GetVertex(tri.c);
            if (MathUtil.Area(v0, v1, v2) < 1e-10)
                degenerateTris.Add(tid);
        }
        foreach (int tid in degenerateTris) {
            dMesh.RemoveTriangle(tid, true, false);
            removedCount++;
        }
        if (removedCount > 0) {
            Debug.Log($"Removed {removedCount} degenerate triangles");
        }
        logMem("02 after degenerate removal");
        // Renumbers vertices and triangles densely after the removals.
        dMesh.CompactInPlace(false);
        logMem("03 after CompactInPlace");
        bool decimateAfterClean = TeldezoFeatureFlags.ImportPerfV2DecimateAfterClean;
        // GC.Collect after decimation frees the dropped geometry before the next large phase.
        if (!decimateAfterClean) { decimate(); System.GC.Collect(); logMem("04 after decimate"); }
        // The scan's own geometry tells its jaw and whether it lies upside down, read before the
        // coordinate flip below; a jaw picked the wrong way round is corrected when it is loaded.
        detectedJawType = JawTypeDetector.detectJawType(dMesh);
        if (JawTypeDetector.isFlippedScan(dMesh, detectedJawType)) JawTypeDetector.flipMeshVertically(dMesh);
        // Flags a mismatch only when detection produced a type and it differs from the requested
        // jawType.
        jawTypeMismatchDetected = detectedJawType != ModelJawType.UNDEFINED && detectedJawType != jawType;
        // Converts the handedness of the coordinate system and then turns the mesh 180° about Y;
        // these steps run after the orientation checks that depend on the raw coordinates.
        MeshTransforms.FlipLeftRightCoordSystems(dMesh);
        MeshTransforms.Rotate(dMesh, Quaternionf.AxisAngleD(Vector3f.AxisY, 180));
        cleanModelFromLittleParts(false, true);
        logMem("05 after cleanModelFromLittleParts");
        if (decimateAfterClean) { decimate(); System.GC.Collect(); logMem("05b after decimate (ImportPerfV2: po cleanModelFromLittleParts)"); }
        fillSmallHoles();
        System.GC.Collect();
        logMem("06 after fillSmallHoles");
        // Only the AABB tree is built here; the model graph is left for later.
        rebuildFoundationObjectsFromDmesh(buildModelGraph: false);
        logMem("07 after rebuildFoundation (AABB)");
        
        if (dMesh.HasVertexColors)
        {
            preferColoredModel = true;
        }
        logMem("08 load DONE");
    }

    private void decimate()
    {
        Reducer reducer = new Reducer(dMesh);
        // Decimation target is 80000 triangles.
        reducer.ReduceToTriangleCount(80000);
    }

    /// <summary>
    /// Opravuje nezaručeně platné části meshe.
    /// </summary>
    public void fixReturningVertexes()
    {
        if (isSeparated)
            return;
        EdgeloopFixer edgeloopFixer = new EdgeloopFixer();
        edgeloopFixer.fixEdgeLoop(dMesh);
    }

    /// <summary>
    /// Rebuilduje base od nuly.
    /// </summary>
    public void rebuildBase()
    {
        jawBase.regenerate();
    }
    
    public void setBaseFloorYPosition(float yPos)
    {
        jawBase.floorY = yPos;
    }
    public void resetBaseFloorYPosition()
    {
        jawBase.floorY = 0;
    }
    /*F:System.Void:updateMesh:#:Podle toho, jaky je aktualni dMesh, updatuje jeho viz.data i meshovy renderer. #ModelPreciseClickDetector pouzita k prirazeni noveho meshe, tedy pouzitelne pro aktualizaci detektoru poloh bodu na meshi #*/
    public void updateMeshFromDmesh()
    {
        g3UnityUtils.SetGOMesh(this.gameObject, dMesh);
        GetComponent<ModelPreciseClickDetector>().assignMeshes(dMesh, treeMesh);
    }

    public bool isThreadRunning()
    {
        // Compares for equality, so a thread that is sleeping or blocked reports false.
        return loadThread.ThreadState == ThreadState.Running;
    }

    public void hideGizmos()
    {
        jawBase.jawHeightSetterGO.SetActive(false);
    }
    public void showGizmos()
    {
        jawBase.jawHeightSetterGO.SetActive(true);
    }

    public void saveMeshToUnbasedSMesh()
    {
        preparedUnbasedMesh = new SMesh(dMesh);
    }

    /// <summary>
    /// With no snapshot, it takes one from the current mesh and returns without reloading.
    /// Otherwise dMesh and its tree are rebuilt from the snapshot, and a pending inverse map is
    /// applied once to the gum deform map and then emptied. The Unity mesh is not updated here.
    /// </summary>
    public void reloadMeshFromUnbasedSMesh()
    {
        if (preparedUnbasedMesh == null)
        {
            preparedUnbasedMesh = new SMesh(dMesh);
            return;
        }
        dMesh = new DMesh3(preparedUnbasedMesh.toDMesh3(), true, true, true, true);
        treeMesh = new DMeshAABBTree3(dMesh, false);
        treeMesh.Build(DMeshAABBTree3.BuildStrategy.TopDownMidpoint, DMeshAABBTree3.ClusterPolicy.Default);
        if (unbasedSMeshInvertIndexMap != null && unbasedSMeshInvertIndexMap.Length > 0)
        {
            jawComposite.recalculateDeformMap(unbasedSMeshInvertIndexMap);
            unbasedSMeshInvertIndexMap = new int[]{};
        }
    }

    public bool isGizmoVisible()
    {
        // Uses activeInHierarchy, so the gizmo counts as hidden when a parent is inactive, even
        // after showGizmos.
        return jawBase.jawHeightSetterGO.activeInHierarchy;
    }

    public bool isJawVisibleByVisibilityController()
    {
        return gameObject.GetComponent<MeshRenderer>().enabled;
    }
    public void setJawVisibleByVisibilityController(bool isVisible)
    {
        gameObject.GetComponent<MeshRenderer>().enabled = isVisible;
    }

    /// <summary>
    /// The base holder is checked for null before its renderer is touched, so this also works for a
    /// jaw without a base.
    /// </summary>
    public void setMaterialIfNotSetYet(Material mat)
    {
        if (GetComponent<MeshRenderer>().material != mat)
            GetComponent<MeshRenderer>().material = mat;
        if (jawBase != null && jawBase.baseModelHolderGO != null && jawBase.baseModelHolderGO.GetComponent<MeshRenderer>().material != mat)
            jawBase.baseModelHolderGO.GetComponent<MeshRenderer>().material = mat;
    }

    /// <summary>
    /// Reduces model to biggest subpart.
    /// </summary>
    /// <returns></returns>
    public DSubmesh3 cleanModelFromLittleParts(bool forced = false, bool apply = true)
    {
        if (isSeparated && !forced)
        {
            return null;
                }
        DSubmesh3 retSubmesh = MeshConnectedComponents.LargestT(dMesh);
        if (apply)
        {
            dMesh = retSubmesh.SubMesh;
        }
        return retSubmesh;
    }
    private class EdgeLoopComparer : IComparer<EdgeLoop>
    {
        public int Compare(EdgeLoop x, EdgeLoop y)
        {
            // Sorts longest loop first; the first loop, the outer border, is
            // skipped by the fill loops that start at index 1.
            if (y.getEdgeLoopLength() < x.getEdgeLoopLength()) return -1;
            if (y.getEdgeLoopLength() > x.getEdgeLoopLength()) return 1;
            return 0;
        }
    }
    /// <summary>
    /// Fills little holes on mesh.
    /// </summary>
    public void fillSmallHoles()
    {
        if(isSeparated)
            return;
        MeshBoundaryLoops mbl = new MeshBoundaryLoops(dMesh, true);
        List<EdgeLoop> edgeLoops = mbl.Loops;
        edgeLoops.Sort(new EdgeLoopComparer());
        for (int i = 1; i < edgeLoops.Count; i++)
        {
            Debug.Log("Stitching looops: " + edgeLoops[i].VertexCount);
            MinimalHoleFill stitcher = new MinimalHoleFill(dMesh, edgeLoops[i]);
            stitcher.Apply();
            dMesh = stitcher.Mesh;
        }
    }

    /// <summary>
    /// Fills little holes on mesh.
    /// </summary>
    public void fillHolesForSegmentation()
    {
        MeshBoundaryLoops mbl = new MeshBoundaryLoops(dMesh, true);
        var edgeLoops = mbl.Loops;
        if (edgeLoops.Count <= 1)
            return;
        edgeLoops.Sort(new EdgeLoopComparer());

        int filled = 0;
        for (int i = 1; i < edgeLoops.Count; i++)
        {
            try
            {
                MinimalHoleFill stitcher = new MinimalHoleFill(dMesh, edgeLoops[i]);
                stitcher.Apply();
                dMesh = stitcher.Mesh;
                filled++;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not fill hole #" + i + " with " + edgeLoops[i].VertexCount + " vertices: " + e.Message);
            }
        }
        Debug.Log("fillHolesForSegmentation: filled " + filled + " / " + (edgeLoops.Count - 1) + " holes");
    }
    /// <summary>
    /// Recalculates gum deform maps of the jaw composite.
    /// </summary>
    public void recalculateJawCompositeGumDeformMap(DMesh3.CompactInfo compactInfo)
    {
        jawComposite.recalculateDeformMap(compactInfo);
    }
    /// <summary>
    /// Recalculates gum deform maps of the jaw composite.
    /// </summary>
    public void recalculateJawCompositeGumDeformMap(IIndexMap indexmap)
    {
        jawComposite.recalculateDeformMap(indexmap);
    }

    /// <summary>
    /// With no teeth, both limits are reset to zero vectors; if no tooth has a dMesh, the old
    /// limits are kept. Crown vertices, or the full mesh when no rootless mesh exists, are offset
    /// by each tooth's centroid.
    /// </summary>
    public void refreshEndingPointsOfTeethForJawBase()
    {
        if (jawComposite.teethModels.Count == 0)
        {
            jawBase.frontToothHighestPosition = default;
            jawBase.backToothHighestPosition = default;
            return;
        }

        // Jen zuby s načteným dMesh.
        var teethArray = jawComposite.teethModels.Where(m => m.dMesh != null).ToList();
        if (teethArray.Count == 0)
        {
            Debug.LogWarning("[base-limit] žádný zub nemá načtený dMesh → extrémy ponechány beze změny.");
            return;
        }
        if (teethArray.Count < jawComposite.teethModels.Count)
            Debug.LogWarning("[base-limit] extrémy z " + teethArray.Count + "/" + jawComposite.teethModels.Count + " načtených zubů (zbytek se dopočítá při dalším refreshi).");
        // DefaultIfEmpty puts the lowest-z or highest-z tooth into an empty group, so Min and Max
        // never run on an empty sequence.
        var sorted = teethArray.OrderBy(m => m.centroid.z).ToList();
        var frontTeeth = teethArray.Where(model => model.centroid.z < 0).DefaultIfEmpty(sorted.First());
        var backTeeth = teethArray.Where(model => model.centroid.z >= 0).DefaultIfEmpty(sorted.Last());
        System.Func<ToothModel, DMesh3> crownOf = t => t.toothDMeshWithoutRoot ?? t.dMesh;
        var minZFronntT = frontTeeth.Min(tooth => tooth.centroid.z + crownOf(tooth).Vertices().Min(verticle => verticle.z));
        var maxZBackTeeth = backTeeth.Max(tooth => tooth.centroid.z + crownOf(tooth).Vertices().Max(verticle => verticle.z));
        
        // A quarter of the way from the front extreme to the back extreme; for example, -30 and 20
        // give -17.5. The groups are then split again at this point.
        var dividePoint = Mathf.Lerp((float)minZFronntT, (float)maxZBackTeeth, 0.25f);
        
        frontTeeth = teethArray.Where(model => model.centroid.z < dividePoint).DefaultIfEmpty(sorted.First());
        backTeeth = teethArray.Where(model => model.centroid.z >= dividePoint).DefaultIfEmpty(sorted.Last());

        double maxFrontBase;
        double maxBackBase;
        // An upper jaw takes the largest y in each group, any other jaw type the smallest.
        if (jawType == ModelJawType.UPPER)
        {
            maxFrontBase = frontTeeth.Max(tooth => tooth.centroid.y + crownOf(tooth).Vertices().Max(verticle => verticle.y));
            maxBackBase = backTeeth.Max(tooth => tooth.centroid.y + crownOf(tooth).Vertices().Max(verticle => verticle.y));
        }
        else
        {
            maxFrontBase = frontTeeth.Min(tooth => tooth.centroid.y + crownOf(tooth).Vertices().Min(verticle => verticle.y));
            maxBackBase = backTeeth.Min(tooth => tooth.centroid.y + crownOf(tooth).Vertices().Min(verticle => verticle.y));
        }

        // The z values come from the first split (by centroid sign), the y values from the second;
        // the back group's y pairs with the back-most z.
        jawBase.frontToothHighestPosition = new Vector3(0, (float)maxBackBase, (float)maxZBackTeeth);
        jawBase.backToothHighestPosition = new Vector3(0, (float)maxFrontBase, (float)minZFronntT);
        Debug.Log("FHP: " + jawBase.frontToothHighestPosition.ToString());
        Debug.Log("BHP: " + jawBase.backToothHighestPosition.ToString());
    }
    
    /// <summary>
    /// Reads synchronously on the calling thread, and the path parameter hides the field. The mesh
    /// is shifted so its centroid sits at the object's origin, then the object is moved to that
    /// centroid, so it appears in place but rotates about its own center.
    /// </summary>
    public void loadCompareModel(string path)
    {
        (DMesh3 dMesh, IOReadResult) ioResult = StandardMeshReader.ReadMesh(path);
        Debug.Log(ioResult.Item2.message);
        if (ioResult.Item1 == null)
        {
            Debug.LogWarning("StandardMeshReader returned null mesh for '" + path + "' (" + ioResult.Item2.message + ")");
            return;
        }
        
        Vector3d center = MeshMeasurements.Centroid(ioResult.Item1, true);
        g3.MeshTransforms.Translate(ioResult.Item1, -center);
        g3UnityUtils.SetGOMesh(compareObjectGO, ioResult.Item1);
        compareObjectGO.transform.position = (Vector3)center;
        compareObjectLoaded = true;
    }

    /// <summary>
    /// Clears the flag and the mesh filter's mesh; the object and its gizmo handlers stay.
    /// </summary>
    public void resetCompareModel()
    {
        compareObjectLoaded = false;
        compareObjectGO.GetComponent<MeshFilter>().mesh = null;
    }
}
