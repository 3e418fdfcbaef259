/*
 * Runs the tooth-alignment stage. Tooth clicks become a selection of (jaw, tooth) index pairs,
 * which gets a highlight, a tool panel and a gizmo. Gizmo drags, tool sliders, paste and
 * collision-space steps become keystep movements passed to the state manager; when the current
 * timeline step is not a keystep, a dialog asks first. Moved teeth are queued and their gums
 * deformed once per frame in Update. A mode field decides which tools respond, and every mode
 * switch releases the old mode before entering the new one. Refinement freezes timeline steps and
 * can swap in new scans through a coroutine and a pending record that is finished when the stage
 * next begins; attachments, pontics, tooth removal and milling bases are also edited here.
 */
using TeldeZoApp.Audit;
using g3;
using ModelPart;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Registered as the tool-panel delegate, a project-lock receiver and a tooth-action delegate, so
/// the panel, lock state and gizmos call back into the public methods below.
/// </summary>
public class AlignStageController : _StageController, TeethToolPanelControllerDelegate, ProjectStatusReciever, JawModelInitializer.ToothActionPerformedDelegate
{
    /// <summary>
    /// Panel that shows the single- or multi-tooth tools and the attachment and pontic lists; many
    /// methods below refresh it after changing the model.
    /// </summary>
    public TeethToolPanelController toothToolController;
    public CompareModelImportController compareModelImportController;
    public AlignerFunctionVisibilityController visibilityController;
    public GameObject editOcclusionGO;
    public GameObject millingSettingsGO;
    public GameObject compareModelUIGO;
    /// <summary>
    /// Owns the jaw composites, model handlers and gizmos; jawIndex values throughout this class
    /// index its jawComposites and modelHandlers lists in parallel.
    /// </summary>
    public JawModelInitializer jawModelInitializer;
    public TimelineController timelineController;
    public CollisionDetector collisionDetector;
    public ProjectStatusRepository projectStatusRepository;
    public OkAlertController okAlertController;
    public TeethNotInKeystepDialogHandler teethNotInKeystepDialogHandler;
    public ModelPreciseClickDetectorManager modelPreciseClickDetectorManager;
    /// <summary>
    /// Set once any selected tooth has been moved. Until the selection is cleared, it blocks adding
    /// more teeth unless the option key is held.
    /// </summary>
    public bool hasMovedWithTooth;

    //[Local Data]
    public List<(int, int)> selectedTeeth = new List<(int, int)>();
    /// <summary>
    /// Teeth whose gum deformation is due on the next Update; as a set, a tooth queued several
    /// times in a frame is deformed only once.
    /// </summary>
    HashSet<(int, int)> teethToDeform = new HashSet<(int, int)>();
    /// <summary>
    /// Snapshot taken by copyPositions, one local position and rotation per selected tooth, in
    /// selection order.
    /// </summary>
    List<((int, int), Vector3, Quaternion)> copyPosRots = new List<((int, int), Vector3, Quaternion)>();
    /// <summary>
    /// Selection string that was copied; paste is only offered and applied while the current
    /// selection string is identical.
    /// </summary>
    string copiedIndexes = "";
    /// <summary>
    /// Start transforms of every selected tooth, captured in toolValueChangeBegin and kept parallel
    /// to selectedTeeth so toolValueChangeEnd can record from and to values.
    /// </summary>
    List<Vector3> multiToolBeginPositions = new List<Vector3>();
    List<Quaternion> multiToolBeginRotations = new List<Quaternion>();
    private KeyboardInputHandler keyboardInputHandler;
    /// <summary>
    /// Attachment slot shown with a gizmo in attachments mode; -1 means no slot is chosen.
    /// </summary>
    private int selectedAttachmentIndex = -1;
    /// <summary>
    /// OTHER is a parked state used while another panel takes over; beforeOtherMode remembers where
    /// to return.
    /// </summary>
    public enum AlignStageMode
    {
        MOVE_MODE,
        ATTACHMENTS_MODE,
        EDIT_OCCLUSION_MODE,
        COMPARE_MODE,
        ARCH_CURVE_MODE,
        OTHER
    }

    public AlignStageMode currentMode;
    /// <summary>
    /// Mode that was active when switchToOtherMode was called, restored by returnFromOtherMode.
    /// </summary>
    public AlignStageMode beforeOtherMode;

    // Arch curve
    private ArchCurveEditor upperArchCurveEditor;
    /// <summary>
    /// Arch curve editors are created the first time arch mode is entered for a jaw and then
    /// reused.
    /// </summary>
    private ArchCurveEditor lowerArchCurveEditor;

    /// <summary>
    /// -1 when nothing is selected, so comparisons against a real jaw or tooth index never match in
    /// that case.
    /// </summary>
    private int firstToothJawIndex
    {
        get { return selectedTeeth.Count > 0 ? selectedTeeth[0].Item1 : -1; }
    }

    private int firstToothToothIndex
    {
        get { return selectedTeeth.Count > 0 ? selectedTeeth[0].Item2 : -1; }
    }

    public override string stageName => "AlignStageController";
    private ToothAttachementsDefinitions attachementsDefinitions => ToothAttachementsDefinitions.instance;

    // Start is called before the first frame update
    void Start()
    {
        // Cached for the option-key checks used by range selection and multi-selection after a
        // move.
        keyboardInputHandler = getStateManager().GetComponent<KeyboardInputHandler>();        
        projectStatusRepository.addReciever(this);

        // Both panels are moved down by 50 anchored units once, at startup.
        AdjustPanelVertically(editOcclusionGO, -50);
        AdjustPanelVertically(compareModelUIGO, -50);
    }

    /// <summary>
    /// Shifts a UI element's anchored position vertically; a missing object or RectTransform is
    /// ignored.
    /// </summary>
    static void AdjustPanelVertically(GameObject go, float deltaY)
    {
        if (go == null) return;
        RectTransform rt = go.GetComponent<RectTransform>();
        if (rt == null) return;
        Vector2 p = rt.anchoredPosition;
        p.y += deltaY;
        rt.anchoredPosition = p;
    }

    /// <summary>
    /// Clears the selection and gizmo without removing tooth highlights; used when the stage ends.
    /// </summary>
    public void resetState()
    {
        jawModelInitializer.destroyGizmo(true);
        selectedTeeth.Clear();
    }

    /// <summary>
    /// Stage entry order matters. Models are shown, the click listener is attached and collisions
    /// rebuilt before the timeline is recreated and placed on its last step. The mode is reset to
    /// move. Any pending refinement is applied last, once the jaws are visible and the timeline
    /// exists.
    /// </summary>
    protected override void onBeginStage()
    {
        isStageActive = true;
        jawModelInitializer.showAllSeparated();
        if (TeldezoFeatureFlags.KeepNonSegmentedJawAsReference)
            jawModelInitializer.showNonSeparatedAsReference();
        if (TeldezoFeatureFlags.SeatBasedLicensing) EditorSeatGate.Prefetch();
        // With server edit sessions enabled, a session is opened for the patient id of the loaded
        // workspace, or for null when no loader or app info is found.
        if (TeldezoFeatureFlags.ServerEditSessions)
        {
            var wl = UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>(FindObjectsInactive.Include);
            var iosAppInfo = wl != null ? wl.getIosAppInfo() : null;
            EditSession.Begin(iosAppInfo != null ? iosAppInfo.patientSupabaseId : null);
        }

        jawModelInitializer.onToothClicked.AddListener(_onToothClicked);
        collisionDetector.rebuild();
        resetGumDeformers();

        timelineController.gameObject.SetActive(true);

        timelineController.recreateTimelineByLengths();
        timelineController.setLastTimelineStep();

        currentMode = AlignStageMode.MOVE_MODE;

        toothToolController.setPanel(0);
        // Clicking empty space clears the whole selection.
        modelPreciseClickDetectorManager.onEmptySpaceClick.AddListener(deselectCurrentTeeth);

        tryApplyPendingRefinement();
    }

    /// <summary>
    /// Mirrors onBeginStage: closes the edit session, hides the occlusion gizmo and panel, hides
    /// models and timeline, detaches the tooth-click listener and clears the selection.
    /// </summary>
    protected override void onEndStage()
    {
        isStageActive = false;
        if (TeldezoFeatureFlags.ServerEditSessions) EditSession.End("closed");
        releaseEditOcclusionMode();
        jawModelInitializer.hideAll();
        timelineController.gameObject.SetActive(false);
        jawModelInitializer.onToothClicked.RemoveListener(_onToothClicked);
        toothToolController.hideTeethToolPanel();
        resetState();
    }

    /// <summary>
    /// Resets the gum deformer of every jaw so deformation starts from the undeformed state on
    /// stage entry.
    /// </summary>
    void resetGumDeformers()
    {
        for (int jawIndex = 0; jawIndex < jawModelInitializer.jawComposites.Count; jawIndex++)
        {
            jawModelInitializer.jawComposites[jawIndex].deformer.reset();
        }
    }

    /// <summary>
    /// Removes highlights from every selected tooth, destroys the gizmo and hides either the
    /// attachment content or the whole tool panel, depending on the mode. It then disables paste,
    /// empties the selection and clears hasMovedWithTooth so a fresh multi-selection can be made.
    /// </summary>
    void deselectCurrentTeeth()
    {
        for (int i = 0; i < selectedTeeth.Count; i++)
        {
            var indexes = selectedTeeth[i];
            jawModelInitializer.jawComposites[indexes.Item1].cancelHighlightTooth(indexes.Item2);
        }

        jawModelInitializer.destroyGizmo();

        // In attachments mode only the attachment content is hidden, so the panel itself stays
        // open.
        if (currentMode == AlignStageMode.ATTACHMENTS_MODE)
        {
            toothToolController.hideAttachmentContent();
        }
        else
        {
            toothToolController.hideTeethToolPanel();
        }
        toothToolController.disablePasteButton();
        selectedTeeth.Clear();
        hasMovedWithTooth = false;
        WingsManager.instance?.deselectAll();
        // Při zrušení výběru se zruší i výběr gizma pontiků.
        if (TeldezoFeatureFlags.Pontics)
        {
            // Any pontic gizmo on any jaw is also released, so no handle stays active without a
            // selection.
            if (jawModelInitializer?.jawComposites != null)
                foreach (var jc in jawModelInitializer.jawComposites)
                    if (jc != null && jc.hasPontics) jc.ponticSet.deselectGizmo();
        }
    }

    /// <summary>
    /// True only in move mode, when the selection is empty or on the same jaw, and no tooth has
    /// been moved yet or the option key is held. If it is false, the click handler clears the
    /// selection first, so attachments mode always ends with one selected tooth.
    /// </summary>
    bool canAddToothToSelection(int newDesiredJawIndex)
    {
        bool canBeAdded = selectedTeeth.Count == 0 || selectedTeeth[0].Item1 == newDesiredJawIndex;
        return (!hasMovedWithTooth || keyboardInputHandler.isHoldingOption()) && canBeAdded && currentMode == AlignStageMode.MOVE_MODE;
    }

    /// <summary>
    /// Adds every tooth index between the last selected tooth and the clicked one, inclusive, on
    /// the clicked jaw. Example: last selected (0,5), click on (0,2) gives t = 2..5; teeth 2, 3 and
    /// 4 are added and 5 is already present. With an empty selection only the clicked tooth is
    /// added.
    /// </summary>
    void makeRangeSelection(int jawIndex, int toothIndex)
    {
        if (selectedTeeth.Count == 0)
        {
            selectedTeeth.Add((jawIndex, toothIndex));
            return;
        }
        (int, int) lastFirstAddedTooth = selectedTeeth.Last();
        int min = Mathf.Min(lastFirstAddedTooth.Item2, toothIndex);
        int max = Mathf.Max(lastFirstAddedTooth.Item2, toothIndex);
        for (int t = min; t <= max; t++)
        {
            // Range selekce nesmí sáhnout na odebrané zuby.
            if (TeldezoFeatureFlags.ToothRemoval)
            {
                var rm = getToothModel(jawIndex, t);
                // removedAtStep of -1 or lower means the tooth is not removed; removed teeth
                // inside the range are skipped.
                if (rm != null && rm.removedAtStep >= 0) continue;
            }
            addToSelection(jawIndex, t);
        }
    }

    /// <summary>
    /// Keeps the selection free of duplicates while preserving click order.
    /// </summary>
    void addToSelection(int jawIndex, int toothIndex)
    {
        if (!selectedTeeth.Contains((jawIndex, toothIndex)))
        {
            selectedTeeth.Add((jawIndex, toothIndex));
        }
    }

    /// <summary>
    /// Entry point for tooth clicks. The click is ignored when the project is locked, the mode is
    /// neither move nor attachments, the workspace cannot save, the tooth is removed, or the edit
    /// or seat gate refuses. Otherwise it updates the selection, paste button, panel, highlights
    /// and gizmo, in that order.
    /// </summary>
    public void _onToothClicked(int jawIndex, int toothIndex, RayHitInfo rayHitInfo)
    {
        if (projectStatusRepository.isProjectLocked()) return;
        if ((currentMode != AlignStageMode.MOVE_MODE && currentMode != AlignStageMode.ATTACHMENTS_MODE) || !getStateManager().GetComponent<WorkspaceLoader>().canSave) return;

        // Klik na odebraný zub zuby neoznačí.
        if (TeldezoFeatureFlags.ToothRemoval)
        {
            var clicked = getToothModel(jawIndex, toothIndex);
            if (clicked != null && clicked.removedAtStep >= 0)
            {
                Debug.Log($"[remove] Klik na odebraný zub {jawIndex}/{toothIndex} ignorován (bez výběru a gizma).");
                return;
            }
        }

        if (TeldezoFeatureFlags.SeatBasedLicensing)
        {
            if (!EditorSeatGate.CanEditOrPrompt()) return;
        }
        else
        {
            var iosAppInfo = getStateManager().GetComponent<WorkspaceLoader>().getIosAppInfo();
            if (!EditUnlockGate.IsUnlockedOrPrompt(iosAppInfo?.patientSupabaseId)) return;
        }

        // The gizmo is suppressed on locked projects and on timeline steps frozen by a refinement.
        // The tooth is still selected and highlighted.
        bool showGizmo = !projectStatusRepository.isProjectLocked() && !isCurrentStepFrozen();

        // A click that cannot extend the selection (other jaw, already moved, or non-move mode)
        // starts a new selection.
        if (!canAddToothToSelection(jawIndex))
        {
            deselectCurrentTeeth();
        }

        if (keyboardInputHandler.isHoldingOption())
        {
            makeRangeSelection(jawIndex, toothIndex);
        }
        else
        {
            addToSelection(jawIndex, toothIndex);
        }

        // Paste stays enabled only while the new selection string equals the copied one. Example:
        // copied "0:3,0:4" matches a selection of (0,3) then (0,4), but not the same teeth clicked
        // in reverse order.
        if (copiedIndexes == getSelectedTeethString())
        {
            toothToolController.enablePasteButton();
        }
        else
        {
            toothToolController.disablePasteButton();
        }

        if (isOneToothSelected())
        {
            toothToolController.setAsSingleTooth();
            // Zeros are passed as the initial tool values for both single and multiple selections.
            toothToolController.showTeethToolPanel(0f, 0f, 0f, 0f, 0f, 0f, showGizmo);
            toothToolController.refreshAttachementPanel();
        }
        else
        {
            toothToolController.setAsMultipleTeeth();
            toothToolController.showTeethToolPanel(0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, showGizmo);
        }

        // Highlighting is reapplied to the whole selection, including teeth that were already
        // highlighted.
        selectedTeeth.ForEach((indexes) =>
        {
            jawModelInitializer.jawComposites[indexes.Item1].highlightTooth(indexes.Item2);
        });

        // In attachments mode, all attachment gizmos on the clicked jaw are hidden, and only the
        // chosen slot on the clicked tooth is shown, if that slot holds an attachment.
        if (currentMode == AlignStageMode.ATTACHMENTS_MODE)
        {
            foreach (ToothModel t in jawModelInitializer.jawComposites[jawIndex].teethModels)
            {
                t.hideAllAttachementsGizmos();
            }

            if (showGizmo && selectedAttachmentIndex != -1)
            {
                jawModelInitializer.jawComposites[jawIndex].teethModels[toothIndex].attachements[selectedAttachmentIndex]?.setGizmoVisible();
            }
        }
        else
        {
            if (showGizmo)
            {
                // One tooth gets its own gizmo; several teeth share a multi-tooth gizmo built from
                // the whole selection list.
                if (isOneToothSelected())
                {
                    jawModelInitializer.createGizmoForTooth(jawIndex, toothIndex, this);
                }
                else
                {
                    jawModelInitializer.createMultiTeethGizmo(selectedTeeth, this);
                }
            }
            else
            {
                jawModelInitializer.destroyGizmo();
            }
        }
    }

    /// <summary>
    /// Queues every selected tooth for gum deformation on the next Update.
    /// </summary>
    public void markSelectedTeethToDeform()
    {
        this.selectedTeeth.ForEach((indexes) => {
            if (!teethToDeform.Contains(indexes))
            {
                teethToDeform.Add(indexes);
            }
        });
    }

    /// <summary>
    /// Called by the gizmo while a tooth moves. It locks further selection and queues deformation.
    /// </summary>
    public void onToothChanged()
    {
        hasMovedWithTooth = true;
        markSelectedTeethToDeform();
    }

    /// <summary>
    /// Deformation is batched per frame, so many gizmo events in one frame cost one deformation per
    /// tooth.
    /// </summary>
    void Update()
    {
        checkAndDeformAllPendingTeeth();
    }

    /// <summary>
    /// Turns the deformation cache on for every jaw, deforms each queued tooth, turns the cache
    /// off, and empties the queue. Teeth queued during this call would be dropped by the Clear.
    /// </summary>
    void checkAndDeformAllPendingTeeth()
    {
        jawModelInitializer.jawComposites.ForEach((jc) => { jc.deformCacheSet(); });
        foreach ((int, int) pendingToothIndexes in teethToDeform)
        {
            deformJawByTooth(pendingToothIndexes.Item1, pendingToothIndexes.Item2);
        }
        jawModelInitializer.jawComposites.ForEach((jc) => { jc.deformCacheSet(false); });
        teethToDeform.Clear();
    }

    /// <summary>
    /// Throws when index is outside the selection; callers check the selection size first.
    /// </summary>
    ToothModel getSelectedTooth(int index = 0)
    {
        var toothIndexes = selectedTeeth[index];
        return jawModelInitializer.jawComposites[toothIndexes.Item1].teethModels[toothIndexes.Item2];
    }

    ToothModel getSelectedTooth((int, int) indexes)
    {
        return jawModelInitializer.jawComposites[indexes.Item1].teethModels[indexes.Item2];
    }

    /// <summary>
    /// Appends a movement point at the end of every tooth's movement list on the jaw, so all teeth
    /// keep the same number of movements.
    /// </summary>
    public void createIntermediateMovementPoint(int jawIndex)
    {
        jawModelInitializer.jawComposites[jawIndex].teethModels.ForEach((model) => { model.addMovementPoint(model.movements.Count); });
    }

    /// <summary>
    /// Removes the last movement of every tooth on the jaw; the counterpart of the append overload.
    /// </summary>
    public void removeIntermediateMovementPoint(int jawIndex)
    {
        jawModelInitializer.jawComposites[jawIndex].teethModels.ForEach((model) => { model.removeMovementPoint(model.movements.Count - 1); });
    }

    /// <summary>
    /// Moves the timeline to the given step, asks for the keystep index that follows that step on
    /// this jaw, inserts a movement point there on every tooth and returns the index for later
    /// removal.
    /// </summary>
    public int createIntermediateMovementPoint(int jawIndex, int timelineStep)
    {
        timelineController.setTimelineStep(timelineStep);

        ModelHandler mh = jawModelInitializer.modelHandlers[jawIndex];
        var result = timelineController.getNextKeystepIndexForStep(mh.jawType, timelineStep);
        jawModelInitializer.jawComposites[jawIndex].teethModels.ForEach((model) => { model.addMovementPoint(result); });

        return result;
    }

    /// <summary>
    /// Inserts a movement point at keystepIndex on every tooth of the jaw. A timelineStep of -1
    /// leaves the timeline where it is.
    /// </summary>
    public void createIntermediateMovementPoint(int jawIndex, int timelineStep, int keystepIndex)
    {
        ModelHandler mh = jawModelInitializer.modelHandlers[jawIndex];
        Debug.Log("C: " + jawModelInitializer.jawComposites[jawIndex].teethModels[0].movements.Count + "| RequiredSteps: " + timelineController.getTimelineStepsRequiredForMovementIndex(0, mh.jawType) + "TLS: " + timelineStep + "| KSI:" + keystepIndex);
        // Skipped when the jaw has a single movement that needs zero timeline steps, since that
        // movement has no span to split.
        if (jawModelInitializer.jawComposites[jawIndex].teethModels[0].movements.Count == 1 && timelineController.getTimelineStepsRequiredForMovementIndex(0, mh.jawType) == 0) return;
        jawModelInitializer.jawComposites[jawIndex].teethModels.ForEach((model) => { model.addMovementPoint(keystepIndex); });
        if (timelineStep != -1) timelineController.setTimelineStep(timelineStep);
    }

    /// <summary>
    /// Removes the movement at newKeystepIndex from every tooth, rebuilds the timeline from
    /// movement lengths, and then restores the step unless it is -1.
    /// </summary>
    public void removeIntermediateMovementPoint(int jawIndex, int timelineStep, int newKeystepIndex)
    {
        jawModelInitializer.jawComposites[jawIndex].teethModels.ForEach((model) => { model.removeMovementPoint(newKeystepIndex); });
        timelineController.recreateTimelineByLengths(true);
        if (timelineStep != -1) timelineController.setTimelineStep(timelineStep);
    }

    void deformJawByTooth(int jawIndex, int toothIndex)
    {
        jawModelInitializer.jawComposites[jawIndex].deformByTooth(toothIndex);
    }

    /// <summary>
    /// Sets a tooth's local transform directly and deforms its gum at once, without recording
    /// anything. A null rotation keeps the current rotation, so callers can restore only the
    /// position.
    /// </summary>
    public void moveAndRotateTooth(int jawIndex, int toothIndex, Vector3 toPosition, Quaternion? toRotation)
    {
        ToothModel tm = jawModelInitializer.jawComposites[jawIndex].teethModels[toothIndex];
        tm.boundModelGO.transform.localPosition = toPosition;
        tm.boundModelGO.transform.localRotation = toRotation ?? tm.boundModelGO.transform.localRotation;
        jawModelInitializer.jawComposites[jawIndex].deformByTooth(toothIndex);
    }

    /// <summary>
    /// Single-tooth wrapper that builds one-element lists for the list overload and then marks the
    /// tooth for collision recalculation.
    /// </summary>
    public void setEndMoveAndRotationOfKeystep(int jawIndex, int toothIndex, Vector3 toPosition, Quaternion toRotation, int keystepIndex)
    {
        var indexes = new List<(int, int)>();
        indexes.Add((jawIndex, toothIndex));
        var toPositions = new List<Vector3>();
        toPositions.Add(toPosition);
        var toRotations = new List<Quaternion>();
        toRotations.Add(toRotation);

        setEndMoveAndRotationOfKeystep(indexes, toPositions, toRotations, keystepIndex);

        collisionDetector.markToothToRecalculation(jawIndex, toothIndex);
    }

    /// <summary>
    /// Occlusion edits move the modified occlusion of the lower jaw, so every tooth is marked for
    /// collision recalculation.
    /// </summary>
    public void setMoveAndRotationOfModifiedOcclusion(Vector3 toPosition, Quaternion toRotation)
    {
        jawModelInitializer.getJCByJawType(ModelHandler.ModelJawType.LOWER).modifiedOcclusionHandler.setMoveAndRotationOfModifiedOcclusion(toPosition, toRotation);
        collisionDetector.markAllTeethToRecalculation();
    }

    /// <summary>
    /// Writes the end pose of movement keystepIndex for each listed tooth. It also writes the same
    /// pose as the start of the next movement, so the path stays continuous; the last movement has
    /// no successor. Missing list entries, or null lists, leave that position or rotation
    /// unchanged.
    /// </summary>
    public void setEndMoveAndRotationOfKeystep(List<(int, int)> indexes, List<Vector3> toPositions, List<Quaternion> toRotations, int keystepIndex)
    {
        for (int i = 0; i < indexes.Count; i++)
        {
            (int, int) toothIndexes = indexes[i];
            var toPos = toPositions != null && toPositions.Count > i ? (Vector3?)toPositions[i] : null;
            var toRot = toRotations != null && toRotations.Count > i ? (Quaternion?)toRotations[i] : null;

            JawComposite jc = jawModelInitializer.jawComposites[toothIndexes.Item1];
            if (toPos != null) jc.teethModels[toothIndexes.Item2].movements[keystepIndex].toPos = (Vector3)toPos;
            if (toRot != null) jc.teethModels[toothIndexes.Item2].movements[keystepIndex].toRot = (Quaternion)toRot;
            if (keystepIndex < jc.teethModels[toothIndexes.Item2].movements.Count - 1)
            {
                if (toPos != null) jc.teethModels[toothIndexes.Item2].movements[keystepIndex + 1].fromPos = (Vector3)toPos;
                if (toRot != null) jc.teethModels[toothIndexes.Item2].movements[keystepIndex + 1].fromRot = (Quaternion)toRot;
            }
        }

        // Read before the timeline is rebuilt. A user at the end stays at the end; otherwise the
        // timeline snaps back to the edited keystep on the first listed tooth's jaw.
        bool isEndSelected = timelineController.isEndSelected();

        timelineController.recreateTimelineByLengths(true);
        if (!isEndSelected) timelineController.snapTimelineToKeystep(keystepIndex, jawModelInitializer.jawComposites[indexes[0].Item1].mh.jawType);
        else timelineController.setLastTimelineStep();

        for (int i = 0; i < indexes.Count; i++)
        {
            collisionDetector.markToothToRecalculation(indexes[i].Item1, indexes[i].Item2);
        }
    }

    /// <summary>
    /// Passes a single-tooth drag to the state manager when the current step is a keystep.
    /// Otherwise a dialog offers two choices: insert an intermediate keystep at the playing step
    /// and apply the move, or put the tooth back to its from pose.
    /// </summary>
    public void recordMoveAndRotateTooth(int jawIndex, int toothIndex, Vector3 fromPosition, Vector3 toPosition, Quaternion fromRotation, Quaternion toRotation)
    {
        if (!EditorSeatGate.RequireEdit()) return;
        int keystepIndex = timelineController.getCurrentStepKeystepIndex(jawModelInitializer.modelHandlers[jawIndex].jawType);
        if (keystepIndex != -1)
        {
            getStateManager()._setMoveAndRotationOfKeystep(jawIndex, toothIndex, fromPosition, toPosition, fromRotation, toRotation, keystepIndex);
        }
        else
        {
            teethNotInKeystepDialogHandler.assignActions(() =>
            {
                getStateManager()._createIntermediatePointAndMoveAndRotateKeystep(jawIndex, toothIndex, fromPosition, toPosition, fromRotation, toRotation, timelineController.currentPlayingStep);
            }, () =>
            {
                moveAndRotateTooth(jawIndex, toothIndex, fromPosition, fromRotation);
            });

            teethNotInKeystepDialogHandler.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Same as recordMoveAndRotateTooth for several teeth. The jaw is taken from the first index,
    /// so all teeth must be on one jaw. The revert path restores positions only and passes a null
    /// rotation.
    /// </summary>
    public void recordMoveMultipleTeeth(List<(int, int)> indexes, List<Vector3> fromPoses, List<Vector3> toPoses)
    {
        if (!EditorSeatGate.RequireEdit()) return;
        int keystepIndex = timelineController.getCurrentStepKeystepIndex(jawModelInitializer.modelHandlers[indexes[0].Item1].jawType);
        if (keystepIndex != -1)
        {
            getStateManager()._setMoveOfMultipleTeeth(indexes, fromPoses, toPoses, keystepIndex);
        }
        else
        {
            teethNotInKeystepDialogHandler.assignActions(() =>
            {
                getStateManager()._createKeyStepAndSetMoveOfMultipleTeeth(indexes, fromPoses, toPoses, timelineController.currentPlayingStep);
            }, () =>
            {
                for (int i = 0; i < indexes.Count; i++)
                {
                    (int, int) indexe = indexes[i];
                    moveAndRotateTooth(indexe.Item1, indexe.Item2, fromPoses[i], null);
                }
            });

            teethNotInKeystepDialogHandler.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Multi-tooth move with rotation. fromPoses, toPoses, fromRots and toRots are read by the same
    /// index as indexes, so all lists must have the same order and length.
    /// </summary>
    public void recordMoveAndRotationMultipleTeeth(List<(int, int)> indexes, List<Vector3> fromPoses, List<Vector3> toPoses, List<Quaternion> fromRots, List<Quaternion> toRots)
    {
        if (!EditorSeatGate.RequireEdit()) return;
        int keystepIndex = timelineController.getCurrentStepKeystepIndex(jawModelInitializer.modelHandlers[indexes[0].Item1].jawType);
        if (keystepIndex != -1)
        {
            getStateManager()._setMoveAndRotationOfMultipleTeeth(indexes, fromPoses, toPoses, fromRots, toRots, keystepIndex);
        }
        else
        {
            teethNotInKeystepDialogHandler.assignActions(() =>
            {
                getStateManager()._createKeyStepAndSetMoveAndRotationOfMultipleTeeth(indexes, fromPoses, toPoses, fromRots, toRots, timelineController.currentPlayingStep);
            }, () =>
            {
                for (int i = 0; i < indexes.Count; i++)
                {
                    (int, int) indexe = indexes[i];
                    moveAndRotateTooth(indexe.Item1, indexe.Item2, fromPoses[i], fromRots[i]);
                }
            });

            teethNotInKeystepDialogHandler.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Occlusion changes are passed on without a keystep check.
    /// </summary>
    public void recordMoveAndRotateModifiedOcclusion(Vector3 fromPosition, Vector3 toPosition, Quaternion fromRotation, Quaternion toRotation)
    {
        if (!EditorSeatGate.RequireEdit()) return;
        getStateManager()._setMoveAndRotationOfModifiedOcclusion(fromPosition, toPosition, fromRotation, toRotation);
    }

    /// <summary>
    /// For one tooth, the slider value is absolute: a full pose is rebuilt from it. For several
    /// teeth, the value is used as a delta added to each tooth's current transform. With nothing
    /// selected, nothing happens.
    /// </summary>
    public void toolValueChanged(TeethTool tool, float value)
    {
        if (isOneToothSelected())
        {
            var result = getToolOutputPosRot(tool, value);
            // Value is safe to read because one selected tooth guarantees getCurrentToothPosRot
            // returns data.
            moveAndRotateTooth(firstToothJawIndex, firstToothToothIndex, result.Value.Item1, result.Value.Item2);
        }
        else if (selectedTeeth.Count > 1)
        {
            applyDeltaToAllSelectedTeeth(tool, value);
        }
    }

    /// <summary>
    /// Must run before toolValueChangeEnd for multi-tooth edits, because the end handler uses these
    /// captured transforms as the from values.
    /// </summary>
    public void toolValueChangeBegin(TeethTool tool)
    {
        if (selectedTeeth.Count > 1)
        {
            multiToolBeginPositions.Clear();
            multiToolBeginRotations.Clear();
            foreach (var indexes in selectedTeeth)
            {
                var tm = jawModelInitializer.jawComposites[indexes.Item1].teethModels[indexes.Item2];
                multiToolBeginPositions.Add(tm.boundModelGO.transform.localPosition);
                multiToolBeginRotations.Add(tm.boundModelGO.transform.localRotation);
            }
        }
    }

    /// <summary>
    /// Records the whole slider gesture. For one tooth, the begin and end values are turned into
    /// poses; for several teeth, the captured start transforms are paired with the current ones.
    /// </summary>
    public void toolValueChangeEnd(TeethTool tool, float beginValue, float endValue)
    {
        if (isOneToothSelected())
        {
            var from = getToolOutputPosRot(tool, beginValue);
            var to = getToolOutputPosRot(tool, endValue);
            recordMoveAndRotateTooth(firstToothJawIndex, firstToothToothIndex, from.Value.Item1, to.Value.Item1, from.Value.Item2, to.Value.Item2);
        }
        else if (selectedTeeth.Count > 1)
        {
            var toPoses = new List<Vector3>();
            var toRots = new List<Quaternion>();
            foreach (var indexes in selectedTeeth)
            {
                var tm = jawModelInitializer.jawComposites[indexes.Item1].teethModels[indexes.Item2];
                toPoses.Add(tm.boundModelGO.transform.localPosition);
                toRots.Add(tm.boundModelGO.transform.localRotation);
            }
            recordMoveAndRotationMultipleTeeth(selectedTeeth, multiToolBeginPositions, toPoses, multiToolBeginRotations, toRots);
        }
    }

    /// <summary>
    /// Moves or rotates every selected tooth by delta in that tooth's own long-axis frame. A delta
    /// of about zero does nothing. Example: RIGHT_LEFT with 0.5 adds 0.5 units along
    /// longAxisRotation × right to the local position. Rotations turn about a world-space axis
    /// through the tooth's rotate helper.
    /// </summary>
    private void applyDeltaToAllSelectedTeeth(TeethTool tool, float delta)
    {
        if (Mathf.Approximately(delta, 0f)) return;

        foreach (var indexes in selectedTeeth)
        {
            var tm = jawModelInitializer.jawComposites[indexes.Item1].teethModels[indexes.Item2];
            var go = tm.boundModelGO;
            var rotHelper = go.GetComponent<ToothRotateHelper>();

            switch (tool)
            {
                case TeethTool.RIGHT_LEFT:
                {
                    var axis = tm.longAxisRotation * Vector3.right;
                    go.transform.localPosition += axis * delta;
                    break;
                }
                case TeethTool.IN_OUT:
                {
                    var axis = tm.longAxisRotation * Vector3.forward;
                    go.transform.localPosition += axis * delta;
                    break;
                }
                case TeethTool.UP_DOWN:
                {
                    var axis = tm.longAxisRotation * Vector3.up;
                    go.transform.localPosition += axis * delta;
                    break;
                }
                case TeethTool.ROTATION:
                {
                    // Rotation axes are built in world orientation (transform.rotation), because
                    // the helper rotates about a world line; translations stay in local space.
                    var lineAxis = go.transform.rotation * tm.longAxis;
                    rotHelper.rotateTooth(go.transform, lineAxis, delta);
                    break;
                }
                case TeethTool.INCLINATION:
                {
                    var lineAxis = go.transform.rotation * (tm.longAxisRotation * Vector3.forward);
                    rotHelper.rotateTooth(go.transform, lineAxis, delta);
                    break;
                }
                case TeethTool.TORQUE:
                {
                    var lineAxis = go.transform.rotation * (tm.longAxisRotation * Vector3.right);
                    rotHelper.rotateTooth(go.transform, lineAxis, delta);
                    break;
                }
            }
        }

        markSelectedTeethToDeform();
        hasMovedWithTooth = true;
    }

    /// <summary>
    /// Rebuilds a tooth pose from one changed tool value. The current decomposed pose is read, one
    /// coordinate or Euler angle is replaced, and the local rotation is rebuilt as longAxisRotation
    /// × Euler × longAxisDerotation. Position is mapped back through longAxisRotation × localRot
    /// and the centroid. The rotate point's displacement is subtracted, so the tooth turns about
    /// that point rather than its origin. Returns null unless exactly one tooth is selected.
    /// </summary>
    public (Vector3 pos, Quaternion rot)? getToolOutputPosRot(TeethTool tool, float toolValue)
    {
        var data = getCurrentToothPosRot();
        if (!data.HasValue) return null;
        Vector3 pos = data.Value.Item1;
        ToothModel tm = data.Value.Item3;
        Vector3 euler = data.Value.Item2;
        ToothRotateHelper rotHelper = tm.boundModelGO.GetComponent<ToothRotateHelper>();
        Vector3 rotPoint = tm.longAxisRotation * rotHelper.unaffectedRotatePoint;
        Vector3 rotCentroid = (Vector3)tm.centroid;
 
        switch (tool)
        {
            case TeethTool.RIGHT_LEFT:
                pos.x = toolValue;
                break;
            case TeethTool.IN_OUT:
                pos.z = toolValue;
                break;
            case TeethTool.UP_DOWN:
                pos.y = toolValue;
                break;
            case TeethTool.ROTATION:
                euler.y = toolValue;
                break;
            case TeethTool.INCLINATION:
                euler.z = toolValue;
                break;
            case TeethTool.TORQUE:
                euler.x = toolValue;
                break;
        }
        Quaternion localRot = tm.longAxisRotation * Quaternion.Euler(euler) * tm.longAxisDerotation;
        Vector3 rotatedRotPoint = localRot * rotPoint;
        return ((tm.longAxisRotation * localRot) * pos + rotCentroid - (rotatedRotPoint - rotPoint), localRot);
    }

    /// <summary>
    /// Applies the inverse of getToolOutputPosRot's formula. Position is taken relative to the
    /// centroid, corrected by the rotate-point shift, and expressed in the tooth's long-axis frame.
    /// Rotation is returned as Euler angles in the 0 to 360 range that Unity reports. Null unless
    /// exactly one tooth is selected.
    /// </summary>
    public (Vector3 pos, Vector3 rot, ToothModel tooth)? getCurrentToothPosRot()
    {
        ToothModel tm = null;
        if (isOneToothSelected())
        {
            tm = getSelectedTooth();
        }
        else
        {
            return null;
        }

        Vector3 selectedPoint = tm.boundModelGO.transform.localPosition;
        Vector3 rotCentroid = (Vector3)tm.centroid;

        ToothRotateHelper rotateHelper = tm.boundModelGO.GetComponent<ToothRotateHelper>();
        Vector3 rotPoint = tm.longAxisRotation * rotateHelper.unaffectedRotatePoint;
        Vector3 rotatedRotPoint = tm.boundModelGO.transform.localRotation * rotPoint;
        Vector3 selectedPointCenter = (Quaternion.Inverse(tm.longAxisRotation * tm.boundModelGO.transform.localRotation)) * (selectedPoint - rotCentroid + (rotatedRotPoint - rotPoint));

        Vector3 selectedRotation = (tm.longAxisDerotation * tm.boundModelGO.transform.localRotation * tm.longAxisRotation).eulerAngles;
        return (selectedPointCenter, selectedRotation, tm);
    }

    /// <summary>
    /// Looks up the attachment mesh by id, converts it to a g3 mesh and builds a new attachment in
    /// the given slot, replacing whatever was stored there. The gizmo is shown only when the tooth
    /// is the first selected one and the slot is the chosen slot; otherwise it is hidden.
    /// </summary>
    public void addToothAttachement(int jawIndex, int toothIndex, int attachementIndex, string attachementId, AttachementHeight thickness)
    {
        var tm = jawModelInitializer.jawComposites[jawIndex].teethModels[toothIndex];
        var attachDefinitionIndex = attachementsDefinitions.getIndexById(attachementId);
        var mesh = attachementsDefinitions.getDefinitionMeshByIndex(attachDefinitionIndex);
        tm.attachements[attachementIndex] = new ToothAttachment { height = thickness };
        tm.attachements[attachementIndex].createFromModel(attachementIndex, tm.boundModelGO, GameObjectTemplates.instance.attachementTemplateGO, g3UnityUtils.UnityMeshToDMesh(mesh), attachementId, tm);
        tm.attachements[attachementIndex].updateDynamicAttachment(this.getStateManager());
        if (jawIndex == firstToothJawIndex && toothIndex == firstToothToothIndex)
        {
            if (attachementIndex == selectedAttachmentIndex)
            {
                tm.attachements[attachementIndex].setGizmoVisible();
            }
            else
            {
                tm.attachements[attachementIndex].setGizmoInvisible();
            }
            toothToolController.refreshAttachementPanel();
        }
        else
        {
            tm.attachements[attachementIndex].setGizmoInvisible();
        }
    }

    /// <summary>
    /// Cleans up the attachment and empties its slot. The slot must hold an attachment, because
    /// clean is called on it directly.
    /// </summary>
    public void removeToothAttachement(int jawIndex, int toothIndex, int attachementIndex)
    {
        var tm = jawModelInitializer.jawComposites[jawIndex].teethModels[toothIndex];
        tm.attachements[attachementIndex].clean();
        tm.attachements[attachementIndex] = null;
        
        if (jawIndex == firstToothJawIndex && toothIndex == firstToothToothIndex)
        {
            toothToolController.refreshAttachementPanel();
        }
    }

    public void setAttachementPosRot(int jawIndex, int toothIndex, int attachementIndex, Vector3 position, Quaternion rotation)
    {
        jawModelInitializer.jawComposites[jawIndex].teethModels[toothIndex].attachements[attachementIndex].setPosRot(position, rotation);
    }

    /// <summary>
    /// Panel refreshes in these attachment methods happen only when the edited tooth is the first
    /// selected tooth, the one the panel shows.
    /// </summary>
    public void changeAttachementHeight(int jawIndex, int toothIndex, int attachementIndex, AttachementHeight height)
    {
        jawModelInitializer.jawComposites[jawIndex].teethModels[toothIndex].attachements[attachementIndex].changeHeight(height);
        if (jawIndex == firstToothJawIndex && toothIndex == firstToothToothIndex)
        {
            toothToolController.refreshAttachementPanel();
        }
    }

    /// <summary>
    /// Replaces the attachment's model in place, keeping its slot, height and transform, then
    /// recomputes its dynamic shape.
    /// </summary>
    public void changeAttachementModel(int jawIndex, int toothIndex, int attachementIndex, string newAttachementId)
    {
        var tm = jawModelInitializer.jawComposites[jawIndex].teethModels[toothIndex];
        var atDefInde = attachementsDefinitions.getIndexById(newAttachementId);
        var mesh = attachementsDefinitions.getDefinitionMeshByIndex(atDefInde);
        tm.attachements[attachementIndex].changeModel(newAttachementId, g3UnityUtils.UnityMeshToDMesh(mesh));
        tm.attachements[attachementIndex].updateDynamicAttachment(this.getStateManager());
        if (jawIndex == firstToothJawIndex && toothIndex == firstToothToothIndex)
        {
            toothToolController.refreshAttachementPanel();
        }
    }

    public void switchToToothMode()
    {
        switchToMode(AlignStageMode.MOVE_MODE);
    }

    public void switchToAttachementMode()
    {
        switchToMode(AlignStageMode.ATTACHMENTS_MODE);
    }

    /// <summary>
    /// Arch curve and occlusion editing require the seat gate; the other modes do not.
    /// </summary>
    public void switchToArchCurveMode()
    {
        if (!EditorSeatGate.RequireEdit()) return;
        switchToMode(AlignStageMode.ARCH_CURVE_MODE);
    }

    public void switchToEditOcclusion()
    {
        if (!EditorSeatGate.RequireEdit()) return;
        switchToMode(AlignStageMode.EDIT_OCCLUSION_MODE);
    }

    public void switchToCompareMode()
    {
        switchToMode(AlignStageMode.COMPARE_MODE);
    }

    /// <summary>
    /// Always releases the current mode before entering the new one. OTHER has no case, so passing
    /// it only releases; switchToOtherMode is the path into OTHER.
    /// </summary>
    public void switchToMode(AlignStageMode mode)
    {
        releaseCurrentMode();
        switch (mode)
        {
            case AlignStageMode.MOVE_MODE:
                doSwitchToMoveMode();
                break;
            case AlignStageMode.ATTACHMENTS_MODE:
                doSwitchToAttachmentsMode();
                break;
            case AlignStageMode.EDIT_OCCLUSION_MODE:   
                doSwitchToEditOcclusionMode();
                break;
            case AlignStageMode.COMPARE_MODE:
                doSwitchToEditCompareMode();
                break; 
            case AlignStageMode.ARCH_CURVE_MODE:
                doSwitchToArchCurveMode();
                break;
        }
    }

    /// <summary>
    /// Keeps at most one tooth selected and rebuilds its gizmo, unless the project is locked or the
    /// step is frozen.
    /// </summary>
    void doSwitchToMoveMode()
    {
        checkForDeselection(1);

        if (isAnyToothSelected() && !projectStatusRepository.isProjectLocked() && !isCurrentStepFrozen())
            jawModelInitializer.createGizmoForTooth(firstToothJawIndex, firstToothToothIndex, this);

        if (toothToolController != null)
            toothToolController.setArchModeActive(false);
        currentMode = AlignStageMode.MOVE_MODE;
    }
    
    /// <summary>
    /// Keeps at most one tooth and shows the gizmo of the chosen attachment slot, if the slot holds
    /// an attachment.
    /// </summary>
    void doSwitchToAttachmentsMode()
    {
        checkForDeselection(1);

        if (isAnyToothSelected() && selectedAttachmentIndex != -1)
        {
            getSelectedTooth().attachements[selectedAttachmentIndex]?.setGizmoVisible();
        }
        currentMode = AlignStageMode.ATTACHMENTS_MODE;
    }

    /// <summary>
    /// Clears any selection (limit 0), hides the tooth panel, and shows the lower jaw's occlusion
    /// gizmo and the occlusion panel.
    /// </summary>
    void doSwitchToEditOcclusionMode()
    {
        checkForDeselection(0);
        if (toothToolController != null)
            toothToolController.gameObject.SetActive(false);

        var lower = jawModelInitializer.getJCByJawType(ModelHandler.ModelJawType.LOWER);
        currentMode = AlignStageMode.EDIT_OCCLUSION_MODE;
        lower?.modifyOcclusionGizmoGO?.SetActive(true);

        editOcclusionGO.SetActive(true);
    }

    /// <summary>
    /// Opens the import dialog when no compare model is loaded yet, and shows gizmos for the
    /// compare models that are loaded.
    /// </summary>
    void doSwitchToEditCompareMode()
    {
        if (toothToolController != null)
            toothToolController.gameObject.SetActive(false);

        if (!areCompareModelsLoaded())
        {
            compareModelImportController.gameObject.SetActive(true);
        }

        jawModelInitializer.modelHandlers.ForEach((mh) =>
        {
            if (mh.compareObjectLoaded)
            {
                mh.compareObjectGO.GetComponent<CompareModelController>().showGizmo();
            }
        });

        compareModelUIGO.SetActive(true);
        
        currentMode = AlignStageMode.COMPARE_MODE;
    }

    public void releaseCurrentMode()
    {
        switch (currentMode)
        {
            case AlignStageMode.MOVE_MODE:
                releaseMoveMode();
                break;
            case AlignStageMode.ATTACHMENTS_MODE:
                releaseAlignmentsMode();
                break;
            case AlignStageMode.EDIT_OCCLUSION_MODE:
                releaseEditOcclusionMode();
                break;
            case AlignStageMode.COMPARE_MODE:
                releaseCompareMode();
                break;
            case AlignStageMode.ARCH_CURVE_MODE:
                releaseArchCurveMode();
                break;
        }
    }

    /// <summary>
    /// Hides the compare gizmo on every model handler, so each handler needs a compare object.
    /// </summary>
    void releaseCompareMode()
    {
        compareModelUIGO.SetActive(false);
        jawModelInitializer.modelHandlers.ForEach((mh) =>
        {
            mh.compareObjectGO.GetComponent<CompareModelController>().hideGizmo();
        });
    }

    void releaseMoveMode()
    {
        if (isAnyToothSelected())
        {
            jawModelInitializer.destroyGizmo();
        }
    }

    /// <summary>
    /// Attachment gizmos are hidden only on the first selected tooth, and not at all while the
    /// project is locked.
    /// </summary>
    void releaseAlignmentsMode()
    {
        if (isAnyToothSelected() && !projectStatusRepository.isProjectLocked())
        {
            getSelectedTooth().hideAllAttachementsGizmos();
        }
    }

    void releaseEditOcclusionMode()
    {
        var lower = jawModelInitializer.getJCByJawType(ModelHandler.ModelJawType.LOWER);
        lower?.modifyOcclusionGizmoGO?.SetActive(false);
        editOcclusionGO.SetActive(false);
    }

    /// <summary>
    /// Clears the whole selection when it holds more than maxSelected teeth. The gizmo and
    /// attachment gizmos of any remaining teeth are then torn down, so the new mode can rebuild
    /// only what it needs.
    /// </summary>
    void checkForDeselection(int maxSelected)
    {
        if (selectedTeeth.Count > maxSelected)
        {
            deselectCurrentTeeth();
        }

        if (isAnyToothSelected())
        {
            jawModelInitializer.destroyGizmo();
            selectedTeeth.ForEach((toothIndexes) => {
                jawModelInitializer.jawComposites[toothIndexes.Item1].teethModels[toothIndexes.Item2].hideAllAttachementsGizmos();
            });
        }
    }

    /// <summary>
    /// Parks the stage: releases the current mode and remembers it. Calling it twice logs an error
    /// and keeps the first remembered mode.
    /// </summary>
    public void switchToOtherMode()
    {
        if (currentMode == AlignStageMode.OTHER)
        {
            Debug.LogError("Other mode is already active!");
            return;
        }
        releaseCurrentMode();
        beforeOtherMode = currentMode;
        currentMode = AlignStageMode.OTHER;
    }

    /// <summary>
    /// Re-enters the remembered mode through switchToMode; it only logs an error when not parked.
    /// </summary>
    public void returnFromOtherMode()
    {
        if (currentMode != AlignStageMode.OTHER)
        {
            Debug.LogError("Other mode is not active! Cannot return");
            return;
        }
        switchToMode(beforeOtherMode);
    }

    /// <summary>
    /// An empty or null id removes the base mesh and hides the base on every jaw, with selector 0.
    /// Otherwise the id's mesh is placed on every jaw and the base position is reset. The id is
    /// stored on every jaw and the milling outlines are recalculated at the end.
    /// </summary>
    public void setMillingBase(string millingBaseId)
    {
        foreach (JawComposite jc in jawModelInitializer.jawComposites)
        {
            if (string.IsNullOrEmpty(millingBaseId))
            {
                jc.millingBaseGO.GetComponent<MeshFilter>().mesh = null;
                jc.millingBaseGO.SetActive(false);
                millingSettingsGO.GetComponent<MillingSettingsController>().setSelectedMillingBaseSelector(0);
            }
            else
            { 
                var millingBaseIndex = JawBasesDefinitions.instance.getDefinitionIndexById(millingBaseId);
                var mesh = JawBasesDefinitions.instance.getDefinitionMeshByIndex(millingBaseIndex);
                jc.millingBaseGO.GetComponent<MeshFilter>().mesh = mesh;
                jc.millingBaseGO.SetActive(true);
                millingSettingsGO.GetComponent<MillingSettingsController>().setSelectedMillingBaseSelector(millingBaseIndex);

                // If the height setter sits at ~0, refresh tooth endings and reposition it.
                ModelHandler mh = jc.mh;
                // The height setter counts as unset when its local y is within 0.01 of zero. Only
                // closed deformable gums with a jaw base get their tooth ending points refreshed
                // and the setter repositioned.
                if (mh != null && mh.usesClosedDeformableGum && mh.jawBase != null && mh.jawBase.jawHeightSetterGO != null &&
                    Mathf.Abs(mh.jawBase.jawHeightSetterGO.transform.localPosition.y) < 0.01f)
                {
                    mh.refreshEndingPointsOfTeethForJawBase();
                    mh.jawBase.positionHeightSetterForClosedGum();
                }

                jc.resetMillingBasePosition(true);
            }
            jc.millingBaseID = millingBaseId;
        }
        recalculateMillingOutline();
    }

    /// <summary>
    /// Chooses the attachment slot for the first selected tooth. All its gizmos are hidden, then
    /// only the chosen slot is shown; -1 shows none.
    /// </summary>
    public void selectAttachmentIndex(int index)
    {
        if (!isAnyToothSelected()) return;
        selectedAttachmentIndex = index;
        getSelectedTooth().hideAllAttachementsGizmos();
        if (index != -1)
        {
            var at = getSelectedTooth().attachements[index];
            if (at != null)
            {
                at.setGizmoVisible();
            }
        }
    }

    /// <summary>
    /// Attachment slots of the single selected tooth, or null when zero or several teeth are
    /// selected.
    /// </summary>
    public ToothAttachment[] getCurrentAttachements()
    {
        ToothModel tm = null;
        if (isOneToothSelected())
        {
            tm = getSelectedTooth();
        }
        else
        {
            return null;
        }
        return tm.attachements;
    }

    /// <summary>
    /// Builds "jaw:tooth" pairs joined by commas, in selection order. Example: (0,3),(0,4) gives
    /// "0:3,0:4"; an empty selection gives "".
    /// </summary>
    string getSelectedTeethString()
    {
        if (selectedTeeth == null || selectedTeeth.Count == 0) return "";
        return string.Join(",", selectedTeeth.Select(tooth => tooth.Item1.ToString() + ":" + tooth.Item2.ToString()));
    }

    /// <summary>
    /// Stores each selected tooth's current local pose together with the selection string that
    /// identifies the copy.
    /// </summary>
    public void copyPositions()
    {
        copyPosRots = selectedTeeth.Select(tooth =>
        {
            ToothModel tm = getSelectedTooth(tooth);
            return (
                tooth,
                tm.boundModelGO.transform.localPosition,
                tm.boundModelGO.transform.localRotation
            );
        }).ToList();
        copiedIndexes = getSelectedTeethString();
    }

    /// <summary>
    /// Applied only when the current selection string equals the copied one, so copied poses line
    /// up index by index with the selected teeth. The change is recorded as one multi-tooth move
    /// from the current poses to the copied ones.
    /// </summary>
    public void pastePositions()
    {
        if(getSelectedTeethString() != copiedIndexes) return;

        var curPosRots = selectedTeeth.Select(tooth =>
        {
            ToothModel tm = getSelectedTooth(tooth);
            return (
                tooth,
                tm.boundModelGO.transform.localPosition,
                tm.boundModelGO.transform.localRotation
            );
        }).ToList();

        var curPos = curPosRots.Select(data => data.Item2).ToList();
        var curRots = curPosRots.Select(data => data.Item3).ToList();

        var newPositions = copyPosRots.Select(data => data.Item2).ToList();
        var newRotations = copyPosRots.Select(data => data.Item3).ToList();

        recordMoveAndRotationMultipleTeeth(selectedTeeth, curPos, newPositions, curRots, newRotations);
    }

    public ToothAttachment getToothAttachement(int jawIndex, int toothIndex, int attachementIndex)
    {
        return jawModelInitializer.jawComposites[jawIndex].teethModels[toothIndex].attachements[attachementIndex];
    }

    // Přidání refinementu na zvoleném kroku timeline.
    public void beginRefinementImport(int timelineStep)
    {
        if (!TeldezoFeatureFlags.Refinement) return;
        if (hasAnyRefinement())
        {
            CreditConfirmDialog.Show("Add refinement",
                "This case already has a refinement.\n\n" +
                "Remove the existing refinement first (right-click its step).",
                "OK", "Close", () => { }, () => { });
            return;
        }
        Debug.Log($"[refinement] Add refinement na kroku {timelineStep} — otevírám import.");
        compareModelImportController.openForRefinement((upperUrl, lowerUrl) =>
        {
            bool emptyMode = string.IsNullOrEmpty(upperUrl) && string.IsNullOrEmpty(lowerUrl);
            Debug.Log($"[refinement] Potvrzeno (krok {timelineStep}): upper={upperUrl ?? "-"}, lower={lowerUrl ?? "-"}, empty={emptyMode}");
            if (emptyMode)
            {
                // Prázdný krok: jen zmrazení, bez nového skenu.
                performEmptyRefinement(timelineStep);
                return;
            }
            CreditConfirmDialog.Show("Add refinement",
                $"Add refinement at step {timelineStep}?\n\n" +
                $"Steps up to {timelineStep} will be frozen and a backup of the case is created — " +
                $"you can remove the refinement later to restore everything. Segmentation of the new scan follows.",
                "Continue", "Cancel",
                () => { performScanRefinement(timelineStep, upperUrl, lowerUrl); },
                () => { });
        });
    }

    // Zmrazí kroky, zkopíruje nové skeny vedle case, uloží pending + zálohu
    // a spustí výměnu modelů.
    void performScanRefinement(int step, string upperUrl, string lowerUrl)
    {
        var wl = getStateManager().GetComponent<WorkspaceLoader>();
        string visPath = wl.getIosAppInfo()?.visFileUrl;
        if (string.IsNullOrEmpty(visPath))
        {
            Debug.LogWarning("[refinement] visFileUrl chybí — nelze zálohovat, refinement zrušen.");
            return;
        }

        performFreezeCore(step);

        string casesDir = Path.GetDirectoryName(visPath);
        var pending = new RefinementManager.RefinementPending();
        foreach ((ModelHandler.ModelJawType jt, string srcPath) in new[] {
            (ModelHandler.ModelJawType.UPPER, upperUrl),
            (ModelHandler.ModelJawType.LOWER, lowerUrl) })
        {
            if (string.IsNullOrEmpty(srcPath)) continue;
            var oldJC = jawModelInitializer.getJCByJawType(jt);
            var oldMH = jawModelInitializer.getMHByJawType(jt);
            if (oldJC == null || oldMH == null)
            {
                Debug.LogWarning($"[refinement] Čelist {jt} v case není — sken se přeskočí.");
                continue;
            }
            string extension = Path.GetExtension(srcPath);
            string pendingPath = Path.Combine(casesDir,
                "refinement_" + (jt == ModelHandler.ModelJawType.UPPER ? "upper" : "lower") + extension);
            File.Copy(srcPath, pendingPath, true);
            // Captures the jaw's state at the freeze step along with the copied scan path and the
            // jaw's slot index, for use after segmentation.
            pending.jaws.Add(RefinementManager.CaptureJaw(timelineController, oldJC, jt, step, pendingPath, oldMH.modelIndex));
        }
        if (pending.jaws.Count == 0)
        {
            Debug.LogWarning("[refinement] Žádná čelist k refinementu — končím (zmrazení zůstává).");
            return;
        }
        wl.saveWorkspace();

        RefinementManager.SavePending(pending, visPath);
        RefinementManager.CreateBackup(visPath);
        StartCoroutine(SwapAndSegmentRoutine(pending));
    }

    // Načte nové skeny, nahradí jimi staré čelisti v jejich slotech
    // a přepne do model fáze, kde uživatel spustí segmentaci.
    System.Collections.IEnumerator SwapAndSegmentRoutine(RefinementManager.RefinementPending pending)
    {
        var jmi = jawModelInitializer;
        jmi.suppressStageOnFinish = true;

        // Staré modely schovat.
        foreach (var pj in pending.jaws)
        {
            GameObject oldGo = (pj.slotIndex >= 0 && pj.slotIndex < jmi.loadedGameObjects.Count)
                ? jmi.loadedGameObjects[pj.slotIndex] : null;
            if (oldGo != null) oldGo.SetActive(false);
        }

        int baseline = jmi.modelHandlers.Count;
        string upperPath = null, lowerPath = null;
        foreach (var pj in pending.jaws)
        {
            if (pj.jawTypeInt == 0) upperPath = pj.scanPath; else lowerPath = pj.scanPath;
        }
        // Path list for the loader: upper only, or upper then lower. An empty string fills the
        // upper place when only the lower jaw is refined, e.g. ["", lowerPath].
        jmi.paths = (lowerPath == null) ? new string[] { upperPath } : new string[] { upperPath ?? "", lowerPath };
        Debug.Log("[refinement] Načítám nové skeny: upper=" + (upperPath ?? "-") + ", lower=" + (lowerPath ?? "-"));
        jmi.loadModel();

        // Čekáme, až všechny nové modely mají mesh, nebo vyprší timeout.
        float timeout = Time.realtimeSinceStartup + 180f;
        // New handlers are appended after the existing ones, so the load is complete only when the
        // count reaches baseline plus one per pending jaw, the loader is done (its load threads
        // still change a mesh they have published) and every new handler has a non-empty mesh.
        int expected = baseline + pending.jaws.Count;
        while (Time.realtimeSinceStartup < timeout)
        {
            if (jmi.modelHandlers.Count >= expected && !jmi.progressBar.activeSelf)
            {
                bool allReady = true;
                for (int i = baseline; i < jmi.modelHandlers.Count; i++)
                {
                    var mh = jmi.modelHandlers[i];
                    if (mh == null || mh.dMesh == null || mh.dMesh.TriangleCount == 0) { allReady = false; break; }
                }
                if (allReady) break;
            }
            yield return null;
        }
        // Only the handler count is checked here. A timeout with all handlers present but meshes
        // not ready still continues to the swap.
        if (jmi.modelHandlers.Count < expected)
        {
            Debug.LogError("[refinement] Load nových skenů selhal/timeout — case je beze změny (staré modely se vrací).");
            foreach (var pj in pending.jaws)
            {
                GameObject oldGo = pj.slotIndex < jmi.loadedGameObjects.Count ? jmi.loadedGameObjects[pj.slotIndex] : null;
                if (oldGo != null) oldGo.SetActive(true);
            }
            jmi.suppressStageOnFinish = false;
            RefinementManager.DeletePending(getStateManager().GetComponent<WorkspaceLoader>().getIosAppInfo()?.visFileUrl);
            yield break;
        }

        // Nový model přesunout do slotu starého, starý zničit.
        foreach (var pj in pending.jaws)
        {
            ModelHandler.ModelJawType jt = (ModelHandler.ModelJawType)pj.jawTypeInt;
            ModelHandler newMH = null;
            // Searches backward from the end down to the first appended handler, so the newest
            // handler of that jaw type is taken.
            for (int i = jmi.modelHandlers.Count - 1; i >= baseline; i--)
            {
                var m = jmi.modelHandlers[i];
                if (m != null && m.jawType == jt) { newMH = m; break; }
            }
            if (newMH == null)
            {
                Debug.LogError($"[refinement] Nový model {jt} nenalezen!");
                continue;
            }
            int newIndex = jmi.modelHandlers.IndexOf(newMH);
            int slot = pj.slotIndex;

            GameObject oldGo = jmi.loadedGameObjects[slot];
            GameObject newGo = jmi.loadedGameObjects[newIndex];

            // Kopie meshe staré čelisti pro hrubé srovnání nového skenu.
            ModelHandler oldMH = jmi.modelHandlers[slot];
            // Copy of the old scan, taken before the slot is overwritten, used to roughly place
            // the new scan over the old jaw.
            DMesh3 oldScanCopy = (oldMH != null && oldMH.dMesh != null)
                ? new DMesh3(oldMH.dMesh, false, true, true, true) : null;
            jmi.modelHandlers[slot] = newMH;
            jmi.loadedGameObjects[slot] = newGo;
            jmi.jawComposites[slot] = newGo.GetComponent<JawComposite>();

            // The appended entries are removed after the slot is overwritten. newIndex is at least
            // baseline, which is above every old slot, so removing it never shifts the slot just
            // written.
            jmi.modelHandlers.RemoveAt(newIndex);
            jmi.loadedGameObjects.RemoveAt(newIndex);
            jmi.jawComposites.RemoveAt(newIndex);
            newMH.modelIndex = slot;
            var newJC = newGo.GetComponent<JawComposite>();
            if (newJC != null) newJC.jawIndex = slot;

            if (oldGo != null) UnityEngine.Object.Destroy(oldGo);
            Debug.Log($"[refinement] Čelist {jt} vyměněna ve slotu {slot} (starý model zahozen z paměti; v záloze zůstává).");

            if (oldScanCopy != null && newJC != null)
                RefinementManager.RoughAlignToOldJaw(newJC, oldScanCopy);
        }

        // History is cleared because the models it refers to were replaced; the stage then
        // switches to model mode so segmentation can be run.
        jmi.suppressStageOnFinish = false;
        getStateManager().clearHistory();
        getStateManager()._switchToModelMode();
        Debug.Log("[refinement] Přepnuto do model fáze — pokračujte tlačítkem SEGMENT.");
    }

    // Po segmentaci nových skenů převede zbývající cíle na nové čelisti.
    void tryApplyPendingRefinement()
    {
        if (!TeldezoFeatureFlags.Refinement) return;
        var wl = getStateManager().GetComponent<WorkspaceLoader>();
        string visPath = wl.getIosAppInfo()?.visFileUrl;
        if (!RefinementManager.HasPending(visPath)) return;
        var pending = RefinementManager.LoadPending(visPath);
        if (pending == null || pending.jaws.Count == 0)
        {
            RefinementManager.DeletePending(visPath);
            return;
        }
        foreach (var pj in pending.jaws)
        {
            var mh = jawModelInitializer.getMHByJawType((ModelHandler.ModelJawType)pj.jawTypeInt);
            if (mh == null || !mh.isSeparated) return;
        }

        int labelMismatches = 0;
        float worstRms = 0f;
        int pairs = 0;
        foreach (var pj in pending.jaws)
        {
            var jc = jawModelInitializer.getJCByJawType((ModelHandler.ModelJawType)pj.jawTypeInt);
            if (jc == null) continue;
            var result = RefinementManager.ApplyToNewJaw(pj, jc, timelineController);
            labelMismatches += result.labelMismatches;
            pairs += result.pairs;
            // The reported fit is the worst RMS over the jaws, shown in millimetres with two
            // decimals.
            worstRms = Mathf.Max(worstRms, result.rmsMm);
        }
        RefinementManager.DeletePending(visPath);
        collisionDetector.rebuild();
        timelineController.recreateTimelineByLengths(true);
        wl.saveWorkspace();

        string message = $"Refinement applied.\n\nRegistered {pairs} teeth (fit {worstRms:F2} mm). " +
            "Remaining goals were transferred to the new scan; aligner numbering continues.";
        if (labelMismatches > 0)
            message += $"\n\nNote: {labelMismatches} tooth label(s) did not match and were paired by geometry — please review.";
        CreditConfirmDialog.Show("Add refinement", message, "OK", "Close", () => { }, () => { });
    }

    /// <summary>
    /// Steps up to and including any jaw's refinement start step count as frozen. Example: with
    /// start step 5, step 5 is frozen and step 6 is not. With refinement disabled nothing is
    /// frozen.
    /// </summary>
    bool isCurrentStepFrozen()
    {
        if (!TeldezoFeatureFlags.Refinement || jawModelInitializer?.jawComposites == null) return false;
        int currentStep = timelineController != null ? timelineController.currentPlayingStep : 0;
        foreach (var jc in jawModelInitializer.jawComposites)
        {
            // A step is frozen when it lies at or before the refinement start step of any jaw, so a
            // freeze on one jaw blocks the gizmo for both.
            if (jc != null && jc.refinementStartStep >= 0 && currentStep <= jc.refinementStartStep) return true;
        }
        return false;
    }

    /// <summary>
    /// A refinement exists when any jaw has a start step of 0 or more; -1 means none.
    /// </summary>
    bool hasAnyRefinement()
    {
        if (jawModelInitializer?.jawComposites == null) return false;
        foreach (var jc in jawModelInitializer.jawComposites)
        {
            if (jc != null && jc.refinementStartStep >= 0) return true;
        }
        return false;
    }

    // Prázdný refinement krok: jen zmrazení a uložení, bez nového skenu.
    void performEmptyRefinement(int step)
    {
        performFreezeCore(step);

        timelineController.recreateTimelineByLengths(true);
        getStateManager().GetComponent<WorkspaceLoader>().saveWorkspace();

        CreditConfirmDialog.Show("Add refinement",
            $"Refinement added at step {step}.\n\n" +
            $"Steps up to {step} are frozen (already manufactured and worn) — " +
            $"speed changes now apply only from step {step + 1} on. Aligner numbering is preserved.",
            "OK", "Close", () => { }, () => { });
    }

    // Zmrazí kroky do `step` včetně: případně vloží mezicíl a uloží počty kroků movementů.
    void performFreezeCore(int step)
    {
        timelineController.setTimelineStep(step, false, true);

        foreach (var jt in new[] { ModelHandler.ModelJawType.UPPER, ModelHandler.ModelJawType.LOWER })
        {
            var jc = jawModelInitializer.getJCByJawType(jt);
            if (jc == null || !timelineController.isJawValidForMove(jc))
                continue;
            // Jaw type 0 is upper and reads the upper keystep list; any other type reads the lower
            // list.
            var kss = (int)jt == 0 ? timelineController.getUpperKeysteps() : timelineController.getLowerKeysteps();
            int maxKs = kss.Count > 0 ? kss[kss.Count - 1] : 0;
            if (step >= maxKs || kss.Contains(step)) continue;
            var mh = jawModelInitializer.getMHByJawType(jt);
            if (mh != null) { getStateManager()._createIntermediatePoint(mh.modelIndex); jc.refinementInsertedKeystep = true; }
        }
        timelineController.recreateTimelineByLengths(true);
        foreach (var jt in new[] { ModelHandler.ModelJawType.UPPER, ModelHandler.ModelJawType.LOWER })
        {
            var jc = jawModelInitializer.getJCByJawType(jt);
            if (jc == null || !timelineController.isJawValidForMove(jc)) continue;
            var kss = (int)jt == 0 ? timelineController.getUpperKeysteps() : timelineController.getLowerKeysteps();
            var counts = new List<int>();
            for (int i = 0; i < kss.Count; i++)
            {
                if (kss[i] > step) break;
                counts.Add(timelineController.getTimelineStepsRequiredForMovementIndex(i, jt));
            }
            jc.refinementStartStep = step;
            jc.refinementFrozenCounts = counts.Count > 0 ? counts : null;
            jc.refinementHasNewModel = false;
            jc.preRefinementManufactureFrom = jc.manufactureFromStep;
            jc.markManufactureFrom(step + 1);
            Debug.Log($"[refinement] Čelist {jc.jawIndex}: zmrazeno {counts.Count} movementů do kroku {step}.");
        }
    }

    // Odstranění refinementu: s novým modelem obnova ze zálohy,
    // jinak smazání vloženého mezicíle a zrušení zmrazení.
    public void removeRefinement(int step)
    {
        if (!TeldezoFeatureFlags.Refinement || !hasAnyRefinement()) return;
        CreditConfirmDialog.Show("Remove refinement",
            $"Remove the refinement at step {step}?\n\n" +
            $"Step counts before it will follow current speed settings again.",
            "Remove", "Cancel", () =>
        {
            Debug.Log($"[refinement] Remove potvrzen (krok {step}).");
            bool anyNewModel = jawModelInitializer.jawComposites.Any(jc => jc != null && jc.refinementHasNewModel);
            var wl = getStateManager().GetComponent<WorkspaceLoader>();
            string visPath = wl.getIosAppInfo()?.visFileUrl;
            if (anyNewModel && RefinementManager.HasBackup(visPath))
            {
                if (RefinementManager.RestoreBackup(visPath))
                {
                    wl.canSave = false; // do znovuotevření case se nesmí ukládat
                    CreditConfirmDialog.Show("Remove refinement",
                        "Original case restored from backup.\n\n" +
                        "Please CLOSE and REOPEN the case to finish — saving is disabled until then.",
                        "OK", "Close", () => { }, () => { });
                }
                return;
            }
            // The timeline is placed on the refinement step before deletion, so the intermediate
            // point at that step is the one removed.
            timelineController.setTimelineStep(step, false, true);
            foreach (var jc in jawModelInitializer.jawComposites)
            {
                if (jc == null || jc.refinementStartStep < 0 || !jc.refinementInsertedKeystep) continue;
                var mh = jawModelInitializer.getMHByJawType(jc.mh != null ? jc.mh.jawType : ModelHandler.ModelJawType.UPPER);
                if (mh != null) { getStateManager()._deleteIntermediatePoint(mh.modelIndex); Debug.Log($"[refinement] Čelist {jc.jawIndex}: vložený mezicíl na {step} smazán."); }
                jc.refinementInsertedKeystep = false;
            }
            foreach (var jc in jawModelInitializer.jawComposites)
            {
                if (jc == null || jc.refinementStartStep < 0) continue;
                jc.refinementStartStep = -1;
                jc.refinementFrozenCounts = null;
                jc.refinementHasNewModel = false;
                jc.manufactureFromStep = jc.preRefinementManufactureFrom;
                Debug.Log($"[refinement] Čelist {jc.jawIndex}: zmrazení uvolněno, vodoznak {jc.manufactureFromStep}.");
            }
            timelineController.recreateTimelineByLengths(true);
            getStateManager().GetComponent<WorkspaceLoader>().saveWorkspace();
            Debug.Log("[refinement] Remove dokončen — timeline přepočítána.");
        }, () => { });
    }

    // JC podle jawIndex (slot v jawComposites).
    public JawComposite getJawComposite(int jawIndex)
    {
        if (jawModelInitializer?.jawComposites == null) return null;
        if (jawIndex < 0 || jawIndex >= jawModelInitializer.jawComposites.Count) return null;
        return jawModelInitializer.jawComposites[jawIndex];
    }

    // Označí milling outlines čelisti jako zastaralé a přepozicuje je.
    void markMillingOutlinesDirty(JawComposite jc)
    {
        if (!TeldezoFeatureFlags.TrimLineRecalcActive) return;
        if (jc == null || jc.millingBaseGO == null) return;
        foreach (var mo in jc.millingBaseGO.GetComponentsInChildren<ModelPart.MillingOutline>(true))
        {
            mo.markDirty();
            mo.repositionOutline();
        }
    }

    // Přidá pontic do čelisti, obnoví milling outlines a seznam v panelu.
    public void addPontic(int jawIndex, int leftToothIndex, int rightToothIndex, int slot, int slotCount, int fdi, float rotationDeg)
    {
        var jc = getJawComposite(jawIndex);
        if (jc == null) return;
        jc.ponticSet.add(new PonticSet.Instance
        {
            fdi = fdi,
            leftToothIndex = leftToothIndex,
            rightToothIndex = rightToothIndex,
            slot = slot,
            slotCount = slotCount,
            rotationDeg = rotationDeg,
        });
        Debug.Log($"[pontic] Přidán {fdi} mezi zuby {leftToothIndex}–{rightToothIndex} (slot {slot + 1}/{slotCount}).");
        markMillingOutlinesDirty(jc);
        refreshPonticPanel();
    }

    /// <summary>
    /// A pontic is identified by its two neighbour teeth and its slot; nothing happens when no such
    /// pontic exists.
    /// </summary>
    public void removePontic(int jawIndex, int leftToothIndex, int rightToothIndex, int slot)
    {
        var jc = getJawComposite(jawIndex);
        if (jc == null) return;
        int idx = jc.ponticSet.indexOf(leftToothIndex, rightToothIndex, slot);
        if (idx < 0) return;
        jc.ponticSet.removeAt(idx);
        Debug.Log($"[pontic] Odebrán pontic mezi zuby {leftToothIndex}–{rightToothIndex} (slot {slot + 1}).");
        markMillingOutlinesDirty(jc);
        refreshPonticPanel();
    }

    public void refreshPonticPanel()
    {
        if (toothToolController != null) toothToolController.refreshPonticList();
    }

    // Vrací ToothModel pouze pokud jsou obě indexy v platných rozsazích.
    public ToothModel getToothModel(int jawIndex, int toothIndex)
    {
        if (jawModelInitializer == null || jawModelInitializer.jawComposites == null) return null;
        if (jawIndex < 0 || jawIndex >= jawModelInitializer.jawComposites.Count) return null;
        var jc = jawModelInitializer.jawComposites[jawIndex];
        if (jc == null || jc.teethModels == null) return null;
        if (toothIndex < 0 || toothIndex >= jc.teethModels.Count) return null;
        return jc.teethModels[toothIndex];
    }

    // Zub je odebraný od `step` dál; step = -1 → odebrání zrušeno.
    // Obnoví milling outline a překreslí aktuální krok.
    public void setToothRemovedAtStep(int jawIndex, int toothIndex, int step)
    {
        ToothModel tm = getToothModel(jawIndex, toothIndex);
        if (tm == null)
        {
            Debug.LogWarning($"[remove] Zub {jawIndex}/{toothIndex} nenalezen.");
            return;
        }
        tm.removedAtStep = step;
        Debug.Log($"[remove] Zub {jawIndex}/{toothIndex} removedAtStep = {step}");
        JawComposite jc = jawModelInitializer.jawComposites[jawIndex];
        if (jc != null)
        {
            jc.invalidateSkinWeights();
            jc.invalidateSocketRelax();
            if (TeldezoFeatureFlags.SocketCapRemesh)
            {
                var key = (jawIndex, toothIndex);
                if (step >= 0)
                {
                    // Každý odebraný zub má vlastní záplatu lůžka.
                    var capped = SocketCapRemesher.CapSocket(jc, toothIndex);
                    if (capped != null) socketCapBackups[key] = capped;
                }
                else if (socketCapBackups.TryGetValue(key, out var backup))
                {
                    SocketCapRemesher.RestoreInto(jc, backup);
                    socketCapBackups.Remove(key);
                }
            }
        }
        markMillingOutlinesDirty(jc);
        // Removal clears the selection so no highlight or gizmo stays on the removed tooth.
        if (step >= 0) deselectCurrentTeeth(); // odebraný zub nesmí držet highlight/gizmo
        var sm = getStateManager();
        if (sm != null && sm.jawVisibilityController != null) sm.jawVisibilityController.reapplyCurrentMode();
        if (timelineController != null)
            timelineController.setTimelineStep(timelineController.currentPlayingStep, false, false);
    }

    // Záloha meshe pro každý odebraný zub, klíč (jawIndex, toothIndex).
    readonly Dictionary<(int, int), DMesh3> socketCapBackups = new Dictionary<(int, int), DMesh3>();

    /// <summary>
    /// Throws on an empty selection; callers must check that a tooth is selected.
    /// </summary>
    public (int, int) getSelectedFirstToothIndexes()
    {
        return (selectedTeeth[0].Item1, selectedTeeth[0].Item2);
    }

    bool isAnyToothSelected()
    {
        return selectedTeeth.Count > 0;
    }

    bool isOneToothSelected()
    {
        return selectedTeeth.Count == 1;
    }

    /// <summary>
    /// Ignored while the stage is inactive. Locking tears down the gizmo, panel and selection.
    /// Unlocking with a selection hides attachment gizmos in attachments mode or destroys the gizmo
    /// otherwise. The panel's movement controls then follow the lock state.
    /// </summary>
    public void projectLockChangedTo(bool locked)
    {
        if (!isStageActive)
        {
            return;
        }

        if (locked)
        {
            jawModelInitializer.destroyGizmo();
            toothToolController.hideTeethToolPanel();
            deselectCurrentTeeth();
        }
        else
        {
            if (!isAnyToothSelected()) return;
            if (currentMode == AlignStageMode.ATTACHMENTS_MODE)
            {
                selectedTeeth.ForEach((selectedIndexes) => {
                    getSelectedTooth(selectedIndexes).hideAllAttachementsGizmos();
                });
            }
            else
            {
                jawModelInitializer.destroyGizmo(true);
            }
        }
        toothToolController.setMovementEnabled(!locked);
    }

    public void exportDateChanged(DateTime? dateTime)
    {
    }

    /// <summary>
    /// Clears the selection only when its jaw has the given jaw type.
    /// </summary>
    public void cancelSelection(ModelHandler.ModelJawType jawType)
    {
        if (isAnyToothSelected() && jawModelInitializer.modelHandlers[firstToothJawIndex].jawType == jawType)
        {
            deselectCurrentTeeth();
        }
    }

    public void decreaseCollisionSpace(int jawIndex, int toothIndex, int toothIndexSecond)
    {
        moveCollisionSpace(jawIndex, toothIndex, toothIndexSecond, -0.1f);
    }

    public void increaseCollisionSpace(int jawIndex, int toothIndex, int toothIndexSecond)
    {
        moveCollisionSpace(jawIndex, toothIndex, toothIndexSecond, 0.1f);
    }

    /// <summary>
    /// Opens or closes the gap between two teeth by 0.1 units per call. When the two outline names
    /// differ in their first character, each side gets half (0.05). A locked project shows the lock
    /// alert instead.
    /// </summary>
    public void moveCollisionSpace(int jawIndex, int toothIndex, int toothIndexSecond, float amount)
    {
        if (!EditorSeatGate.RequireEdit()) return;
        if (projectStatusRepository.isProjectLocked())
        {
            getStateManager().projectLockedAlert.gameObject.SetActive(true);
            return;
        }
        JawComposite jc = jawModelInitializer.jawComposites[jawIndex];
        string name = jc.toothOutlines[toothIndex].name;
        string nameSecond = jc.toothOutlines[toothIndexSecond].name;
        moveCollisionSpaceForToothChain(jawIndex, toothIndex, toothIndexSecond, name[0] == nameSecond[0] ? amount : amount / 2f);
    }

    /// <summary>
    /// Collects every tooth whose outline name starts with either tooth's first character. When the
    /// pair shares a first character, only teeth whose second digit is above the smaller of the
    /// pair's second digits move; otherwise every tooth in both groups moves. Example: names "23"
    /// and "24" move group-2 teeth with digit 4 or more. Names must start with two digits, or
    /// int.Parse throws.
    /// </summary>
    void moveCollisionSpaceForToothChain(int jawIndex, int toothIndex, int toothIndexSecond, float amountDistance)
    {
        JawComposite jc = jawModelInitializer.jawComposites[jawIndex];
        string name = jc.toothOutlines[toothIndex].name;
        string nameSecond = jc.toothOutlines[toothIndexSecond].name;
        int index = int.Parse(name.Substring(1, 1));
        int indexSecond = int.Parse(nameSecond.Substring(1, 1));
        List<(int, bool, Vector3)> teethToChange = new List<(int, bool, Vector3)>();

        for (int i = 0; i < jc.toothOutlines.Count; i++)
        {
            ToothOutline toothOutline = jc.toothOutlines[i];
            ToothModel tooth = jc.teethModels[i];

            int toothXIndex = int.Parse(toothOutline.name.Substring(0, 1));
            int toothIndex2 = int.Parse(toothOutline.name.Substring(1, 1));
            if (toothOutline.name[0] == name[0] || toothOutline.name[0] == nameSecond[0])
            {
                bool shouldMove = (toothIndex2 > Mathf.Min(index, indexSecond) || name[0] != nameSecond[0]);
                if (shouldMove)
                {
                    Vector3 point = tooth.boundModelGO.transform.localPosition;
                    // Direction is the unit step from the tooth toward x − 0.1 along the curve z =
                    // f(x) given by getTeethDirectionFunction.
                    Vector3 moveDirection = (new Vector3(point.x - 0.1f, 0, jc.getTeethDirectionFunction(point.x - 0.1f)) - new Vector3(point.x, 0, jc.getTeethDirectionFunction(point.x))).normalized;
                    teethToChange.Add((i, shouldIncreaseForCurrentTeeth(toothXIndex), moveDirection));
                }
            }
        }

        var indexes = new List<(int, int)>();
        var fromPositions = new List<Vector3>();
        var toPositions = new List<Vector3>();
        var fromRotations = new List<Quaternion>();
        var toRotations = new List<Quaternion>();
        for (int i = 0; i < teethToChange.Count; i++)
        {
            (int, bool, Vector3) teeth = teethToChange[i];
            ToothModel tooth = jc.teethModels[teeth.Item1];
            Vector3 fromPos = tooth.boundModelGO.transform.localPosition;
            Quaternion fromRot = tooth.boundModelGO.transform.localRotation;
            fromPositions.Add(fromPos);
            fromRotations.Add(fromRot);
            // The tooth moves amountDistance along its curve direction; the sign comes from the
            // summed x of its group.
            Vector3 toVector = fromPos + teeth.Item3 * amountDistance * (teeth.Item2 ? 1 : -1);
            Vector3 moveDirection = (new Vector3(toVector.x - 0.1f, 0, jc.getTeethDirectionFunction(toVector.x - 0.1f)) - new Vector3(toVector.x, 0, jc.getTeethDirectionFunction(toVector.x))).normalized;
            Debug.Log($"TI: {teeth.Item1} | Name: {jc.toothOutlines[teeth.Item1].name} | IV: {teeth.Item3} | NewPos: {toVector}");
            toPositions.Add(toVector);
            // The rotation is turned by the change between the old and new curve directions, so
            // the tooth keeps facing along the curve.
            toRotations.Add(fromRot * Quaternion.FromToRotation(teeth.Item3, moveDirection));
            indexes.Add((jawIndex, teeth.Item1));
        }

        recordMoveAndRotationMultipleTeeth(indexes, fromPositions, toPositions, fromRotations, toRotations);
    }

    /// <summary>
    /// Runs the same selection and motion as the collision-space move without applying it. Returns
    /// the predicted poses of the two given teeth, or their current poses when they would not move.
    /// The halving for different groups is applied to amount here.
    /// </summary>
    public (Vector3, Quaternion, Vector3, Quaternion) simulateMoveCollisionSpace(int jawIndex, int toothIndex, int toothIndexSecond, float amount)
    {
        JawComposite jc = jawModelInitializer.jawComposites[jawIndex];
        string name = jc.toothOutlines[toothIndex].name;
        string nameSecond = jc.toothOutlines[toothIndexSecond].name;
        amount = name[0] == nameSecond[0] ? amount : amount / 2f;
        int index = int.Parse(name.Substring(1, 1));
        int indexSecond = int.Parse(nameSecond.Substring(1, 1));
        List<(int, bool, Vector3)> teethToChange = new List<(int, bool, Vector3)>();

        for (int i = 0; i < jc.toothOutlines.Count; i++)
        {
            ToothOutline toothOutline = jc.toothOutlines[i];
            ToothModel tooth = jc.teethModels[i];

            int toothXIndex = int.Parse(toothOutline.name.Substring(0, 1));
            int toothIndex2 = int.Parse(toothOutline.name.Substring(1, 1));
            if (toothOutline.name[0] == name[0] || toothOutline.name[0] == nameSecond[0])
            {
                bool shouldMove = (toothIndex2 > Mathf.Min(index, indexSecond) || name[0] != nameSecond[0]);
                if (shouldMove)
                {
                    Vector3 point = tooth.boundModelGO.transform.localPosition;
                    Vector3 moveDirection = (new Vector3(point.x - 0.1f, 0, jc.getTeethDirectionFunction(point.x - 0.1f)) - new Vector3(point.x, 0, jc.getTeethDirectionFunction(point.x))).normalized;
                    teethToChange.Add((i, shouldIncreaseForCurrentTeeth(toothXIndex), moveDirection));
                }
            }
        }

        Vector3 fromPosition = jc.teethModels[toothIndex].boundModelGO.transform.localPosition;
        Quaternion fromRotation = jc.teethModels[toothIndex].boundModelGO.transform.localRotation;
        Vector3 fromPositionSecond = jc.teethModels[toothIndexSecond].boundModelGO.transform.localPosition;
        Quaternion fromRotationSecond = jc.teethModels[toothIndexSecond].boundModelGO.transform.localRotation;

        for (int i = 0; i < teethToChange.Count; i++)
        {
            (int, bool, Vector3) teeth = teethToChange[i];
            ToothModel tooth = jc.teethModels[teeth.Item1];
            Vector3 fromPos = tooth.boundModelGO.transform.localPosition;
            Quaternion fromRot = tooth.boundModelGO.transform.localRotation;
            Vector3 toVector = fromPos + teeth.Item3 * amount * (teeth.Item2 ? 1 : -1);
            Vector3 moveDirection = (new Vector3(toVector.x - 0.1f, 0, jc.getTeethDirectionFunction(toVector.x - 0.1f)) - new Vector3(toVector.x, 0, jc.getTeethDirectionFunction(toVector.x))).normalized;
            Quaternion toRotation = fromRot * Quaternion.FromToRotation(teeth.Item3, moveDirection);

            if (teeth.Item1 == toothIndex)
            {
                fromPosition = toVector;
                fromRotation = toRotation;
            }
            else if (teeth.Item1 == toothIndexSecond)
            {
                fromPositionSecond = toVector;
                fromRotationSecond = toRotation;
            }
        }

        return (fromPosition, fromRotation, fromPositionSecond, fromRotationSecond);
    }

    /// <summary>
    /// Sums the outline centre x of every tooth, across all jaws, whose name starts with the given
    /// digit. Returns true when the sum, and so the mean, is negative.
    /// </summary>
    bool shouldIncreaseForCurrentTeeth(int teethQuarterName)
    {
        float averageX = 0;

        foreach (JawComposite jc in jawModelInitializer.jawComposites)
        {
            jc.toothOutlines.ForEach(toothOutline =>
            {
                int toothXIndex = int.Parse(toothOutline.name.Substring(0, 1));
                if (toothXIndex == teethQuarterName)
                {
                    averageX += toothOutline.centerPoint.x;
                }
            });
        }
        Debug.Log($"{teethQuarterName} AverageX: " + averageX);
        return averageX < 0;
    }

    /// <summary>
    /// Only separated jaws are recalculated. Inactive outline objects are skipped, since
    /// GetComponentsInChildren excludes them by default.
    /// </summary>
    public void recalculateMillingOutline()
    {
        foreach (JawComposite jc in jawModelInitializer.jawComposites)
        {
            foreach (MillingOutline mo in jc.millingBaseGO.GetComponentsInChildren<MillingOutline>())
            {
                if (jc.isSeparated) mo.recalculate(jc.millingDistance, jc.millingContours);
            }
        }
    }

    /// <summary>
    /// Sets the value on every jaw without recalculating; recalculateMillingOutline must be called
    /// for the outlines to change.
    /// </summary>
    public void setMillingDistance(float distance)
    {
        foreach (JawComposite jc in jawModelInitializer.jawComposites)
        {
            jc.millingDistance = distance;
        }
    }

    public void setMillingContours(float distance)
    {
        foreach (JawComposite jc in jawModelInitializer.jawComposites)
        {
            jc.millingContours = distance;
        }
    }

    /// <summary>
    /// Drops compare models on every handler, disables and releases the compare button, and reopens
    /// the import dialog.
    /// </summary>
    public void resetCompareModels()
    {
        jawModelInitializer.modelHandlers.ForEach((mh) => { 
            mh.resetCompareModel();
            mh.compareObjectGO.GetComponent<CompareModelController>().hideGizmo();
        });
        visibilityController.setEnableCompareButton(false);
        visibilityController.setCompareButtonState(false);
        compareModelImportController.open();
    }

    public void loadCompareModels()
    {
        // Při aktivním refinementu se sken do compare slotu nenačítá.
        if (compareModelImportController.consumeRefinementIfActive()) return;
        string upperJawUrl = compareModelImportController.upperJawUrl;
        string lowerJawUrl = compareModelImportController.lowerJawUrl;
        ModelHandler upperMH = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER);
        // A compare model is loaded only for a jaw with a non-empty path and an existing handler.
        if (!string.IsNullOrEmpty(upperJawUrl) && upperMH != null) upperMH.loadCompareModel(upperJawUrl);
        ModelHandler lowerMH = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER);
        if (!string.IsNullOrEmpty(lowerJawUrl) && lowerMH != null) lowerMH.loadCompareModel(lowerJawUrl);
        jawModelInitializer.modelHandlers.ForEach((mh) =>
        {
            if (mh.compareObjectLoaded)
            {
                mh.compareObjectGO.GetComponent<CompareModelController>().showGizmo();
            }
        });
        compareModelImportController.close();
        visibilityController.setEnableCompareButton(true);
        visibilityController.setCompareButtonState(true);
    }

    bool areCompareModelsLoaded()
    {
        return jawModelInitializer.modelHandlers.Any((mh) => mh.compareObjectLoaded);
    }

    // Arch curve
    public void toggleArchCurveMode()
    {
        // The seat gate is checked only when entering arch mode; leaving it back to move mode is
        // always allowed.
        if (currentMode != AlignStageMode.ARCH_CURVE_MODE && !EditorSeatGate.RequireEdit()) return;
        if (currentMode == AlignStageMode.ARCH_CURVE_MODE)
        {
            switchToMode(AlignStageMode.MOVE_MODE);
        }
        else
        {
            switchToMode(AlignStageMode.ARCH_CURVE_MODE);
        }
    }

    /// <summary>
    /// Clears the selection and gizmo, shows the panel in arch mode and activates an editor for
    /// each jaw that exists. Each editor is created once under jawModelInitializer and reused
    /// later.
    /// </summary>
    void doSwitchToArchCurveMode()
    {
        deselectCurrentTeeth();
        jawModelInitializer.destroyGizmo();

        if (toothToolController != null)
            toothToolController.showForArchMode();

        currentMode = AlignStageMode.ARCH_CURVE_MODE;

        var upper = jawModelInitializer.getJCByJawType(ModelHandler.ModelJawType.UPPER);
        var lower = jawModelInitializer.getJCByJawType(ModelHandler.ModelJawType.LOWER);

        if (upper != null)
        {
            if (upperArchCurveEditor == null)
            {
                var go = new GameObject("UpperArchCurveEditor");
                go.transform.SetParent(jawModelInitializer.transform, false);
                upperArchCurveEditor = go.AddComponent<ArchCurveEditor>();
                upperArchCurveEditor.Init(upper, this);
            }
            upperArchCurveEditor.Activate();
        }

        if (lower != null)
        {
            if (lowerArchCurveEditor == null)
            {
                var go = new GameObject("LowerArchCurveEditor");
                go.transform.SetParent(jawModelInitializer.transform, false);
                lowerArchCurveEditor = go.AddComponent<ArchCurveEditor>();
                lowerArchCurveEditor.Init(lower, this);
            }
            lowerArchCurveEditor.Activate();
        }
    }

    /// <summary>
    /// Editors are only deactivated, not destroyed, so the next entry reuses them.
    /// </summary>
    void releaseArchCurveMode()
    {
        if (upperArchCurveEditor != null) upperArchCurveEditor.Deactivate();
        if (lowerArchCurveEditor != null) lowerArchCurveEditor.Deactivate();
    }
}
