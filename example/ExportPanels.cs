// The start's export UI in the workspace scene: the export dialog (type page, STL page with print and trimming settings)
// and the progress dialog, with the button and switch hook-ups that Unity's scene data would hold.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static Example.Scenes;
using static Example.WorkspaceControls;

namespace Example
{
    public static class ExportPanels
    {
        // An object that starts hidden: its components wake when it is shown.
        static GameObject Hidden(GameObject parent, string name, params Type[] components)
        {
            var g = new GameObject(name);
            g.SetActive(false);
            g.transform.SetParent(parent.transform, false);
            foreach (var t in components) g.AddComponent(t);
            return g;
        }

        // Before the wiring: the panels with the objects the wiring cannot name (Canvas/exportPanel, Canvas/exportStlPanel).
        public static void Build(GameObject workspace, GameObject canvas)
        {
            var type = Hidden(canvas, "exportPanel", typeof(RectTransform), typeof(ExportPanelController));
            var stl = Hidden(canvas, "exportStlPanel", typeof(RectTransform), typeof(ExportStlPanelController), typeof(PrintSettingsController), typeof(MillingSettingsController));
            var panel = type.GetComponent<ExportPanelController>();
            var selector = Child(type, "typeSelector", typeof(RectTransform));
            panel.selectablePanels = new System.Collections.Generic.List<SelectablePanel>();
            foreach (var t in new[] { ExportType.STL, ExportType.VIS })
            {
                var p = Child(selector, t == ExportType.STL ? "stlPanel" : "visPanel", typeof(RectTransform), typeof(SelectablePanel)).GetComponent<SelectablePanel>();
                p.exportType = t;
                p.isSelected = t == ExportType.STL;
                p.isEnabled = true;
                panel.selectablePanels.Add(p);
            }
            var export = Child(type, "exportButton", typeof(RectTransform), typeof(Button));
            export.GetComponent<Button>().onClick.AddListener(panel.hasTappedExport);
            panel.exportButtonText = Child(export, "exportButtonText", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            Tap(type, "upgradeButton", panel.hasTappedUpgrade);
            panel.stlExportPanel = stl;
            var stlPanel = stl.GetComponent<ExportStlPanelController>();
            Tap(stl, "exportAllButton", stlPanel.exportAll);
            Tap(stl, "exportFinalButton", stlPanel.exportFinal);
            Tap(stl, "closeButton", () => stl.SetActive(false));
            // ApplicationAction finds the .vis export beside the workspace loader; the print settings that the case keeps are the workspace's.
            workspace.AddComponent<VisFileExport>();
            workspace.AddComponent<PrintSettingsRepository>();
            var helper = workspace.GetComponent<ExportModelHelper>();
            helper.exportPanel = stlPanel;
            helper.theThingThatHasJawGetter = workspace;
            workspace.GetComponentInChildren<AlignStageController>(true).millingSettingsGO = stl;
            Tap(canvas, "exportOpenButton", panel.showPanel);
            var dialog = Child(canvas, "exportDialog", typeof(RectTransform), typeof(ExportDialogHandler)).GetComponent<ExportDialogHandler>();
            dialog.progressBar = Child(dialog.gameObject, "progressBar", typeof(RectTransform), typeof(ImageAsProgressBar)).GetComponent<ImageAsProgressBar>();
        }

        // After the wiring: the milling base's trimline; the switches and sliders call the settings; the progress dialog starts hidden.
        public static void Finish(GameObject workspace, GameObject canvas)
        {
            // The jaw model's milling base carries its trimline (a tube along the outline).
            var millingBase = workspace.GetComponent<JawModelInitializer>().templateObject.GetComponent<JawComposite>().millingBaseGO;
            var outline = Hidden(millingBase, "millingOutline", typeof(TubeRenderer), typeof(ModelPart.MillingOutline));
            outline.SetActive(true);
            var stl = canvas.transform.Find("exportStlPanel").gameObject;
            var print = stl.GetComponent<PrintSettingsController>();
            print.verticalPrintSwitch.OnChangedState.AddListener(print.setOrientationBySwitch);
            print.hollowBaseSwitch.OnChangedState.AddListener(print.setFillingBySwitch);
            print.printPreciseSwitch.OnChangedState.AddListener(print.setAccuracyBySwitch);
            print.wingsSwitch.OnChangedState.AddListener(print.setWingsBySwitch);
            print.trimSwitch.OnChangedState.AddListener(print.setTrimmingBySwitch);
            print.nameSwitch.OnChangedState.AddListener(print.setNameBySwitch);
            print.conesAngleSlider.onValueChanged.AddListener(print.setVerticalPrintAngle);
            var milling = stl.GetComponent<MillingSettingsController>();
            milling.millingBaseSelector.onValueChanged.AddListener(milling.setMillingBase);
            milling.distanceSlider.onValueChanged.AddListener(milling.setMillingDistance);
            milling.contourSlider.onValueChanged.AddListener(milling.setMillingContours);
            // The sliders' ranges: the print cones' angle in whole degrees, the trimline's distance and contour offset in mm.
            print.conesAngleSlider.maxValue = 45;
            print.conesAngleSlider.wholeNumbers = true;
            milling.distanceSlider.maxValue = 5;
            milling.contourSlider.maxValue = 2;
            // The milling base's move handles: arrows along x and z, hidden until trimming shows them (MillingBaseController.showGizmoControls).
            var gizmos = millingBase.GetComponent<MillingBaseController>().gizmosGO;
            AlignmentPanels.Handle<Lean.Touch.LeanDragTranslateAlongAxis>(Child(gizmos, "XArrow"), Vector3.right * 6, new Vector3(8, 1, 1), h => h.targetAxis = Axis.AXIS_X);
            AlignmentPanels.Handle<Lean.Touch.LeanDragTranslateAlongAxis>(Child(gizmos, "ZArrow"), Vector3.forward * 6, new Vector3(1, 1, 8), h => h.targetAxis = Axis.AXIS_Z);
            gizmos.SetActive(false);
            canvas.transform.Find("exportDialog").gameObject.SetActive(false);
        }
    }
}
