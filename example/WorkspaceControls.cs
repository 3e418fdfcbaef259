// The start's workspace controls that Unity's scene data wires to the app's methods (its persistent listeners): where the code
// names no button, a button named after the method it calls, in the panel that shows it (a stage's own UI object while the
// stage runs, the top bar, the case name panel, the view buttons).
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using static Example.Scenes;

namespace Example
{
    public static class WorkspaceControls
    {
        // Before the wiring: the top bar with the two mode buttons (which the model idle stage's field names) and the case's category button.
        // The mode buttons (the ways into editing) show only while the licence is met; the bar starts beside the camera's left margin.
        public static void Build(GameObject canvas)
        {
            var top = Child(canvas, "topPanel", typeof(RectTransform), typeof(TopPanelHandler), typeof(RectTransformStretchedModifiedOnLicense)).GetComponent<TopPanelHandler>();
            var stretched = top.GetComponent<RectTransformStretchedModifiedOnLicense>();
            (stretched.setLeft, stretched.left, stretched.leftOnUnmet) = (true, 16, 100);
            top.modelModeButton = Child(top.gameObject, "modelModeButton", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(Lean.Gui.LeanButton), typeof(UIAppModeButton), typeof(VisibilityBasedOnLicense)).GetComponent<UIAppModeButton>();
            top.alignerModeButton = Child(top.gameObject, "alignerModeButton", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(Lean.Gui.LeanButton), typeof(UIAppModeButton), typeof(VisibilityBasedOnLicense)).GetComponent<UIAppModeButton>();
            Child(canvas.transform.Find("nameAndLockPanel").gameObject, "viewerStatusChanger", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button), typeof(ViewerStatusChanger));
        }

        // After the wiring: the listeners; every stage's UI object starts hidden (a stage shows it while it runs).
        public static void Finish(GameObject ws, GameObject canvas)
        {
            var sm = ws.GetComponent<StateManager>();
            var top = canvas.GetComponentInChildren<TopPanelHandler>();
            Listen(top.modelModeButton.gameObject, sm._switchToModelMode);
            Listen(top.alignerModeButton.gameObject, sm._switchToAlignerMode);
            var exiter = ws.GetComponent<ApplicationExiter>();
            Tap(top.gameObject, "exitApp", exiter.exitApp);
            Tap(top.gameObject, "exitAppDontSave", exiter.exitAppDontSave);
            Tap(top.gameObject, "showPanel", ws.GetComponent<WorkspaceLoader>().settingsPanelController.showPanel);
            Tap(canvas.transform.Find("viewButtons").gameObject, "resetView", GameObject.Find("/CameraCenter").GetComponent<CameraController>().resetView);
            // Each stage marks its mode's button: model mode's stages the model button, the segmentation and planning stages the aligner
            // button, the read-only viewer none.
            foreach (StateManager.ActiveStage stage in Enum.GetValues(typeof(StateManager.ActiveStage)))
                if (!stage.ToString().StartsWith("_OBSOLETE"))
                    sm.getStage(stage).assignedAppModeButton = stage == StateManager.ActiveStage.UNIVERSAL_VIEWER ? null : stage == StateManager.ActiveStage.MODEL_IDLE
                        || (stage >= StateManager.ActiveStage.OCCLUSAL_PLANE_SET_ORIENT && stage <= StateManager.ActiveStage.TRIM) ? top.modelModeButton : top.alignerModeButton;
            // The alert shown when an edit is refused on a locked case: hidden, with its text; OK hides it.
            var locked = sm.projectLockedAlert;
            (locked.titleText.text, locked.subtitleText.text) = ("Case locked", "This case is locked and can't be edited.");
            Tap(locked.gameObject, "okTapped", locked.okTapped);
            locked.gameObject.SetActive(false);

            var notes = canvas.GetComponentInChildren<PatientDescriptionPanelController>(true);
            Tap(canvas.transform.Find("nameAndLockPanel").gameObject, "showPanel", notes.showPanel);
            foreach (var format in new UnityAction[] { notes.insertBold, notes.insertItalic, notes.insertBullet, notes.clearFormatting })
                Tap(notes.gameObject, format.Method.Name, format);

            var idle = sm.idleModelStageController.uiStageGameObject;
            Tap(idle, "__measureDistance", sm.__measureDistance);
            Tap(idle, "_modelIdleBeginTrim", sm._modelIdleBeginTrim);
            Tap(idle, "_clickOnAddBaseEditButton", Call(sm, "_clickOnAddBaseEditButton"));
            Tap(sm.distanceMeasurementStageController.uiStageGameObject, "__endMeasureDistance", sm.__endMeasureDistance);
            Listen(sm.occlusalPlaneOrientStageController.applyButton.gameObject, sm._addBaseApplyOcclusalPlaneBeginTrim);
            Listen(sm.segmentOcclusalPlaneStageController.applyButton.gameObject, sm._segmentApplyOcclusalPlaneBeginTrim);
            Tap(sm.occlusalPlaneAddBaseStageController.uiStageGameObject, "_applyAddBaseInOcclusalPlane", sm._applyAddBaseInOcclusalPlane);
            // The three trim stages: the tool buttons, each cut in its tool's panel, the done button; the camera tool keeps the tool it leaves.
            foreach (var (trim, prefix) in new (TrimGeneralStageController, string)[] { (sm.trimStageController, "_trim"),
                (sm.addBaseTrimStageController, "_addBaseTrim"), (sm.segmentationTrimStageController, "_segmentationTrim") })
            {
                Tap(trim.uiStageGameObject, prefix + "SetModePlaneCut", Call(sm, prefix + "SetModePlaneCut"));
                Tap(trim.uiStageGameObject, prefix + "SetModeFreeHandCut", Call(sm, prefix + "SetModeFreeHandCut"));
                var cameraMove = sm.GetType().GetMethod(prefix + "SetModeCameraMove");
                Tap(trim.uiStageGameObject, cameraMove.Name, () => cameraMove.Invoke(sm, new object[] { trim.mode }));
                Tap(trim.panelPlaneCut, prefix + "DoPlaneCut", Call(sm, prefix + "DoPlaneCut"));
                Tap(trim.panelDrawCut, prefix + "DoFreeHandCut", Call(sm, prefix + "DoFreeHandCut"));
                Listen(trim.doneButton.gameObject, Call(sm, prefix + "End"));
            }
            // The read-only viewer's way out.
            var viewer = sm.universalViewerStageController.uiStageGameObject;
            Tap(viewer, "goToViewerHomepageOrExit", exiter.goToViewerHomepageOrExit);
            Tap(viewer, "exitTemporaryViewer", Child(viewer, "viewerPanel", typeof(RectTransform), typeof(ViewerPanelHandler)).GetComponent<ViewerPanelHandler>().exitTemporaryViewer);

            Segmentation(sm);

            // The jaw's base height handle is grabbed by its collider; it shows while a base is added (ModelHandler.showGizmos).
            var heightSetter = ws.GetComponent<JawModelInitializer>().templateObject.GetComponent<JawBase>().jawHeightSetterGO;
            heightSetter.AddComponent<BoxCollider>().size = new Vector3(4, 4, 4);
            heightSetter.SetActive(false);
            foreach (var stage in ws.GetComponentsInChildren<_StageController>(true))
            {
                stage.uiStageGameObject.SetActive(false);
                stage.uiAppModeStageButtonsGameObject.SetActive(false);
            }
        }

        // The segmentation stages' controls: aligner idle's seed placement, jaw selection's begin button, the seed stage's remove
        // (its reset button), tooth steps, auto-detect and done (outlining), the outlines' finish, the selected outline's tools, steps
        // and apply, the axes' steps, the selected tooth's deselect (index -1) and the finish button, the base's apply. An outline's
        // control point is grabbed by its collider; the failed-tooth dialog starts hidden and closes by its button.
        static void Segmentation(StateManager sm)
        {
            Tap(sm.idleAlignerStageController.uiStageGameObject, "_segmentBeginControlPoints", sm._segmentBeginControlPoints);
            Listen(sm.separationIdleStageController.separationBeginButtonGO, Call(sm, "_processSelectedModel"));
            var seeds = sm.separationToothPointsSelectionStageController;
            Listen(seeds.resetButton, sm._segmentControlPointsRemoveTooth);
            Listen(seeds.doneButtonGO, sm._beginOutlining);
            foreach (var action in new UnityAction[] { sm._segmentControlPointsRequestNextTooth, sm._segmentControlPointsRequestPreviousTooth, seeds.autoDetectTeeth })
                Tap(seeds.uiStageGameObject, action.Method.Name, action);
            Tap(sm.separationToothOutlineStageController.uiStageGameObject, "_segmentOutlineFinish", sm._segmentOutlineFinish);
            var outline = sm.separationToothOutlineSelectedStageController;
            foreach (var action in new UnityAction[] { outline.switchToDragTool, outline.switchToDrawTool, outline.centerCameraToActiveOutlinePack,
                sm._segmentSelectedOutlineRequestNextTooth, sm._segmentSelectedOutlineRequestPreviousTooth, sm._applyOutlineEdit })
                Tap(outline.uiStageGameObject, action.Method.Name, action);
            outline.outlineControlPointTemplateGO.AddComponent<SphereCollider>().radius = 0.3f;
            var axes = sm.separationAxisTuneStageController;
            Tap(axes.uiStageGameObject, "_segmentAxisSetupNextTooth", sm._segmentAxisSetupNextTooth);
            Tap(axes.uiStageGameObject, "_segmentAxisSetupPreviousTooth", sm._segmentAxisSetupPreviousTooth);
            Tap(axes.selectedToothInfoPanelGO, "_segmentAxisSetupSelectTooth(-1)", () => sm._segmentAxisSetupSelectTooth(-1));
            // The selected tooth's panel, with its name, shows only while a tooth is selected.
            axes.toothNameLabelGO.transform.SetParent(axes.selectedToothInfoPanelGO.transform, false);
            axes.selectedToothInfoPanelGO.SetActive(false);
            Listen(axes.finishSetupButtonGO, Call(sm, "segmentFinishJaw"));
            var failed = axes.segmentationFailedOnToothDialogHandler.gameObject;
            Tap(failed, "close", axes.segmentationFailedOnToothDialogHandler.close);
            failed.SetActive(false);
            Tap(sm.segmentAddBaseStageController.uiStageGameObject, "_segmentApplyAddBase", sm._segmentApplyAddBase);
            // The jaw template's seeds, outlines and axes start hidden, as JawComposite makes them: their stages show them.
            var jaw = sm.GetComponent<JawModelInitializer>().templateObject.GetComponent<JawComposite>();
            foreach (var group in new[] { jaw.toothControlPointsGroupGO, jaw.toothOutlinesGroupGO, jaw.axisGroupGO }) group.SetActive(false);
        }

        // A button in the panel, by its name (made if missing), whose click calls the action.
        internal static GameObject Tap(GameObject panel, string name, UnityAction action) =>
            Listen(panel.transform.Find(name)?.gameObject ?? Child(panel, name, typeof(RectTransform), typeof(UnityEngine.UI.Button)), action);

        // The button's click (a Lean button's, else a UI button's) calls the action.
        internal static GameObject Listen(GameObject button, UnityAction action)
        {
            var lean = button.GetComponent<Lean.Gui.LeanButton>();
            if (lean != null) lean.OnClick.AddListener(action);
            else (button.GetComponent<UnityEngine.UI.Button>() ?? button.AddComponent<UnityEngine.UI.Button>()).onClick.AddListener(action);
            return button;
        }

        // A call of the app's method by its name, as the scene's listener calls it (internal members too).
        internal static UnityAction Call(object target, string method, params object[] args)
        {
            var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return () => m.Invoke(target, args);
        }
    }
}
