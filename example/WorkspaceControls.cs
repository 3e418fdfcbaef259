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
        public static void Build(GameObject canvas)
        {
            var top = Child(canvas, "topPanel", typeof(RectTransform), typeof(TopPanelHandler)).GetComponent<TopPanelHandler>();
            top.modelModeButton = Child(top.gameObject, "modelModeButton", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(Lean.Gui.LeanButton), typeof(UIAppModeButton)).GetComponent<UIAppModeButton>();
            top.alignerModeButton = Child(top.gameObject, "alignerModeButton", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(Lean.Gui.LeanButton), typeof(UIAppModeButton)).GetComponent<UIAppModeButton>();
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

            var notes = canvas.GetComponentInChildren<PatientDescriptionPanelController>(true);
            Tap(canvas.transform.Find("nameAndLockPanel").gameObject, "showPanel", notes.showPanel);
            foreach (var format in new UnityAction[] { notes.insertBold, notes.insertItalic, notes.insertBullet, notes.clearFormatting })
                Tap(notes.gameObject, format.Method.Name, format);

            // (StateManager finds its stages when it starts; the scene knows them now.)
            T Stage<T>() where T : _StageController => ws.GetComponentInChildren<T>(true);
            var idle = Stage<IdleModelStageController>().uiStageGameObject;
            Tap(idle, "__measureDistance", sm.__measureDistance);
            Tap(idle, "_modelIdleBeginTrim", sm._modelIdleBeginTrim);
            Tap(idle, "_clickOnAddBaseEditButton", Call(sm, "_clickOnAddBaseEditButton"));
            Tap(Stage<DistanceMeasurementStageController>().uiStageGameObject, "__endMeasureDistance", sm.__endMeasureDistance);
            Listen(Stage<OcclusalPlaneStageController>().applyButton.gameObject, sm._addBaseApplyOcclusalPlaneBeginTrim);
            Listen(Stage<SegmentOcclusalPlaneStageController>().applyButton.gameObject, sm._segmentApplyOcclusalPlaneBeginTrim);
            Tap(Stage<OcclusalPlaneAddBaseStageController>().uiStageGameObject, "_applyAddBaseInOcclusalPlane", sm._applyAddBaseInOcclusalPlane);
            // The three trim stages: the tool buttons, each cut in its tool's panel, the done button; the camera tool keeps the tool it leaves.
            foreach (var (trim, prefix) in new (TrimGeneralStageController, string)[] { (Stage<TrimStageController>(), "_trim"),
                (Stage<AddBaseTrimStageController>(), "_addBaseTrim"), (Stage<SegmentTrimStageController>(), "_segmentationTrim") })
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
            var viewer = Stage<UniversalViewerStageController>().uiStageGameObject;
            Tap(viewer, "goToViewerHomepageOrExit", exiter.goToViewerHomepageOrExit);
            Tap(viewer, "exitTemporaryViewer", Child(viewer, "viewerPanel", typeof(RectTransform), typeof(ViewerPanelHandler)).GetComponent<ViewerPanelHandler>().exitTemporaryViewer);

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
