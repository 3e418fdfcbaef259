/*
 * Stateless helpers for the tooth gizmo: TryGetTool maps a dragged arm object to a tool and
 * whether it rotates, and ValueForTool with NormalizeAngle reads that tool's current value.
 * StepFor and Snap quantize drags, and the format, unit, tick-spacing and material helpers feed
 * the ruler drawing. The only shared state is the cached tool panel used by StepFor, filled from
 * the StateManager by the first call that can reach it. WorldPerPixel and TickSpacing are meant to
 * be chained: the world size of one screen pixel picks a tick spacing that stays readable at the
 * current zoom.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;

/// <summary>
/// Pure helpers shared by the draggable gizmo arrows and by GizmoRulerDrawer.
/// </summary>
public static class GizmoDragTools
{
    /// <summary>
    /// TickSpacing tries these in ascending order; the 1-2-5 pattern keeps ticks on round multiples
    /// of the step.
    /// </summary>
    private static readonly float[] TICK_MULTIPLIERS = { 1f, 2f, 5f, 10f, 20f, 50f, 100f, 200f, 500f };

    private static TeethToolPanelController cachedPanel;

    public static bool TryGetTool(ToothGizmoController ctrl, GameObject armRoot, out TeethTool tool, out bool isRotate)
    {
        // The out values are set before the null checks, so a false result still leaves RIGHT_LEFT
        // and non-rotate.
        tool = TeethTool.RIGHT_LEFT;
        isRotate = false;
        if (ctrl == null || armRoot == null) return false;
        // Matching is by object identity with the controller's six handle roots: the three arrows
        // move and the three rotate handles turn.
        if (armRoot == ctrl.XArrow) { tool = TeethTool.RIGHT_LEFT; isRotate = false; return true; }
        if (armRoot == ctrl.YArrow) { tool = TeethTool.UP_DOWN; isRotate = false; return true; }
        if (armRoot == ctrl.ZArrow) { tool = TeethTool.IN_OUT; isRotate = false; return true; }
        if (armRoot == ctrl.XRotate) { tool = TeethTool.TORQUE; isRotate = true; return true; }
        if (armRoot == ctrl.YRotate) { tool = TeethTool.ROTATION; isRotate = true; return true; }
        if (armRoot == ctrl.ZRotate) { tool = TeethTool.INCLINATION; isRotate = true; return true; }
        return false;
    }

    public static float ValueForTool(TeethTool tool, Vector3 pos, Vector3 rot)
    {
        switch (tool)
        {
            case TeethTool.RIGHT_LEFT: return pos.x;
            case TeethTool.UP_DOWN: return pos.y;
            case TeethTool.IN_OUT: return pos.z;
            // Angle tools report Euler angles in signed form, so a small negative turn reads as
            // -10 rather than 350.
            case TeethTool.TORQUE: return NormalizeAngle(rot.x);
            case TeethTool.ROTATION: return NormalizeAngle(rot.y);
            case TeethTool.INCLINATION: return NormalizeAngle(rot.z);
            default: return 0f;
        }
    }

    public static float NormalizeAngle(float angle)
    {
        // Maps 0..360 to -180..180: 350 becomes -10, and exactly 180 stays 180. Values outside
        // 0..360 are shifted at most once.
        return angle > 180f ? angle - 360f : angle;
    }

    public static float StepFor(StateManager stateManager, TeethTool tool)
    {
        var panel = ResolvePanel(stateManager);
        if (panel != null && panel.movingGizmoControllers != null)
        {
            // The first moving controller for this tool with a positive step wins.
            for (int i = 0; i < panel.movingGizmoControllers.Count; i++)
            {
                var controller = panel.movingGizmoControllers[i];
                if (controller != null && controller.teethToolType == tool && controller.stepSize > 0f)
                {
                    return controller.stepSize;
                }
            }
        }
        // Fallback when there is no panel or no matching controller: 0.5 for angle tools, 0.05 for
        // linear ones.
        return IsAngleTool(tool) ? 0.5f : 0.05f;
    }

    private static TeethToolPanelController ResolvePanel(StateManager stateManager)
    {
        // Once a panel is found, it is returned on every later call, whatever StateManager is
        // passed.
        if (cachedPanel != null) return cachedPanel;
        if (stateManager != null && stateManager.alignStageController != null)
            cachedPanel = stateManager.alignStageController.toothToolController;
        return cachedPanel;
    }

    public static bool IsAngleTool(TeethTool tool)
    {
        return tool == TeethTool.ROTATION || tool == TeethTool.INCLINATION || tool == TeethTool.TORQUE;
    }

    public static float Snap(float value, float step)
    {
        if (step <= 0f) return value;
        // Rounds to the nearest multiple: 0.37 with step 0.05 is 7.4 steps, rounded to 7, giving
        // 0.35.
        return Mathf.Round(value / step) * step;
    }

    public static string FormatSigned(float value, int decimals)
    {
        // Three-section format: positives get an explicit plus, negatives a minus and zero
        // neither; any decimals above 1 gives two places, and invariant culture keeps the dot
        // separator.
        string fmt = decimals <= 1 ? "+0.0;-0.0;0.0" : "+0.00;-0.00;0.00";
        return value.ToString(fmt, CultureInfo.InvariantCulture);
    }

    public static string FormatPlain(float value, int decimals)
    {
        string fmt = decimals <= 1 ? "0.0" : "0.00";
        return value.ToString(fmt, CultureInfo.InvariantCulture);
    }

    public static string UnitFor(TeethTool tool)
    {
        // Anything not reported as "deg" is shown as millimetres; the leading space separates
        // number and unit, while the degree sign is attached directly.
        return TeethToolInfo.getDimension(tool) == "deg" ? "°" : " mm";
    }

    public static float WorldPerPixel(Camera cam)
    {
        // Perspective cameras and degenerate heights get a fixed 0.05. For orthographic ones, the
        // visible height 2*size spread over the pixel rows gives, for example, 2*5/1000 = 0.01
        // world units per pixel.
        if (cam == null || cam.pixelHeight <= 1) return 0.05f;
        if (!cam.orthographic) return 0.05f;
        return 2f * cam.orthographicSize / cam.pixelHeight;
    }

    /// <summary>Smallest "nice" tick spacing (snap multiple-of-{1,2,5}) whose on-screen spacing is at least <paramref name="minPixels"/>.</summary>
    public static float TickSpacing(float step, float worldPerPixel, float minPixels)
    {
        // Example: step 0.05, 0.01 world per pixel and minPixels 8: 0.05 is only 5 px, while 0.1
        // is 10 px and is accepted. If even 500 steps are too dense, 500 steps is returned anyway.
        if (step <= 0f || worldPerPixel <= 0f) return step;
        for (int i = 0; i < TICK_MULTIPLIERS.Length; i++)
        {
            float spacing = step * TICK_MULTIPLIERS[i];
            if (spacing / worldPerPixel >= minPixels) return spacing;
        }
        return step * TICK_MULTIPLIERS[TICK_MULTIPLIERS.Length - 1];
    }

    public static void SetupWorldLabel(TextMeshPro label, Color color, float width)
    {
        FontLoader.Apply(label);
        label.fontSize = 10f;
        label.alignment = TextAlignmentOptions.Center;
        label.color = color;
        label.raycastTarget = false;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.rectTransform.sizeDelta = new Vector2(width, 6f);
    }

    /// <summary>Does this label's material render over the model?</summary>
    public static bool RendersOverModel(TMP_Text label)
    {
        var mat = label.fontSharedMaterial;
        if (mat == null || mat.shader == null) return false;
        // A shader name containing "Overlay" or a queue at 3900 or above counts as drawing on top;
        // GetRulerMaterial's 3990 qualifies.
        return mat.shader.name.Contains("Overlay") || mat.renderQueue >= 3900;
    }

    /// <summary>
    /// Unlit always-on-top material for gizmo rulers/labels.
    /// </summary>
    public static Material GetRulerMaterial(Color color)
    {
        // A new material is built on every call, so the caller owns it and destroys it, as
        // GizmoRulerDrawer.Dispose does.
        var shader = Shader.Find("Custom/AlwaysVisible");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        var mat = new Material(shader);
        mat.SetColor("_Color", color);
        // Queue 3990 sits late in the transparent range, after ordinary transparent geometry at
        // 3000.
        mat.renderQueue = 3990;
        return mat;
    }
}
