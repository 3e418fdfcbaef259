// The start's aligner-planning parts of the workspace scene that the generic wiring cannot know: the tooth gizmo's handles (what
// Unity's gizmo prefab holds under the arrows, rings and planes that ToothGizmoController names: a selectable with a collider and
// the drag along or around its axis), the attachment slots and menu, the collision markers, the occlusion gizmo, and the
// planning dialogs, which start hidden.
using System;
using System.IO;
using System.Linq;
using Lean.Touch;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.StandIn;
using static Example.WorkspaceControls;

namespace Example
{
    public static class AlignmentPanels
    {
        // The collision markers' prefabs carry the marker with its outline line; the hide/add switch its controller.
        public static void Register()
        {
            Wiring.PrefabComponents["editableOutlinerTemplateGO"] = new[] { typeof(LineRenderer), typeof(CollisionPlace) };
            Wiring.PrefabComponents["viewerOutlinerTemplateGO"] = new[] { typeof(LineRenderer), typeof(CollisionPlace) };
            // The jaw template also carries the handler of the edited occlusion (the whole jaw moved by its own gizmo).
            Wiring.PrefabComponents["templateObject"] = Wiring.PrefabComponents["templateObject"].Append(typeof(ModifiedOcclusionHandler)).ToArray();
            Wiring.PrefabComponents["attachementTemplateGO"] = new[] { typeof(MeshFilter), typeof(MeshRenderer) };
            Wiring.PrefabComponents["collisionVisibilityOverrideTemplateGO"] = new[] { typeof(RectTransform), typeof(CollisionVisibilityOverrideController) };
            // A timeline cell answers taps and right clicks as a whole (its TextButton); the context menu's actions are the menu's.
            Wiring.PrefabComponents["cellPrefab"] = Wiring.PrefabComponents["cellPrefab"].Append(typeof(TextButton)).ToArray();
            Wiring.NoTaps.Add(typeof(TimelineCellController));
            Wiring.NoTaps.Add(typeof(TimelineCellContextPanel));
        }

        // Before the wiring: the collision detector of the align stage with its visualizer beside it (it looks it up on its own object).
        public static void Prepare(GameObject ws)
        {
            var stage = ws.GetComponentInChildren<AlignStageController>(true).gameObject;
            var detector = new GameObject("collisionDetector", typeof(CollisionDetector), typeof(CollisionVisualizer));
            detector.transform.SetParent(stage.transform, false);
            // The timeline's start and end cells (TimelineController finds them in its two cell objects), each with its styled
            // selection background; the wiring adds the end cell's step counts.
            var timeline = GameObject.Find("/TimelineController");
            var start = UI(timeline, "startCellSelectable", typeof(TimelineCellStart)).GetComponent<TimelineCellStart>();
            start.selectedBackground = UI(start.gameObject, "selectedBackground", typeof(UnityEngine.UI.Image), typeof(ImageColorStyle)).GetComponent<ImageColorStyle>();
            var end = UI(timeline, "endCellSelectable", typeof(TimelineCellEnd)).GetComponent<TimelineCellEnd>();
            end.selectedBackground = UI(end.gameObject, "selectedBackground", typeof(UnityEngine.UI.Image), typeof(ImageColorStyle)).GetComponent<ImageColorStyle>();
        }

        // Arrows reach from 2 to 10 mm along their axis, rings are grabbed at 7 mm off the centre in their plane,
        // plane squares sit 3 mm off the centre between the other two axes.
        public static void Finish(GameObject ws)
        {
            var sm = ws.GetComponent<StateManager>();
            var align = ws.GetComponentInChildren<AlignStageController>(true);
            align.teethNotInKeystepDialogHandler.gameObject.SetActive(false);
            align.compareModelImportController.gameObject.SetActive(false);
            align.compareModelUIGO.SetActive(false);
            align.editOcclusionGO.SetActive(false);
            // The timeline's cell context menu (a UI panel placed on its cell) sits in its own overlay, which the menu shows and
            // hides (hidden at start).
            var menu = align.timelineController.contextPanel;
            menu.gameObject.AddComponent<RectTransform>();
            UnityEngine.Object.Destroy(menu.cellController.gameObject); // the cell it opened on is runtime state
            var overlay = UI(align.timelineController.gameObject, "contextMenuOverlay");
            menu.transform.SetParent(overlay.transform, false);
            overlay.SetActive(false);
            // The markers panel's eight attachment slots, each a button showing its attachment, and the menu they open (hidden until a slot is chosen).
            var panel = align.toothToolController;
            // The tool panel's selected dial is runtime state: the scene leaves it empty (no dial chosen).
            var selectedTool = typeof(TeethToolPanelController).GetField("selectedTool", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            UnityEngine.Object.Destroy(((Component)selectedTool.GetValue(panel))?.gameObject);
            selectedTool.SetValue(panel, null);
            var slots = panel.attachmentsPanel.GetComponentInChildren<AttachementSelectorsController>(true)
                ?? UI(panel.attachmentsPanel, "attachementSelectors", typeof(AttachementSelectorsController)).GetComponent<AttachementSelectorsController>();
            if (slots.menuHandler == null)
                slots.menuHandler = UI(panel.attachmentsPanel, "menuHandler", typeof(AttachementMenuHandler)).GetComponent<AttachementMenuHandler>();
            var m = slots.menuHandler;
            if (m.typeButtonsHolder == null) m.typeButtonsHolder = UI(m.gameObject, "typeButtonsHolder").transform;
            UnityEngine.UI.Button Button(string name) => UI(m.gameObject, name, typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button)).GetComponent<UnityEngine.UI.Button>();
            m.lowButton = m.lowButton ?? Button("lowButton");
            m.mediumButton = m.mediumButton ?? Button("mediumButton");
            m.highButton = m.highButton ?? Button("highButton");
            m.removeButton = m.removeButton ?? Button("removeButton");
            for (int i = 0; i < ToothModel.ATTACHEMENT_SLOTS; i++)
            {
                var slot = new GameObject("slot" + i, typeof(RectTransform), typeof(AttachementsSelector));
                slot.transform.SetParent(slots.transform, false);
                var selector = slot.GetComponent<AttachementsSelector>();
                selector.toothPanelController = panel;
                selector.selectButton = UI(slot, "selectButton", typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button)).GetComponent<UnityEngine.UI.Button>();
                selector.nameText = UI(slot, "nameText", typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
                panel.attachementSelectors.Add(selector);
            }
            slots.menuHandler.gameObject.SetActive(false);
            Dials(panel);
            // The attachment prefab's gizmo: a grab sphere on the attachment that slides it over the tooth, and a turn handle beside it.
            var attachment = UnityEngine.Object.FindAnyObjectByType<GameObjectTemplates>().attachementTemplateGO;
            var attachmentGizmo = Child(attachment, "gizmo", typeof(AttachementGizmoController)).GetComponent<AttachementGizmoController>();
            attachmentGizmo.XArrow = Child(attachmentGizmo.gameObject, "move", typeof(LeanSelectable), typeof(SphereCollider), typeof(DragMovableAttachment));
            attachmentGizmo.XArrow.GetComponent<SphereCollider>().radius = 1f;
            attachmentGizmo.YArrow = Child(attachmentGizmo.gameObject, "YArrow");
            attachmentGizmo.ZRotate = Child(attachmentGizmo.gameObject, "rotate", typeof(LeanSelectable), typeof(BoxCollider), typeof(AttachementGizmoRotate));
            attachmentGizmo.ZRotate.GetComponent<BoxCollider>().center = new Vector3(2.5f, 0, 0);
            attachmentGizmo.ZRotate.GetComponent<BoxCollider>().size = Vector3.one;
            // The jaw template's occlusion gizmo (hidden until the occlusion is edited): a ring around the jaw's vertical axis,
            // grabbed 20 mm off its centre, and a plane square that shifts the jaw sideways.
            var jaw = ws.GetComponent<JawModelInitializer>().templateObject.GetComponent<JawComposite>();
            var occlusion = Child(jaw.gameObject, "modifyOcclusionGizmo");
            Handle<DragRotateGenericAroundAxis>(Child(occlusion, "YRotate"), new Vector3(20, 0, 20) * 0.7071f, Vector3.one * 3, h => h.targetAxis = Axis.AXIS_Y);
            Handle<LeanDragTranslateAlongPlane>(Child(occlusion, "YPlane"), new Vector3(0, 0, -20), new Vector3(3, 0.2f, 3), h => h.targetAxis = Axis.AXIS_Y);
            jaw.modifyOcclusionGizmoGO = occlusion;
            occlusion.SetActive(false);
            var gizmo = ws.GetComponent<JawModelInitializer>().toothGizmoPrefab.GetComponent<ToothGizmoController>();
            Vector3 x = Vector3.right, y = Vector3.up, z = Vector3.forward;
            Handle<LeanDragTranslateAlongAxis>(gizmo.XArrow, x * 6, new Vector3(8, 1, 1), h => h.targetAxis = Axis.AXIS_X);
            Handle<LeanDragTranslateAlongAxis>(gizmo.YArrow, y * 6, new Vector3(1, 8, 1), h => h.targetAxis = Axis.AXIS_Y);
            Handle<LeanDragTranslateAlongAxis>(gizmo.ZArrow, z * 6, new Vector3(1, 1, 8), h => h.targetAxis = Axis.AXIS_Z);
            Handle<DragRotateToothAroundAxis>(gizmo.XRotate, (y + z) * 7, Vector3.one * 2, h => h.targetAxis = Axis.AXIS_X);
            Handle<DragRotateToothAroundAxis>(gizmo.YRotate, (x + z) * 7, Vector3.one * 2, h => h.targetAxis = Axis.AXIS_Y);
            Handle<DragRotateToothAroundAxis>(gizmo.ZRotate, (x + y) * 7, Vector3.one * 2, h => h.targetAxis = Axis.AXIS_Z);
            Handle<LeanDragTranslateAlongPlane>(gizmo.XPlane, (y + z) * 3, new Vector3(0.2f, 2, 2), h => h.targetAxis = Axis.AXIS_X);
            Handle<LeanDragTranslateAlongPlane>(gizmo.YPlane, (x + z) * 3, new Vector3(2, 0.2f, 2), h => h.targetAxis = Axis.AXIS_Y);
            Handle<LeanDragTranslateAlongPlane>(gizmo.ZPlane, (x + y) * 3, new Vector3(2, 2, 0.2f), h => h.targetAxis = Axis.AXIS_Z);
            Controls(sm, align);
        }

        // The planning controls that Unity's scene wires to methods no code calls; where the code names no object, one named
        // after the method (a toggle for a switch), in the panel that shows it.
        static void Controls(StateManager sm, AlignStageController align)
        {
            Tap(sm.idleAlignerStageController.uiStageGameObject, "_beginAlign", sm._beginAlign);
            // The tool panel: the tools' reset, copy and paste (the paste button sits in the copy/paste panel), the arch curve
            // switch; the markers' model page (wing sets, pontics).
            var panel = align.toothToolController;
            Tap(panel.toolHolder, "resetToolValues", panel.resetToolValues);
            panel.pasteButton.transform.SetParent(panel.copyPastePanel.transform, false);
            Tap(panel.copyPastePanel, "onCopyPositionPressed", panel.onCopyPositionPressed);
            Listen(panel.pasteButton, panel.onPastePositionPressed);
            Tap(panel.toothMovePanel, "onArchCurveToggle", panel.onArchCurveToggle);
            panel.wingsPanel.AddComponent<WingsAttachmentUI>().wingsManager = UnityEngine.Object.FindAnyObjectByType<WingsManager>();
            // The aligner functions: the tool panel's tools and markers tabs (which show the panel), collision switches, the
            // contact heatmap, the occlusion edit and the comparison scan.
            var functions = align.visibilityController.gameObject;
            Tap(functions, "setPanel(0)", () => panel.setPanel(0));
            Tap(functions, "setPanel(1)", () => panel.setPanel(1));
            Switch(functions, "computeSameJawCollisions", on => align.collisionDetector.computeSameJawCollisions = on);
            Switch(functions, "computeDifferentJawCollisions", on => align.collisionDetector.computeDifferentJawCollisions = on);
            Switch(functions, "setHeatmapActive", on => align.collisionDetector.occlusalHeatmap.setHeatmapActive(on));
            Tap(functions, "switchToEditOcclusion", align.switchToEditOcclusion);
            Tap(functions, "switchToCompareMode", align.switchToCompareMode);
            Tap(align.compareModelUIGO, "resetCompareModels", align.resetCompareModels);
            // The edited occlusion is the lower jaw's (its gizmo is the one shown).
            ModifiedOcclusionHandler Occlusion() => align.jawModelInitializer.getJCByJawType(ModelHandler.ModelJawType.LOWER)?.modifiedOcclusionHandler;
            Tap(align.editOcclusionGO, "resetModifiedOcclusion", () => Occlusion()?.resetModifiedOcclusion());
            Tap(align.editOcclusionGO, "setInitialOcclusion", () => Occlusion()?.setInitialOcclusion());
            var dialog = align.teethNotInKeystepDialogHandler;
            Tap(dialog.gameObject, "doYesAction", dialog.doYesAction);
            Tap(dialog.gameObject, "doNoAction", dialog.doNoAction);
            // A collision marker's add and hide buttons call their own marker.
            var marker = align.collisionDetector.GetComponent<CollisionVisualizer>().collisionVisibilityOverrideTemplateGO.GetComponent<CollisionVisibilityOverrideController>();
            Scenes.PrefabButton(marker.addButton, marker, nameof(marker.odAddClick), null);
            Scenes.PrefabButton(marker.hideButton, marker, nameof(marker.onHideClick), null);
            // The timeline: play, first step, the start and end cells, the add-goal buttons; each cell's tap, long tap and right
            // click; the context menu's buttons (the extend-left ones, which the menu names no field for, beside the others).
            var timeline = align.timelineController;
            Listen(timeline.playButton.gameObject, timeline.togglePlaying);
            Tap(timeline.gameObject, "setFirstTimelineStep", timeline.setFirstTimelineStep);
            Listen(timeline.startCellSelectable, timeline.startPointSelected);
            Listen(timeline.endCellSelectable, timeline.endPointSelected);
            Listen(timeline.timelineAddUpperGoalButton, timeline.addUpperGoalToCurrentPosition);
            Listen(timeline.timelineAddLowerGoalButton, timeline.addLowerGoalToCurrentPosition);
            var cell = timeline.cellPrefab.GetComponent<TimelineCellController>();
            Scenes.PrefabButton(cell.gameObject, cell, nameof(cell.cellTapped), nameof(TextButton.onClick));
            Scenes.PrefabButton(cell.gameObject, cell, nameof(cell.cellLongTappedd), nameof(TextButton.onLongClick));
            Scenes.PrefabButton(cell.gameObject, cell, nameof(cell.cellRightClickTapped), nameof(TextButton.onRightClick));
            var menu = timeline.contextPanel;
            foreach (var (button, action) in new (GameObject, UnityAction)[] { (menu.setUpper, menu.setUpperGoalTapped), (menu.setLower, menu.setLowerGoalTapped),
                (menu.deleteUpper, menu.deleteUpperGoalTapped), (menu.deleteLower, menu.deleteLowerGoalTapped),
                (menu.extendUpperRight, menu.extendUpperGoalRightTapped), (menu.extendLowerRight, menu.extendLowerGoalRightTapped),
                (UI(menu.gameObject, "extendUpperLeft"), menu.extendUpperGoalLeftTapped), (UI(menu.gameObject, "extendLowerLeft"), menu.extendLowerGoalLeftTapped) })
            {
                var text = button.AddComponent<TextButton>();
                text.onClick = new UnityEvent(); text.onLongClick = new UnityEvent(); text.onRightClick = new UnityEvent();
                text.onClick.AddListener(action);
            }
            // The wing and bite block models are art that the app ships in its streaming assets: a blank block where one is missing.
            var block = g3UnityUtils.UnityMeshToDMesh(Scenes.Block());
            foreach (var (folder, prefix) in new[] { ("Wings", "Wing "), ("OcclusalBars", "TB ") })
                foreach (var side in new[] { "UR", "UL", "LR", "LL" })
                {
                    string path = Path.Combine(Application.streamingAssetsPath, folder, prefix + side + ".stl");
                    if (File.Exists(path)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    g3.StandardMeshWriter.WriteMesh(path, block, new g3.WriteOptions { bWriteBinary = true });
                }
        }

        // A toggle in the panel, by the name of the switch it sets.
        static void Switch(GameObject panel, string name, UnityAction<bool> set) =>
            UI(panel, name, typeof(UnityEngine.UI.Toggle)).GetComponent<UnityEngine.UI.Toggle>().onValueChanged.AddListener(set);

        // The tool panel's six tool tiles (in its tool holder, each a button showing its value) and their scrolling step dials
        // (hidden until a tile is tapped): a view port holding the scroll snap, whose content the dial's cells fill, one tick
        // 10 units high each; steps of 0.05 mm and 0.5 degrees.
        static void Dials(TeethToolPanelController panel)
        {
            var cell = Host.CreatePrefab("dialCell", typeof(RectTransform), typeof(UnityEngine.UI.Toggle), typeof(LineForMovingGizmoCell));
            ((RectTransform)cell.transform).sizeDelta = new Vector2(10, 10);
            var line = cell.GetComponent<LineForMovingGizmoCell>();
            line.toggle = cell.GetComponent<UnityEngine.UI.Toggle>();
            line.isStartCircle = UI(cell, "isStartCircle", typeof(UnityEngine.UI.Image));
            line.lineTransform = (RectTransform)UI(cell, "line", typeof(UnityEngine.UI.Image)).transform;
            foreach (TeethTool type in Enum.GetValues(typeof(TeethTool)))
            {
                var tile = UI(panel.toolHolder, "tool" + type, typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button), typeof(ToothToolController));
                var tool = tile.GetComponent<ToothToolController>();
                tool.type = type;
                tool.imgTool = UI(tile, "imgTool", typeof(UnityEngine.UI.Image)).GetComponent<UnityEngine.UI.Image>();
                foreach (var f in new[] { "textToolDescription", "textValue", "textSelected" })
                    typeof(ToothToolController).GetField(f).SetValue(tool, UI(tile, f, typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>());
                tool.textSelected.gameObject.SetActive(false);
                tile.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(tool.toothToolTapped);
                var dial = UI(panel.gameObject, "dial" + type, typeof(MovingGizmoController)).GetComponent<MovingGizmoController>();
                dial.teethToolType = type;
                dial.stepSize = GizmoDragTools.IsAngleTool(type) ? 0.5f : 0.05f;
                dial.cellPrefab = cell;
                dial.viewPort = UI(dial.gameObject, "viewPort", typeof(SimpleScrollSnap));
                dial.content = UI(dial.viewPort, "content");
                dial.simpleScrollSnap = dial.viewPort.GetComponent<SimpleScrollSnap>();
                dial.simpleScrollSnap.content = (RectTransform)dial.content.transform;
                dial.viewPort.SetActive(false);
                panel.movingGizmoControllers.Add(dial);
            }
        }

        static GameObject UI(GameObject parent, string name, params Type[] components) => Child(parent, name, components.Prepend(typeof(RectTransform)).ToArray());

        static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent.transform, false);
            foreach (var t in components) g.AddComponent(t);
            return g;
        }

        internal static void Handle<T>(GameObject handle, Vector3 grab, Vector3 size, Action<T> setAxis) where T : Component
        {
            if (handle.GetComponent<LeanSelectable>() == null) handle.AddComponent<LeanSelectable>();
            var box = handle.GetComponent<BoxCollider>() ?? handle.AddComponent<BoxCollider>();
            box.center = grab;
            box.size = size;
            var drag = handle.GetComponent<T>() ?? handle.AddComponent<T>();
            setAxis(drag);
            // Unity's serialized lists start empty, not null.
            foreach (var f in typeof(T).GetFields())
                if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>) && f.GetValue(drag) == null)
                    f.SetValue(drag, Activator.CreateInstance(f.FieldType));
        }
    }
}
