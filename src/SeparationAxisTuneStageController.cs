/*
 * Drives the stage where the user tunes each tooth's rotation axis on one jaw, picked by
 * targetJawModelIndex. Clicks, arrow navigation and gizmo drags pass through the StateManager,
 * which calls back into selectTooth and rotateAxis. The gizmo is a rotation-only copy of a prefab,
 * with its translation handles removed. Teeth building goes through a shared TeethBuilder. Update
 * polls that builder's failure flag and shows a dialog from the main thread. A jaw-mesh snapshot
 * taken in setupTeethBuilder lets recoverFromFailedBuild restore the mesh and send the user back
 * to outline editing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using g3;
using ICSharpCode.SharpZipLib.Zip;
using Lean.Touch;
using UnityEngine;
using UnityEngine.Events;
using static DD2.Helpers.DsaMathHelpers;

public class SeparationAxisTuneStageController : _StageController
{
    public override string stageName => "SeparationAxisTune";

    /// <summary>
    /// -1 means no jaw has been assigned yet. The value is saved and loaded through the workspace
    /// stream.
    /// </summary>
    [HideInInspector]
    public int targetJawModelIndex = -1;

    /// <summary>
    /// -1 means no tooth is selected. In that case selectTooth shows the general panel and the
    /// finish button instead of the tooth panel.
    /// </summary>
    [HideInInspector]
    public int selectedToothIndex = -1;
    
    public GameObject progressBarGO;
    public SegmentationFailedOnToothDialogHandler segmentationFailedOnToothDialogHandler;
    
    public GameObject generalInfoPanelGO;
    public GameObject finishSetupButtonGO;

    public GameObject selectedToothInfoPanelGO;
    public TMPro.TextMeshProUGUI toothNameLabelGO;

    public JawModelInitializer jawModelInitializer;

    private JawComposite jawComposite;
    private ModelHandler mh;

    /// <summary>
    /// World rotation of the selected tooth's axis, captured when a gizmo handle is selected. It is
    /// sent with the end rotation on deselect so the StateManager gets both sides of the change.
    /// </summary>
    private Quaternion rotateBeginQuaternion = Quaternion.identity;

    private TeethBuilder teethBuilder = new TeethBuilder();

    // Snapshot of the jaw mesh captured right before teeth are built. Used to
    // restore the stage into an editable state when teeth construction fails
    // midway (the partially-built teeth mutate the jaw mesh via
    // cut-and-swap-back, so plain re-entry would operate on a damaged mesh).
    private SMesh preBuildSMesh;

    private System.Threading.Thread calculateGraphThread;
    private bool isGraphBuildDone;
    private UnityAction graphBuildDoneCallback;

    /// <summary>
    /// Set for the whole body of recoverFromFailedBuild and cleared in its finally block, so an
    /// exception still releases the guard.
    /// </summary>
    private bool isRecovering;

    // Called from the segmentation-failed dialog. Guarded against re-entrant
    // calls while the mesh restore is still running.
    public async void recoverFromFailedBuild()
    {
        // The method is async void and awaits twice, so a second dialog click can arrive while the
        // first call is still restoring the mesh.
        if (isRecovering)
        {
            Debug.LogWarning("[RECOVER] re-entrant recoverFromFailedBuild blocked");
            return;
        }

        isRecovering = true;
        try
        {
            Debug.Log("[RECOVER] recoverFromFailedBuild START");
            StateManager sm = getStateManager();
            // Built teeth are destroyed before the mesh is reloaded. The reload then replaces the
            // damaged mesh instead of having teeth objects left on top of it.
            destroyBuiltTeeth();
            if (preBuildSMesh != null)
            {
                await reloadModelFromSMesh(preBuildSMesh);
                await calculateModelGraphWithCallback();
                // The snapshot is cleared only after both awaits finish. If preBuildSMesh is null,
                // the mesh step is skipped and only the history rollback and stage swap run.
                preBuildSMesh = null;
            }

            // Revert the two stage-side actions that the user's click caused.
            // 1) _segmentAxisSetupSelectTooth(index) pushed a "select tooth" UO.
            // 2) _segmentAxisSetupBuildingTeeth() pushed a "build" UO.
            // Snap historyPointer back by 1 and trim the now-unreachable redo
            // tail so the user can re-pick a different tooth without seeing
            // a stale #2 build action sitting in the redo stack.
            if (sm.historyPointer >= 0)
            {
                sm.historyPointer--;
                sm.trimRedoActions();
            }

            // Swap stages in place: close the tune stage, then bring up the
            // separation-tooth-outline stage with the same jaw model index so
            // the user lands back on the editable outline.
            endStage();
            sm.separationToothOutlineStageController.targetJawModelIndex = targetJawModelIndex;
            sm.separationToothOutlineStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE);
            Debug.Log("[RECOVER] recoverFromFailedBuild DONE → back to outline editing");
        }
        finally
        {
            isRecovering = false;
        }
    }

    /// <summary>
    /// Looked up again on every access, so it follows any change to targetJawModelIndex.
    /// </summary>
    private GameObject activeJawModel => jawModelInitializer.getJawGameObjectByIndex(targetJawModelIndex);

    /// <summary>
    /// The base class passes this to jawVisibilityController.refreshAvailableModes right after
    /// onBeginStage.
    /// </summary>
    protected override bool isJawSwitchingOnlyVisual
    {
        get { return true; }
    }

    protected override void onBeginStage()
    {
        // Must run first so that jawComposite points at the target jaw before axisGroupGO and the
        // visualizers are touched.
        refreshStructures();

        // The base beginStage has already applied the stage's starting scheme before calling this
        // method, so this DUO_GUM_TOOTH call overrides it for the target jaw.
        activeJawModel.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.DUO_GUM_TOOTH);

        activeJawModel.SetActive(true);
        jawComposite.axisGroupGO.SetActive(true);
        setAllSurfaceAxisVisualizersVisible(true);

        jawModelInitializer.onToothClicked.AddListener(_onToothClicked);
    }

    protected override void onEndStage()
    {
        // Any gizmo left from a selection is destroyed here, so re-entering the stage starts
        // without a stale gizmo.
        if (axisGizmoGO != null)
        {
            Destroy(axisGizmoGO);
            axisGizmoGO = null;
        }

        jawComposite.axisGroupGO.SetActive(false);
        setAllSurfaceAxisVisualizersVisible(false);

        jawModelInitializer.onToothClicked.RemoveListener(_onToothClicked);
    }

    private void setAllSurfaceAxisVisualizersVisible(bool visible)
    {
        if (jawComposite == null)
        {
            return;
        }

        // Teeth without a ToothSurfaceAxisVisualizer are skipped.
        foreach (var tooth in jawComposite.teethModels)
        {
            var viz = tooth.boundModelGO.GetComponent<ToothSurfaceAxisVisualizer>();
            if (viz != null)
            {
                viz.setVisible(visible);
            }
        }
    }

    /// <summary>
    /// jawIndex and hitInfo are ignored. The tooth is assumed to belong to the target jaw, and
    /// selection goes through the StateManager instead of calling selectTooth directly.
    /// </summary>
    private void _onToothClicked(int jawIndex, int toothIndex, RayHitInfo hitInfo)
    {
        var st = getStateManager();
        st._segmentAxisSetupSelectTooth(toothIndex);
    }

    private void Update()
    {
        // failedToothIndex is read here in Update, so the dialog is opened on Unity's main thread.
        // It is reset to -1 right away so each failure opens the dialog only once.
        if (teethBuilder.failedToothIndex >= 0)
        {
            showSegmentationFailedOnToothDialog(teethBuilder.failedToothIndex);
            teethBuilder.failedToothIndex = -1;
        }

        // The flag and the callback are both cleared before the next frame, so the callback runs
        // at most once for each time the flag is set.
        if (isGraphBuildDone)
        {
            isGraphBuildDone = false;
            graphBuildDoneCallback?.Invoke();
            graphBuildDoneCallback = null;
            progressBarGO.SetActive(false);
        }
    }

    private void showSegmentationFailedOnToothDialog(int failedToothIndex)
    {
        Debug.Log("[FAILDIALOG] setToothName start (name=" + jawComposite.toothOutlines[failedToothIndex].name + ")");
        // The failed index refers to toothOutlines, and that outline's name is what the dialog
        // shows.
        segmentationFailedOnToothDialogHandler.setToothName(jawComposite.toothOutlines[failedToothIndex].name);
        Debug.Log("[FAILDIALOG] SetActive(true) start");
        segmentationFailedOnToothDialogHandler.gameObject.SetActive(true);
        Debug.Log("[FAILDIALOG] dialog SetActive done");
    }

    public override void saveDataToStream(VisFileWriter vfw)
    {
        // Stored under the key "SeparationAxisTune/TargetJawModelIndex" by way of getVisDataName.
        // The selected tooth is not saved.
        vfw.write(targetJawModelIndex, getVisDataName("TargetJawModelIndex"));
    }

    public override void loadDataFromStream(VisFileReader vfr)
    {
        targetJawModelIndex = vfr.readInt(getVisDataName("TargetJawModelIndex"));
    }

    /// <summary>
    /// Wraps around. With 5 teeth, index 4 goes to 0, and from -1 the next tooth is 0.
    /// </summary>
    public void nextToothIndex()
    {
        setToothIndex(selectedToothIndex + 1);
    }

    /// <summary>
    /// Wraps around. With 5 teeth, index 0 goes to 4. From -1, cIndex(-2, 5) = (-2 + 5) % 5 = 3.
    /// </summary>
    public void previousToothIndex()
    {
        setToothIndex(selectedToothIndex - 1);
    }

    private void setToothIndex(int index)
    {
        // Always lands in 0..count-1 for a positive count, so navigation never clears the
        // selection.
        int newIndex = cIndex(index, jawComposite.teethModels.Count);
        selectedToothIndex = newIndex;
        
        selectTooth(newIndex);
    }

    private GameObject axisGizmoGO;

    public void selectTooth(int index)
    {
        Debug.Log("Selected INDEX: " + index);
        //Destroy Previous Gizmo

        if (axisGizmoGO != null)
        {
            Destroy(axisGizmoGO);
            axisGizmoGO = null;
        }
        
        // The handlers on every tooth are turned off before the new tooth is handled, so only the
        // selected tooth can have active handlers.
        for (int i = 0; i < jawComposite.toothOutlines.Count; i++)
        {
            jawComposite.teethModels[i].axisVisualGO.GetComponent<ToothAxisHandler>().setHandlersInactive();
        }

        // Any index outside the teeth list, including -1, gets no gizmo. Only the panel update
        // below runs for it.
        if (index >= 0 && index < jawComposite.teethModels.Count)
        {
            var toothModelGO = jawComposite.teethModels[index].axisVisualGO;
            if (!TeldezoFeatureFlags.AxisTuneHideSmallHandle)
            {
                toothModelGO.GetComponent<ToothAxisHandler>().setHandlersActive();
            }
            
            //Create gizmo
            axisGizmoGO = Instantiate(jawModelInitializer.toothGizmoPrefab, toothModelGO.transform);
            axisGizmoGO.transform.localRotation = Quaternion.identity;
            axisGizmoGO.transform.localPosition = Vector3.zero;

            var toothGizmoController = axisGizmoGO.GetComponent<ToothGizmoController>();
            var toothKeyboardController = axisGizmoGO.GetComponent<ToothKeyboardController>();

            if (toothKeyboardController)
            {
                var toothRotationHelper = toothModelGO.GetComponent<ToothRotateHelper>();
                
                toothKeyboardController.setTargetToChildren(getStateManager().GetComponent<KeyboardInputHandler>(),
                    new List<GameObject>(){toothModelGO}, 
                    new List<(int, int)>(){(targetJawModelIndex, index)},
                    toothGizmoController,
                    toothRotationHelper,
                    null,
                    JawType.upper);

                toothKeyboardController.rotationEnabled = true;
                // The keyboard controller may rotate the tooth but not move it, matching the gizmo
                // setup below.
                toothKeyboardController.translationEnabled = false;
            }

            if (toothGizmoController)
            {
                toothGizmoController.isRotationEnabled = true;
                toothGizmoController.setTargetToChildren(new List<GameObject>(){toothModelGO});

                // The arrows and planes are the gizmo's translation handles. Stripping all six
                // leaves only rotation handles visible and clickable.
                stripTranslationHandle(toothGizmoController.XArrow);
                stripTranslationHandle(toothGizmoController.YArrow);
                stripTranslationHandle(toothGizmoController.ZArrow);
                stripTranslationHandle(toothGizmoController.XPlane);
                stripTranslationHandle(toothGizmoController.YPlane);
                stripTranslationHandle(toothGizmoController.ZPlane);
            }

            var selectables = axisGizmoGO.GetComponentsInChildren<LeanSelectable>();
            foreach (var leanSelectable in selectables)
            {
                // Captured as a local copy so that each lambda keeps the index this gizmo was
                // built for.
                int innerToothIndex = index;
                // Listeners are cleared first so the prefab's own handlers do not stay attached
                // and each handle fires only this pair.
                leanSelectable.OnSelect.RemoveAllListeners();
                leanSelectable.OnSelect.AddListener((lf) =>
                {
                    rotateBeginQuaternion = jawComposite.teethModels[innerToothIndex].axisVisualGO.transform.rotation;
                });
                leanSelectable.OnDeselect.RemoveAllListeners();
                leanSelectable.OnDeselect.AddListener(() =>
                {
                    var st = getStateManager();
                    // The rotation captured on select and the current rotation are both passed, so
                    // the StateManager gets the start and end of the drag as one action.
                    st._segmentAxisSetupRotate(innerToothIndex, rotateBeginQuaternion, jawComposite.teethModels[innerToothIndex].axisVisualGO.transform.rotation);
                });
            }
        }

        // This is set again after setToothIndex already set it, so a direct call from the
        // StateManager also updates the field.
        selectedToothIndex = index;

        // All highlights are cleared before any new one is added, so at most the selected tooth
        // stays highlighted.
        jawComposite.cancelHighlightAllTeeth();
        
        if (index < 0)
        {
            generalInfoPanelGO.SetActive(true);
            finishSetupButtonGO.SetActive(true);
            selectedToothInfoPanelGO.SetActive(false);
        }
        else
        {
            generalInfoPanelGO.SetActive(false);
            finishSetupButtonGO.SetActive(false);
            selectedToothInfoPanelGO.SetActive(true);
            toothNameLabelGO.text = jawComposite.toothOutlines[index].name;
            jawComposite.highlightTooth(index);
        }
    }

    public void rotateAxis(int toothIndex, Quaternion rotation)
    {
        // Sets the world rotation directly. updateAxisVectors must follow, or the tooth's stored
        // axis vectors would no longer match its transform.
        jawComposite.teethModels[toothIndex].axisVisualGO.transform.rotation = rotation;
        jawComposite.teethModels[toothIndex].updateAxisVectors();
    }

    private void stripTranslationHandle(GameObject handleGO)
    {
        if (handleGO == null)
        {
            return;
        }

        // The true argument includes inactive children. Unity's Destroy takes effect at the end of
        // the frame, so the handle's objects stay in the hierarchy but lose their look, hit
        // testing and drag behaviour.
        foreach (var recolorer in handleGO.GetComponentsInChildren<LeanDragSelectedRecolorer>(true))
        {
            Destroy(recolorer);
        }

        foreach (var renderer in handleGO.GetComponentsInChildren<Renderer>(true))
        {
            Destroy(renderer);
        }

        foreach (var collider in handleGO.GetComponentsInChildren<Collider>(true))
        {
            Destroy(collider);
        }

        foreach (var drag in handleGO.GetComponentsInChildren<LeanDragTranslateAlongAxis>(true))
        {
            Destroy(drag);
        }

        foreach (var drag in handleGO.GetComponentsInChildren<LeanDragTranslateAlongPlane>(true))
        {
            Destroy(drag);
        }

        foreach (var selectable in handleGO.GetComponentsInChildren<LeanSelectable>(true))
        {
            Destroy(selectable);
        }
    }

    /// <summary>
    /// Positive modulo. For example, cIndex(-1, 5) = (-1 % 5 + 5) % 5 = 4 and cIndex(5, 5) = 0.
    /// C#'s % alone would return -1 for the first case.
    /// </summary>
    private int cIndex(int i, int count)
    {
        return (i % count + count) % count;
    }

    public SMesh getModelSMesh()
    {
        // Refreshing first makes mh match the current target jaw before the copy is taken.
        refreshStructures();
        return new SMesh(mh.dMesh);
    }

    public async Task reloadModelFromSMesh(SMesh sMesh)
    {
        // These locals are read from activeJawModel and shadow the mh field, so the reload works
        // on the target jaw even if refreshStructures has not run.
        var mh = activeJawModel.GetComponent<ModelHandler>();
        var jc = activeJawModel.GetComponent<JawComposite>();
    
        progressBarGO.SetActive(true);
        
        // The mesh conversion, the rebuild and the outline rereferencing run on a thread-pool
        // thread. updateMeshFromDmesh runs after the await, which Unity's synchronization context
        // resumes on the main thread, where Unity mesh APIs must be called.
        await Task.Run(() =>
        {
            mh.dMesh = sMesh.toDMesh3();
            mh.rebuildFoundationObjectsFromDmesh(true);
            jc.rereferenceOutlines();

            mh.readyToUpdateMesh = true;
        });
        
        mh.updateMeshFromDmesh();
    }

    private void refreshStructures()
    {
        jawComposite = activeJawModel.GetComponent<JawComposite>();
        mh = jawComposite.GetComponent<ModelHandler>();
    }

    public async Task calculateModelGraphWithCallback()
    {
        refreshStructures();

        var stateManager = getStateManager();
        stateManager.loaderGO.SetActive(true);
        
        await Task.Run(() =>
        {
            // Rebuilds only when no graph exists yet. An already-built graph is kept and the task
            // does nothing.
            if (mh.modelGraph == null)
            {
                if (!mh.dMesh.IsCompact)
                {
                    // g3's DMesh3 copy constructor is given compact=true, which removes index gaps
                    // from deleted elements while keeping normals, colors and UVs, before the
                    // rebuild runs.
                    mh.dMesh = new DMesh3(mh.dMesh, true, true, true, true);
                }
                mh.rebuildFoundationObjectsFromDmesh(true);
            }
        });
        
        progressBarGO.SetActive(false);
        stateManager.loaderGO.SetActive(false);
    }


    /// <summary>
    /// Uses whatever jaw and progress bar the builder got in its last setup call, from
    /// setupTeethBuilder or destroyBuiltTeeth.
    /// </summary>
    public void buildAllTeeth(UnityAction<bool> callback)
    {
        teethBuilder.buildAllTeeth(callback);
    }
    
    
    public void destroyBuiltTeeth()
    {
        // setup runs before every destroy so the builder acts on the current target jaw, even if
        // that jaw changed since the last build.
        teethBuilder.setup(activeJawModel, progressBarGO);
        teethBuilder.destroyBuiltTeeth();
    }

    public void setupTeethBuilder()
    {
        teethBuilder.setup(activeJawModel, progressBarGO);
        // refreshStructures must come before the snapshot so that mh is the target jaw's handler.
        refreshStructures();
        // Snapshot the pre-build mesh so recoverFromFailedBuild can restore it.
        preBuildSMesh = new SMesh(mh.dMesh);
    }
}
