/*
 * Lets the user place one seed point per tooth on a jaw mesh, tune each seed's core size and
 * growth threshold, and grow tooth regions from the seeds. The grown regions split the mesh into a
 * gum submesh and a tooth submesh and yield per-tooth outlines. UI requests go through the state
 * manager's request methods, while the growth work runs on background threads: recolor,
 * detectAllTeeth, calculateModelGraphWithCallback and buildOutlinesFromLoops. Those threads write
 * their results into shared fields and raise flags plus a thread counter. Update then polls these
 * on the main thread to apply triangles, draw outlines, hide the loader and fire one-shot
 * callbacks.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using UnityEngine;
using System.Threading;
using System.Linq;
using g3;
using System;
using UnityEngine.Events;
using Lean.Gui;
/// <summary>
/// Stage controller whose slot index (position in nameArray) is the key shared by
/// currentToothIndex, the per-slot result arrays and the default range tables.
/// </summary>
public class SeparationToothPointsSelectionStageController : _StageController
{
    /// <summary>
    /// Tooth names in arch order from one end, through the midline (11/21 or 31/41), to the other
    /// end; array position is the slot index used everywhere else.
    /// </summary>
    public static readonly string[] teethNamesUpper = { "18", "17", "16", "15", "14", "13", "12", "11", "21", "22", "23", "24", "25", "26", "27", "28" };
    public static readonly string[] teethNamesLower = { "38", "37", "36", "35", "34", "33", "32", "31", "41", "42", "43", "44", "45", "46", "47", "48" };

    /// <summary>
    /// Default core diameters in mm per slot, same order as the name arrays; addNewTooth halves
    /// them before storing, e.g. upper slot 0 ("18") gives 11 mm and expansionCoreSize 5.5.
    /// </summary>
    public static readonly float[] teethDefaultRangesUpper = { 11, 11, 11, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 11, 11, 11 };
    public static readonly float[] teethDefaultRangesLower = { 11, 11, 11, 8, 8, 8, 5.6f, 5.6f, 5.6f, 5.6f, 8, 8, 8, 11, 11, 11 };

    /// <summary>
    /// MIN_RANGE and MAX_RANGE bound the core-diameter slider mapping in mm; DEFAULT_RANGE is a
    /// sentinel telling addNewTooth to take the size from the default tables.
    /// </summary>
    private const float MIN_RANGE = 0.1f;
    private const float MAX_RANGE = 20;
    private const float DEFAULT_RANGE = -1;
    // Margin kept above the detected gum line when capping the expansion of anterior teeth (§100).
    private const float ANTERIOR_APICAL_MARGIN_MM = 0.6f;
    /// <summary>
    /// Thresholds compared with a vertex's normalHeight during growth; switch positions 0, 1 and 2
    /// map to LOW, MEDIUM and HIGH.
    /// </summary>
    private const float LOW_THRESHOLD = 0.0007f;
    private const float HIGH_THRESHOLD = 0.0023f;
    private const float MEDIUM_THRESHOLD = 0.0015f;

    /// <summary>§53.1 — anterior teeth: they get a secondary incisal seed and gum exit
    /// points before the expansion.</summary>
    private static readonly HashSet<string> anteriorTeeth = new HashSet<string>{
        "11","12","13","21","22","23","31","32","33","41","42","43"};

    /// <summary>§53.1 — lower posterior teeth whose default margin is LOW instead of MEDIUM.</summary>
    private static readonly HashSet<string> lowMarginDefaultTeeth = new HashSet<string>{
        "36","37","38","46","47","48"};

    /// <summary>
    /// Distance handed to calcualteOutline as the distal drop for terminal lower molars in
    /// detectAllTeeth.
    /// </summary>
    private const float TERMINAL_DISTAL_DROP_MM = 0.0f;

    public override string stageName
    {
        get
        {
            return "SeparationToothPointsSelectionStageController";
        }
    }
    /// <summary>
    /// Any jaw type other than UPPER uses the lower names, so the slot count is 16 either way.
    /// </summary>
    string[] nameArray { get
        {
            if(mh.jawType == ModelHandler.ModelJawType.UPPER)
            {
                return teethNamesUpper;
            }
            else
            {
                return teethNamesLower;
            }
        } }

    /// <summary>
    /// Resolved through jawModelInitializer on every access, so targetJawModelIndex must be valid
    /// before the stage begins.
    /// </summary>
    GameObject activeJawModel { get => jawModelInitializer.getJawGameObjectByIndex(targetJawModelIndex); }
    /// <summary>
    /// -1 means idle; a positive value counts running jobs; 0 means every job finished and Update
    /// has not yet handled it.
    /// </summary>
    int backgroundThreadCounter = -1;

    public UnityEngine.UI.Slider rangeSlider;
    public TextMeshProUGUI rangeLabel;
    public LeanSwitch thresholdSwitch;
    public TextMeshProUGUI currentToothNameLabel;
    public GameObject expansionSpherePreviewTemplateGO;
    public GameObject doneButtonGO;
    public GameObject applyToothPointButtonGO;
    public GameObject expandButtonGO;

    public GameObject pointTemplateGO;
    public GameObject arrowTemplateGO;
    public TextMeshProUGUI indexText;
    public JawModelInitializer jawModelInitializer;
    [HideInInspector]
    public int targetJawModelIndex = -1;
    /// <summary>
    /// Live view of the composite's dictionary, so any access before onBeginStage assigns
    /// jawComposite fails.
    /// </summary>
    Dictionary<string, ToothSeparationPoint> toothPoints { get => jawComposite.toothSeparationPoints; }
    public int currentToothIndex = 0;
    /// <summary>
    /// Null when the current slot has no seed; callers that dereference it must check
    /// isCurrentToothSet first.
    /// </summary>
    ToothSeparationPoint activeTooth { get {
            if (toothPoints.ContainsKey(nameArray[currentToothIndex]))
            {
                return toothPoints[nameArray[currentToothIndex]];
            } else {
                return null;
            }
        } }

    ApplicationAction applicationAction { get { return GetComponentInParent<ApplicationAction>(); } }

    /// <summary>
    /// Setting the cached results to null forces recolor and detectAllTeeth to reallocate per-slot
    /// arrays and stops singleColor from merging triangles left over from an earlier run.
    /// </summary>
    protected override void onBeginStage()
    {
        teethTrisIdsSeparated = null;
        teethEdgeLoops = null;
        teethTriIds = null;
        gumTriIds = null;

        // jawComposite has to be set before setStageData and toothPoints are touched, because both
        // read through it.
        jawComposite = activeJawModel.GetComponent<JawComposite>();
        activeJawModel.SetActive(true);
        duoColor();
        jawComposite.toothControlPointsGroupGO.SetActive(true);
        // The matching RemoveListener in onEndStage keeps clicks from reaching this stage once it
        // has ended.
        activeJawModel.GetComponent<ModelPreciseClickDetector>().clickEventTap.AddListener(onJawClick);
        mh = jawComposite.mh;


        if (expandButtonGO == null && uiStageGameObject != null)
        {
            // No button assigned: look for the text containing "Expand" in the stage UI and
            // take its LeanButton, or else the text's parent.
            TextMeshProUGUI[] expandTextsAll = uiStageGameObject.GetComponentsInChildren<TextMeshProUGUI>(includeInactive: true);
            for (int i = 0; i < expandTextsAll.Length; i++)
            {
                TextMeshProUGUI ti = expandTextsAll[i];
                if (ti.text != null && ti.text.Contains("Expand"))
                {
                    LeanButton leanPar = ti.GetComponentInParent<LeanButton>();
                    expandButtonGO = (leanPar != null) ? leanPar.gameObject
                        : (ti.transform.parent != null ? ti.transform.parent.gameObject : ti.gameObject);
                    break;
                }
            }
        }
        // The Expand button stays hidden for the whole stage, whether it was assigned or found by
        // the text search above.
        if (expandButtonGO != null)
        {
            expandButtonGO.SetActive(false);
        }
        setStageData();

        // Seeds already present when the stage opens are regrown at once, so the two-colour view
        // matches them.
        if(jawComposite.toothSeparationPoints.Count > 0)
        {
            detectAllTeeth();
        }
    }
    void setStageData()
    {
        setToothIndex(0);
    }
    /// <summary>
    /// Reverses onBeginStage; singleColor runs while the model is still active and merges both
    /// submeshes back into submesh 0.
    /// </summary>
    protected override void onEndStage()
    {
        activeJawModel.GetComponent<ModelPreciseClickDetector>().clickEventTap.RemoveListener(onJawClick);
        singleColor();
        activeJawModel.SetActive(false);
        jawComposite.toothControlPointsGroupGO.SetActive(false);
    }

    ModelHandler mh;
    JawComposite jawComposite;

    /// <summary>
    /// Builds the model graph on a worker when it is missing, then marks its boundary vertices; the
    /// callback runs later on the main thread from Update, once the thread counter drops to 0.
    /// </summary>
    public void calculateModelGraphWithCallback(UnityAction callback)
    {
        ModelHandler mh = jawComposite.GetComponent<ModelHandler>();
        threadDoneCallback = callback;


        getStateManager().loaderGO.SetActive(true);

        calculateGraphThread = new Thread(() => {

            if (mh.modelGraph == null)
            {
                mh.fillHolesForSegmentation();
                // Rebuilt as a compacted copy of the filled mesh before the foundation objects are
                // regenerated from it.
                mh.dMesh = new DMesh3(mh.dMesh, true);
                mh.rebuildFoundationObjectsFromDmesh(true);
                mh.readyToUpdateMesh = true;
            }

            mh.modelGraph.markBoundaryVertices();

            decrementBackgroundThreadCounter();
            });
        // The counter is raised before Start, so the worker's decrement can never run ahead of the
        // increment.
        incrementBackgroundThreadCounter();
        calculateGraphThread.Start();
    }

    public void freeModelGraph()
    {
    }

    /// <summary>
    /// One-shot callback for the current background job; Update calls it once the counter reaches 0
    /// and then clears it.
    /// </summary>
    UnityAction threadDoneCallback;
    UnityAction postDetectCallback;
    /// <summary>
    /// Silent mode set by detectAllTeethWithCallback; Update saves the workspace instead of
    /// recolouring and then resets the flag.
    /// </summary>
    bool skipExpansionVisuals = false;
    bool postDetectCallbackReady = false;
    /// <summary>
    /// Per-slot triangle id sets of the grown regions; a null entry means the slot has no region.
    /// </summary>
    SortedSet<int>[] teethTrisIdsSeparated;
    /// <summary>
    /// Flattened vertex indices, three per triangle, for submesh 1 (teeth) and submesh 0 (gum),
    /// built on a worker thread.
    /// </summary>
    int[] teethTriIds;
    int[] gumTriIds;
    /// <summary>
    /// Per-slot outer boundary loop of each region; buildOutlinesFromLoops reads these, so a
    /// recolor or detection must have filled them first.
    /// </summary>
    EdgeLoop[] teethEdgeLoops;

    public GameObject progressBarGO;


    // Variables for threads
    private Thread recolorThread;
    private Thread buildOutlinesThread;
    private Thread calculateGraphThread;
    /// <summary>
    /// Written by worker threads and consumed once by Update on the main thread, where mesh and
    /// GameObject calls are made.
    /// </summary>
    bool readyToRecolor = false;
    bool outlinesReadyToDraw = false;
    // End

    // Debug visualization for expansion boundary stop points
    private List<Vector3[]> expansionBoundaryLoops = new List<Vector3[]>();
    /// <summary>
    /// Destroyed and cleared at the start of each detectAllTeeth run.
    /// </summary>
    private List<GameObject> expansionLoopGOs = new List<GameObject>();
    // End

    void Update()
    {
        // The counter check comes first so the callback later in this frame runs after any
        // recolour or outline drawing flagged by the same job. Workers set those flags before they
        // decrement.
        bool finishedBackgroungThread = false;
        if (backgroundThreadCounter == 0)
        {
            getStateManager().loaderGO.SetActive(false);
            backgroundThreadCounter = -1;
            finishedBackgroungThread = true;
            Debug.Log($"[DETECT] Thread finished! threadDoneCallback is {(threadDoneCallback != null ? "SET" : "NULL")}");
        }
        
        // The done button stays disabled while the index is negative, which only happens when the
        // public field is set from outside, because setToothIndex always wraps into range.
        if(currentToothIndex < 0)
        {
            doneButtonGO.GetComponent<ButtonRecolorer>().setAsDisabled();
            doneButtonGO.GetComponent<LeanButton>().enabled = false;
        }
        else
        {
            doneButtonGO.GetComponent<ButtonRecolorer>().setAsBlue();
            doneButtonGO.GetComponent<LeanButton>().enabled = true;
        }

        if(readyToRecolor)
        {
            readyToRecolor = false;
            // In silent mode no submesh triangles are written, but the workspace is still saved,
            // matching finishRecoloring's last step.
            if (!skipExpansionVisuals)
            {
                try { finishRecoloring(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            else
            {
                // Silent mode: no recolouring, only save the workspace.
                try { getStateManager().GetComponent<WorkspaceLoader>().saveWorkspace(null); }
                catch (Exception e) { Debug.LogException(e); }
                skipExpansionVisuals = false;
            }
        }

        // Only outlines whose outlineReady flag the worker set are drawn.
        if (outlinesReadyToDraw)
        {
            outlinesReadyToDraw = false;
            try
            {
                foreach (ToothOutline to in jawComposite.toothOutlines)
                {
                    if (to.outlineReady)
                    {
                        to.drawOutlineLines();
                    }
                }
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Cleared after the call, so a callback fires once per finished job.
        if (finishedBackgroungThread)
        {
            if (threadDoneCallback != null)
            {
                threadDoneCallback();
            }
            threadDoneCallback = null;
        }

        // Fire the post-detection callback once the detection results are in.
        if (postDetectCallbackReady)
        {
            postDetectCallbackReady = false;
            // The callback is copied and cleared before it runs, so a callback that registers a
            // new one is not wiped out afterwards.
            UnityAction act = postDetectCallback;
            postDetectCallback = null;
            Debug.Log("[DETECT] Firing postDetectCallback");
            if (act != null) act();
        }
    }

    public void resetState()
    {
        targetJawModelIndex = -1;
        currentToothIndex = 0;
    }
    /// <summary>
    /// A click asks for a new seed only when the current slot is empty or the last slot is still
    /// free; with both filled, the click is ignored.
    /// </summary>
    void onJawClick(RayHitInfo rayHitInfo)
    {

        bool hasLastTooth = toothPoints.ContainsKey(nameArray[nameArray.Length - 1]);
        bool hasCurrentTooth = toothPoints.ContainsKey(nameArray[currentToothIndex]);
        if (!hasLastTooth || !hasCurrentTooth)
        {
            requestAddNewTooth(rayHitInfo.pos);

        }
    }
    void requestAddNewTooth(Vector3 pos)
    {
        // The state manager gets the current index with the position; addNewTooth then searches
        // forward from that index for a free slot.
        getStateManager()._segmentControlPointsAddTooth(pos, currentToothIndex);
    }

    /// <summary>
    /// Adds a new tooth to the internal state -
    /// centered at the specified position. Aligned
    /// to the supplied long axis direction.
    /// </summary>
    /// <param name="pos">Center of the tooth</param>
    /// <param name="longAxisVector">Long axis direction of the tooth</param>
    /// <param name="expansionThreshold">Expansion threshold value</param>
    /// <param name="coreSize">Core size for expansion</param>
    public void addNewTooth(Vector3 pos, Vector3 longAxisVector, float expansionThreshold = MEDIUM_THRESHOLD, float coreSize = DEFAULT_RANGE)
    {
        // Searches forward from the current slot to the first free one; a free slot must exist at
        // or after currentToothIndex, because the loop has no upper bound.
        int newToothIndex = currentToothIndex;
        while (toothPoints.ContainsKey(nameArray[newToothIndex]))
        {
            newToothIndex++;
        }
        setToothIndex(newToothIndex);

        // §53.1 — lower posterior teeth get LOW instead of the default MEDIUM threshold.
        if (TeldezoFeatureFlags.LowerMolarPosteriorMargin
            && Mathf.Abs(expansionThreshold - MEDIUM_THRESHOLD) < 1e-5f
            && lowMarginDefaultTeeth.Contains(nameArray[newToothIndex]))
        {
            expansionThreshold = LOW_THRESHOLD;
            Debug.Log("[segment] Zub " + nameArray[newToothIndex] + ": default margin LOW (§53.1).");
        }

        // Example: lower slot 6 ("32") gives 5.6 mm, stored below as expansionCoreSize 2.8, with a
        // core sphere scale of 2.8.
        if (coreSize == DEFAULT_RANGE)
        {
            coreSize = (mh.jawType == ModelHandler.ModelJawType.UPPER
                            ? teethDefaultRangesUpper[newToothIndex]
                            : teethDefaultRangesLower[newToothIndex]);
        }

        // The last argument is the dictionary count before this insert.
        toothPoints.Add(nameArray[newToothIndex], new ToothSeparationPoint(this, activeJawModel.GetComponent<ModelHandler>(),
            jawComposite.toothControlPointsGroupGO, jawComposite.jawIndex, toothPoints.Count));

        // activeTooth resolves to the new seed here because setToothIndex moved to newToothIndex
        // and the key was just inserted.
        activeTooth.setCenterPoint(pos, longAxisVector);
        activeTooth.expansionThreshold = expansionThreshold;
        activeTooth.expansionCoreSize = coreSize / 2;
        activeTooth.expansionCoreGO.transform.localScale = new Vector3(coreSize/2, coreSize/2, coreSize/2);
        setSliders();

        // The preview starts only when no background job runs (counter below 0), so two workers
        // never write the shared result arrays at once.
        if(TeldezoFeatureFlags.LiveExpansionPreview && backgroundThreadCounter < 0)
        {
            recolor(newToothIndex, true);

        }

        // Moves on to the next empty slot after the new one; if every later slot is filled, the
        // selection stays on the new tooth.
        int indexToChangeTo = newToothIndex + 1;
        while (indexToChangeTo < nameArray.Length && toothPoints.ContainsKey(nameArray[indexToChangeTo]))
        {
            indexToChangeTo++;
        }
        if(indexToChangeTo < nameArray.Length)
            setToothIndex(indexToChangeTo);
    }

    /// <summary>
    /// Returns the most occlusal vertex near the click: a breadth-first walk limited to 5 units
    /// from the click, scoring only vertices within 1.5 units of the line through the click along
    /// the jaw's up axis.
    /// </summary>
    private Vector3 snapToHighestPoint(Vector3 pos, ModelGraph graph)
    {
        Vector3d posD = new Vector3d(pos.x, pos.y, pos.z);
        Vrtx nearest = graph.getNearestToPoint(posD, null);
        // With no graph vertex near the click, the position comes back unchanged.
        if (nearest == null) return pos;

        // Pick the most occlusal vertex inside a thin tube along the jaw "up"
        // direction through the click position.
        Vector3 upVec = activeJawModel.transform.up;
        Vector3d upD = new Vector3d(upVec.x, upVec.y, upVec.z);
        upD.Normalize();
        // The sign makes "higher" mean more occlusal for both jaws: +up for the lower jaw, -up for
        // the upper.
        double gumDeepSign = (mh.jawType == ModelHandler.ModelJawType.LOWER) ? 1.0 : -1.0;

        // BFS from nearest vertex to find the most extreme vertex along occlusal
        // = the occlusal axis point. Stay within jaw-width radius of click position.
        double maxDotHeight = gumDeepSign * nearest.position.Dot(upD);
        Vrtx bestOcclusal = nearest;
        float maxSearchDist = 5f; // reasonable tooth width
        float tubeRadius = 1.5f;    // small tube near click point
        HashSet<Vrtx> visited = new HashSet<Vrtx>();
        Queue<Vrtx> queue = new Queue<Vrtx>();
        queue.Enqueue(nearest);
        visited.Add(nearest);

        while (queue.Count > 0)
        {
            Vrtx v = queue.Dequeue();
            Vector3d delta = v.position - posD;
            // perpendicular distance from click axis
            double parallel = delta.Dot(upD);
            Vector3d perp = delta - parallel * upD;
            // The perpendicular distance to the click axis decides scoring only; vertices outside
            // the tube are still expanded, so the walk can pass around them.
            if (perp.Length <= tubeRadius)
            {
                double dotHeight = gumDeepSign * v.position.Dot(upD);
                if (dotHeight > maxDotHeight)
                {
                    maxDotHeight = dotHeight;
                    bestOcclusal = v;
                }
            }
            foreach (Vrtx nb in v.next)
            {
                // Neighbours farther than maxSearchDist from the click are never queued, which
                // bounds the walk.
                if (!visited.Contains(nb) && nb.position.Distance(posD) <= maxSearchDist)
                {
                    visited.Add(nb);
                    queue.Enqueue(nb);
                }
            }
        }

        Vector3 result = new Vector3((float)bestOcclusal.position.x, (float)bestOcclusal.position.y, (float)bestOcclusal.position.z);
        Debug.Log($"snapToHighestPoint: {pos} -> {result}");
        return result;
    }


    /// <summary>
    /// Deletes the seed's visuals and its dictionary entry but keeps currentToothIndex, so
    /// setSliders then shows the empty-slot state.
    /// </summary>
    public void removeTooth()
    {
        if (activeTooth == null)
        {
            Debug.LogWarning($"removeTooth: žádný zub na indexu {currentToothIndex} — přeskakuji");
            return;
        }
        activeTooth.deletePoints();
        toothPoints.Remove(nameArray[currentToothIndex]);
        setSliders();
    }

    /// <summary>
    /// Automatically detects the teeth and places a tooth point on each of them.
    /// </summary>
    public void autoDetectTeeth()
    {
        // The graph is built on a worker when needed, and detection then runs from Update on the
        // main thread through the callback.
        if (mh == null)
        {
            Debug.LogError("autoDetectTeeth: ModelHandler (mh) is null.");
            return;
        }

        if (mh.modelGraph == null)
        {
            Debug.Log("autoDetectTeeth: ModelGraph not ready, computing first...");
            calculateModelGraphWithCallback(() => {
                Debug.Log("autoDetectTeeth: ModelGraph ready, running detection...");
                performAutoDetection();
            });
            return;
        }
        performAutoDetection();
    }

    private void performAutoDetection()
    {
        // Rechecked because the callback path runs after the worker, where the graph could still
        // be missing.
        if (mh == null || mh.modelGraph == null)
        {
            Debug.LogError("performAutoDetection: ModelGraph still not ready after computation.");
            return;
        }

        // Clear existing tooth points
        foreach (ToothSeparationPoint point in toothPoints.Values)
        {
            point.deletePoints();
        }
        toothPoints.Clear();
        // Index 0 makes each addNewTooth below fill the next free slot from the start, so detected
        // teeth take slots in the detector's order.
        setToothIndex(0);

        AutoToothDetector detector = new AutoToothDetector();
        List<AutoToothDetector.DetectedTooth> detected = detector.detectTeeth(mh.modelGraph, mh);

        // Detections beyond the 16 slots are dropped.
        int count = Mathf.Min(detected.Count, nameArray.Length);
        for (int i = 0; i < count; i++)
        {
            AutoToothDetector.DetectedTooth tooth = detected[i];
            // With LiveExpansionPreview on, the first call may start a preview worker; later calls
            // see the counter busy and skip their preview.
            addNewTooth(tooth.centerPoint, tooth.longAxisVector, MEDIUM_THRESHOLD, tooth.estimatedCoreSize);
        }

        Debug.Log($"autoDetectTeeth: placed {count} teeth automatically");

        detectAllTeeth();
    }

    public void nextToothIndex()
    {
        // Wraps through cIndex, e.g. next from slot 15 goes to slot 0 and previous from slot 0
        // goes to slot 15.
        setToothIndex(currentToothIndex + 1);
    }

    public void previousToothIndex()
    {
        setToothIndex(currentToothIndex - 1);
    }

    /// <summary>
    /// Sets the value of the core size dynamically (visually).
    /// (Doesn't save it)
    /// </summary>
    /// <param name="sliderPercent"></param>
    public void setCoreSizeVisually(float sliderPercent)
    {
        if (!isCurrentToothSet()) return;
        // Maps slider 0..1 linearly onto 0.1..20 mm, e.g. 0.5 gives 10.05 mm and a sphere scale of
        // 5.025; the value is only kept in targetNewCoreSize until requestCoreSize commits it.
        targetNewCoreSize = Mathf.Lerp(MIN_RANGE, MAX_RANGE, sliderPercent);
        rangeLabel.text = targetNewCoreSize.ToString("0.00") + " mm";
        activeTooth.expansionCoreGO.transform.localScale = new Vector3(targetNewCoreSize / 2, targetNewCoreSize / 2, targetNewCoreSize / 2);
    }
    float targetNewCoreSize;


    public void requestCoreSize()
    {
        if (!isCurrentToothSet()) return;

        // Commits the diameter last shown by setCoreSizeVisually through the state manager, then
        // previews if allowed.
        getStateManager()._segmentControlPointsChangeRange(targetNewCoreSize);
        PreviewExpansionForCurrentTooth();
    }
    void PreviewExpansionForCurrentTooth()
    {
        if (!TeldezoFeatureFlags.LiveExpansionPreview) return;
        if (!isCurrentToothSet()) return;
        // A preview is skipped while any background job runs.
        if (backgroundThreadCounter >= 0) return;
        recolor(currentToothIndex, previewBoundaryStop: true);
    }

    /// <summary>
    /// Expects a diameter in mm and requires a seed in the current slot, as it dereferences
    /// activeTooth without a check.
    /// </summary>
    public void setCoreSizeMM(float coreSize)
    {
        activeTooth.expansionCoreSize = coreSize / 2f;
        rangeLabel.text = coreSize.ToString("0.00") + " mm";
        activeTooth.expansionCoreGO.transform.localScale = new Vector3(coreSize / 2, coreSize / 2, coreSize / 2);

        setSliders();
    }

    public void requestExpansionThresholdChange(int switchValue)
    {
        if (!isCurrentToothSet()) return;

        // Values other than 0, 1 or 2 change nothing, but the preview below still runs.
        switch (switchValue)
        {
            case 0:
                getStateManager()._segmentControlPointsChangeThreshold(LOW_THRESHOLD);
                break;
            case 1:
                getStateManager()._segmentControlPointsChangeThreshold(MEDIUM_THRESHOLD);
                break;
            case 2:
                getStateManager()._segmentControlPointsChangeThreshold(HIGH_THRESHOLD);
                break;
        }
        PreviewExpansionForCurrentTooth();
    }

    /// <summary>
    /// Requires a seed in the current slot; there is no null check.
    /// </summary>
    public void setExpansionThreshold(float value)
    {
        activeTooth.expansionThreshold = value;
        setSliders();
    }

    void setSliders()
    {

        // Only the seed in the current slot gets the active core material.
        foreach (KeyValuePair<string, ToothSeparationPoint> ele in toothPoints)
        {
            if (ele.Value == activeTooth)
            {
                ele.Value.expansionCoreGO.GetComponent<MeshRenderer>().material = activeCoreMaterial;
            }
            else
            {
                ele.Value.expansionCoreGO.GetComponent<MeshRenderer>().material = inactiveCoreMaterial;
            }
        }

        // An empty slot disables the reset button and dims the controls, and the slider and switch
        // keep their last values.
        if (!isCurrentToothSet())
        {
            resetButton.GetComponent<ButtonRecolorer>().setAsDisabled();
            resetButton.GetComponent<LeanButton>().enabled = false;
            controlsGroup.alpha = 0.5f;
            controlsGroup.interactable = false;
            return;
        }

        resetButton.GetComponent<ButtonRecolorer>().setAsRed();
        resetButton.GetComponent<LeanButton>().enabled = true;

        controlsGroup.alpha = 1f;
        controlsGroup.interactable = true;
        float coreSizeMM = activeTooth.expansionCoreSize * 2;
        float expansionThreshold = activeTooth.expansionThreshold;


        // Inverse of the slider mapping, e.g. 8 mm gives (8 - 0.1) / 19.9 ≈ 0.397;
        // SetValueWithoutNotify keeps this from re-entering the slider's change handler.
        float coreValue = Mathf.InverseLerp(MIN_RANGE, MAX_RANGE, coreSizeMM);
        int thresholdSwitchValue = 0;
        // The relative tolerance is tight, so a threshold matching none of the three presets falls
        // back to switch position 0.
        if (nearlyEqual(expansionThreshold, LOW_THRESHOLD, 0.0001f))
        {
            thresholdSwitchValue = 0;

        } else if (nearlyEqual(expansionThreshold, MEDIUM_THRESHOLD, 0.0001f))
        {
            thresholdSwitchValue = 1;
        } else if (nearlyEqual(expansionThreshold, HIGH_THRESHOLD, 0.0001f))
        {
            thresholdSwitchValue = 2;
        }

        rangeLabel.text = coreSizeMM.ToString("0.00") + " mm";
        rangeSlider.SetValueWithoutNotify(coreValue);

        thresholdSwitch.Switch(thresholdSwitchValue, false);



    }

    public CanvasGroup controlsGroup;

    public GameObject resetButton;

    public Material inactiveCoreMaterial;
    public Material activeCoreMaterial;
    public LeanToggle selectionModeToggle;

    /// <summary>
    /// Rebuilds outline objects from the cached edge loops: base objects are created on the main
    /// thread in arch order, then a worker computes each outline.
    /// </summary>
    public void buildOutlinesFromLoops(UnityAction callback)
    {
        threadDoneCallback = callback;
        incrementBackgroundThreadCounter();

        progressBarGO.SetActive(true);
        jawComposite.toothOutlines.ForEach(to => to.clear());
        jawComposite.toothOutlines.Clear();

        // Create outline objects first
        var sortedSeparatedPoints = jawComposite.toothSeparationPoints.ToList();
        // Sorting by slot position creates the outlines in the same order as the slot-ordered
        // teethEdgeLoops iterated by the worker.
        sortedSeparatedPoints.Sort((pair1, pair2) => {
            if (mh.jawType == ModelHandler.ModelJawType.LOWER)
            {
                return Array.IndexOf(teethNamesLower, pair1.Key) - Array.IndexOf(teethNamesLower, pair2.Key);
            } else {
                return Array.IndexOf(teethNamesUpper, pair1.Key) - Array.IndexOf(teethNamesUpper, pair2.Key);
            }
        });

        foreach (var pair in sortedSeparatedPoints)
        {
            jawComposite.createOutlineBaseObjects(pair.Key, pair.Value);
        }

        // Now calculate outlines in background thread
        buildOutlinesThread = new Thread(() =>
        {
            // Counts only non-null loops, so the n-th loop fills the n-th outline created above.
            int toothNumber = 0;
            List<Vector3d> allBallCenters = new List<Vector3d>();
            List<float> allCoreSizes = new List<float>();
            foreach (var pair in jawComposite.toothSeparationPoints)
            {
                allBallCenters.Add(new Vector3d(pair.Value.centerPointPos.x, pair.Value.centerPointPos.y, pair.Value.centerPointPos.z));
                allCoreSizes.Add(pair.Value.expansionCoreSize);
            }
            
            foreach (var loop in teethEdgeLoops)
            {
                if (loop != null)
                {
                    jawComposite.calcualteOutline(toothNumber, getVrtxesFromLoop(loop), allBallCenters, allCoreSizes);
                    toothNumber++;
                }
            }
            
            decrementBackgroundThreadCounter();
        });
        buildOutlinesThread.Start();
    }

    /// <summary>
    /// Maps each loop position back to its nearest graph vertex; the result has one entry per loop
    /// vertex, in loop order.
    /// </summary>
    List<Vrtx> getVrtxesFromLoop(EdgeLoop loop)
    {
        List<Vrtx> flow = new List<Vrtx>();
        for (int i = 0; i < loop.VertexCount; i++)
        {
            flow.Add(mh.modelGraph.getNearestToPoint(loop.GetVertex(i)));
        }
        return flow;
    }

    void finishRecoloring()
    {
        Debug.Log("Applied");
        // Requires subMeshCount 2, which recolor and detectAllTeeth set before starting their
        // workers.
        activeJawModel.GetComponent<MeshFilter>().mesh.SetTriangles(teethTriIds, 1);
        activeJawModel.GetComponent<MeshFilter>().mesh.SetTriangles(gumTriIds, 0);

        foreach (var pair in jawComposite.toothSeparationPoints)
        {
            // Long axes may have been replaced by detectAllTeeth's worker, so the visuals are
            // refreshed here on the main thread.
            pair.Value.updateLongAxisVisual();
        }
        getStateManager().GetComponent<WorkspaceLoader>().saveWorkspace(null);
        
    }

    /// <summary>
    /// Apply single color scheme
    /// </summary>
    /// <returns></returns>
    public void singleColor()
    {
        activeJawModel.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.PLAIN);
        // With no teeth found yet there are no teeth and gum triangles to merge.
        if (teethTriIds == null || gumTriIds == null) return;
        // Gum triangles come first, then teeth, all in submesh 0, and submesh 1 is emptied.
        int[] newDefaultTriIds = new int[teethTriIds.Length + gumTriIds.Length];
        for (int i = 0; i < gumTriIds.Length; i++)
        {
            newDefaultTriIds[i] = gumTriIds[i];
        }
        for (int i = 0; i < teethTriIds.Length; i++)
        {
            newDefaultTriIds[gumTriIds.Length + i] = teethTriIds[i];
        }

        activeJawModel.GetComponent<MeshFilter>().mesh.SetTriangles(new int[0], 1);
        activeJawModel.GetComponent<MeshFilter>().mesh.SetTriangles(newDefaultTriIds, 0);
    }

    public void duoColor()
    {
        activeJawModel.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.DUO_GUM_TOOTH);

    }

    /// <summary>
    /// Regrows one slot, or every slot when index is negative, on a worker; Update applies the
    /// triangles through finishRecoloring.
    /// </summary>
    public void recolor(int index, bool previewBoundaryStop = false)
    {
        Debug.Log("Recolor");
        duoColor();
        if (teethEdgeLoops == null)
        {
            teethEdgeLoops = new EdgeLoop[nameArray.Length];
        }
        if (teethTrisIdsSeparated == null)
        {
            teethTrisIdsSeparated = new SortedSet<int>[nameArray.Length];
        }
        // Set on the main thread before the worker runs, so finishRecoloring can later write
        // submesh 1.
        activeJawModel.GetComponent<MeshFilter>().mesh.subMeshCount = 2;

        mh = activeJawModel.GetComponent<ModelHandler>();

        // The worker reads a copy of the seeds taken here, as the next seed may be placed while it runs.
        var seeds = new Dictionary<string, ToothSeparationPoint>(jawComposite.toothSeparationPoints);
        recolorThread = new Thread(() => {
            doRecolor(index, previewBoundaryStop, seeds);
        });
        incrementBackgroundThreadCounter();
        recolorThread.Start();
        
        progressBarGO.SetActive(true);

    }
    private void doRecolor(int index, bool previewBoundaryStop, Dictionary<string, ToothSeparationPoint> seeds)
    {
        // In the all-slots path each slot gets its own fresh exclusion set, so regions grown here
        // can overlap, unlike in detectAllTeeth.
        if (index < 0)
        {
            for (int i = 0; i < nameArray.Length; i++)
            {
                updateToothData(i, seeds, null, false);
            }
        }
        else
        {
            updateToothData(index, seeds, null, previewBoundaryStop);
        }

        getTeethTris(teethTrisIdsSeparated, out teethTriIds, out gumTriIds);


        // The flag is raised before the decrement, so Update sees it no later than the counter's
        // drop to 0.
        readyToRecolor = true;
        decrementBackgroundThreadCounter();
    }

    private void updateToothData(int index, Dictionary<string, ToothSeparationPoint> seeds, HashSet<int> excludedVertexIds = null, bool previewBoundaryStop = false)
    {
        // A slot with no seed has its region and loop cleared, so removed teeth vanish from the
        // next recolour.
        if (!seeds.ContainsKey(nameArray[index]))
        {
            teethTrisIdsSeparated[index] = null;
            teethEdgeLoops[index] = null;
            return;
        }

        if (excludedVertexIds == null)
        {
            excludedVertexIds = new HashSet<int>();
        }

        // Collect all ball centers and core sizes for obstacle avoidance
        List<Vector3d> allBallCenters = new List<Vector3d>();
        List<float> allCoreSizes = new List<float>();
        foreach (var pair in seeds)
        {
            if (pair.Key == nameArray[index]) continue; // skip current tooth
            ToothSeparationPoint otherTooth = pair.Value;
            allBallCenters.Add(new Vector3d(otherTooth.centerPointPos.x, otherTooth.centerPointPos.y, otherTooth.centerPointPos.z));
            // Each other seed's expansionCoreSize is halved again here and passed as its obstacle
            // radius.
            allCoreSizes.Add(otherTooth.expansionCoreSize / 2); // radius = coreSize/2
        }

        List<Vrtx> outlineFlow = seeds[nameArray[index]].selectFlow(null, excludedVertexIds, allBallCenters, allCoreSizes, previewBoundaryStop);
        EdgeLoop edgeLoop;
        SortedSet<int> teethTrisIds = getTeethTrisIds(outlineFlow, out edgeLoop);
        if (previewBoundaryStop)
        {
            // Only preview growth goes through ExpansionPreviewCleanup.
            teethTrisIds = ExpansionPreviewCleanup.Clean(mh.dMesh, teethTrisIds);
        }
        teethTrisIdsSeparated[index] = teethTrisIds;
        teethEdgeLoops[index] = edgeLoop;
        // A caller-supplied set collects this outline's vertex ids so later teeth grown with the
        // same set skip them; doRecolor passes null, so a fresh set is used.
        if (excludedVertexIds != null)
        {
            foreach (Vrtx v in outlineFlow)
            {
                excludedVertexIds.Add(v.id);
            }
        }
    }

    private SortedSet<int> getTeethTrisIds(List<Vrtx> outlineFlow, out EdgeLoop edgeloop)
    {
        SortedSet<int> teethTrisIds = new SortedSet<int>();

        // Takes every triangle touching any flow vertex, so the region spreads one triangle ring
        // past the selected vertices.
        int[] trisForFlow = getTrisForFlow(outlineFlow);

        MeshBoundaryLoops loops = new MeshBoundaryLoops(DSubmesh3.QuickSubmesh(mh.dMesh, trisForFlow), true);
        loops.Compute();
        // The region's longest boundary loop becomes the tooth outline; shorter loops, such as
        // those around holes, are dropped.
        edgeloop = getLongestLoop(loops.Loops);

        foreach (int triId in trisForFlow)
        {
            teethTrisIds.Add(triId);
        }

        return teethTrisIds;
    }

    /// <summary>
    /// Direction of the distal drop of a terminal tooth: away from the arch center,
    /// perpendicular to the tooth's long axis.
    /// </summary>
    private bool tryGetTerminalDistalDrop(int nameIdx, Vector3d archCenter, out Vector3d dropDir, out Vector3d dropAxis)
    {
        // Outputs are zeroed first, so callers see zero vectors whenever the method returns false.
        dropDir = Vector3d.Zero;
        dropAxis = Vector3d.Zero;
        ToothSeparationPoint tooth = jawComposite.toothSeparationPoints.ContainsKey(nameArray[nameIdx])
            ? jawComposite.toothSeparationPoints[nameArray[nameIdx]]
            : null;
        if (tooth == null) return false;

        Vector3d axis = new Vector3d(tooth.longAxisVector.x, tooth.longAxisVector.y, tooth.longAxisVector.z);
        if (axis.LengthSquared < 1e-8) return false;
        axis = axis.Normalized;

        // Points from the arch center to the seed, with its long-axis part removed; e.g. center
        // (10,0,0), arch center origin and axis (0,1,0) give the drop direction (1,0,0).
        Vector3d outward = new Vector3d(tooth.centerPointPos.x, tooth.centerPointPos.y, tooth.centerPointPos.z) - archCenter;
        outward -= axis * outward.Dot(axis);
        // Fails when the seed lies on the long axis through the arch center, because then no
        // direction is defined.
        if (outward.LengthSquared < 1e-8) return false;

        dropDir = outward.Normalized;
        dropAxis = axis;
        return true;
    }

    /// <summary>
    /// Unions all slot regions into the tooth set, makes every other live mesh triangle gum, then
    /// flattens both sets into vertex index triples for the submeshes.
    /// </summary>
    private void getTeethTris(SortedSet<int>[] inputTrisIds, out int[] teethTris, out int[] gumTris)
    {
        SortedSet<int> allTeethTris = new SortedSet<int>();
        HashSet<int> gumTriSet = new HashSet<int>();
        foreach (SortedSet<int> toothTris in inputTrisIds)
        {
            if (toothTris != null)
            {
                foreach (int triId in toothTris)
                {
                    allTeethTris.Add(triId);
                }
            }
        }

        int invalidCount = 0;
        foreach (int triId in mh.dMesh.TriangleIndices())
        {
            if (!allTeethTris.Contains(triId))
            {
                gumTriSet.Add(triId);
            }
        }

        List<int> teethIndices = new List<int>(allTeethTris.Count * 3);
        foreach (int triId in allTeethTris)
        {
            // A tooth triangle id that no longer names a live triangle is counted and left out
            // instead of throwing.
            if (!mh.dMesh.IsTriangle(triId))
            {
                invalidCount++;
            }
            else
            {
                Index3i tri = mh.dMesh.GetTriangle(triId);
                teethIndices.Add(tri.a);
                teethIndices.Add(tri.b);
                teethIndices.Add(tri.c);
            }
        }

        List<int> gumIndices = new List<int>(gumTriSet.Count * 3);
        foreach (int triId in gumTriSet)
        {
            if (!mh.dMesh.IsTriangle(triId))
            {
                invalidCount++;
            }
            else
            {
                Index3i tri = mh.dMesh.GetTriangle(triId);
                gumIndices.Add(tri.a);
                gumIndices.Add(tri.b);
                gumIndices.Add(tri.c);
            }
        }

        if (invalidCount > 0)
        {
            Debug.LogWarning(string.Format("[segment] getTeethTris: přeskočeno {0} neplatných tri id ", invalidCount)
                + string.Format("(mesh tris={0}, maxTid={1}) — stale/nekompaktní data.", mh.dMesh.TriangleCount, mh.dMesh.MaxTriangleID));
        }

        teethTris = teethIndices.ToArray();
        gumTris = gumIndices.ToArray();
    }

    private EdgeLoop getLongestLoop(List<EdgeLoop> loops)
    {
        // The list must hold at least one loop; ties keep the earlier loop.
        EdgeLoop longest = loops[0];
        double maxLength = 0;
        foreach (EdgeLoop loop in loops)
        {
            double length = loop.getEdgeLoopLength();
            if (maxLength < length)
            {
                maxLength = length;
                longest = loop;
            }
        }
        return longest;
    }

    /// <summary>
    /// Scans every mesh triangle once, so the cost grows with mesh size, not flow size.
    /// </summary>
    private int[] getTrisForFlow(List<Vrtx> flow)
    {
        SortedSet<int> flowVertexIds = new SortedSet<int>();
        HashSet<int> tris = new HashSet<int>();
        foreach (Vrtx v in flow)
        {
            flowVertexIds.Add(v.id);
        }
        foreach (int triId in mh.dMesh.TriangleIndices())
        {
            Index3i tri = mh.dMesh.GetTriangle(triId);
            if (flowVertexIds.Contains(tri.a) || flowVertexIds.Contains(tri.b) || flowVertexIds.Contains(tri.c))
            {
                tris.Add(triId);
            }
        }
        return tris.ToArray();
    }

    public void recalculateAll()
    {
        // A negative index makes doRecolor regrow every slot.
        recolor(-1);
    }

    /// <summary>
    /// Runs the detection without the recolouring and calls the callback when done.
    /// </summary>
    public void detectAllTeethWithCallback(UnityAction callback)
    {
        // The ready flag stays false until the worker finishes; the worker only raises it when a
        // callback is registered.
        postDetectCallback = callback;
        postDetectCallbackReady = false;
        skipExpansionVisuals = true;
        detectAllTeeth();
    }

    /// <summary>
    /// Runs all N teeth expansions simultaneously, round by round.
    /// Vertices owned by one tooth are tracked via a shared vertexOwner dictionary,
    /// and vertices inside another tooth's core ball are never taken, so the regions don't overlap.
    /// </summary>
    public void detectAllTeeth()
    {
        // Grows every seeded tooth together, one ring per round, sharing vertex ownership;
        // outlines, long axes and the smoothed boundary loops are derived afterwards on the same
        // worker.
        Debug.Log("detectAllTeeth: Running all expansions with mutual exclusion");
        
        if (teethEdgeLoops == null)
        {
            teethEdgeLoops = new EdgeLoop[nameArray.Length];
        }
        if (teethTrisIdsSeparated == null)
        {
            teethTrisIdsSeparated = new SortedSet<int>[nameArray.Length];
        }
        // Both submeshes must exist before finishRecoloring writes submesh 1.
        activeJawModel.GetComponent<MeshFilter>().mesh.subMeshCount = 2;
        mh = activeJawModel.GetComponent<ModelHandler>();
        // No duo colouring in silent mode.
        if (!skipExpansionVisuals) duoColor();

        // Old outlines go before the new base objects are created below, keeping outline indices
        // aligned with slot order.
        jawComposite.toothOutlines.ForEach(to => to.clear());
        jawComposite.toothOutlines.Clear();
        // Clear old boundary loops + point GOs from previous detection
        expansionBoundaryLoops.Clear();
        foreach (GameObject go in expansionLoopGOs)
        {
            if (go != null) Destroy(go);
        }
        expansionLoopGOs.Clear();

        // Create outline objects on main thread
        var sortedSeparatedPoints = jawComposite.toothSeparationPoints.ToList();
        // Creation order by slot position is what the worker relies on when it indexes
        // toothOutlines with toothListIdx and outlineIdx.
        sortedSeparatedPoints.Sort((pair1, pair2) => {
            if (mh.jawType == ModelHandler.ModelJawType.LOWER)
            {
                return Array.IndexOf(teethNamesLower, pair1.Key) - Array.IndexOf(teethNamesLower, pair2.Key);
            } else {
                return Array.IndexOf(teethNamesUpper, pair1.Key) - Array.IndexOf(teethNamesUpper, pair2.Key);
            }
        });

        foreach (var pair in sortedSeparatedPoints)
        {
            jawComposite.createOutlineBaseObjects(pair.Key, pair.Value);
        }

        // Cache occlusal direction on MAIN thread (Unity API only usable here)
        Vector3 cachedOcclusalUp = activeJawModel.transform.up;

        recolorThread = new Thread(() => {
            Debug.Log("detectAllTeeth: Starting simultaneous expansion competition");

            // Inside the worker, t is the compact index into toothPointsList and toothIndices[t]
            // is the slot; per-slot arrays are written through toothIndices.
            List<int> toothIndices = new List<int>();
            List<ToothSeparationPoint> toothPointsList = new List<ToothSeparationPoint>();
            for (int i = 0; i < nameArray.Length; i++)
            {
                if (jawComposite.toothSeparationPoints.ContainsKey(nameArray[i]))
                {
                    toothIndices.Add(i);
                    toothPointsList.Add(jawComposite.toothSeparationPoints[nameArray[i]]);
                }
            }
            int numTeeth = toothIndices.Count;
            // With no seeds, every triangle becomes gum and the flags still fire, so Update
            // finishes the job normally.
            if (numTeeth == 0)
            {
                getTeethTris(teethTrisIdsSeparated, out teethTriIds, out gumTriIds);
                readyToRecolor = true;
                outlinesReadyToDraw = true;
                decrementBackgroundThreadCounter();
                return;
            }

            // Per-tooth state: frontier vertices and selected vertices
            Dictionary<int, int> vertexOwner = new Dictionary<int, int>(); // shared: vertexId -> toothIndex
            // vertexOwner maps vertex id to compact index t; the first tooth to claim a vertex
            // keeps it against the others.
            List<HashSet<Vrtx>> frontierVertices = new List<HashSet<Vrtx>>(numTeeth);
            List<HashSet<Vrtx>> selectedVertices = new List<HashSet<Vrtx>>(numTeeth);

            // All ball centers for territory checks
            List<Vector3d> allBallCenters = new List<Vector3d>();
            // Obstacle radius per tooth is half of expansionCoreSize, the same value each tooth
            // uses as its own core radius during growth.
            List<float> allCoreSizes = new List<float>();
            foreach (var tp in toothPointsList)
            {
                allBallCenters.Add(new Vector3d(tp.centerPointPos.x, tp.centerPointPos.y, tp.centerPointPos.z));
                allCoreSizes.Add(tp.expansionCoreSize / 2f);
            }

            Vector3d occlusalUp = new Vector3d(cachedOcclusalUp.x, cachedOcclusalUp.y, cachedOcclusalUp.z);
            Vector3d occlusalAxis = occlusalUp.Normalized;
            double gumDepthSign = (mh.jawType == ModelHandler.ModelJawType.LOWER) ? 1.0 : -1.0;
            // Points apically for both jaws: -up for the lower jaw and +up for the upper, opposite
            // the occlusal height direction.
            Vector3d upDirForMin = occlusalAxis * (-gumDepthSign);

            // Per-tooth apical depth limit (§100), -inf = no limit
            double[] overrideDepth = new double[numTeeth];
            // Negative infinity disables the cap; only the anterior block below can set a finite
            // value.
            for (int i = 0; i < numTeeth; i++)
            {
                overrideDepth[i] = double.NegativeInfinity;
            }

            // Initialize frontier per tooth (seed by click position, not geometric peak)
            for (int t = 0; t < numTeeth; t++)
            {
                ToothSeparationPoint tp = toothPointsList[t];
                Vector3d centerD = new Vector3d(tp.centerPointPos.x, tp.centerPointPos.y, tp.centerPointPos.z);
                // The seed is the graph vertex nearest the stored center, claimed for tooth t when
                // one exists.
                Vrtx nearest = mh.modelGraph.getNearestToPoint(centerD, null);
                HashSet<Vrtx> sel = new HashSet<Vrtx>();
                HashSet<Vrtx> front = new HashSet<Vrtx>();

                if (nearest != null)
                {
                    sel.Add(nearest);
                    front.Add(nearest);
                    vertexOwner[nearest.id] = t;
                }

                // Anterior teeth get extra seeds: the most incisal vertex near the click, the path
                // to it, and gum exit points on three rays.
                int toothIdx = toothIndices[t];
                string toothName = nameArray[toothIdx];

                // Secondary incisal-edge seed for anterior teeth.
                if (anteriorTeeth.Contains(toothName) && nearest != null)
                {
                    Debug.Log($"Tooth {toothName}: anterior — computing secondary incisal seed");

                    // Search the most incisal vertex inside a thin tube along the occlusal axis
                    float maxSearchDist = 5f;
                    // Same tube search as snapToHighestPoint, with ids marking visited vertices:
                    // vertices within 5 of the seed are walked and those within 1.5 of the
                    // occlusal axis line are scored.
                    float tubeRadius = 1.5f;

                    Vrtx bestIncisalVertex = nearest;
                    double maxHeight = gumDepthSign * nearest.position.Dot(occlusalAxis);
                    HashSet<int> incisalVisited = new HashSet<int>();
                    Queue<Vrtx> incisalQueue = new Queue<Vrtx>();
                    incisalQueue.Enqueue(nearest);
                    incisalVisited.Add(nearest.id);

                    while (incisalQueue.Count > 0)
                    {
                        Vrtx v = incisalQueue.Dequeue();
                        Vector3d delta = v.position - centerD;
                        double parallel = delta.Dot(occlusalAxis);
                        Vector3d axisPoint = centerD + parallel * occlusalAxis;
                        if (v.position.Distance(axisPoint) <= tubeRadius)
                        {
                            double dotHeightForMax = gumDepthSign * v.position.Dot(occlusalAxis);
                            if (dotHeightForMax > maxHeight)
                            {
                                maxHeight = dotHeightForMax;
                                bestIncisalVertex = v;
                            }
                        }
                        foreach (Vrtx nb in v.next)
                        {
                            if (!incisalVisited.Contains(nb.id) && nb.position.Distance(centerD) <= maxSearchDist)
                            {
                                incisalVisited.Add(nb.id);
                                incisalQueue.Enqueue(nb);
                            }
                        }
                    }

                    // A seed candidate that is closer to a neighbouring ball center and lies
                    // on the line towards it belongs to the neighbour.
                    Func<Vector3d, bool> seedBeyondNeighbourBall = (Vector3d p) => {
                        if (!TeldezoFeatureFlags.SegmentSeedTerritoryGuard) return false;
                        Vector3d rel = p - centerD;
                        double distP = rel.LengthSquared;
                        for (int nbIdx = 0; nbIdx < numTeeth; nbIdx++)
                        {
                            if (nbIdx == t) continue;
                            Vector3d rc = allBallCenters[nbIdx] - centerD;
                            double distC = rc.LengthSquared;
                            if (distC < 0.25) continue;
                            // rel·rc / |rc|² is how far p lies along the line to the neighbour;
                            // e.g. neighbour 8 mm away on x and p = (7.5, 0.5, 0) give 60 / 64 ≈
                            // 0.94 ≥ 0.92, and p is nearer the neighbour, so p is rejected.
                            // Neighbours closer than 0.5 are ignored.
                            if ((rel - rc).LengthSquared < distP && rel.Dot(rc) / distC >= 0.92f)
                                return true;
                        }
                        return false;
                    };
                    // Extra seeds never take a vertex that another tooth already owns or that
                    // fails the territory check.
                    Action<Vrtx> safeAdd = (Vrtx v) => {
                        if (v != null && !vertexOwner.ContainsKey(v.id) && !seedBeyondNeighbourBall(v.position))
                        {
                            sel.Add(v);
                            front.Add(v);
                            vertexOwner[v.id] = t;
                        }
                    };

                    // When the incisal search found nothing higher than the primary seed, no edge
                    // path is added.
                    if (bestIncisalVertex != nearest)
                    {
                        safeAdd(bestIncisalVertex);
                        Debug.Log($"  Secondary incisal seed at vertex {bestIncisalVertex.id} (dist from click: {bestIncisalVertex.position.Distance(centerD):F2}mm)");

                        // Follow the incisal edge from the primary seed to the secondary seed
                        Vector3d edgeDelta = bestIncisalVertex.position - nearest.position;
                        Vector3d edgeDir = edgeDelta.Normalized;
                        Vrtx edgeCur = nearest;
                        HashSet<int> edgeVisited = new HashSet<int>();
                        edgeVisited.Add(edgeCur.id);
                        // Greedy walk of at most 50 steps towards the incisal seed, each step
                        // taking the unvisited neighbour best aligned with the primary-to-incisal
                        // direction; it stops if no neighbour points forward (dot < 0) or the
                        // target is reached.
                        for (int evtx = 0; evtx < 50; evtx++)
                        {
                            Vrtx bestEdgeNext = null;
                            double bestEdgeDot = -2.0;
                            foreach (Vrtx nb in edgeCur.next)
                            {
                                if (!edgeVisited.Contains(nb.id))
                                {
                                    Vector3d d2 = nb.position - edgeCur.position;
                                    d2 = d2.Normalized;
                                    double dot = d2.Dot(edgeDir);
                                    if (dot > bestEdgeDot)
                                    {
                                        bestEdgeDot = dot;
                                        bestEdgeNext = nb;
                                    }
                                }
                            }
                            if (bestEdgeNext == null || bestEdgeDot < 0) break;
                            edgeVisited.Add(bestEdgeNext.id);
                            safeAdd(bestEdgeNext);
                            edgeCur = bestEdgeNext;
                            if (edgeCur.id == bestIncisalVertex.id) break;
                        }
                    }

                    // Lateral direction: perpendicular to the occlusal axis and to the
                    // direction of the nearest neighbour, pointing away from the arch center.
                    Vector3d neighbourDir = Vector3d.Zero;
                    // The nearest other seed supplies the mesial-distal direction; its cross
                    // product with the occlusal axis gives the buccal-lingual direction.
                    double nearestNeighbourDist = double.MaxValue;
                    for (int other = 0; other < numTeeth; other++)
                    {
                        if (other == t) continue;
                        double neighbourDist = allBallCenters[other].Distance(centerD);
                        if (neighbourDist < nearestNeighbourDist)
                        {
                            nearestNeighbourDist = neighbourDist;
                            neighbourDir = allBallCenters[other] - centerD;
                        }
                    }

                    Vector3d buccalDir;
                    if (neighbourDir.Length > 0.01)
                    {
                        neighbourDir -= occlusalAxis * neighbourDir.Dot(occlusalAxis);
                        neighbourDir.Normalize();
                        buccalDir = occlusalAxis.Cross(neighbourDir).Normalized;

                        Vector3d archCenter = Vector3d.Zero;
                        for (int i = 0; i < numTeeth; i++)
                        {
                            archCenter += allBallCenters[i];
                        }
                        archCenter /= numTeeth;
                        Vector3d toArchCenter = (archCenter - centerD) - occlusalAxis * (archCenter - centerD).Dot(occlusalAxis);
                        // The arch center is the mean of all seed centers; the sign is flipped so
                        // buccalDir points away from it.
                        if (buccalDir.Dot(toArchCenter) > 0)
                        {
                            buccalDir = -buccalDir;
                        }
                    }
                    else
                    {
                        // With no usable neighbour, any axis perpendicular to the occlusal axis
                        // stands in: x, or z when x is nearly parallel.
                        Vector3d fallbackAxis = new Vector3d(1, 0, 0);
                        if (Math.Abs(occlusalAxis.Dot(fallbackAxis)) > 0.9)
                            fallbackAxis = new Vector3d(0, 0, 1);
                        buccalDir = occlusalAxis.Cross(fallbackAxis).Normalized;
                    }

                    // Gum exit points: buccal, lingual and straight apical from the incisal seed
                    Vector3d buccalRayDir = (buccalDir + upDirForMin * 0.7).Normalized;
                    Vector3d lingualRayDir = (-buccalDir + upDirForMin * 0.7).Normalized;
                    Vector3d rayStart = bestIncisalVertex.position;
                    // Rays start at the incisal seed, tilted towards the gum by 0.7 of the apical
                    // direction, with 10 passed as the search limit; a null result is skipped by
                    // safeAdd.
                    Vrtx buccalGum = mh.modelGraph.findGumToothBoundaryPoint(rayStart, buccalRayDir, 10f);
                    Vrtx lingualGum = mh.modelGraph.findGumToothBoundaryPoint(rayStart, lingualRayDir, 10f);
                    Vrtx apicalGum = mh.modelGraph.findGumToothBoundaryPoint(rayStart, upDirForMin, 10f);
                    safeAdd(buccalGum);
                    safeAdd(lingualGum);
                    safeAdd(apicalGum);

                    // §100: cap the expansion depth just beyond the gum line found by the rays
                    if (TeldezoFeatureFlags.SegmentAnteriorApicalCap && nearest != null)
                    {
                        // The lowest found gum height becomes the sulcus; e.g. seed height 12 and
                        // gum heights 8, 7.5 and 9 give a cap of 7.5 - 0.6 = 6.9, below which
                        // vertices are skipped.
                        double sulcusHeight = double.PositiveInfinity;
                        foreach (Vrtx gumVertex in new Vrtx[] { buccalGum, lingualGum, apicalGum })
                        {
                            if (gumVertex != null)
                            {
                                double gumHeight = gumDepthSign * gumVertex.position.Dot(occlusalAxis);
                                if (gumHeight < sulcusHeight)
                                {
                                    sulcusHeight = gumHeight;
                                }
                            }
                        }
                        double seedHeight = gumDepthSign * nearest.position.Dot(occlusalAxis);
                        // The cap applies only when the gum lies below the seed; otherwise the
                        // tooth grows without a cap.
                        if (!double.IsInfinity(sulcusHeight) && sulcusHeight < seedHeight)
                        {
                            overrideDepth[t] = sulcusHeight - ANTERIOR_APICAL_MARGIN_MM;
                            Debug.Log("  §100 apikální strop zubu " + toothName + ": " + overrideDepth[t].ToString("F2")
                                + " mm (sulcus " + sulcusHeight.ToString("F2") + ", kulička " + seedHeight.ToString("F2") + ")");
                        }
                        else
                        {
                            Debug.LogWarning("  §100 zub " + toothName + ": sulcus chůze nedala použitelný strop — expanze bez stropu");
                        }
                    }

                    Debug.Log($"  Seeds total: {sel.Count}");
                }

                selectedVertices.Add(sel);
                frontierVertices.Add(front);
            }

            // At most 150 rounds; vertices farther than 10 from their tooth's own seed center are
            // never taken.
            int maxRounds = 150;
            float boundaryThreshold = 10.0f;
            for (int round = 0; round < maxRounds; round++)
            {
                bool anyProgress = false;

                // Teeth grow round-robin, one ring each per round, so within a round a lower t
                // claims contested vertices first.
                for (int t = 0; t < numTeeth; t++)
                {
                    if (frontierVertices[t].Count == 0) continue;

                    ToothSeparationPoint tp = toothPointsList[t];
                    Vector3d center = new Vector3d(tp.centerPointPos.x, tp.centerPointPos.y, tp.centerPointPos.z);
                    float coreSize = tp.expansionCoreSize / 2f;
                    float threshold = tp.expansionThreshold;

                    HashSet<Vrtx> newFrontier = new HashSet<Vrtx>();

                    foreach (Vrtx v in frontierVertices[t])
                    {
                        foreach (Vrtx next in v.next)
                        {
                            if (selectedVertices[t].Contains(next)) continue;
                            // Vertices owned by another tooth are skipped, so regions cannot
                            // overlap.
                            if (vertexOwner.ContainsKey(next.id) && vertexOwner[next.id] != t) continue;

                            // Skip if deeper than the tooth's apical depth limit
                            if (overrideDepth[t] > double.NegativeInfinity)
                            {
                                // Height uses the same signed occlusal measure as the cap, so
                                // larger values are more occlusal for either jaw.
                                double height = gumDepthSign * occlusalAxis.Dot(next.position);
                                if (height < overrideDepth[t]) continue;
                            }

                            // Skip if inside another tooth's core ball
                            bool insideOtherTooth = false;
                            for (int other = 0; other < numTeeth; other++)
                            {
                                if (other == t) continue;
                                // Vertices inside any other tooth's core ball are never taken,
                                // even if unowned.
                                if (next.position.Distance(allBallCenters[other]) <= allCoreSizes[other])
                                {
                                    insideOtherTooth = true;
                                    break;
                                }
                            }
                            if (insideOtherTooth) continue;

                            double dist = next.position.Distance(center);
                            if (dist > boundaryThreshold) continue;

                            // Inside the core radius every vertex is taken; beyond it the
                            // threshold shrinks with distance, e.g. radius 2, distance 4 and
                            // MEDIUM give 0.0015 / 2 = 0.00075 as the normalHeight limit.
                            float normalScaling = (float)dist / coreSize;
                            float thresholdMasked = normalScaling <= 1.0f ? threshold : threshold / normalScaling;
                            if (dist < coreSize || next.normalHeight < thresholdMasked)
                            {
                                newFrontier.Add(next);
                                vertexOwner[next.id] = t;
                            }
                        }
                    }

                    // Stop the tooth when a round adds less than 1 % of its selected size.
                    if (selectedVertices[t].Count > 0 &&
                        (float)newFrontier.Count / (float)selectedVertices[t].Count < 0.01f)
                    {
                        // Example: 1000 selected and 9 new gives 0.009 < 0.01, so the tooth stops
                        // and its frontier empties.
                        newFrontier.Clear();
                    }

                    foreach (Vrtx v in newFrontier)
                    {
                        selectedVertices[t].Add(v);
                    }
                    frontierVertices[t] = newFrontier;
                    if (newFrontier.Count > 0) anyProgress = true;
                }

                // Growth ends early once a whole round adds nothing for any tooth.
                if (!anyProgress) break;
            }

            // Compute terminal edge loops
            for (int t = 0; t < numTeeth; t++)
            {
                // Results are written to the slot toothIndices[t], not to t.
                int toothIdx = toothIndices[t];
                List<Vrtx> flow = new List<Vrtx>(selectedVertices[t]);
                if (flow.Count > 0)
                {
                    EdgeLoop edgeLoop;
                    SortedSet<int> trisIds = getTeethTrisIds(flow, out edgeLoop);
                    teethTrisIdsSeparated[toothIdx] = trisIds;
                    teethEdgeLoops[toothIdx] = edgeLoop;
                }
                else
                {
                    teethTrisIdsSeparated[toothIdx] = null;
                    teethEdgeLoops[toothIdx] = null;
                }
                Debug.Log($"Tooth {nameArray[toothIdx]}: {selectedVertices[t].Count} vertices");
            }

            // Clear teeth data for unset teeth
            for (int i = 0; i < nameArray.Length; i++)
            {
                // Slots without a seed are cleared so regions of removed teeth don't survive.
                if (!jawComposite.toothSeparationPoints.ContainsKey(nameArray[i]))
                {
                    teethTrisIdsSeparated[i] = null;
                    teethEdgeLoops[i] = null;
                }
            }

            getTeethTris(teethTrisIdsSeparated, out teethTriIds, out gumTriIds);

            // Compute per-tooth occlusal axis (mesh triangle normals direction)
            int toothListIdx = 0;
            // toothListIdx advances for every sorted seed, skipped or not, so it stays aligned
            // with the outline objects created in the same order.
            foreach (var pair in sortedSeparatedPoints)
            {
                ToothSeparationPoint tp = pair.Value;
                int teethIdx = Array.IndexOf(nameArray, pair.Key);
                // Regions of 10 triangles or fewer keep their existing long axis.
                if (teethIdx < 0 || teethTrisIdsSeparated[teethIdx] == null || teethTrisIdsSeparated[teethIdx].Count <= 10)
                {
                    toothListIdx++;
                    continue;
                }

                Vector3d normalSum = Vector3d.Zero;
                int triCount = 0;
                foreach (int triId in teethTrisIdsSeparated[teethIdx])
                {
                    // Out-of-range or deleted triangle ids are skipped rather than read.
                    if (triId < 0 || triId >= mh.dMesh.MaxTriangleID) continue;
                    if (!mh.dMesh.IsTriangle(triId)) continue;
                    normalSum += mh.dMesh.GetTriNormal(triId);
                    triCount++;
                }

                // The long axis becomes the normalized mean of the region's triangle normals, when
                // that sum is not near zero.
                if (triCount > 0 && normalSum.Length > 0.01)
                {
                    normalSum = normalSum.Normalized;
                    Vector3 occlusalMesh = new Vector3((float)normalSum.x, (float)normalSum.y, (float)normalSum.z);
                    tp.longAxisVector = occlusalMesh;
                    if (toothListIdx < jawComposite.toothOutlines.Count)
                    {
                        jawComposite.toothOutlines[toothListIdx].longAxisVector = occlusalMesh;
                    }
                }

                // Persist boundary loop from expansion edge loop
                if (teethEdgeLoops[teethIdx] != null && teethEdgeLoops[teethIdx].VertexCount > 5)
                {
                    // Only loops with more than 5 vertices are kept for display.
                    EdgeLoop el = teethEdgeLoops[teethIdx];
                    int n = el.VertexCount;
                    Vector3d[] pts = new Vector3d[n];
                    for (int i = 0; i < n; i++)
                    {
                        pts[i] = el.GetVertex(i);
                    }
                    // Laplacian smoothing for visual quality
                    for (int iter = 0; iter < 20; iter++)
                    {
                        // Each of the 20 passes mixes a point with its ring neighbours at
                        // 0.5/0.25/0.25, wrapping at the ends; e.g. 0 between two 2s becomes 1
                        // after one pass.
                        Vector3d[] smoothed = new Vector3d[n];
                        for (int i = 0; i < n; i++)
                        {
                            Vector3d prev = pts[(i - 1 + n) % n];
                            Vector3d curr = pts[i];
                            Vector3d next = pts[(i + 1) % n];
                            smoothed[i] = curr * 0.5 + (prev + next) * 0.25;
                        }
                        pts = smoothed;
                    }
                    Vector3[] loop = new Vector3[n];
                    for (int i = 0; i < n; i++)
                    {
                        loop[i] = new Vector3((float)pts[i].x, (float)pts[i].y, (float)pts[i].z);
                    }
                    expansionBoundaryLoops.Add(loop);
                }
                toothListIdx++;
            }

            // Build outlines from edge loops (no second BFS)
            var outlineBallCenters = new List<Vector3d>();
            // Unlike growth, the outline pass gets the full expansionCoreSize of every seed, not
            // the halved value.
            var outlineCoreSizes = new List<float>();
            foreach (var tp in jawComposite.toothSeparationPoints.Values)
            {
                outlineBallCenters.Add(new Vector3d(tp.centerPointPos.x, tp.centerPointPos.y, tp.centerPointPos.z));
                outlineCoreSizes.Add(tp.expansionCoreSize);
            }

            // Last molar on each side of the lower jaw (quadrants 3 and 4)
            int leftTerminalIdx = -1;
            // Terminal molar slots stay -1 unless the flag is on and the jaw is lower.
            int rightTerminalIdx = -1;
            if (TeldezoFeatureFlags.LowerMolarPosteriorMargin && mh.jawType == ModelHandler.ModelJawType.LOWER)
            {
                int leftBestPosition = -1;
                int rightBestPosition = -1;
                for (int i = 0; i < nameArray.Length; i++)
                {
                    int toothNumber;
                    if (teethEdgeLoops[i] != null && int.TryParse(nameArray[i], out toothNumber))
                    {
                        // The tens digit is the quadrant and the units digit the position, so with
                        // 37 and 38 both grown, 38 is chosen in quadrant 3.
                        int quadrant = toothNumber / 10;
                        int position = toothNumber % 10;
                        if (quadrant == 3 && position > leftBestPosition)
                        {
                            leftBestPosition = position;
                            leftTerminalIdx = i;
                        }
                        if (quadrant == 4 && position > rightBestPosition)
                        {
                            rightBestPosition = position;
                            rightTerminalIdx = i;
                        }
                    }
                }
            }

            // Mean of all seed centers; it stays at the origin when there are none.
            Vector3d archCenterForDrop = Vector3d.Zero;
            if (outlineBallCenters.Count > 0)
            {
                foreach (Vector3d c in outlineBallCenters)
                {
                    archCenterForDrop += c;
                }
                archCenterForDrop /= outlineBallCenters.Count;
            }

            // outlineIdx counts non-null loops in slot order, so it matches the owner id t in
            // vertexOwner only while every seeded tooth produced a loop.
            int outlineIdx = 0;
            int loopIdx = -1;
            foreach (EdgeLoop el in teethEdgeLoops)
            {
                loopIdx++;
                if (el != null)
                {
                    Vector3d? dropDir = null;
                    Vector3d? dropAxis = null;
                    float dropMM = 0f;
                    // Only terminal lower molars with a defined drop direction get drop arguments;
                    // others pass nulls and 0.
                    if (loopIdx == leftTerminalIdx || loopIdx == rightTerminalIdx)
                    {
                        Vector3d terminalDropDir, terminalDropAxis;
                        if (tryGetTerminalDistalDrop(loopIdx, archCenterForDrop, out terminalDropDir, out terminalDropAxis))
                        {
                            dropDir = terminalDropDir;
                            dropAxis = terminalDropAxis;
                            dropMM = TERMINAL_DISTAL_DROP_MM;
                        }
                    }
                    // Reads graph vertices for each loop on the worker and passes the shared
                    // ownership map, so the outline calculation can tell which tooth owns each
                    // vertex.
                    jawComposite.calcualteOutline(
                        outlineIdx,
                        getVrtxesFromLoop(el),
                        outlineBallCenters, outlineCoreSizes,
                        vertexOwner, outlineIdx, dropDir, dropAxis, dropMM);
                    outlineIdx++;
                }
            }

            // Every outline gets the same ownership map plus its own index into it.
            int ownerIdx = 0;
            foreach (EdgeLoop el in teethEdgeLoops)
            {
                if (el != null)
                {
                    if (ownerIdx < jawComposite.toothOutlines.Count)
                    {
                        jawComposite.toothOutlines[ownerIdx].expansionVertexOwner = vertexOwner;
                        jawComposite.toothOutlines[ownerIdx].expansionToothIndex = ownerIdx;
                    }
                    ownerIdx++;
                }
            }

            // Flags are raised before the decrement so Update handles them no later than the
            // finished counter.
            readyToRecolor = true;
            outlinesReadyToDraw = true;
            if (postDetectCallback != null) postDetectCallbackReady = true;
            decrementBackgroundThreadCounter();
        });

        // Counter raised before Start, as in the other jobs.
        incrementBackgroundThreadCounter();
        progressBarGO.SetActive(true);
        recolorThread.Start();
    }


    public void recalculateIndex(int index)
    {
        recolor(index);
    }

    public override void saveDataToStream(VisFileWriter vfw)
    {
        // Only the target jaw and current slot are written, under stage-scoped names;
        // loadDataFromStream reads them back in the same order.
        vfw.write(targetJawModelIndex, getVisDataName("TargetJawModelIndex"));
        vfw.write(currentToothIndex, getVisDataName("CurrentToothIndex"));
    }


    public override void loadDataFromStream(VisFileReader vfr)
    {
            targetJawModelIndex = vfr.readInt(getVisDataName("TargetJawModelIndex"));
            currentToothIndex = vfr.readInt(getVisDataName("CurrentToothIndex"));
    }

    /// <summary>
    /// Returns null when the current slot is empty.
    /// </summary>
    internal ToothSeparationPoint getCurrentTooth()
    {
        return activeTooth;
    }

    internal bool isCurrentToothSet()
    {
        // currentToothIndex must be within 0..15, as the lookup indexes nameArray directly.
        return toothPoints.ContainsKey(nameArray[currentToothIndex]);
    }

    internal void setToothIndex(int targetIndex)
    {
        // Wraps any index into range, e.g. 16 becomes 0 and -1 becomes 15, then refreshes the
        // label and controls.
        int newIndex = cIndex(targetIndex, nameArray.Length);
        currentToothIndex = newIndex;
        currentToothNameLabel.text = nameArray[currentToothIndex];

        setSliders();


    }
    void incrementBackgroundThreadCounter()
    {
        // From idle (-1) the counter jumps to 0 before counting, so the first job gives 1; two
        // overlapping jobs give 2 and reach 0 only when both finish.
        if (backgroundThreadCounter < 0)
        {
            backgroundThreadCounter = 0;
        }
        backgroundThreadCounter += 1;
    }
    void decrementBackgroundThreadCounter()
    {
        backgroundThreadCounter -= 1;
    }

    int cIndex(int i, int count)
    {
        // Mathematical modulo for negative input: -1 with count 16 gives (-1 + 16) % 16 = 15.
        return ((i % count) + count) % count;
    }

    /// <summary>
    /// Relative comparison: the difference divided by the sum of magnitudes must stay under
    /// epsilon. For example, 0.0015 and 0.00151 give about 0.0033, which fails against 0.0001.
    /// </summary>
    private static bool nearlyEqual(float a, float b, float epsilon)
    {
        float absA = Mathf.Abs(a);
        float absB = Mathf.Abs(b);
        float diff = Mathf.Abs(a - b);

        // Equal values, infinities included, return true at once.
        if (a == b)
        { // shortcut, handles infinities
            return true;
        }
        else if (a == 0 || b == 0 || absA + absB < float.Epsilon)
        {
            // a or b is zero or both are extremely close to it
            // relative error is less meaningful here
            return diff < epsilon * float.Epsilon;
        }
        else
        { // use relative error
            // When neither value is zero, the tolerance scales with the size of the operands.
            return diff / (absA + absB) < epsilon;
        }
    }

}
