/*
 * Shows a measured value next to a tooth gizmo while exactly one of its handles is being dragged,
 * and snaps that value to a grid step when the handle is released. Init gathers every translate
 * and rotate drag component under this object into Arm records and hooks their release events to
 * SnapOnRelease. Each LateUpdate finds the single dragged arm and, on the first frame of a drag,
 * freezes the reference values in OnDragStarted. It then drives the panel highlight, the floating
 * label, the ruler or protractor and the disclaimer from that frozen state. Init must run first,
 * because with no arms nothing is ever seen as dragged; the label, ruler and disclaimer objects
 * are created lazily and released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using Lean.Touch;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Školní hodnotový náhled k translačnímu gizmu a rotačnímu kruhu zubu: plovoucí
/// popisek u gizma + tmavé pravítko a protraktor v rovině pohybu.
///
/// Popisek nevzniká posloucháním událostí při otevření gizma; namísto toho se čte
/// stav tažení každého konkrétního handle (translace, rotace zubu, obecná rotace).
/// </summary>
public class GizmoValueReadout : MonoBehaviour
{
    /// <summary>
    /// A value of -1 means no index is set; FindTooth returns null while jawIndex is negative, so a
    /// snap is refused.
    /// </summary>
    private int jawIndex = -1;
    private int toothIndex = -1;

    /// <summary>
    /// May be null; every method that reads it, or its alignStageController, checks first and then
    /// skips its work.
    /// </summary>
    private StateManager stateManager;
    private ToothGizmoController gizmoController;
    /// <summary>true = jeden zub, false = multiselekt.</summary>
    private bool singleTooth;

    /// <summary>Zmraženo při startu tažení — referenční hodnotou je stav při
    /// začátku tažení, ne stav v okamžiku otevření gizma.</summary>
    private GizmoValueReadout.Arm activeArm;
    /// <summary>
    /// Only meaningful while hasStartToolValue is true; otherwise the label shows a delta of 0.
    /// </summary>
    private float startToolValue;
    private bool hasStartToolValue;
    /// <summary>
    /// Captured only when the arm has a RepresentativeTarget, so GeometricDelta measures against
    /// these as the drag-start pose.
    /// </summary>
    private Vector3 startTargetPos;
    private Quaternion startTargetRot;

    /// <summary>Všechny šipky translačního gizma a kruhy rotačního gizma.</summary>
    private readonly List<GizmoValueReadout.Arm> arms = new List<GizmoValueReadout.Arm>();

    /// <summary>
    /// Poloměr protraktoru, zmrazený při začátku tažení.
    /// </summary>
    private float protractorRadius = 10f;

    /// <summary>
    /// Created on first use by EnsureLabel and destroyed in OnDestroy.
    /// </summary>
    private GameObject labelGO;
    private TextMeshPro label;
    private GizmoRulerDrawer ruler;
    /// <summary>
    /// Cached so that SetVisible acts only on a change and does not toggle objects every frame.
    /// </summary>
    private bool visible;

    /// <summary>Poslední vykreslený text popisku — nenastavuje se každý frame.</summary>
    private string lastLabelText;

    public void Init(StateManager sm, int jaw, int tooth, bool isSingleTooth)
    {
        // With no absolute source, label values come from the align stage controller's currently
        // selected tooth.
        Init(sm, jaw, tooth, isSingleTooth, null);
    }

    /// <summary>
    /// Jako <see cref="Init(StateManager,int,int,bool)"/>, ale hodnota popisku
    /// se bere z <paramref name="absoluteSource"/> místo
    /// AlignStageController.getCurrentToothPosRot().
    /// </summary>
    public void Init(StateManager sm, int jaw, int tooth, bool isSingleTooth,
                     Transform absoluteSource)
    {
        stateManager = sm;
        jawIndex = jaw;
        toothIndex = tooth;
        singleTooth = isSingleTooth;
        this.absoluteSource = absoluteSource;
        // Must be assigned before the arms are built, because AddArm passes it to
        // GizmoDragTools.TryGetTool.
        gizmoController = GetComponent<ToothGizmoController>();

        // The list is cleared so that calling Init again rebuilds it rather than appending a
        // second set of arms.
        arms.Clear();
        // Inactive children are included, so handles hidden now are still registered; IsDragging
        // later ignores those that are not active in the hierarchy.
        foreach (var translate in GetComponentsInChildren<LeanDragTranslateAlongAxis>(true))
            AddArm(translate.transform, translate, null, null);
        foreach (var rotate in GetComponentsInChildren<DragRotateToothAroundAxis>(true))
            AddArm(rotate.transform, null, rotate, null);
        foreach (var generic in GetComponentsInChildren<DragRotateGenericAroundAxis>(true))
            AddArm(generic.transform, null, null, generic);
    }

    /// <summary>
    /// An arm is kept only if the handle has a parent and TryGetTool maps that parent to a tool;
    /// otherwise the handle is skipped without notice.
    /// </summary>
    private void AddArm(Transform handle, LeanDragTranslateAlongAxis translate,
                          DragRotateToothAroundAxis rotate, DragRotateGenericAroundAxis generic)
    {
        if (handle.parent == null)
            return;

        if (!GizmoDragTools.TryGetTool(gizmoController, handle.parent.gameObject, out TeethTool tool, out bool isRotate))
            return;

        var arm = new GizmoValueReadout.Arm { root = handle.parent.gameObject, handle = handle, tool = tool, isRotate = isRotate, translate = translate, rotate = rotate, genericRotate = generic };
        arms.Add(arm);

        var selectable = handle.GetComponent<LeanSelectable>();
        if (selectable != null)
            selectable.OnSelectUp.AddListener(_ => SnapOnRelease(arm));
    }

    /// <summary>
    /// Per frame: check the flags, find the dragged arm, freeze references on a new drag, then
    /// highlight, label and ruler; each early exit hides the readout.
    /// </summary>
    private void LateUpdate() // Read-only: snap pouze v SnapOnRelease.
    {
        if (!TeldezoFeatureFlags.GizmoValueReadout)
        {
            SetVisible(false);
            return;
        }

        // Null both when nothing is dragged and when two or more arms are dragged at once.
        var dragged = FindDraggedArm();

        // Hodnota se zasnapuje JEN na uvolnění (OnSelectUp).
        if (dragged == null)
        {
            activeArm = null;
            SetVisible(false);
            SetPanelHighlight(null);
            return;
        }

        // A new drag, or a switch to a different arm, re-freezes the reference values; Arm is a
        // class, so identity is compared.
        if (!ReferenceEquals(dragged, activeArm))
            OnDragStarted(dragged);

        // The panel highlight is set before the world-label flag is checked, so it stays on even
        // when the label is turned off.
        SetPanelHighlight(dragged.tool);

        if (!TeldezoFeatureFlags.GizmoReadoutWorldLabel)
        {
            // Jemnější podúroveň: panel se zvýrazní dál, jen plovoucí popisek u gizma ne.
            SetVisible(false);
            return;
        }

        var cam = Camera.main;
        if (cam == null)
        {
            SetVisible(false);
            return;
        }

        // Used to size the label, its offset and the tick spacing in screen pixels regardless of
        // zoom.
        var worldPerPixel = GizmoDragTools.WorldPerPixel(cam);
        var step = GizmoDragTools.StepFor(stateManager, dragged.tool);
        // Angle tools are shown with 1 decimal place and all other tools with 2.
        var decimals = GizmoDragTools.IsAngleTool(dragged.tool) ? 1 : 2;

        var hasAbsolute = TryGetToolValue(dragged.tool, out var absolute);

        UpdateLabel(dragged, cam, worldPerPixel, step, decimals, absolute, hasAbsolute);
        UpdateRuler(dragged, cam, worldPerPixel, step, decimals);
        SetVisible(true);
    }

    /// <summary>
    /// Přetažené gizma: translace, jediná rotace zubu nebo jediná obecná rotace.
    /// Null když ne, nebo když se táhne více gizem naráz — pak nemá smysl psát
    /// a snapovat jednu ze dvou hodnot.
    /// </summary>
    private GizmoValueReadout.Arm FindDraggedArm()
    {
        // Scans every arm; a second dragging arm makes the result null at once.
        GizmoValueReadout.Arm found = null;
        for (var i = 0; i < arms.Count; i++)
        {
            if (!arms[i].IsDragging)
                continue;
            if (found != null)
                return null;
            found = arms[i];
        }
        return found;
    }

    /// <summary>Referenční hodnota = stav při začátku tažení, ne stav při otevření gizma.</summary>
    private void OnDragStarted(GizmoValueReadout.Arm arm)
    {
        // Set first so that the following frames see the same arm and do not call this again.
        activeArm = arm;
        // If no absolute value is available, hasStartToolValue stays false and the label's delta
        // in parentheses reads 0.
        hasStartToolValue = TryGetToolValue(arm.tool, out startToolValue);

        var target = arm.RepresentativeTarget;
        if (target != null)
        {
            startTargetPos = target.position;
            startTargetRot = target.rotation;
        }

        rulerAxis = arm.WorldAxis;
        // Rotations measure around the wheel's pivot; translations measure from the handle's
        // position at drag start.
        rulerOrigin = arm.isRotate ? RotationPivot(arm) : arm.handle.position;

        // Zmrazit při začátku tažení.
        if (arm.isRotate)
            protractorRadius = ProtractorRadius(arm, rulerOrigin);

        var cam = Camera.main;
        // The protractor's zero direction is the camera's up vector flattened onto the plane
        // perpendicular to the axis; for example, if the axis is world up and the camera is
        // upright, that projection is zero and the camera's right vector is used instead, and if
        // both collapse the direction falls back to world up.
        var towardViewer = Vector3.ProjectOnPlane(cam != null ? cam.transform.up : Vector3.up, rulerAxis);
        if (towardViewer.sqrMagnitude < 1e-6f && cam != null)
            towardViewer = Vector3.ProjectOnPlane(cam.transform.right, rulerAxis);
        rulerReference = towardViewer.sqrMagnitude > 1e-6f ? towardViewer.normalized : Vector3.up;
    }

    /// <summary>
    /// Po uvolnění zasnapuje hodnotu nástroje na krok mřížky.
    /// </summary>
    private void SnapOnRelease(GizmoValueReadout.Arm arm)
    {
        // Snapping requires both the readout flag and the step-snapping flag; each refusal below
        // is only logged.
        if (!TeldezoFeatureFlags.GizmoValueReadout || !TeldezoFeatureFlags.GizmoStepSnapping)
        {
            SnapLog("vypnuto flagem");
            return;
        }
        if (!singleTooth || stateManager == null || stateManager.alignStageController == null)
        {
            SnapLog("multiselekt nebo chybí StateManager");
            return;
        }

        var controller = stateManager.alignStageController;
        var posRot = controller.getCurrentToothPosRot();
        if (!posRot.HasValue)
        {
            SnapLog("getCurrentToothPosRot() vrátil null (není vybraný právě jeden zub)");
            return;
        }

        // Vybraný zub musí být ten, pro který gizmo vzniklo.
        var tooth = posRot.Value.tooth;
        // Compares by reference against the tooth found by this gizmo's jaw and tooth indices, so
        // a different selected tooth is never moved.
        if (tooth == null || !ReferenceEquals(tooth, FindTooth()))
        {
            SnapLog("vybraný zub neodpovídá tomu, pro který gizmo vzniklo");
            return;
        }

        var value = GizmoDragTools.ValueForTool(arm.tool, posRot.Value.pos, posRot.Value.rot);
        var step = GizmoDragTools.StepFor(stateManager, arm.tool);
        // When arm limits are on, the snapped value is then clamped into the dragger's minValue to
        // maxValue range.
        var wanted = GizmoDragTools.Snap(value, step);
        if (TeldezoFeatureFlags.GizmoArmLimits)
            wanted = Mathf.Clamp(wanted, arm.Min, arm.Max);

        // Angles use the shortest signed difference, so 359 against a target of 1 gives a gap of
        // 2, not -358; a gap below one thousandth of the step, for example 0.0005 for a step of
        // 0.5, counts as already on the grid.
        var gap = GizmoDragTools.IsAngleTool(arm.tool)
            ? Mathf.DeltaAngle(value, wanted) : wanted - value;
        if (Mathf.Abs(gap) < step * 1e-3f)
        {
            SnapLog("už na mřížce (" + value.ToString("F3") + ")");
            return;
        }

        // Rotace se snapuje otočením zubu přímo.
        if (arm.isRotate)
        {
            SnapRotation(arm, tooth, value, wanted, step);
            return;
        }

        // For translations the controller computes the pose that yields the wanted tool value, and
        // moveAndRotateTooth applies it by index.
        var posRotOut = controller.getToolOutputPosRot(arm.tool, wanted);
        if (!posRotOut.HasValue)
        {
            SnapLog("getToolOutputPosRot() vrátil null");
            return;
        }

        controller.moveAndRotateTooth(jawIndex, toothIndex,
            posRotOut.Value.pos, posRotOut.Value.rot);

        SnapLog(TeethToolInfo.getName(arm.tool) + ": " + value.ToString("F3") + " → " + wanted.ToString("F2"));
    }

    /// <summary>
    /// Otočí zub o rozdíl k mřížce kolem osy gizma a výsledek ověří přes
    /// getCurrentToothPosRot.
    /// </summary>
    private void SnapRotation(GizmoValueReadout.Arm arm, ToothModel tooth,
                                float value, float wanted, float step)
    {
        // Rotation snapping turns the bound model directly with the tooth's ToothRotateHelper;
        // without one nothing is changed.
        var helper = tooth.boundModelGO.GetComponent<ToothRotateHelper>();
        if (helper == null)
        {
            SnapLog("zub nemá ToothRotateHelper");
            return;
        }

        var axis = arm.WorldAxis;
        var boundTransform = tooth.boundModelGO.transform;
        // Shortest signed turn; for example, a value of 12.3 and a wanted value of 12.5 give a
        // delta of 0.2.
        var delta = Mathf.DeltaAngle(value, wanted);
        helper.rotateTooth(boundTransform, axis, delta);

        // Když výsledek vykáže větší chybu, než by bylo třeba, protočí se protichůdným směrem.
        var after = CurrentToolValue(arm.tool);
        // If the new value misses the target by more than half of delta, the turn went the wrong
        // way; turning by -2 × delta undoes it and applies delta the other way. For example, delta
        // 0.2 gives a reading of 12.1, an error of 0.4 exceeds 0.1, and the net turn becomes -0.2.
        if (Mathf.Abs(Mathf.DeltaAngle(after, wanted)) > Mathf.Abs(delta) * 0.5f)
        {
            helper.rotateTooth(boundTransform, axis, -2f * delta);
            after = CurrentToolValue(arm.tool);
        }

        // The bound transform's local pose, after the rotation, is pushed back to the controller
        // so that its stored tooth pose matches what was turned.
        stateManager.alignStageController.moveAndRotateTooth(jawIndex, toothIndex,
            boundTransform.localPosition, boundTransform.localRotation);

        SnapLog(TeethToolInfo.getName(arm.tool) + ": " + value.ToString("F3") + " → "
            + after.ToString("F2") + (helper.customPivotLocal.HasValue ? " (vlastní pivot)" : ""));
    }

    private float CurrentToolValue(TeethTool tool)
    {
        var posRot = stateManager.alignStageController.getCurrentToothPosRot();
        // Returns 0 when getCurrentToothPosRot has no value.
        return posRot.HasValue ? GizmoDragTools.ValueForTool(tool, posRot.Value.pos, posRot.Value.rot) : 0f;
    }

    private static void SnapLog(string message)
    {
        // Logging happens only while the diagnostics flag is on; the messages record why a snap
        // did or did not happen.
        if (TeldezoFeatureFlags.GizmoSnapDiagnostics)
            Debug.Log("[snap] " + message);
    }

    /// <summary>Plovoucí popisek jen nad hlavicí gizma, ne nad celým zubem.</summary>
    private void UpdateLabel(GizmoValueReadout.Arm arm, Camera cam, float worldPerPixel,
                               float step, int decimals, float absolute, bool hasAbsolute)
    {
        EnsureLabel();

        var unit = GizmoDragTools.UnitFor(arm.tool);
        var name = TeethToolInfo.getName(arm.tool); // jeden zdroj názvů
        string text;
        if (hasAbsolute)
        {
            // With snapping on, the label shows the value rounded to the step, which is the value
            // a release would write, before any limit clamp.
            var value = TeldezoFeatureFlags.GizmoStepSnapping ? GizmoDragTools.Snap(absolute, step) : absolute;
            var delta = hasStartToolValue ? ToolDelta(arm.tool, startToolValue, value) : 0f;
            text = name + "   " + GizmoDragTools.FormatSigned(value, decimals) + unit
                 + "   (" + GizmoDragTools.FormatSigned(delta, decimals) + ")";
        }
        else
        {
            // Without an absolute value, only the movement since the drag began is shown, measured
            // from the target transforms.
            text = name + "   " + GizmoDragTools.FormatSigned(GeometricDelta(arm), decimals) + unit;
        }

        // Text is assigned only when the string changes, so the TextMeshPro text is not reset
        // every frame.
        if (text != lastLabelText)
        {
            label.text = text;
            lastLabelText = text;
        }

        // Placed a fixed number of pixels above the handle along the camera's up vector and turned
        // to face the camera; scaling by worldPerPixel keeps the on-screen size constant.
        labelGO.transform.position = arm.handle.position + cam.transform.up * (TeldezoFeatureFlags.GizmoReadoutOffsetPx * worldPerPixel);
        labelGO.transform.rotation = cam.transform.rotation;
        labelGO.transform.localScale = Vector3.one * (worldPerPixel * TeldezoFeatureFlags.GizmoReadoutTextPx);
    }

    private void EnsureLabel()
    {
        if (labelGO != null)
            return;

        // Created at the scene root, not under the gizmo, which is why OnDestroy must destroy it
        // explicitly.
        labelGO = new GameObject("GizmoValueLabel"); // Uvolní se OnDestroy
        label = labelGO.AddComponent<TextMeshPro>();
        GizmoDragTools.SetupWorldLabel(
            label,
            TeldezoFeatureFlags.GizmoReadoutBlackText ? Color.black : TeldezoColors.whiteColor,
            80f);

        // If the font does not draw over the model, only a warning is logged; the label is still
        // created.
        if (!GizmoDragTools.RendersOverModel(label))
            Debug.LogWarning("[gizmo-readout] TMP font neni overlay, popisek u gizma se nezobrazi");
    }

    /// <summary>
    /// Pravítko v ose posunu gizma; v rotačním gizmu protraktor, jehož měřítkem
    /// je stupeň, ne mm.
    /// </summary>
    private void UpdateRuler(GizmoValueReadout.Arm arm, Camera cam, float worldPerPixel,
                               float step, int decimals)
    {
        if (!TeldezoFeatureFlags.GizmoRulerAndProtractor)
        {
            if (ruler != null)
                ruler.Hide();
            return;
        }
        // Created on first use and disposed in OnDestroy.
        if (ruler == null)
            ruler = new GizmoRulerDrawer();

        var delta = GeometricDelta(arm);

        if (arm.isRotate)
        {
            var radius = protractorRadius;
            // Converts 7 pixels into degrees at the protractor radius, since one degree of arc is
            // radius × Deg2Rad in world units; for example, radius 10 and 0.05 world units per
            // pixel give 0.35 / 0.1745, about 2 degrees. The linear call below passes
            // worldPerPixel and 7 instead.
            var decimate = 7f * worldPerPixel / (radius * Mathf.Deg2Rad);
            var spacing = GizmoDragTools.TickSpacing(step, 1f, decimate);
            ruler.DrawAngular(RotationPivot(arm), rulerAxis, rulerReference,
                radius, spacing, delta, worldPerPixel, RulerColor(), decimals);
            return;
        }

        var axis = rulerAxis;
        // A direction perpendicular to both the axis and the view, used to lay out the ticks; when
        // the axis points straight at the camera it is zero and the ruler is hidden.
        var toCamera = Vector3.Cross(axis, cam.transform.forward);
        if (toCamera.sqrMagnitude < 1e-6f)
        {
            ruler.Hide();
            return;
        }

        var tickSpacing = GizmoDragTools.TickSpacing(step, worldPerPixel, 7f);
        ruler.DrawLinear(rulerOrigin, axis, toCamera.normalized, tickSpacing, delta,
            worldPerPixel, RulerColor(), decimals);
    }

    /// <summary>
    /// Pivot KONKRÉTNÍHO kola.
    /// </summary>
    private Vector3 RotationPivot(GizmoValueReadout.Arm arm)
    {
        // Precedence: the generic rotate's target, then the tooth rotate's pivot helper, then the
        // mean of its targets, then its single target, and finally this gizmo's own position.
        if (arm.genericRotate != null)
            return arm.genericRotate.targetTransform != null ? arm.genericRotate.targetTransform.position : transform.position;

        var rotate = arm.rotate;
        if (rotate == null) return transform.position;

        // For the Z axis the helper object's position is the pivot; for other axes its rotatePoint
        // is.
        if (rotate.primaryPivotHelper != null)
            return rotate.targetAxis == Axis.AXIS_Z
                ? rotate.primaryPivotHelper.transform.position
                : rotate.primaryPivotHelper.rotatePoint;

        // With several targets, as in a multiselect, the pivot is the average of their positions.
        if (rotate.targetTransforms != null && rotate.targetTransforms.Count > 0)
        {
            var sum = Vector3.zero;
            for (var i = 0; i < rotate.targetTransforms.Count; i++)
                sum += rotate.targetTransforms[i].position;
            return sum / rotate.targetTransforms.Count;
        }

        if (rotate.targetTransform != null)
            return rotate.targetAxis == Axis.AXIS_Z
                ? rotate.targetTransform.position
                : (rotate.toothRotateHelper != null ? rotate.toothRotateHelper.rotatePoint : rotate.targetTransform.position);

        return transform.position;
    }

    /// <summary>
    /// Vzdálenost pivotu od bodu začátku tažení, jinak od cíle gizma, s horní mezí 40.
    /// Když je obojí příliš blízko, použije se výchozí poloměr z flagů.
    /// </summary>
    private float ProtractorRadius(GizmoValueReadout.Arm arm, Vector3 pivot)
    {
        // The begin point is used first and the target second; a distance above 1 is capped at 40,
        // so a span of 55 gives 40, while a span of 0.5 falls through to the next candidate.
        var begin = arm.rotate != null ? arm.rotate.beginVector
            : (arm.genericRotate != null ? arm.genericRotate.beginVector : null);
        if (begin != null)
        {
            var span = Vector3.Distance(pivot, begin.Value);
            if (span > 1f)
                return Mathf.Min(span, 40f);
        }

        var target = arm.RepresentativeTarget;
        if (target != null)
        {
            var span = Vector3.Distance(pivot, target.position);
            if (span > 1f)
                return Mathf.Min(span, 40f);
        }

        // The radius from the flags is raised to at least 1.
        return Mathf.Max(TeldezoFeatureFlags.GizmoProtractorRadiusMm, 1f);
    }

    /// <summary>
    /// Absolutní hodnota nástroje: z absoluteSource, je-li nastaven, jinak z
    /// AlignStageController.getCurrentToothPosRot — jen při jednom vybraném zubu.
    /// </summary>
    private bool TryGetToolValue(TeethTool tool, out float value)
    {
        value = 0f;
        // An absolute source overrides the controller and is used even in a multiselect.
        if (absoluteSource != null)
        {
            value = GizmoDragTools.ValueForTool(tool, absoluteSource.position, absoluteSource.eulerAngles);
            return true;
        }
        // Without a single selected tooth, or without a controller, no absolute value exists and
        // false is returned.
        if (!singleTooth || stateManager == null || stateManager.alignStageController == null)
            return false;

        var posRot = stateManager.alignStageController.getCurrentToothPosRot();
        if (!posRot.HasValue)
            return false;

        value = GizmoDragTools.ValueForTool(tool, posRot.Value.pos, posRot.Value.rot);
        return true;
    }

    /// <summary>Rozdíl hodnot nástroje; u úhlů nejkratší úhlová vzdálenost.</summary>
    private static float ToolDelta(TeethTool tool, float from, float to)
    {
        // For example, going from 350 to 10 gives 20, not -340.
        return GizmoDragTools.IsAngleTool(tool) ? Mathf.DeltaAngle(from, to) : to - from;
    }

    /// <summary>
    /// Zobrazovaná delta, když absolutní hodnota chybí. Translace: posun cíle podél osy nástroje.
    /// Rotace: úhel [deg] se znaménkem podle osy nástroje.
    /// </summary>
    private float GeometricDelta(GizmoValueReadout.Arm arm)
    {
        var target = arm.RepresentativeTarget;
        if (target == null)
            return 0f;

        // The sign reference is this gizmo's axis for the tool, chosen by ToolAxisWorld.
        var axis = ToolAxisWorld(arm.tool);

        if (!arm.isRotate)
            return Vector3.Dot(target.position - startTargetPos, axis);

        // The rotation from the start pose to the current one; ToAngleAxis gives 0–360 degrees,
        // and its axis can be NaN or zero when there is no rotation, which reads as 0.
        var q = target.rotation * Quaternion.Inverse(startTargetRot);
        q.ToAngleAxis(out var deg, out var rotationAxis);
        if (float.IsNaN(rotationAxis.x) || rotationAxis.sqrMagnitude < 1e-6f)
            return 0f;

        // Maps to a signed range, so 350 becomes -10.
        if (deg > 180f)
            deg -= 360f;

        // The angle's sign is flipped when the rotation axis points against the tool axis.
        return Vector3.Dot(rotationAxis.normalized, axis) < 0f ? -deg : deg;
    }

    private Vector3 ToolAxisWorld(TeethTool tool)
    {
        // RIGHT_LEFT and TORQUE use the gizmo's right vector, UP_DOWN and ROTATION its up vector,
        // and every other tool its forward vector.
        switch (tool)
        {
            case TeethTool.RIGHT_LEFT:
            case TeethTool.TORQUE:
                return transform.right;
            case TeethTool.UP_DOWN:
            case TeethTool.ROTATION:
                return transform.up;
            default:
                return transform.forward;
        }
    }

    private ToothModel FindTooth()
    {
        // Every index and list is checked against its bounds, so a stale or invalid index gives
        // null instead of an exception.
        if (stateManager == null || stateManager.jawModelInitializer == null || jawIndex < 0)
            return null;

        var composites = stateManager.jawModelInitializer.jawComposites;
        if (composites == null || jawIndex >= composites.Count)
            return null;

        var teeth = composites[jawIndex].teethModels;
        if (teeth == null || toothIndex < 0 || toothIndex >= teeth.Count)
            return null;

        return teeth[toothIndex];
    }

    /// <summary>
    /// Frozen in OnDestroyStarted's counterpart, OnDragStarted, so the ruler stays put while the
    /// handle moves.
    /// </summary>
    private Vector3 rulerOrigin;
    private Vector3 rulerAxis;

    /// <summary>Radiální směr po celou dobu tažení; navazující protažení mu zůstane věrné.</summary>
    private Vector3 rulerReference;

    /// <summary>
    /// Z něj se čte absolutní hodnota, je-li nastaven.
    /// </summary>
    private Transform absoluteSource;

    /// <summary>
    /// Nástroj právě zvýrazněný v panelu během tažení.
    /// </summary>
    private TeethTool? highlightedTool;

    private GameObject disclaimerGO;
    private RectTransform disclaimerRect;

    /// <summary>
    /// Forwards to the panel only when the tool changes, including from or to null; passing null
    /// clears the highlight.
    /// </summary>
    private void SetPanelHighlight(TeethTool? tool)
    {
        // Posílá se jen při změně.
        if (tool == null && highlightedTool == null)
            return;
        if (tool != null && highlightedTool != null && tool.Value == highlightedTool.Value)
            return;

        highlightedTool = tool;
        // The cached highlightedTool is updated even when no panel is reachable.
        var panel = stateManager != null && stateManager.alignStageController != null
            ? stateManager.alignStageController.toothToolController
            : null;
        if (panel != null)
            panel.setDragHighlight(tool);
    }

    /// <summary>
    /// Barva pravítka a protraktoru. Černá převezme text TeldezoFeatureFlags.GizmoReadoutBlackText.
    /// </summary>
    private static Color RulerColor()
    {
        return TeldezoFeatureFlags.GizmoReadoutBlackText ? Color.black : TeldezoColors.azureColor;
    }

    /// <summary>
    /// The label, the ruler and the disclaimer are shown or hidden together; the ruler is only
    /// hidden here, and it is drawn by UpdateRuler.
    /// </summary>
    private void SetVisible(bool value)
    {
        if (value == visible)
            return;
        visible = value;

        if (labelGO != null)
            labelGO.SetActive(value);
        if (!value && ruler != null)
            ruler.Hide();
        ShowDisclaimer(value);
    }

    /// <summary>
    /// Upozornění u spodního okraje obrazovky, že hodnoty jsou jen orientační.
    /// </summary>
    private void ShowDisclaimer(bool value)
    {
        if (!value)
        {
            if (disclaimerGO != null)
                disclaimerGO.SetActive(false);
            return;
        }

        if (disclaimerGO == null)
        {
            // Built once as its own screen-space overlay canvas and then reused by toggling it
            // active.
            disclaimerGO = new GameObject("GizmoReadoutDisclaimerCanvas");
            var c = disclaimerGO.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 0;

            var go = new GameObject("Text");
            go.transform.SetParent(disclaimerGO.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            FontLoader.Apply(t);
            t.text = "For reference only — not intended for clinical use.";
            t.fontSize = 20;
            t.alignment = TextAlignmentOptions.Bottom;
            t.color = new Color(1f, 1f, 1f, 0.6f);
            t.raycastTarget = false; // ne klikatelný, ne zaměřitelný

            disclaimerRect = go.GetComponent<RectTransform>();
            // Stretched along the bottom edge with a bottom-centre pivot; the offsets below are
            // reapplied on each show, giving a 30-pixel-high band that starts the flag's margin
            // above the bottom edge.
            disclaimerRect.anchorMin = new Vector2(0f, 0f);
            disclaimerRect.anchorMax = new Vector2(1f, 0f);
            disclaimerRect.pivot = new Vector2(0.5f, 0f);
        }

        if (disclaimerRect != null)
        {
            float margin = TeldezoFeatureFlags.GizmoDisclaimerBottomPx;
            disclaimerRect.offsetMin = new Vector2(0f, margin);
            disclaimerRect.offsetMax = new Vector2(0f, margin + 30f);
        }

        disclaimerGO.SetActive(true);
    }

    private void OnDestroy()
    {
        // Bez tohoto by zvýraznění zůstalo viset, když gizmo skončí.
        // SetPanelHighlight nečte stav gizma, proto jde zavolat i v OnDestroy.
        SetPanelHighlight(null);

        // Each owned object is destroyed and its reference cleared, so the null checks elsewhere
        // see it as gone.
        if (labelGO != null)
        {
            Destroy(labelGO);
            labelGO = null;
        }
        if (ruler != null)
        {
            ruler.Dispose();
            ruler = null;
        }
        if (disclaimerGO != null)
        {
            Destroy(disclaimerGO);
            disclaimerGO = null;
            disclaimerRect = null;
        }
    }

    /// <summary>Jedno gizmo: translační handle nebo rotační kruh — jednotný dohled nad obojím.</summary>
    private class Arm
    {
        /// <summary>
        /// Init fills exactly one of translate, rotate and genericRotate for each arm; the
        /// properties below pick whichever is set, in that order.
        /// </summary>
        public GameObject root;
        public Transform handle;
        public TeethTool tool;
        public bool isRotate;
        public LeanDragTranslateAlongAxis translate;
        public DragRotateToothAroundAxis rotate;
        public DragRotateGenericAroundAxis genericRotate;

        public bool IsDragging
        {
            get
            {
                // A drag counts as active while the dragger holds begin data, and only for a
                // handle that is active in the hierarchy.
                if (handle == null || !handle.gameObject.activeInHierarchy)
                    return false;
                if (translate != null)
                    return translate.beginVectors != null && translate.beginVectors.Count > 0;
                if (rotate != null)
                    return rotate.beginVector.HasValue;
                return genericRotate != null && genericRotate.beginVector.HasValue;
            }
        }

        /// <summary>
        /// Jednotkový směr osy gizma ve WORLD SPACE.
        /// </summary>
        public Vector3 WorldAxis
        {
            get
            {
                // The dragger's local target axis is rotated into world space by the dragger's own
                // rotation and then normalized.
                var t = Dragger.transform;
                var axis = translate != null ? translate.targetAxis
                    : (rotate != null ? rotate.targetAxis : genericRotate.targetAxis);
                return (t.rotation * AxisVector.getAxisVector(axis)).normalized;
            }
        }

        public DragGizmoBase Dragger
        {
            get
            {
                if (translate != null)
                    return translate;
                return rotate != null ? (DragGizmoBase)rotate : genericRotate;
            }
        }

        public Transform RepresentativeTarget
        {
            get
            {
                // For a multi-target drag the first target stands for all of them; null means
                // nothing is measured and the deltas read 0.
                if (genericRotate != null)
                    return genericRotate.targetTransform;
                if (translate != null)
                    return translate.targetTransforms != null && translate.targetTransforms.Count > 0 ? translate.targetTransforms[0] : null;
                if (rotate != null)
                    return rotate.targetTransform != null ? rotate.targetTransform
                        : (rotate.targetTransforms != null && rotate.targetTransforms.Count > 0 ? rotate.targetTransforms[0] : null);
                return null;
            }
        }

        public float Min
        {
            // The range used to clamp a snap when arm limits are enabled.
            get { return translate != null ? translate.minValue : (rotate != null ? rotate.minValue : genericRotate.minValue); }
        }

        public float Max
        {
            get { return translate != null ? translate.maxValue : (rotate != null ? rotate.maxValue : genericRotate.maxValue); }
        }
    }
}
