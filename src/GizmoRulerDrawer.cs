/*
 * Draws a world-space ruler beside a gizmo handle: DrawLinear lays ticks along a move axis, and
 * DrawAngular lays them on an arc around a rotation axis. Both size everything in multiples of
 * world-per-pixel, so ticks and labels keep a fixed screen size. Each draw calls EnsureCreated,
 * fills the tick points, places major-tick labels through PlaceLabel, then Apply copies the points
 * to the two LineRenderers and hides leftover labels. Label text is rewritten only when the
 * spacing-and-count signature changes. Hide keeps everything for reuse, while Dispose destroys the
 * objects and materials.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// World-space ruler for the draggable gizmo arrows (straight for move tools, circular
/// for angle tools). Pooled LineRenderer ticks + TextMeshPro labels turned toward the
/// camera when placed.
/// </summary>
public class GizmoRulerDrawer
{
    /// <summary>
    /// Labels are handed out in tick order, starting from the negative end.
    /// </summary>
    private const int MAX_LABELS = 11;                      // labeled ticks shown at most
    private const float MINOR_TICK_PX = 5f;                 // target on-screen length of a minor tick
    private const float MAJOR_TICK_PX = 10f;               // target on-screen length of a labeled major tick
    private const float CURSOR_TICK_PX = 16f;
    private const float LABEL_PX = 9f;
    /// <summary>
    /// Every fifth tick index is major; C# % also yields 0 for negative indexes such as -5 and -10.
    /// </summary>
    private const int MAJOR_EVERY = 5;

    private GameObject rootGO;
    private LineRenderer line;
    private LineRenderer cursorLine;
    private Material lineMat;
    private Material cursorMat;
    private readonly List<TextMeshPro> labels = new List<TextMeshPro>();
    private readonly List<Vector3> points = new List<Vector3>();
    private readonly List<Vector3> cursorPoints = new List<Vector3>();
    private Vector3[] pointBuffer = new Vector3[0];
    private Vector3[] cursorBuffer = new Vector3[0];
    /// <summary>
    /// Layout of the last draw; when it matches, draws skip resetting label text.
    /// </summary>
    private string labelSignature;

    public void DrawLinear(Vector3 origin, Vector3 axis, Vector3 lateral,
        float spacing, float cursor, float worldPerPixel, Color color, int decimals)
    {
        if (spacing <= 0f || worldPerPixel <= 0f) { Hide(); return; }
        EnsureCreated(color);

        // Ruler length adapts to zoom: about 180 screen px each side of the handle,
        // clamped to 1.5..15 world units.
        int extent = Mathf.FloorToInt(Mathf.Clamp(180f * worldPerPixel, 1.5f, 15f) / spacing);
        int from = -extent;

        points.Clear();
        // "R" keeps the spacing exact, so any change forces new labels, and the L prefix keeps
        // linear and angular layouts apart.
        string signature = "L" + spacing.ToString("R") + "|" + extent.ToString();
        bool rebuildLabels = signature != labelSignature;
        int used = 0;

        for (int i = from; i <= extent; i++)
        {
            float offset = i * spacing;
            Vector3 tickPos = origin + axis * offset;
            bool major = i % MAJOR_EVERY == 0;
            float lenPx = major ? MAJOR_TICK_PX : MINOR_TICK_PX;
            float len = lenPx * worldPerPixel;
            // Each tick is drawn out and back to the axis, so one continuous strip forms both the
            // spine between ticks and the ticks themselves.
            points.Add(tickPos);
            points.Add(tickPos + lateral * len);
            points.Add(tickPos);

            if (major && used < MAX_LABELS)
            {
                Vector3 labelPos = tickPos + lateral * (len + LABEL_PX * worldPerPixel);
                // A null text tells PlaceLabel to keep what the label already shows.
                PlaceLabel(used, labelPos, rebuildLabels ? GizmoDragTools.FormatSigned(offset, decimals) : null,
                    worldPerPixel, color);
                used++;
            }
        }

        // The cursor is clamped to the drawn range, then drawn from the origin along the axis with
        // a tick on the side opposite the labels.
        Vector3 cursorPos = origin + axis * Mathf.Clamp(cursor, from * spacing, extent * spacing);
        cursorPoints.Clear();
        cursorPoints.Add(origin);
        cursorPoints.Add(cursorPos);
        cursorPoints.Add(cursorPos - lateral * (CURSOR_TICK_PX * worldPerPixel));

        labelSignature = signature;
        Apply(worldPerPixel, used);
    }

    public void DrawAngular(Vector3 pivot, Vector3 axis, Vector3 reference,
        float radius, float spacingDeg, float cursorDeg,
        float worldPerPixel, Color color, int decimals)
    {
        if (radius <= 0.01f || spacingDeg <= 0f || worldPerPixel <= 0f) { Hide(); return; }

        // A reference parallel to the axis projects to nearly zero and leaves no zero-degree
        // direction, so the ruler hides.
        Vector3 up = Vector3.ProjectOnPlane(reference, axis);   // reference arm angle = 0°
        if (up.sqrMagnitude < 1e-6f) { Hide(); return; }
        up = up.normalized;
        EnsureCreated(color);

        // ±45° regardless of zoom: 45 / spacingDeg ticks each side of the arm angle.
        int extent = Mathf.FloorToInt(45f / spacingDeg);
        int from = -extent;
        points.Clear();
        string signature = "A" + spacingDeg.ToString("R") + "|" + extent.ToString();
        bool rebuildLabels = signature != labelSignature;
        int used = 0;

        for (int i = from; i <= extent; i++)
        {
            float deg = i * spacingDeg;
            Vector3 dir = Quaternion.AngleAxis(deg, axis) * up;
            Vector3 tickPos = pivot + dir * radius;
            bool major = i % MAJOR_EVERY == 0;
            float len = (major ? MAJOR_TICK_PX : MINOR_TICK_PX) * worldPerPixel;
            points.Add(tickPos);
            // Ticks and labels point radially outward from the pivot.
            points.Add(tickPos + dir * len);
            points.Add(tickPos);

            if (major && used < MAX_LABELS)
            {
                Vector3 labelPos = tickPos + dir * (len + LABEL_PX * worldPerPixel);
                PlaceLabel(used, labelPos, rebuildLabels ? GizmoDragTools.FormatSigned(deg, decimals) : null,
                    worldPerPixel, color);
                used++;
            }
        }

        Vector3 cursorDir = Quaternion.AngleAxis(Mathf.Clamp(cursorDeg, from * spacingDeg, extent * spacingDeg), axis) * up;
        Vector3 cursorPos = pivot + cursorDir * radius;

        // Short bar through the pivot, then the arm out to the cursor and its tick.
        float disc = 4f * worldPerPixel;
        cursorPoints.Clear();
        cursorPoints.Add(pivot + up * disc);
        cursorPoints.Add(pivot - up * disc);
        cursorPoints.Add(pivot);
        cursorPoints.Add(cursorPos);
        cursorPoints.Add(cursorPos + cursorDir * (CURSOR_TICK_PX * worldPerPixel));

        labelSignature = signature;
        Apply(worldPerPixel, used);
    }

    /// <summary>Hide without disposing.</summary>
    public void Hide()
    {
        if (rootGO != null && rootGO.activeSelf) rootGO.SetActive(false);
    }

    /// <summary>Full teardown.</summary>
    public void Dispose()
    {
        // Destroying rootGO also removes its child labels and cursor object; the list is cleared
        // so it holds no stale references.
        labels.Clear();
        if (lineMat != null) { UnityEngine.Object.Destroy(lineMat); lineMat = null; }
        if (cursorMat != null) { UnityEngine.Object.Destroy(cursorMat); cursorMat = null; }
        if (rootGO != null)
        {
            UnityEngine.Object.Destroy(rootGO);
            rootGO = null; line = null; cursorLine = null;
        }
    }

    private void EnsureCreated(Color color)
    {
        // Colours are fixed when the lines are first built; a later colour only reaches newly
        // created labels.
        if (rootGO != null) { if (!rootGO.activeSelf) rootGO.SetActive(true); return; }

        rootGO = new GameObject("GizmoRuler");
        line = rootGO.AddComponent<LineRenderer>();
        GameObject cursorGO = new GameObject("Cursor");
        cursorGO.transform.SetParent(rootGO.transform, false);
        cursorLine = cursorGO.AddComponent<LineRenderer>();
        lineMat = GizmoDragTools.GetRulerMaterial(color);
        // Each line gets its own material instance, and Dispose destroys both.
        cursorMat = GizmoDragTools.GetRulerMaterial(color);
        SetupLine(cursorLine, cursorMat);

        line.material = lineMat;
        line.useWorldSpace = true;
        line.numCapVertices = 0;
        line.numCornerVertices = 0;
        line.textureMode = LineTextureMode.Stretch;
        line.alignment = LineAlignment.View;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
    }

    private static void SetupLine(LineRenderer lr, Material mat)
    {
        lr.material = mat;
        lr.useWorldSpace = true;
        lr.numCapVertices = 0;
        lr.numCornerVertices = 0;
        lr.textureMode = LineTextureMode.Stretch;
        lr.alignment = LineAlignment.View;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
    }

    private void Apply(float worldPerPixel, int usedLabels)
    {
        // Widths scale with world-per-pixel, giving roughly 1.4 px ticks and a 2.2 px cursor.
        line.widthMultiplier = 1.4f * worldPerPixel;
        // The array is reallocated only when the point count changes, so SetPositions gets exactly
        // positionCount points.
        if (pointBuffer.Length != points.Count) pointBuffer = new Vector3[points.Count];
        points.CopyTo(pointBuffer);
        line.positionCount = pointBuffer.Length;
        line.SetPositions(pointBuffer);

        if (cursorBuffer.Length != cursorPoints.Count) cursorBuffer = new Vector3[cursorPoints.Count];
        cursorPoints.CopyTo(cursorBuffer);
        cursorLine.widthMultiplier = 2.2f * worldPerPixel;
        cursorLine.positionCount = cursorBuffer.Length;
        cursorLine.SetPositions(cursorBuffer);

        // Labels beyond those used in this draw are hidden, not destroyed, so a later, longer
        // ruler reuses them.
        for (int i = usedLabels; i < labels.Count; i++)
        {
            if (labels[i] != null && labels[i].gameObject.activeSelf)
                labels[i].gameObject.SetActive(false);
        }
    }

    private void PlaceLabel(int index, Vector3 worldPos, string text, float worldPerPixel, Color color)
    {
        // Grows the pool up to index, parenting new labels to rootGO so they go with it on
        // Dispose.
        while (labels.Count <= index)
        {
            GameObject go = new GameObject("GizmoRulerLabel");
            go.transform.SetParent(rootGO.transform, false);
            var label = go.AddComponent<TextMeshPro>();
            GizmoDragTools.SetupWorldLabel(label, color, 40f);
            labels.Add(label);
        }

        var tm = labels[index];
        if (!tm.gameObject.activeSelf) tm.gameObject.SetActive(true);
        if (text != null && tm.text != text) tm.text = text;

        var cam = Camera.main;
        tm.transform.position = worldPos;
        // Copying the camera rotation makes labels face the view plane; without a main camera, the
        // previous rotation is kept.
        tm.transform.rotation = cam != null ? cam.transform.rotation : tm.transform.rotation;
        // World-per-pixel times a configured pixel size keeps the label height constant on screen.
        tm.transform.localScale = Vector3.one * (worldPerPixel * TeldezoFeatureFlags.GizmoRulerLabelPx);
    }
}
