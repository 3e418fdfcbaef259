using UnityEngine;
using g3;
using System.Collections.Generic;

/// <summary>
/// Stage that shows the tooth outlines over the chosen jaw model and selects
/// an outline when the jaw is clicked.
/// </summary>
public class SeparationToothOutlineStageController : _StageController
{
    internal int targetJawModelIndex;

    public JawModelInitializer jawModelInitializer;

    protected override bool isJawSwitchingOnlyVisual { get { return true; } }

    public override string stageName { get { return "SeparationToothOutlineStageController"; } }

    private GameObject activeJawModel => jawModelInitializer.getJawGameObjectByIndex(targetJawModelIndex);
    private JawComposite jawComposite => activeJawModel.GetComponent<JawComposite>();
    private ApplicationAction applicationAction => GetComponentInParent<ApplicationAction>();

    protected override void onBeginStage()
    {
        detectAndSolveOutlineOverlaps();

        activeJawModel.SetActive(true);
        jawComposite.toothOutlinesGroupGO.SetActive(true);
        activeJawModel.GetComponent<ModelPreciseClickDetector>().clickEventTap.AddListener(onJawClick);
        // Outlines may have changed during overlap solving, so the interior map is flagged for
        // rebuilding before the preview uses it.
        jawComposite.markOutlineInteriorMapDirty();
        jawComposite.applyOutlineInteriorPreview(-1);
    }

    protected override void onEndStage()
    {
        jawComposite.clearOutlineInteriorPreview();
        activeJawModel.SetActive(false);
        jawComposite.toothOutlinesGroupGO.SetActive(false);
        // This must match the AddListener in onBeginStage. Otherwise re-entering the stage adds a
        // second handler and each click fires twice.
        activeJawModel.GetComponent<ModelPreciseClickDetector>().clickEventTap.RemoveListener(onJawClick);
    }

    private void onJawClick(RayHitInfo rayHitInfo)
    {
        if (TeldezoFeatureFlags.OutlineSelectByInterior)
        {
            int outlineIndex = outlineIndexByHitTriangle(rayHitInfo);
            if (outlineIndex >= 0) { applicationAction.PERFORM_SegmentationSelectOutline(outlineIndex); return; }
            // If this model has a leaky outline closure, fall back to the polygon test below.
            OutlineInteriorMap map = jawComposite.ensureOutlineInteriorMap();
            // With a valid map, no leaked outlines and an applicable triangle lookup, a miss means
            // the click fell outside every outline, so the polygon test is skipped. It runs when
            // the map is null, has leaked outlines, or the lookup was inapplicable (-2).
            if (map != null && map.leakedOutlines == 0 && outlineIndex != -2) return;
        }

        // Polygon test against each outline's border, projected onto the xz plane.
        for (int i = 0; i < jawComposite.toothOutlines.Count; i++)
        {
            ToothOutline toothOutline = jawComposite.toothOutlines[i];

            List<Vector2> polyPoints2 = new List<Vector2>();
            foreach (Vrtx vrtx in toothOutline.outline)
            {
                // The y axis is dropped and doubles narrow to float, so the test works on the xz
                // footprint only.
                Vector2d v2 = vrtx.position.xz;
                polyPoints2.Add(new Vector2((float)v2.x, (float)v2.y));
            }

            Vector2d p2 = rayHitInfo.pos.xz;
            if (ContainsPoint(polyPoints2.ToArray(), p2))
            {
                applicationAction.PERFORM_SegmentationSelectOutline(i);
                return;
            }
        }
    }

    private int outlineIndexByHitTriangle(RayHitInfo rayHitInfo)
    {
        if (rayHitInfo == null || !rayHitInfo.wasHit) return -1;
        if (rayHitInfo.tId < 0) return -2;
        ModelHandler mh = jawComposite.mh;
        ModelPreciseClickDetector click = activeJawModel.GetComponent<ModelPreciseClickDetector>();
        // Triangle ids index the handler's mesh, so the detector must hit that same mesh object.
        // Otherwise the id could point at an unrelated triangle.
        if (mh == null || click == null || (object)click.assignedMesh != (object)mh.dMesh) return -2;
        OutlineInteriorMap map = jawComposite.ensureOutlineInteriorMap();
        if (map == null) return -1;
        return map.outlineAt(rayHitInfo.tId);
    }

    // Ray-casting (even-odd) algorithm: true if the point lies inside the polygon.
    public static bool ContainsPoint(Vector2[] polyPoints, Vector2d p)
    {
        // j starts at the last vertex, so the first edge tested is the closing edge. An empty
        // polygon returns false.
        int j = polyPoints.Length - 1;
        bool inside = false;
        for (int i = 0; i < polyPoints.Length; j = i++)
        {
            Vector2 pi = polyPoints[i], pj = polyPoints[j];
            // The half-open test counts a vertex lying on the ray once, not twice. It also ensures
            // pi.y != pj.y, so the division below never divides by zero.
            if (((pi.y <= p.y) && (p.y < pj.y)) || ((pj.y <= p.y) && (p.y < pi.y)))
                if (p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x)
                    inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// The key name must match loadDataFromStream, or the saved index is not found.
    /// </summary>
    public override void saveDataToStream(VisFileWriter vfw)
        => vfw.write(targetJawModelIndex, getVisDataName("TargetJawModelIndex"));

    public override void loadDataFromStream(VisFileReader vfr)
        => targetJawModelIndex = vfr.readInt(getVisDataName("TargetJawModelIndex"));

    // Closes every outline, then detects overlapping edges for each one.
    public void detectAndSolveOutlineOverlaps()
    {
        Debug.Log($"[OVL] detectAndSolveOutlineOverlaps START, outlines={jawComposite.toothOutlines.Count}");
        // Every outline is closed before any overlap detection runs, so detection never sees an
        // open outline.
        for (int i = 0; i < jawComposite.toothOutlines.Count; i++)
        {
            Debug.Log($"[OVL] closeOutline {i}");
            jawComposite.toothOutlines[i].closeOutline();
        }
        for (int i = 0; i < jawComposite.toothOutlines.Count; i++)
        {
            Debug.Log($"[OVL] detectOverlappingEdgesForOutline {i}");
            jawComposite.detectOverlappingEdgesForOutline(i);
        }
        Debug.Log("[OVL] detectAndSolveOutlineOverlaps DONE");
    }
}
