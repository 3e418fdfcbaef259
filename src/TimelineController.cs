using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using Assets.Scripts.Exports;
using System.Linq;
using System.IO;
using TMPro;
using System.Net.Http;
using System.Collections;
using System.IO.Compression;
using Lean.Common;

/// <summary>
/// Controller managing timeline behaviour. Timeline is usefull in exportation and playing animation.
/// Attached to some game object writien in inspector of unity as serializable object.
/// To setup correct behaviour of all things that requires <see cref="TimelineController"/> objects
/// </summary>
public class TimelineController : MonoBehaviour, AlignerSpeedDelegate, ExportDelegate
{
    public JawModelInitializer jmi;
    public StateManager stateManager;
    public AlignStageController alignStageController;
    public AlignerSpeedRepository alignerSpeedRepository;
    public ProjectStatusRepository projectStatusRepository;
    public PatientDescriptionRepository patientDescriptionRepository;
    public JawModelHandler jawModelHandler;
    public JawMarginalPositionDisplayer positionDisplayer;
    public TimelineCellContextPanel contextPanel;

    /// <summary>
    /// Maximal count of steps in timeline
    /// </summary>
    public const int MAX_STEPS = 30;
    /// <summary>
    /// Count of frames between steps 
    /// </summary>
    public const int STEP_FRAMES = 15;

    private const int START_CELL_WIDTH = 40;

    /// <summary>
    /// Game object containing window through that you can see timeline cell of timeline content
    /// </summary>
    public GameObject contentWindowGO;
    /// <summary>
    /// Game object of actual content sheet containing all cells that will be moveable by <c>ScrollRect</c>
    /// </summary>
    public GameObject contentSheetGO;
    /// <summary>
    /// Game object with gradiend at left side of timeline visible when we go over left side
    /// </summary>
    public GameObject leftScrollGradient;
    /// <summary>
    /// Game object with gradiend at right side of timeline visible when we go over right side
    /// </summary>
    public GameObject rightScrollGradient;
    /// <summary>
    /// Prefab of a single timeline cell
    /// </summary>
    public GameObject cellPrefab;
    /// <summary>
    /// Holder of cells that will be instantiated in moveable container
    /// </summary>
    public GameObject timelineCellsHolder;
    /// <summary>
    /// Play sprite accesor for play button
    /// </summary>
    public Sprite playSprite;
    /// <summary>
    /// Stop sprite accesor for play button
    /// </summary>
    public Sprite stopSprite;

    public List<TimelineCellController> timelineCells = new List<TimelineCellController>();
    /// <summary>
    /// Actual required timeline step to animated all teeth that was moved in upper jaw
    /// </summary>
    public int actualUpperJawSteps = -1;
    /// <summary>
    /// Actual required timeline step to animated all teeth that was moved in lower jaw
    /// </summary>
    public int actualLowerJawSteps = -1;

    //---At timeline additional buttons---//
    /// <summary>
    /// Game object with two button in item for adding new goal at timeline / end of upper jaw
    /// </summary>
    public GameObject timelineAddUpperGoalButton;
    /// <summary>
    /// Game object with two button in item for adding new goal at timeline / end of lower jaw
    /// </summary>
    public GameObject timelineAddLowerGoalButton;

    public int timelineHash = -1;

    public List<GameObject> upperTimelinePoints = new List<GameObject>();
    public List<GameObject> lowerTimelinePoints = new List<GameObject>();

    // Animate in timeline
    public bool isPlaying = false;
    public int currentPlayingStep = 0;
    public int stepCountdown = 0;
    public Image playButton;

    public ModelPreciseClickDetectorManager modelPreciseClickDetectorManager;
    /// <summary>
    /// References to objects that will be disabled during play section
    /// </summary>
    public List<GameObject> objectToBeDisableDuringPlay = new List<GameObject>();
    private List<bool> objectToBeDisableDuringPlayWasActive = new List<bool>();
    private List<int> upperJawKeysteps = new List<int>();
    private List<int> lowerJawKeysteps = new List<int>();
    public GameObject startCellSelectable;
    public GameObject endCellSelectable;
    private TimelineCellStart startCell;
    private TimelineCellEnd endCell;
    private SelectableCell previouslySelected = null;
    private bool isFirst = true;

    /// <summary>
    /// Teeth positions and rotations saved before step execution
    /// </summary>
    private List<Vector3> beforeStepPositions = new List<Vector3>();
    private List<Quaternion> beforeStepRotations = new List<Quaternion>();

    // --- SCRUB DRAG (tah pro posun v čase) ---
    // Tah vodorovně v okně timeline posouvá aktuální krok; posun prstu se převádí na počet buněk.
    private UnityEngine.UI.ScrollRect _scrubScrollRect;
    private RectTransform _scrubViewportRT;
    private bool _scrubIsDown;
    private bool _scrubbing;
    private bool _scrubDecided;
    private Vector2 _scrubDownPos = Vector2.zero;
    private int _scrubStepAtDown;
    private float _scrubCellWidth;
    private Camera _scrubUiCamera;
    private const float SCRUB_THRESHOLD = 10f;

    public ExportDialogHandler exportDialogHandler;
    private GridLayoutGroup contentLayoutGroup;
    private bool exportInProgress = false;
    private int maxSteps;
    private int exportStep;

    /// <summary>
    /// Snapshot čelisti na HRANĚ tahu (stisk prstu). Výchozí bod pro přepočet kolizí po posunu.
    /// </summary>
    private bool motionStartCaptured = false;
    private List<Vector3> motionStartPositions = new List<Vector3>();
    private List<Quaternion> motionStartRotations = new List<Quaternion>();

    /// <summary>
    /// Příznak, že se od posledního bake pohledu změnila data.
    /// </summary>
    private bool visWebDirty = false;

    private void Awake()
    {
        contentLayoutGroup = timelineCellsHolder.GetComponent<GridLayoutGroup>();
        endCell = endCellSelectable.GetComponentInChildren<TimelineCellEnd>(true);
        startCell = startCellSelectable.GetComponentInChildren<TimelineCellStart>(true);

        // Scrub drag: ScrollRect, v jehož viewportu timeline žije,
        // a jeho viewport (maska okna timeline = hranice hot zóny).
        _scrubScrollRect = contentSheetGO.GetComponentInParent<ScrollRect>();
        if (_scrubScrollRect != null && _scrubScrollRect.viewport != null)
        {
            _scrubViewportRT = _scrubScrollRect.viewport;
        }
        else if (contentWindowGO != null)
        {
            _scrubViewportRT = contentWindowGO.GetComponent<RectTransform>();
        }

        Canvas rootCanvas = GetComponentInParent<Canvas>();
        if (rootCanvas != null)
        {
            // Overlay canvases need a null camera for screen-to-rect tests. Any other render mode
            // uses the canvas's world camera.
            _scrubUiCamera = (rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
                ? null
                : rootCanvas.worldCamera;
        }
    }
    void Start()
    {
        if (startCell == null)
        {
            Debug.LogWarning("startCellSelectable should be type of TimelineCellStart");
        }
        alignerSpeedRepository.alignerSpeedDelegate = this;
    }

    void Update()
    {
        recreateTimelineByLengths();

        if (isFirst)
        {
            isFirst = false;
            positionDisplayer.firtStepCreated();
            positionDisplayer.lastStepModified(ModelHandler.ModelJawType.LOWER);
            positionDisplayer.lastStepModified(ModelHandler.ModelJawType.UPPER);
        }

        if (isPlaying)
        {
            animationTick();
        }

        UpdateScrubDrag();
    }

    /// <summary>
    /// Tah vodorovně posouvá aktivní krok v timeline.
    /// Po překročení prahu se rozhodne mezi vodorovným tahem (posun kroku) a svislým (ponechán ScrollRectu).
    /// </summary>
    private void UpdateScrubDrag()
    {
        if (_scrubViewportRT == null)
        {
            return;
        }

        Vector2 mp = Input.mousePosition;
        bool down = Input.GetMouseButtonDown(0);
        bool up = Input.GetMouseButtonUp(0);
        bool held = Input.GetMouseButton(0);

        if (down)
        {
            // A drag is taken only when the press lands inside the timeline viewport. Presses
            // anywhere else are ignored for scrubbing.
            if (RectTransformUtility.RectangleContainsScreenPoint(_scrubViewportRT, mp, _scrubUiCamera))
            {
                _scrubIsDown = true;
                _scrubDecided = false;
                _scrubbing = false;
                _scrubDownPos = mp;
                _scrubStepAtDown = currentPlayingStep;
                // One cell's pitch is its width plus the spacing. The value 30 is used only when
                // no grid layout is present.
                _scrubCellWidth = contentLayoutGroup != null
                    ? contentLayoutGroup.cellSize.x + contentLayoutGroup.spacing.x
                    : 30f;

                // Zachytit výchozí pozici/rotaci zubů, aby po puštění šel spustit přepočet kolizí.
                captureTeethPosRotForCollisionRecalc();
            }
            return;
        }

        if (!_scrubIsDown)
        {
            return;
        }

        if (up)
        {
            ScrubEnd(true);
            return;
        }

        // Tlačítko už není drženo bez události uvolnění (zrušený dotyk).
        if (!held)
        {
            ScrubEnd(false);
            return;
        }

        float dxTotal = mp.x - _scrubDownPos.x;
        float dyTotal = mp.y - _scrubDownPos.y;
        float absDx = Mathf.Abs(dxTotal);
        float absDy = Mathf.Abs(dyTotal);

        if (!_scrubDecided)
        {
            // Direction is decided once, after 10 px of movement along either axis. Ties go to
            // horizontal scrubbing.
            if (absDx > SCRUB_THRESHOLD || absDy > SCRUB_THRESHOLD)
            {
                _scrubDecided = true;
                _scrubbing = absDx >= absDy;
                if (_scrubbing && _scrubScrollRect != null)
                {
                    // Vodorovný tah: vypnout drag ScrollRectu, aby se nepral s posunem kroku.
                    _scrubScrollRect.enabled = false;
                    return;
                }
                // Jinak tah nepřebírat — nechat ho obsluhovat ScrollRect.
                _scrubIsDown = false;
            }
            return;
        }

        if (!_scrubbing)
        {
            return;
        }

        if (_scrubCellWidth <= 0f)
        {
            return;
        }

        float dxPx = dxTotal;

        Vector2 localCur;
        Vector2 localDown;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _scrubViewportRT, mp, _scrubUiCamera, out localCur)
            && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _scrubViewportRT, _scrubDownPos, _scrubUiCamera, out localDown))
        {
            // The distance is converted to the viewport's local units so it matches cell widths
            // when the canvas is scaled. Raw screen pixels are used only if the conversion fails.
            dxPx = localCur.x - localDown.x;
        }

        // The step moves by the drag distance divided by the cell pitch, rounded. For example, 95
        // px with a 40 px pitch gives a move of 2 steps.
        int stepDelta = Mathf.RoundToInt(dxPx / _scrubCellWidth);
        int maxStep = Mathf.Max(actualUpperJawSteps, actualLowerJawSteps);
        int newStep = Mathf.Clamp(_scrubStepAtDown + stepDelta, 0, maxStep);

        if (newStep != currentPlayingStep)
        {
            // resetCollisions:false — přepočet kolizí se odkládá až na uvolnění tahu.
            setTimelineStep(newStep, resetCollisions: false);
        }
    }

    /// <summary>
    /// Ukončí scrub tah (release nebo pointer-cancel) bez ohledu na to, kde je kurzor.
    /// Při `doFinalStep` znovu nastaví `currentPlayingStep` s porovnáním pozic zubů pro kolize.
    /// Po vodorovném tahu se označí ke přepočtu kolizí zuby posunuté od výchozího snapshotu
    /// (viz <see cref="recalcCollisionsForTeethMovedSinceCapture"/>).
    /// </summary>
    private void ScrubEnd(bool doFinalStep)
    {
        if (_scrubScrollRect != null)
        {
            _scrubScrollRect.enabled = true;
        }
        if (_scrubbing && doFinalStep)
        {
            // Setting the step again with collision reset turned on compares against the pose
            // saved just before this final step. The recalc call that follows covers all the
            // movement since the press.
            setTimelineStep(currentPlayingStep);
        }
        if (_scrubbing)
        {
            recalcCollisionsForTeethMovedSinceCapture();
        }
        _scrubIsDown = false;
        _scrubbing = false;
        _scrubDecided = false;
    }

    public void advanceTimeline(bool synchronous)
    {
        // Each call moves export forward exactly one step. Only the exporter calls this, and it
        // stops by checking is*StepExportable.
        exportStep += 1;
        currentPlayingStep = exportStep;
        setTimelineStep(currentPlayingStep, resetCollisions: false, synchronous: synchronous);
    }

    public bool isUpperStepExportable()
    {
        // A jaw can export while exportStep is below its step total plus one. This lets the
        // shorter jaw stop exporting before the longer one.
        return exportStep < actualUpperJawSteps;
    }

    public bool isLowerStepExportable()
    {
        return exportStep < actualLowerJawSteps;
    }

    public void updateDialog(ExportProcesState state, int index)
    {
        exportDialogHandler.setTitle(state.getProccesTitle());
        exportDialogHandler.setProgress(maxSteps, index);
    }

    public void exportCompleted()
    {
        ExportStlPanelController.SuspendedForExport = false;
        projectStatusRepository.setExportDate(DateTime.Now);
        exportInProgress = false;
        exportDialogHandler.gameObject.SetActive(false);

        // Po exportu uloží aktuální stav případu jako novou verzi
        try
        {
            var workspaceLoader = getWorkspaceLoader();
            IosAppInfo appInfo = workspaceLoader?.getIosAppInfo();
            if (appInfo != null && !string.IsNullOrEmpty(appInfo.patientSupabaseId))
            {
                CaseSyncManager caseSyncManager = FindAnyObjectByType<CaseSyncManager>(FindObjectsInactive.Include);
                if (caseSyncManager != null)
                {
                    caseSyncManager.CreateExportVersionAsync(appInfo.patientSupabaseId, appInfo.visFileUrl);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TimelineController] Export version creation failed: " + e.Message);
        }
    }

    /// <summary>
    /// Označí, že data pohledu se změnila a při dalším <see cref="bakeAndUploadVisWebIfDirty"/> se má bake provést.
    /// </summary>
    public void markVisWebDirty()
    {
        visWebDirty = true;
    }

    /// <summary>
    /// Baká a uploaduje pohled jen pokud došlo ke změně od posledního baku.
    /// Při offline stavu se bake přeskočí a příznak změny zůstává.
    /// </summary>
    public void bakeAndUploadVisWebIfDirty()
    {
        // The dirty flag is cleared only after a successful bake in bakeAndUploadVisWeb. Offline
        // or missing-patient cases leave it set for the next try.
        if (!visWebDirty)
        {
            Debug.Log("[visweb] beze změny od posledního bake → přeskočeno");
            return;
        }
        IosAppInfo appInfo = getWorkspaceLoader()?.getIosAppInfo();
        if (appInfo == null || string.IsNullOrEmpty(appInfo.patientSupabaseId))
        {
            return;
        }
        // Při offline odloží bake na další online zavření.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            Debug.Log("[visweb] offline → bake odložen (dashboard náhled se upeče při příštím online zavření)");
            return;
        }
        bakeAndUploadVisWeb();
    }

    /// <summary>
    /// Bake pohledu a jeho upload.
    /// </summary>
    public void bakeAndUploadVisWeb()
    {
        try
        {
            IosAppInfo appInfo = getWorkspaceLoader()?.getIosAppInfo();
            CollisionDetector cd = alignStageController != null ? alignStageController.collisionDetector : null;
            if (appInfo != null && !string.IsNullOrEmpty(appInfo.patientSupabaseId) && cd != null)
            {
                string bakePath = Path.Combine(Application.temporaryCachePath,
                    "viewer_" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ".visweb");
                VisWebExporter.Export(this, jmi, cd, appInfo.patientName, bakePath);
                CaseSyncManager caseSyncManager = FindAnyObjectByType<CaseSyncManager>(FindObjectsInactive.Include);
                if (caseSyncManager != null)
                {
                    caseSyncManager.UploadViewerBakeAsync(appInfo.patientSupabaseId, bakePath);
                }
                // The flag is cleared once the export call returns. Success of the upload is not
                // waited for.
                visWebDirty = false;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TimelineController] VisWeb bake failed: " + e.Message);
        }
    }

    // Obtain and return instance of Workspace Loader
    public WorkspaceLoader getWorkspaceLoader()
    {
        return stateManager.GetComponent<WorkspaceLoader>();
    }

    public PatientDescriptionRepository getPatientDescriptionRepository()
    {
        return patientDescriptionRepository;
    }

    private int getNumberOfExportSteps()
    {
        // The dialog's progress maximum assumes three export stages per jaw step. The
        // ExportJawsManager report indices must stay in that range.
        return (actualLowerJawSteps + actualUpperJawSteps) * 3;
    }

    /// <summary>
    /// This function start STL exportation of aligner models. It setup dialog that will display state of exportation
    /// </summary>
    /// <param name="fileName">Name of exported file</param>
    public void exportTimeline(string fileName)
    {
        if (exportInProgress)
        {
            Debug.LogWarning("Export timeline already in progress");
            return;
        }

        // Suspend the export STL panel for the duration of export; it is resumed in exportCompleted.
        ExportStlPanelController.SuspendedForExport = true;
        // The panel is suspended before the first step is set. It is turned back on only in
        // exportCompleted.
        ExportStlPanelController.RestoreSolidsForExport();

        exportStep = 0;
        // synchronous True -> synchronously setup model positions
        setTimelineStep(0, resetCollisions: false, synchronous: true);
        exportDialogHandler.gameObject.SetActive(true);
        exportInProgress = true;
        ExportJawsManager em = gameObject.AddComponent<ExportJawsManager>();
        var jawMeshFilters = getJawMeshFilters();
        maxSteps = getNumberOfExportSteps();
        em.startExport(jawMeshFilters.Item1, jawMeshFilters.Item2, this, fileName, true);
    }

    private (JawFiltersModel, JawFiltersModel) getJawMeshFilters()
    {
        return jawModelHandler.getJawModels();
    }

    public void togglePlaying()
    {
        if (isPlaying)
        {
            stopTimeline();
        }
        else
        {
            playTimeline();
        }
    }

    public void playTimeline()
    {
        stepCountdown = 0;
        // Starting at -1 means the first tick moves to step 0, the start cell.
        currentPlayingStep = -1;
        isPlaying = true;
        playButton.sprite = stopSprite;
        disallowTouch();

        // Snapshot čelisti na začátku přehrávání — výchozí bod pro přepočet kolizí.
        captureTeethPosRotForCollisionRecalc();
    }

    /// <summary>
    /// Disable all gui manipulations will playing
    /// </summary>
    private void disallowTouch()
    {
        modelPreciseClickDetectorManager.enabled = false;
        stateManager.enabled = false;
        // The previous active states are stored by index. allowTouch restores them by the same
        // index, so the list must not change while playback is running.
        objectToBeDisableDuringPlayWasActive.Clear();
        objectToBeDisableDuringPlay.ForEach((GameObject go) =>
        {
            objectToBeDisableDuringPlayWasActive.Add(go.activeSelf);
            go.SetActive(false);
        }); ;
    }

    /// <summary>
    /// Enable all gui manipulations when playing was stopped
    /// </summary>
    private void allowTouch()
    {
        modelPreciseClickDetectorManager.enabled = true;
        stateManager.enabled = true;
        for (int i = 0; i < objectToBeDisableDuringPlay.Count; i++)
        {
            objectToBeDisableDuringPlay[i].SetActive(objectToBeDisableDuringPlayWasActive[i]);
        }
    }

    /// <summary>
    /// Set model on start positions
    /// </summary>
    private void setDefaultPos()
    {
        JawComposite jcUpper = jmi.getJCByJawType(ModelHandler.ModelJawType.UPPER);
        JawComposite jcLower = jmi.getJCByJawType(ModelHandler.ModelJawType.LOWER);

        if (jcUpper != null)
        {
            jcUpper.teethModels.ForEach((ToothModel model) => 
            { 
                model.setDefaultEndPosition(); 
            });
            jcUpper.deformByAllTeeth();
        }

        if (jcLower != null)
        {
            jcLower.teethModels.ForEach((ToothModel model) =>
            {
                model.setDefaultEndPosition();
            });
            jcLower.deformByAllTeeth();
        }
    }

    /// <summary>
    /// Function that stops presentation mode / play mode
    /// </summary>
    public void stopTimeline()
    {
        isPlaying = false;
        playButton.sprite = playSprite;
        allowTouch();

        // Označit ke přepočtu kolizí zuby posunuté od výchozího snapshotu.
        recalcCollisionsForTeethMovedSinceCapture();
    }

    /// <summary>
    /// Set timelines index step
    /// </summary>
    /// <param name="step"></param>
    /// <param name="resetCollisions">Zda po nastavení kroku označit posunuté zuby ke přepočtu kolizí. U scrub tahu se předá <c>false</c>.</param>
    /// <param name="synchronous">Zda nastavit pozice zubů synchronně (potřebné při exportu).</param>
    public void setTimelineStep(int step, bool resetCollisions = true, bool synchronous = false)
    {
        Debug.Log($"SetTimelineStep step: {step} | actualLowerJawSteps: {actualLowerJawSteps} | actualUpperJawSteps: {actualUpperJawSteps}");
        // The step is clamped to the end cell index, so callers may pass values that are too
        // large. Negative steps are not clamped here.
        currentPlayingStep = min(step, max(actualLowerJawSteps, actualUpperJawSteps));

        // The before-step snapshot has to be taken before the teeth move. The compare after
        // animationStep indexes into this list, upper jaw first and then lower.
        beforeStepPositions.Clear();
        beforeStepRotations.Clear();

        saveAllTeethPosRot();
        setStepSelected(currentPlayingStep);
        animationStep(synchronous);

        // Refresh the floating name label now that the teeth have moved.
        if (jmi != null && jmi.modelHandlers != null)
        {
            foreach (ModelHandler mh in jmi.modelHandlers)
            {
                if (mh != null && mh.jawBase != null)
                {
                    mh.jawBase.reprojectNameAfterDeform();
                }
            }
        }

        if (resetCollisions) 
        {
            compareTeethPosRotAndRecalculateCollisions();
        }
        
        positionDisplayer.lastStepModified(ModelHandler.ModelJawType.LOWER);
        positionDisplayer.lastStepModified(ModelHandler.ModelJawType.UPPER);

        // Refresh the remove panel for the newly-current step.
        if (alignStageController != null && alignStageController.toothToolController != null)
        {
            alignStageController.toothToolController.refreshRemovePanelVisibility();
        }
    }

    public void setLastTimelineStep()
    {
        setTimelineStep(max(actualLowerJawSteps, actualUpperJawSteps));
    }

    public void setFirstTimelineStep()
    {
        setTimelineStep(0);
    }

    /// <summary>
    /// Save all teeth positions before set step execution
    /// </summary>
    private void saveAllTeethPosRot()
    {
        JawComposite jcUpper = jmi.getJCByJawType(ModelHandler.ModelJawType.UPPER);
        JawComposite jcLower = jmi.getJCByJawType(ModelHandler.ModelJawType.LOWER);

        if (jcUpper != null)
        {
            saveJawTeethPosRot(jcUpper);
        }
        if (jcLower != null)
        {
            saveJawTeethPosRot(jcLower);
        }
    }

    /// <summary>
    /// Save teeths in jaw to <c>List</c> <c>beforeStepPositions</c>
    /// </summary>
    /// <param name="jc">JawComposite</param>
    private void saveJawTeethPosRot(JawComposite jc)
    {
        for (int i = 0; i < jc.teethModels.Count; i++)
        {
            ToothModel tm = jc.teethModels[i];
            beforeStepPositions.Add(tm.boundModelGO.transform.position);
            beforeStepRotations.Add(tm.boundModelGO.transform.rotation);
        }
    }

    /// <summary>
    /// Compare saved teeth positions before step execution with actual position of teeth and if is diferent information is passed to <c>CollisionDetector</c>
    /// to recalculate 
    /// </summary>
    private void compareTeethPosRotAndRecalculateCollisions()
    {
        JawComposite jcUpper = jmi.getJCByJawType(ModelHandler.ModelJawType.UPPER);
        JawComposite jcLower = jmi.getJCByJawType(ModelHandler.ModelJawType.LOWER);

        // Upper-jaw teeth come first in the shared lists, so lower-jaw indices are offset by the
        // upper tooth count. The order must match saveAllTeethPosRot.
        int indexShift = 0;
        if (jcUpper != null)
        {
            comapreJawTeethPosRotAndRecalculateCollisions(jcUpper, indexShift);
            indexShift += jcUpper.teethModels.Count;
        }
        if (jcLower != null)
        {
            comapreJawTeethPosRotAndRecalculateCollisions(jcLower, indexShift);
        }
    }

    /// <summary>
    /// Compare saved teeth positions before step execution with actual position of teeth and if is diferent information is passed to <c>CollisionDetector</c>
    /// to recalculate 
    /// </summary>
    /// <param name="jc"></param>
    /// <param name="indexShift">Index shift due to common list for upper and lower jaw</param>
    private void comapreJawTeethPosRotAndRecalculateCollisions(JawComposite jc, int indexShift)
    {
        for (int i = 0; i < jc.teethModels.Count; i++)
        {
            ToothModel tm = jc.teethModels[i];
            if (tm.boundModelGO.transform.position != beforeStepPositions[i + indexShift] ||
                tm.boundModelGO.transform.rotation != beforeStepRotations[i + indexShift])
            {
                alignStageController.collisionDetector.markToothToRecalculation(jc.jawIndex, tm.toothIndex);
            }
        }
    }

    // ---- Collision-recalc-after-scrub ----------------------------------------
    // Tooth transforms are captured at the start of a scrub drag or playback and
    // compared on release/stop; teeth that actually moved are marked for
    // recalculation in CollisionDetector.

    /// <summary>
    /// Snapshot světových pozic/rotací zubů obou čelistí na HRANĚ tahu
    /// (stisk prstu či začátek přehrávání). Pořadí odpovídá
    /// <c>teethModels</c> horní a pak dolní čelisti.
    /// </summary>
    private void captureTeethPosRotForCollisionRecalc()
    {
        if (!TeldezoFeatureFlags.CollisionRecalcAfterScrub)
        {
            return;
        }
        if (jmi == null)
        {
            return;
        }

        motionStartPositions.Clear();
        motionStartRotations.Clear();
        // The flag is cleared before the lists are refilled. It is set again only after both jaws
        // have been captured, so a half-built snapshot is never used.
        motionStartCaptured = false;

        JawComposite jcUpper = jmi.getJCByJawType(ModelHandler.ModelJawType.UPPER);
        JawComposite jcLower = jmi.getJCByJawType(ModelHandler.ModelJawType.LOWER);

        if (jcUpper != null)
        {
            captureJawTeethPosRot(jcUpper);
        }
        if (jcLower != null)
        {
            captureJawTeethPosRot(jcLower);
        }

        motionStartCaptured = true;
    }

    /// <summary>
    /// Capture tooth positions/rotations of one jaw in the order of <c>teethModels</c>.
    /// </summary>
    /// <param name="jc">JawComposite</param>
    private void captureJawTeethPosRot(JawComposite jc)
    {
        for (int i = 0; i < jc.teethModels.Count; i++)
        {
            ToothModel tm = jc.teethModels[i];
            motionStartPositions.Add(tm.boundModelGO.transform.position);
            motionStartRotations.Add(tm.boundModelGO.transform.rotation);
        }
    }

    /// <summary>
    /// Porovná aktuální pozice/rotace zubů se snapshotem z hrany tahu a zuby,
    /// které se posunuly, označí v <c>CollisionDetector</c> ke přepočtu
    /// (<c>markToothToRecalculation</c>).
    /// </summary>
    private void recalcCollisionsForTeethMovedSinceCapture()
    {
        if (!TeldezoFeatureFlags.CollisionRecalcAfterScrub)
        {
            return;
        }
        if (!motionStartCaptured || jmi == null)
        {
            return;
        }
        if (alignStageController == null || alignStageController.collisionDetector == null)
        {
            return;
        }

        JawComposite jcUpper = jmi.getJCByJawType(ModelHandler.ModelJawType.UPPER);
        JawComposite jcLower = jmi.getJCByJawType(ModelHandler.ModelJawType.LOWER);

        int indexShift = 0;
        if (jcUpper != null)
        {
            recalcJawTeethMovedSinceCapture(jcUpper, indexShift);
            indexShift += jcUpper.teethModels.Count;
        }
        if (jcLower != null)
        {
            recalcJawTeethMovedSinceCapture(jcLower, indexShift);
        }
    }

    /// <summary>
    /// Compare one jaw's teeth against captured starts and mark those that
    /// changed position/rotation.
    /// </summary>
    /// <param name="jc">JawComposite</param>
    /// <param name="indexShift">Index shift pro jawLocalIndex + indexShift v capture listech</param>
    private void recalcJawTeethMovedSinceCapture(JawComposite jc, int indexShift)
    {
        for (int i = 0; i < jc.teethModels.Count; i++)
        {
            // If the tooth count grew after the snapshot was taken, the remaining teeth have no
            // saved pose. The comparison stops rather than reading past the end of the list.
            if (i + indexShift >= motionStartPositions.Count)
            {
                return; // model changed since capture -> capture lists are stale, skip
            }
            ToothModel tm = jc.teethModels[i];
            if (tm.boundModelGO.transform.position != motionStartPositions[i + indexShift] ||
                tm.boundModelGO.transform.rotation != motionStartRotations[i + indexShift])
            {
                alignStageController.collisionDetector.markToothToRecalculation(jc.jawIndex, tm.toothIndex);
            }
        }
    }

    private void forceTimelineStepsLayoutUpdate()
    {
        contentLayoutGroup?.CalculateLayoutInputVertical();
        contentLayoutGroup?.CalculateLayoutInputHorizontal();
        contentLayoutGroup?.SetLayoutHorizontal();
        contentLayoutGroup?.SetLayoutVertical();
    }

    /// <summary>
    /// Set given timelines cell to selected state 
    /// </summary>
    /// <param name="currentPlayingStep"></param>
    private void setStepSelected(int currentPlayingStep)
    {
        forceTimelineStepsLayoutUpdate();

        Debug.Log(currentPlayingStep + ":" + timelineCells.Count);

        if (previouslySelected != null)
        {
            previouslySelected.setSelected(false);
        }
        // Cells hold steps 1..N-1 at list index step-1. Step 0 maps to the start cell, and a step
        // one past the last cell maps to the end cell.
        if (timelineCells.Count > currentPlayingStep - 1 && currentPlayingStep > 0)
        {
            timelineCells[currentPlayingStep - 1].setSelected(true);
            ensureTimelineCellVisibility(timelineCells[currentPlayingStep - 1].gameObject, START_CELL_WIDTH);
            previouslySelected = timelineCells[currentPlayingStep - 1];
        }
        else if (currentPlayingStep - 1 == timelineCells.Count)
        {
            if (endCell != null)
            {
                endCell.setSelected(true);
                ensureTimelineCellVisibility(endCell.gameObject, 0);
            }
            previouslySelected = endCell;
        }
        else if (currentPlayingStep == 0)
        {
            if (startCell != null)
            {
                startCell.setSelected(true);
                ensureTimelineCellVisibility(startCell.gameObject, 0);
            }
            previouslySelected = startCell;
        }
        refreshTimelineAddGoalButtonsAvailability();
    }

    /// <summary>
    /// Ensure the given timeline cell is within the visible bounds of its ScrollRect viewport.
    /// Adjusts content anchored position to shift the cell into view if it is off-screen.
    /// <br></br>
    /// leftMargin describes how far is left border of cell from of element left border
    /// </summary>
    /// <param name="cellGO"></param>
    /// <param name="leftMargin"></param>
    private void ensureTimelineCellVisibility(GameObject cellGO, int leftMargin)
    {
        if (cellGO == null)
        {
            return;
        }

        RectTransform cellRT = cellGO.GetComponent<RectTransform>();
        if (cellRT == null)
        {
            return;
        }

        Rect cellRect = cellRT.rect;
        Vector2 cellAnchoredPos = cellRT.anchoredPosition;
        ScrollRect scrollRect = cellGO.GetComponentInParent<ScrollRect>();
        if (scrollRect == null || scrollRect.viewport == null || scrollRect.content == null)
        {
            return;
        }

        Rect viewportRect = scrollRect.viewport.rect;
        Vector2 contentAnchoredPos = scrollRect.content.anchoredPosition;

        float cellWorldX = cellAnchoredPos.x + leftMargin;

        // Space left between the cell's right edge and the viewport's right edge
        float distanceToRight = viewportRect.width - (cellWorldX + cellRect.width / 2f) - contentAnchoredPos.x;
        // Position of the cell's left edge relative to the viewport's left edge
        float distanceToLeft = contentAnchoredPos.x + cellWorldX - cellRect.width / 2f;

        if (distanceToRight < 0f)
        {
            // Cell is off the right side - shift content left
            scrollRect.content.anchoredPosition = new Vector2(contentAnchoredPos.x + distanceToRight, 0f);
            return;
        }
        if (distanceToLeft < 0f)
        {
            // Cell is off the left side - shift content right
            scrollRect.content.anchoredPosition = new Vector2(contentAnchoredPos.x - distanceToLeft, 0f);
        }
    }

    /// <summary>
    /// In play mode make next animation step
    /// </summary>
    public void animationTick()
    {
        // Post-decrement: a new step fires when the counter was already at or below 0. The counter
        // is then reset to STEP_FRAMES, so each step lasts STEP_FRAMES+1 frames.
        if (stepCountdown-- <= 0)
        {
            stepCountdown = STEP_FRAMES;
            currentPlayingStep += 1;

            setStepSelected(currentPlayingStep);

            animationStep(false);

            // Once the last step is reached, playback stops and the teeth are put back in their
            // default end pose.
            if (currentPlayingStep >= max(actualUpperJawSteps, actualLowerJawSteps))
            {
                stopTimeline();
                setDefaultPos();
                // Označit ke přepočtu kolizí zuby posunuté od začátku přehrávání.
                recalcCollisionsForTeethMovedSinceCapture();
            }
        }
    }

    /// <summary>
    /// Make all of animation position to correct position in actual timeline step
    /// </summary>
    /// <param name="synchronous">
    /// Zda provést přesun čelistí synchronně (všechny naráz).
    /// </param>
    public void animationStep(bool synchronous)
    {
        setUpperJawPositionByTimelineStep(synchronous);
        setLowerJawPositionByTimelineStep(synchronous);
        // Removed teeth are shown or hidden for the new step.
        stateManager.jawVisibilityController.reapplyCurrentMode();
    }

    /// <summary>
    /// Move upper jaw teeth into actual step position defined in timeline
    /// </summary>
    public void setUpperJawPositionByTimelineStep(bool synchronous)
    {
        JawComposite jcUpper = jmi.getJCByJawType(ModelHandler.ModelJawType.UPPER);
        if (jcUpper != null)
        {
            jcUpper.teethModels.ForEach((ToothModel model) => { model.setPositionByTimelineStep(this, ModelHandler.ModelJawType.UPPER); });
            jcUpper.deformByAllTeeth();
            updateAllToothAttachments(jcUpper);
        }
    }

    /// <summary>
    /// Move lower jaw teeth into actual step position defined in timeline
    /// </summary>
    public void setLowerJawPositionByTimelineStep(bool synchronous)
    {
        JawComposite jcLower = jmi.getJCByJawType(ModelHandler.ModelJawType.LOWER);
        if (jcLower != null)
        {
            jcLower.teethModels.ForEach((ToothModel model) => { model.setPositionByTimelineStep(this, ModelHandler.ModelJawType.LOWER); });
            jcLower.deformByAllTeeth();
            updateAllToothAttachments(jcLower);
        }
    }

    private void updateAllToothAttachments(JawComposite jc)
    {
        for (int i = 0; i < jc.teethModels.Count; i++)
        {
            ToothModel tm = jc.teethModels[i];
            for (int j = 0; j < tm.attachements.Length; j++)
            {
                tm.attachements[j]?.updateDynamicAttachment(stateManager);
            }
        }
    }

    /// <summary>
    /// Method return required timeline step to animating the movement with current aligner speed
    /// </summary>
    /// <param name="movement">Movement between model start and end position</param>
    /// <returns><c>int</c> describing nuber of required steps</returns>
    public int getTimelineStepsRequired(ToothTimelineMovement movement)
    {
        AlignerSpeedModel alignerSpeed = getAlignerSpeed();

        // Quotients below the epsilon count as 0. This keeps float noise such as 0.0004 from being
        // rounded up by Ceil to a whole extra step.
        int requierdByInOut = Mathf.CeilToInt(epsilonZero(Mathf.Abs(movement.fromPos.x - movement.toPos.x) / alignerSpeed.inOutSpeed, 0.001f));
        int requierdByUpDown = Mathf.CeilToInt(epsilonZero(Mathf.Abs(movement.fromPos.y - movement.toPos.y) / alignerSpeed.updownSpeed, 0.001f));
        int requierdByRightLeft = Mathf.CeilToInt(epsilonZero(Mathf.Abs(movement.fromPos.z - movement.toPos.z) / alignerSpeed.rightLeftSpeed, 0.001f));

        // The per-axis Euler differences can be near ±360 when an angle wraps around. signedAngle
        // folds them back, so a 350° difference counts as 10°.
        Vector3 rotationDistance = movement.fromRot.eulerAngles - movement.toRot.eulerAngles;
        int requierdByInclination = Mathf.CeilToInt(epsilonZero(Mathf.Abs(signedAngle(rotationDistance.x)) / alignerSpeed.inclinationSpeed, 0.01f));
        int requierdByRotation = Mathf.CeilToInt(epsilonZero(Mathf.Abs(signedAngle(rotationDistance.y)) / alignerSpeed.rotationSpeed, 0.01f));
        int requierdByTorque = Mathf.CeilToInt(epsilonZero(Mathf.Abs(signedAngle(rotationDistance.z)) / alignerSpeed.torqueSpeed, 0.01f));

        // Each axis is rounded up on its own and the largest one wins. The result is at least 1,
        // so even a movement with no motion takes one step. For example, 0.5 mm in/out at a speed
        // of 0.2 needs ceil(2.5) = 3 steps.
        return System.Math.Max(Mathf.Max(requierdByInOut, requierdByUpDown, requierdByRightLeft,
                                    requierdByInclination, requierdByRotation, requierdByTorque), 1);
    }

    private AlignerSpeedModel getAlignerSpeed()
    {
        return alignerSpeedRepository.getAlignerSpeed();
    }

    private float epsilonZero(float num, float eps)
    {
        if (Mathf.Abs(num) < eps)
        {
            return 0f;
        }
        return num;
    }

    internal int getTimelineStepsRequiredForMovementIndex(int movementIndex, ModelHandler.ModelJawType jawType)
    {
        JawComposite jc = jmi.getJCByJawType(jawType);
        // With refinement on, the counts frozen for earlier movements are kept as they were. They
        // are not recomputed from the current aligner speed.
        if (TeldezoFeatureFlags.Refinement && jc != null && jc.refinementFrozenCounts != null && movementIndex < jc.refinementFrozenCounts.Count)
        {
            return jc.refinementFrozenCounts[movementIndex];
        }

        int stepsNeeded = 0;
        // Only teeth with at least one movement take part. A jaw needs as many steps as its
        // slowest tooth requires for this movement index.
        jc.teethModels.ForEach((ToothModel model) => { if (model.movements.Count > 0) { stepsNeeded = max(stepsNeeded, getTimelineStepsRequired(model.movements[movementIndex])); } });
        return stepsNeeded;
    }

    //Interface methods

    public int getCurrentStepKeystepIndex(ModelHandler.ModelJawType jawType)
    {
        // On the end cell, the index returned is the last keystep, whatever currentPlayingStep
        // holds.
        if (isEndSelected())
        {
            if (jawType == ModelHandler.ModelJawType.LOWER)
            {
                return (lowerJawKeysteps.Count-1);
            }
            if (jawType == ModelHandler.ModelJawType.UPPER)
            {
                return (upperJawKeysteps.Count-1);
            }
            return -1;
        }
        if (jawType == ModelHandler.ModelJawType.LOWER)
        {
            return getIndexInList(ref lowerJawKeysteps, currentPlayingStep);
        }
        if (jawType == ModelHandler.ModelJawType.UPPER)
        {
            return getIndexInList(ref upperJawKeysteps, currentPlayingStep);
        }
        return -1;
    }

    public int getNextKeystepIndexForStep(ModelHandler.ModelJawType jawType, int timelineStep)
    {
        if (jawType == ModelHandler.ModelJawType.LOWER)
        {
            for (int i = 0; i < lowerJawKeysteps.Count; i++)
            {
                // This returns the first keystep strictly after the step. It returns the keystep
                // count when none follow.
                if (lowerJawKeysteps[i] > timelineStep)
                    return i;
            }
            return lowerJawKeysteps.Count;
        }

        if (jawType == ModelHandler.ModelJawType.UPPER)
        {
            for (int i = 0; i < upperJawKeysteps.Count; i++)
            {
                if (upperJawKeysteps[i] > timelineStep)
                    return i;
            }
            return upperJawKeysteps.Count;
        }
        return -1;
    }

    private float signedAngle(float angle)
    {
        // Angles above 180 in magnitude are turned into the short way around. The caller takes
        // Abs, so the sign is lost anyway.
        if (Mathf.Abs(angle) > 180f)
        {
            return -(360f - Mathf.Abs(angle));
        }

        return Mathf.Abs(angle);
    }

    private int max(int a, int b)
    {
        return a > b ? a : b;
    }
    private int min(int a, int b)
    {
        return a < b ? a : b;
    }

    public void recreateTimelineByLengths(bool forcedRebuild = false)
    {
        int actualUpperSteps = 0;
        int actualLowerSteps = 0;
        JawComposite jcUpper = jmi.getJCByJawType(ModelHandler.ModelJawType.UPPER);
        JawComposite jcLower = jmi.getJCByJawType(ModelHandler.ModelJawType.LOWER);


        upperJawKeysteps.Clear();
        lowerJawKeysteps.Clear();

        if (isJawValidForMove(jcUpper))
        {
            // Movement counts are read from the first tooth only. Every tooth in the jaw is
            // assumed to have the same number of movements, or the indexing inside
            // getTimelineStepsRequiredForMovementIndex can run past a shorter list.
            int len = jcUpper.teethModels[0].movements.Count;
            for (int j = 0; j < len; j++)
            {
                actualUpperSteps += getTimelineStepsRequiredForMovementIndex(j, ModelHandler.ModelJawType.UPPER);
                // Keysteps are cumulative step totals. Movements needing 3, 4 and 2 steps give
                // keysteps {3, 7, 9}.
                upperJawKeysteps.Add(actualUpperSteps);
            }
        }

        if (isJawValidForMove(jcLower))
        {
            int len = jcLower.teethModels[0].movements.Count;
            for (int j = 0; j < len; j++)
            {
                actualLowerSteps += getTimelineStepsRequiredForMovementIndex(j, ModelHandler.ModelJawType.LOWER);
                lowerJawKeysteps.Add(actualLowerSteps);
            }
        }

        // The rebuild is driven by a cheap additive hash of the step totals and keystep lists,
        // recomputed every frame from Update. Different layouts can collide to the same hash and
        // skip a rebuild; pass forcedRebuild to be sure.
        int newHash = actualUpperSteps.GetHashCode() + getHashOfList(ref upperJawKeysteps) + actualLowerSteps.GetHashCode() + getHashOfList(ref lowerJawKeysteps);

        if (newHash != timelineHash || forcedRebuild)
        {
            contextPanel.hideContextMenu();
            timelineHash = newHash;
            // Both jaw counts are passed as totals plus one, so the end cell is counted. With
            // upper keysteps {3, 7}, actualUpperSteps is 7, and the timeline gets upperJawSteps 8
            // and cells 1..7.
            rebuildTimeline(actualUpperSteps + 1, actualLowerSteps + 1, ref upperJawKeysteps, ref lowerJawKeysteps, ref timelineCellsHolder);
            // From here on actualUpperJawSteps and actualLowerJawSteps hold the step total plus
            // one, never the raw sum. Every comparison against currentPlayingStep relies on this
            // offset.
            actualUpperJawSteps = actualUpperSteps + 1;
            actualLowerJawSteps = actualLowerSteps + 1;
            Debug.Log($"Recreated: actualUpperJawSteps: {actualUpperJawSteps} | actualLowerJawSteps: {actualLowerJawSteps}");

            // Sync recomputed step counts to local cache
            try
            {
                WorkspaceLoader wl = stateManager?.GetComponent<WorkspaceLoader>();
                if (wl != null)
                {
                    IosAppInfo appInfo = wl.getIosAppInfo();
                    if (appInfo != null && !string.IsNullOrEmpty(appInfo.patientSupabaseId))
                    {
                        FindAnyObjectByType<CaseSyncManager>(FindObjectsInactive.Include)?.UpdateLocalStepCounts(
                            appInfo.patientSupabaseId, actualUpperJawSteps, actualLowerJawSteps);
                    }
                }
            }
            catch (Exception) { /* non-critical */ }
        }
        handleOverscrollGradientVisibility();
    }

    /// <summary>
    /// Which aligner set a timeline step's goal belongs to.
    /// Models without refinement are always <see cref="TimelineStepEra.Normal"/>.
    /// </summary>
    private TimelineStepEra eraForStep(JawComposite jc, int step)
    {
        // A negative refinementStartStep means no refinement is present.
        if (jc == null || jc.refinementStartStep < 0)
        {
            return TimelineStepEra.Normal;
        }
        if (step < jc.refinementStartStep)
        {
            return TimelineStepEra.Frozen;
        }
        return jc.refinementHasNewModel ? TimelineStepEra.RefinementNewModel : TimelineStepEra.RefinementOriginal;
    }

    public bool isJawValidForMove(JawComposite jaw)
    {
        return jaw != null && jaw.teethModels != null && jaw.teethModels.Count > 0;
    }

    public void snapTimelineToKeystep(int keystepIndex, ModelHandler.ModelJawType jawType)
    {
        if (jawType == ModelHandler.ModelJawType.UPPER)
        {
            // No bounds check is made here. keystepIndex must be a valid index into the jaw's
            // keystep list.
            setTimelineStep(upperJawKeysteps[keystepIndex]);
            return;
        }

        if (jawType == ModelHandler.ModelJawType.LOWER)
        {
            setTimelineStep(lowerJawKeysteps[keystepIndex]);
            return;
        }
    }

    public List<int> getUpperKeysteps()
    {
        return new List<int>(upperJawKeysteps);
    }

    public List<int> getLowerKeysteps()
    {
        return new List<int>(lowerJawKeysteps);
    }

    /// <summary>
    /// The search runs from the end, so with duplicate keysteps the last match is returned. It
    /// returns -1 when the step is not a keystep.
    /// </summary>
    private int getIndexInList(ref List<int> inputList, int target)
    {
        for (int i = inputList.Count - 1; i >= 0; i--)
        {
            if (target == inputList[i])
            {
                return i;
            }
        }
        return -1;
    }

    private void handleOverscrollGradientVisibility()
    {
        RectTransform sheetRT = contentSheetGO.GetComponent<RectTransform>();
        Rect sheetRect = sheetRT.rect;
        RectTransform windowRT = contentWindowGO.GetComponent<RectTransform>();
        Rect windowRect = windowRT.rect;
        Vector2 sheetPos = sheetRT.anchoredPosition;

        // The 1 px tolerance keeps the gradients from flickering at exact edges.
        if (sheetPos.x < -1)
        {
            leftScrollGradient.SetActive(true);
        }
        else
        {
            leftScrollGradient.SetActive(false);
        }

        if (sheetRect.width + sheetPos.x > windowRect.width + 1)
        {
            rightScrollGradient.SetActive(true);
        }
        else
        {
            rightScrollGradient.SetActive(false);
        }
    }

    private void rebuildTimeline(int upperJawSteps, int lowerJawSteps, ref List<int> keystepsUpper, ref List<int> keystepsLower, ref GameObject timelineGO)
    {
        // The list is replaced rather than cleared. Destroy is deferred, so old cells stay in the
        // hierarchy until the end of the frame.
        timelineCells = new List<TimelineCellController>();
        previouslySelected = null;
        foreach (Transform child in timelineGO.transform)
        {
            Destroy(child.gameObject);
        }

        // One cell is made for each step between start and end, 1 through max-1. Steps beyond a
        // jaw's own length are marked as no movement for that jaw.
        for (int i = 1; i < max(upperJawSteps, lowerJawSteps); i++)
        {
            GameObject cell = Instantiate(cellPrefab, timelineGO.transform);
            CollisionSeverity severity = collisionSeverityForStep(i);
            bool hasCollision = severity != CollisionSeverity.None;

            TimelineStepType upperType = getType(keystepsUpper, i, i >= upperJawSteps);
            TimelineStepType lowerType = getType(keystepsLower, i, i >= lowerJawSteps);
            TimelineStepModel model = new TimelineStepModel(i, upperType, lowerType, hasCollision, severity);

            if (TeldezoFeatureFlags.Refinement)
            {
                JawComposite jcUpper = jmi.getJCByJawType(ModelHandler.ModelJawType.UPPER);
                JawComposite jcLower = jmi.getJCByJawType(ModelHandler.ModelJawType.LOWER);
                model.upperEra = eraForStep(jcUpper, i);
                model.lowerEra = eraForStep(jcLower, i);
                model.isRefinementBoundary = (jcUpper != null && jcUpper.refinementStartStep == i) || (jcLower != null && jcLower.refinementStartStep == i);
                model.boundaryHasNewModel = (jcUpper != null && jcUpper.refinementStartStep == i && jcUpper.refinementHasNewModel) || (jcLower != null && jcLower.refinementStartStep == i && jcLower.refinementHasNewModel);
            }

            cell.GetComponent<TimelineCellController>().setModel(model, this);
            timelineCells.Add(cell.GetComponent<TimelineCellController>());
            cell.transform.name = "TimeLineCell" + i;
            cell.transform.localScale = new Vector3(1f, 1f, 1f);
        }

        if (endCell != null)
        {
            endCell.lowerStepIndicator.text = (lowerJawSteps-1).ToString();
            endCell.upperStepIndicator.text = (upperJawSteps-1).ToString();
        }
        setStepSelected(currentPlayingStep);

        // Fire off the frame-based collision scan for flagging timeline cells.
        // Debounced + chunked; see requestCollisionScan(). Safe to call repeatedly — a new scan
        // supersedes the previous one via collisionScanGeneration. No-op when the flag is off.
        invalidateCollisionCache();
        requestCollisionScan();
    }

    // --- Collision-flagged timeline cells ---
    //
    // For every timeline step the maximal same-jaw tooth overlap is computed by
    // CollisionDetector from the tooth poses at that step, and cells exceeding the
    // warning/severe thresholds are marked. The scan is debounced and spread over
    // several frames.

    /// <summary>
    /// Overlap (in mm) from which a timeline step is flagged with a warning.
    /// </summary>
    private const float COLLISION_WARNING_MM = 0.15f;
    /// <summary>
    /// Overlap (in mm) from which a timeline step is flagged as severe.
    /// </summary>
    private const float COLLISION_SEVERE_MM = 0.25f;
    /// <summary>
    /// Seconds to wait after the last keystep/timeline change before starting the
    /// collision pre-scan, so rapid drag interaction does not kick off scans every frame.
    /// </summary>
    private const float COLLISION_SCAN_DEBOUNCE_S = 1.5f;
    /// <summary>
    /// Timeline steps inspected per coroutine frame.
    /// </summary>
    private const int COLLISION_SCAN_CHUNK = 2;

    /// <summary>
    /// Maximal same-jaw overlap (mm) per timeline step.
    /// </summary>
    private readonly Dictionary<int, float> collisionMaxMmByStep = new Dictionary<int, float>();

    private Coroutine collisionScanCo;
    /// <summary>
    /// Increments each time we want to throw away in-flight work in favor of a new scan
    /// (e.g. user started dragging again during a scan). The coroutine checks this at
    /// every step boundary and self-terminates if it's stale.
    /// </summary>
    private int collisionScanGeneration;

    private CollisionSeverity severityFromMm(float mm)
    {
        if (mm >= COLLISION_SEVERE_MM) return CollisionSeverity.Severe;
        if (mm >= COLLISION_WARNING_MM) return CollisionSeverity.Warning;
        return CollisionSeverity.None;
    }

    private CollisionSeverity collisionSeverityForStep(int step)
    {
        if (!TeldezoFeatureFlags.TimelineCollisionMarkers)
        {
            return CollisionSeverity.None;
        }
        if (!collisionMaxMmByStep.TryGetValue(step, out float cachedMm))
        {
            return CollisionSeverity.None;
        }
        return severityFromMm(cachedMm);
    }

    /// <summary>
    /// Drops all cached per-step distances and cancels any half-done scan. Called from
    /// rebuildTimeline before a new scan is requested.
    /// Does NOT remove cells from timelineCells — those are torn down by rebuildTimeline.
    /// </summary>
    private void invalidateCollisionCache()
    {
        collisionMaxMmByStep.Clear();
        collisionScanGeneration++;
        if (collisionScanCo != null)
        {
            StopCoroutine(collisionScanCo);
            collisionScanCo = null;
        }
    }

    /// <summary>
    /// Schedules a (debounced) detector scan. No-op unless
    /// <see cref="TeldezoFeatureFlags.TimelineCollisionMarkers"/> is on. Invoked once the
    /// TimelineCellControllers have been (re)created, so cells already exist and can be marked as
    /// values land.
    /// </summary>
    private void requestCollisionScan()
    {
        if (!TeldezoFeatureFlags.TimelineCollisionMarkers)
        {
            return;
        }
        if (!isActiveAndEnabled)
        {
            return;
        }
        if (collisionScanCo != null)
        {
            StopCoroutine(collisionScanCo);
            collisionScanCo = null;
        }
        // Stopping the old coroutine and bumping the generation both matter. The generation check
        // also catches a scan that is still waiting out its debounce.
        collisionScanCo = StartCoroutine(scanCollisionsCoroutine(++collisionScanGeneration));
    }

    /// <summary>
    /// Walks every timeline step from 1, a few steps per frame so playback stays smooth,
    /// computes the maximal same-jaw overlap at each step and marks cells that exceed
    /// the warning/severe threshold.
    ///
    /// Self-terminates if the generation number advances (user re-dragged or scene
    /// switched), so back-to-back invocations never compound CPU cost.
    /// </summary>
    private IEnumerator scanCollisionsCoroutine(int generation)
    {
        yield return new WaitForSeconds(COLLISION_SCAN_DEBOUNCE_S);

        CollisionDetector cd = alignStageController != null ? alignStageController.collisionDetector : null;
        int lastStep = max(actualLowerJawSteps, actualUpperJawSteps);
        // The cell range is 1..lastStep-1. With fewer than two steps there are no cells, so the
        // scan exits early.
        if (cd == null || jmi == null || jmi.jawComposites == null || lastStep <= 1
            || !TeldezoFeatureFlags.TimelineCollisionMarkers
            || generation != collisionScanGeneration)
        {
            collisionScanCo = null;
            yield break;
        }

        int jawCount = jmi.jawComposites.Count;
        // Pre-allocate one Vector3[] / Quaternion[] pair per jaw, sized to the jaw's
        // teethModels count, and reuse them across steps.
        Vector3[][] worldPos = new Vector3[jawCount][];
        Quaternion[][] worldRot = new Quaternion[jawCount][];
        ModelHandler.ModelJawType[] jawTypes = new ModelHandler.ModelJawType[jawCount];
        for (int j = 0; j < jawCount; j++)
        {
            int n = jmi.jawComposites[j].teethModels.Count;
            worldPos[j] = new Vector3[n];
            worldRot[j] = new Quaternion[n];
            // jaw's ModelJawType is determined by comparing the JawComposite with the upper one.
            JawComposite jcUpper = jmi.getJCByJawType(ModelHandler.ModelJawType.UPPER);
            // Any jaw that is not the upper composite is treated as the lower jaw.
            jawTypes[j] = (jcUpper != null && jmi.jawComposites[j] == jcUpper)
                ? ModelHandler.ModelJawType.UPPER
                : ModelHandler.ModelJawType.LOWER;
        }

        // Parent used for the local→world conversion. Taken from the first tooth of each jaw.
        Transform[] parents = new Transform[jawCount];
        for (int j = 0; j < jawCount; j++)
        {
            ToothModel firstTooth = jmi.jawComposites[j].teethModels.Count > 0
                ? jmi.jawComposites[j].teethModels[0]
                : null;
            parents[j] = firstTooth != null && firstTooth.boundModelGO != null
                ? firstTooth.boundModelGO.transform.parent
                : null;
        }

        try
        {
            for (int step = 1; step < lastStep; )
            {
                // Playback stops the scan. The cached values are left partly filled until the next
                // rebuild starts a fresh scan.
                if (generation != collisionScanGeneration || isPlaying || !TeldezoFeatureFlags.TimelineCollisionMarkers)
                {
                    break;
                }

                bool stop = false;
                try
                {
                    for (int chunk = 0; chunk < COLLISION_SCAN_CHUNK && step < lastStep; chunk++)
                    {
                        for (int j = 0; j < jawCount; j++)
                        {
                            List<ToothModel> ts = jmi.jawComposites[j].teethModels;
                            Transform parent = parents[j];
                            for (int i = 0; i < ts.Count; i++)
                            {
                                ts[i].computeLocalPoseForStep(this, jawTypes[j], step,
                                    out Vector3 posLocal, out Quaternion rotLocal);
                                // World-space targets for the detector; without a parent the
                                // local pose is used as is.
                                worldPos[j][i] = parent != null ? parent.TransformPoint(posLocal) : posLocal;
                                worldRot[j][i] = parent != null ? parent.rotation * rotLocal : rotLocal;
                            }
                        }

                        float maxMm = cd.computeMaxSameJawOverlapAt(worldPos, worldRot);
                        collisionMaxMmByStep[step] = maxMm;
                        applyCollisionSeverityToCell(step, severityFromMm(maxMm));
                        step++;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[TimelineCollisions] scan failed at step {step}: {ex.Message}");
                    stop = true;
                }

                if (stop)
                {
                    break;
                }
                yield return null;
            }
        }
        finally
        {
            collisionScanCo = null;
        }

        int flagged = 0;
        foreach (float mm in collisionMaxMmByStep.Values)
        {
            if (mm >= COLLISION_WARNING_MM) flagged++;
        }
        Debug.Log($"[TimelineCollisions] scan hotov — kroků se značkou: {flagged} / {collisionMaxMmByStep.Count}");
    }

    /// <summary>
    /// Forwards a single per-step collision result to the matching cell controller.
    /// Resilient against missing cells (e.g. when this scan's result lands
    /// after a fresh rebuildTimeline). Cells are matched by name ("TimeLineCell" + step).
    /// </summary>
    private void applyCollisionSeverityToCell(int step, CollisionSeverity severity)
    {
        if (timelineCells == null) return;
        for (int i = 0; i < timelineCells.Count; i++)
        {
            TimelineCellController c = timelineCells[i];
            if (c == null) continue;
            // Cells are found by the name given in rebuildTimeline. Renaming cells there would
            // break this lookup without any error.
            if (c.name == "TimeLineCell" + step)
            {
                c.setCollisionSeverity(severity);
                return;
            }
        }
    }

    private TimelineStepType getType(List<int> keys, int index, bool isOver)
    {
        // Two keysteps on one step happen when a movement needs 0 extra steps under
        // refinement-frozen counts. Such a step is shown as a double goal.
        int cnt = (keys.FindAll((int searchIndex) => { return searchIndex == index; })).Count;

        if (cnt > 1)
        {
            return TimelineStepType.doubleGoal;
        }
        else if (cnt == 1)
        {
            return TimelineStepType.goal;
        }
        else if (isOver)
        {
            return TimelineStepType.noMovement;
        }
        else
        {
            return TimelineStepType.countedMovement;
        }
    }

    /// <summary>
    /// Method returning info about timeline
    /// </summary>
    /// <returns><c>true</c> if timeline can be played, <c>false</c> otherwise. </returns>
    public bool hasExporableTimeline()
    {
        return actualLowerJawSteps > 0 || actualUpperJawSteps > 0;
    }

    /// <summary>
    /// Callback on user interaction with timeline bullet
    /// </summary>
    /// <param name="sender">Object asigned to clicked timeline bullet</param>
    /// <param name="pointIndex">Index of timeline step associated with that button</param>
    public void pointSelected(TimelineCellController sender, int pointIndex)
    {
        contextPanel.hideContextMenu();
        Debug.Log("Timeline point selected " + pointIndex.ToString());
        setTimelineStep(pointIndex);
    }

    public void showContentPanel(TimelineCellController sender, TimelineStepModel model)
    {
        if (stateManager.GetComponent<WorkspaceLoader>().getIosAppInfo().isReadOnly)
        {
            return;
        }
        contextPanel.showContextMenu(model, sender);
    }

    /// <summary>
    /// Callback on user tap button delete Upper Point
    /// </summary>
    /// <param name="pointIndex">Index of timeline step associated with that button</param>
    public void deleteUpperGoalTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        stateManager._deleteIntermediatePoint(jmi.getMHByJawType(ModelHandler.ModelJawType.UPPER).modelIndex);
    }

    /// <summary>
    /// Callback on user tap button delete Lower Point
    /// </summary>
    /// <param name="pointIndex">Index of timeline step associated with that button</param>
    public void deleteLowerGoalTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        stateManager._deleteIntermediatePoint(jmi.getMHByJawType(ModelHandler.ModelJawType.LOWER).modelIndex);
    }

    /// <summary>
    /// Callback on user interaction with button to create goal in upper jaw
    /// </summary>
    /// <param name="pointIndex">Index of timeline step that became new goal point</param>
    public void setUpperGoalTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        stateManager._createIntermediatePoint(jmi.getMHByJawType(ModelHandler.ModelJawType.UPPER).modelIndex);
    }

    /// <summary>
    /// Callback when the user starts adding a refinement. <c>pointIndex</c> is the step
    /// the context panel was opened on.
    /// </summary>
    public void addRefinementTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        if (alignStageController != null)
        {
            alignStageController.beginRefinementImport(pointIndex);
        }
    }

    /// <summary>
    /// Callback on removing a refinement at the given step
    /// (<c>AlignStageController.removeRefinement</c>).
    /// </summary>
    public void removeRefinementTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        if (alignStageController != null)
        {
            alignStageController.removeRefinement(pointIndex);
        }
    }

    /// <summary>
    /// Callback on user interaction with button to create goal in lower jaw
    /// </summary>
    /// <param name="pointIndex">Index of timeline step that became new goal point</param>
    public void setLowerGoalTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        stateManager._createIntermediatePoint(jmi.getMHByJawType(ModelHandler.ModelJawType.LOWER).modelIndex);
    }

    /// <summary>
    /// Callback on user interaction with button to extend timeline in upper jaw to the left
    /// </summary>
    /// <param name="pointIndex">Index of timeline step that became new starting point</param>
    public void extendUpperGoalLeftTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        stateManager._createIntermediatePoint(jmi.getMHByJawType(ModelHandler.ModelJawType.UPPER).modelIndex);
    }

    /// <summary>
    /// Callback on user interaction with button to extend timeline in upper jaw to the right
    /// </summary>
    /// <param name="pointIndex">Index of timeline step that became new goal point</param>
    public void extendUpperGoalRightTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        stateManager._createIntermediatePoint(jmi.getMHByJawType(ModelHandler.ModelJawType.UPPER).modelIndex);
        // The timeline is rebuilt right away so the step after it exists before it is selected.
        // Otherwise the next clamp would use the old length.
        recreateTimelineByLengths(true);
        setTimelineStep(currentPlayingStep + 1);
    }

    /// <summary>
    /// Callback on user interaction with button to extend timeline in lower jaw to the left
    /// </summary>
    /// <param name="pointIndex">Index of timeline step that became new starting point</param>
    public void extendLowerGoalLeftTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        stateManager._createIntermediatePoint(jmi.getMHByJawType(ModelHandler.ModelJawType.LOWER).modelIndex);
    }

    /// <summary>
    /// Callback on user interaction with button to extend timeline in lower jaw to the right
    /// </summary>
    /// <param name="pointIndex">Index of timeline step that became new goal point</param>
    public void extendLowerGoalRightTapped(int pointIndex)
    {
        contextPanel.hideContextMenu();
        stateManager._createIntermediatePoint(jmi.getMHByJawType(ModelHandler.ModelJawType.LOWER).modelIndex);
        recreateTimelineByLengths(true);
        setTimelineStep(currentPlayingStep + 1);
    }

    /// <summary>
    /// Callback on change of aligner speed
    /// </summary>
    public void alignerSpeedWasChanged()
    {
        recreateTimelineByLengths(true);
    }

    /// <summary>
    /// Core callback
    /// </summary>
    public void startPointSelected()
    {
        contextPanel.hideContextMenu();
        setTimelineStep(0);
    }

    /// <summary>
    /// Core callback
    /// </summary>
    public void endPointSelected()
    {
        contextPanel.hideContextMenu();
        setLastTimelineStep();
    }

    private int getHashOfList(ref List<int> lst)
    {
        int hash = 13;
        lst.ForEach((int n) =>
        {
            hash += n.GetHashCode();
        });
        return hash;
    }

    public bool isEndSelected() 
    {
        return previouslySelected == endCell;
    }

    private void refreshTimelineAddGoalButtonsAvailability()
    {
        bool isStartSelected = currentPlayingStep == 0;
        // Once the current step reaches or passes either jaw's end, both add-goal buttons are
        // enabled.
        bool isValidFlag = (currentPlayingStep >= actualUpperJawSteps) || (currentPlayingStep >= actualLowerJawSteps);
        bool isButtonUpperEnabled = (!isStartSelected && actualUpperJawSteps > currentPlayingStep) || isValidFlag;
        bool isButtonLowerEnabled = (!isStartSelected && actualLowerJawSteps > currentPlayingStep) || isValidFlag;

        timelineAddUpperGoalButton.GetComponent<Lean.Gui.LeanButton>().enabled = isButtonUpperEnabled;
        timelineAddLowerGoalButton.GetComponent<Lean.Gui.LeanButton>().enabled = isButtonLowerEnabled;
        timelineAddUpperGoalButton.GetComponent<CanvasGroup>().alpha = isButtonUpperEnabled ? 1f : 0.5f;
        timelineAddLowerGoalButton.GetComponent<CanvasGroup>().alpha = isButtonLowerEnabled ? 1f : 0.5f;
    }

    public void addUpperGoalToCurrentPosition()
    {
        // At an existing keystep or at the end, a new goal extends the jaw to the right.
        // Everywhere else it is inserted as an intermediate point.
        if (upperJawKeysteps.Contains(currentPlayingStep) || isEndSelected())
        {
            extendUpperGoalRightTapped(currentPlayingStep);
        }
        else
        {
            setUpperGoalTapped(currentPlayingStep);
        }
    }

    public void addLowerGoalToCurrentPosition()
    {
        if (lowerJawKeysteps.Contains(currentPlayingStep) || isEndSelected())
        {
            extendLowerGoalRightTapped(currentPlayingStep);
        }
        else
        {
            setLowerGoalTapped(currentPlayingStep);
        }
    }
}
