// The start's aligner-planning parts of the workspace scene that the generic wiring cannot know: the tooth gizmo's handles (what
// Unity's gizmo prefab holds under the arrows, rings and planes that ToothGizmoController names: a selectable with a collider and
// the drag along or around its axis), the attachment slots and menu, the collision markers, the occlusion gizmo, and the
// planning dialogs, which start hidden.
using System;
using System.Linq;
using Lean.Touch;
using UnityEngine;
using UnityEngine.StandIn;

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
        }

        // Before the wiring: the collision detector of the align stage with its visualizer beside it (it looks it up on its own object).
        public static void Prepare(GameObject ws)
        {
            var stage = ws.GetComponentInChildren<AlignStageController>(true).gameObject;
            var detector = new GameObject("collisionDetector", typeof(CollisionDetector), typeof(CollisionVisualizer));
            detector.transform.SetParent(stage.transform, false);
        }

        // Arrows reach from 2 to 10 mm along their axis, rings are grabbed at 7 mm off the centre in their plane,
        // plane squares sit 3 mm off the centre between the other two axes.
        public static void Finish(GameObject ws)
        {
            var align = ws.GetComponentInChildren<AlignStageController>(true);
            align.teethNotInKeystepDialogHandler.gameObject.SetActive(false);
            align.compareModelImportController.gameObject.SetActive(false);
            align.compareModelUIGO.SetActive(false);
            align.editOcclusionGO.SetActive(false);
            // The timeline's cell context menu sits in its own overlay, which the menu shows and hides (hidden at start).
            var menu = align.timelineController.contextPanel;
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
        }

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
