using UnityEngine;
using System.Collections.Generic;
using g3;

/// <summary>
/// Computes and displays occlusal proximity heatmaps on tooth surfaces.
///
/// For each tooth, queries the nearby teeth of the opposing jaw through their
/// AABB trees, maps signed distances to colors, writes them to the vertex colors
/// of an overlay mesh and renders it with the Teldezo/OcclusalHeatmapOverlay shader.
/// The overlay is a child of the tooth with an identity local transform.
/// </summary>
public class OcclusalHeatmap : MonoBehaviour
{
    public CollisionDetector assignedCollisionDetector;
    public Material heatmapMaterialTemplate;

    private JawModelInitializer jmi;

    private bool isHeatmapActive = false;
    private bool isInitialized = false;

    // Distance thresholds for color mapping (raw signed distance from surface).
    // Positive = outside gap, negative = penetrating into opposing tooth.
    private const float DIST_DEEP_INTERSECTION = -1.0f;   // Red
    private const float DIST_MEDIUM_INTERSECTION = -0.3f; // Yellow
    private const float DIST_LIGHT_INTERSECTION = 0.0f;   // Green at contact

    private Dictionary<ToothModel, GameObject> heatmapOverlays =
        new Dictionary<ToothModel, GameObject>();

    // Per-tooth color buffer reused across refreshes (V2 perf path).
    private Dictionary<ToothModel, Color32[]> colorBuffers =
        new Dictionary<ToothModel, Color32[]>();

    // Search radius for the nearest-vertex query on the V2 path.
    private const double HEATMAP_QUERY_RANGE_MM = 1.5;

    // Color used for vertices outside every opposing tooth's bounds.
    private static readonly Color32 CLEAR32 = new Color32(0, 0, 0, 0);

    // ---------------------------------------------------------------
    // Initialization
    // ---------------------------------------------------------------

    public void init(CollisionDetector cd, JawModelInitializer initializer)
    {
        this.assignedCollisionDetector = cd;
        this.jmi = initializer;

        Shader overlayShader = Shader.Find("Teldezo/OcclusalHeatmapOverlay");
        if (overlayShader != null)
        {
            this.heatmapMaterialTemplate = new Material(overlayShader);
            this.isInitialized = true;
            Debug.Log("OcclusalHeatmap: Initialized successfully.");
        }
        else
        {
            Debug.LogError("OcclusalHeatmap: Teldezo/OcclusalHeatmapOverlay shader not found!");
        }
    }

    /// <summary>
    /// Lazy initialization — called before any heatmap work if init() was missed.
    /// </summary>
    private void ensureInit()
    {
        if (isInitialized) return;

        // Try to find dependencies if not assigned
        if (this.assignedCollisionDetector == null)
            this.assignedCollisionDetector = GetComponent<CollisionDetector>();
        if (this.assignedCollisionDetector != null && this.jmi == null)
            this.jmi = this.assignedCollisionDetector.jmi;

        if (this.heatmapMaterialTemplate == null)
        {
            Shader overlayShader = Shader.Find("Teldezo/OcclusalHeatmapOverlay");
            if (overlayShader != null)
                this.heatmapMaterialTemplate = new Material(overlayShader);
            else
            {
                Debug.LogError("OcclusalHeatmap: Shader 'Teldezo/OcclusalHeatmapOverlay' not found!");
                // Bails out without setting the flag, so every later refresh searches for the
                // shader again and logs the error again.
                return;
            }
        }

        // Both the lower jaw's model and the overlay material must be present, or this runs again
        // on the next refresh.
        isInitialized = (jmi != null && heatmapMaterialTemplate != null);
        if (isInitialized)
            Debug.Log("OcclusalHeatmap: Lazy init succeeded.");
    }

    // ---------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------

    public void setHeatmapActive(bool active)
    {
        isHeatmapActive = active;
        Debug.Log($"OcclusalHeatmap: setHeatmapActive({active})");
        if (isHeatmapActive)
        {
            ensureInit();
            refreshAllHeatmaps();
        }
        else
        {
            clearAllHeatmaps();
        }
    }

    public void refreshAllHeatmaps()
    {
        if (!isHeatmapActive) return;

        ensureInit();
        if (!isInitialized)
        {
            Debug.LogWarning("OcclusalHeatmap: Cannot refresh - not initialized yet.");
            return;
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        int upperIdx = -1, lowerIdx = -1;
        // If several composites share a jaw type, the last one in the list wins.
        for (int i = 0; i < jmi.jawComposites.Count; i++)
        {
            if (jmi.jawComposites[i].mh.jawType == ModelHandler.ModelJawType.UPPER) upperIdx = i;
            if (jmi.jawComposites[i].mh.jawType == ModelHandler.ModelJawType.LOWER) lowerIdx = i;
        }
        // A heatmap needs one upper and one lower jaw. With either missing, nothing is computed
        // and any existing overlays stay as they are.
        if (upperIdx == -1 || lowerIdx == -1)
        {
            Debug.LogWarning($"OcclusalHeatmap: Need both jaws. Upper={upperIdx} Lower={lowerIdx}");
            return;
        }

        JawComposite upperJaw = jmi.jawComposites[upperIdx];
        JawComposite lowerJaw = jmi.jawComposites[lowerIdx];

        foreach (ToothModel tooth in upperJaw.teethModels)
            computeToothHeatmap(tooth, lowerJaw);
        foreach (ToothModel tooth in lowerJaw.teethModels)
            computeToothHeatmap(tooth, upperJaw);

        stopwatch.Stop();
    }

    /// <summary>
    /// Refresh heatmaps only for the moved tooth and the opposing-jaw teeth whose
    /// bounds meet the moved tooth's bounds expanded by 4 units.
    /// </summary>
    public void refreshHeatmapsAround(ToothModel movedTooth)
    {
        if (!isHeatmapActive) return;
        ensureInit();
        if (!isInitialized || movedTooth == null || movedTooth.boundModelGO == null) return;

        // Find which jaw holds the moved tooth
        int upperIdx = -1, lowerIdx = -1;
        for (int i = 0; i < jmi.jawComposites.Count; i++)
        {
            if (jmi.jawComposites[i].mh.jawType == ModelHandler.ModelJawType.UPPER) upperIdx = i;
            if (jmi.jawComposites[i].mh.jawType == ModelHandler.ModelJawType.LOWER) lowerIdx = i;
        }
        if (upperIdx == -1 || lowerIdx == -1) return;

        JawComposite upperJaw = jmi.jawComposites[upperIdx];
        JawComposite lowerJaw = jmi.jawComposites[lowerIdx];
        // A tooth found in neither jaw ends the refresh at the next check. The opposing jaw is
        // still picked first, but it goes unused before that check.
        bool movedIsUpper = upperJaw.teethModels.Contains(movedTooth);
        JawComposite thisJaw = movedIsUpper ? upperJaw : lowerJaw;
        JawComposite opposingJaw = movedIsUpper ? lowerJaw : upperJaw;
        if (!movedIsUpper && !lowerJaw.teethModels.Contains(movedTooth)) return;

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Recompute heatmap for the moved tooth (positions changed)
        computeToothHeatmap(movedTooth, opposingJaw);

        // AABB pre-filter for the opposing teeth affected by the move.
        Renderer movedRenderer = movedTooth.boundModelGO.GetComponent<Renderer>();
        if (movedRenderer != null)
        {
            Bounds movedBounds = movedRenderer.bounds;
            // The 4-unit margin is wider than the 2-unit one computeToothHeatmap uses, so every
            // opposing tooth that tooth could see after the move gets recomputed.
            movedBounds.Expand(4.0f);
            int affectedCount = 1;
            foreach (ToothModel otherTooth in opposingJaw.teethModels)
            {
                if (otherTooth == null || otherTooth.boundModelGO == null) continue;
                Renderer r2 = otherTooth.boundModelGO.GetComponent<Renderer>();
                if (r2 == null) continue;

                // Opposing teeth outside the expanded bounds keep their old colours, even if the
                // move took the tooth away from them.
                if (movedBounds.Intersects(r2.bounds))
                {
                    computeToothHeatmap(otherTooth, thisJaw);
                    affectedCount++;
                }
            }

            stopwatch.Stop();
        }
    }

    public void clearAllHeatmaps()
    {
        foreach (var kvp in heatmapOverlays)
        {
            if (kvp.Value != null)
            {
                MeshFilter overlayMF = kvp.Value.GetComponent<MeshFilter>();
                if (overlayMF != null && overlayMF.sharedMesh != null) Destroy(overlayMF.sharedMesh);
                Destroy(kvp.Value);
            }
        }
        // Colour buffers in colorBuffers are kept, so a later activation reuses them.
        heatmapOverlays.Clear();
    }

    // ---------------------------------------------------------------
    // Core heatmap computation
    // ---------------------------------------------------------------

    private void computeToothHeatmap(ToothModel sourceTooth, JawComposite opposingJaw)
    {
        if (sourceTooth == null || sourceTooth.boundModelGO == null) return;

        MeshFilter mf = sourceTooth.boundModelGO.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null) return;

        // A hidden tooth also hides its overlay but keeps it cached, so it can be reactivated and
        // need not be rebuilt.
        if (!sourceTooth.boundModelGO.activeSelf)
        {
            if (heatmapOverlays.ContainsKey(sourceTooth))
                heatmapOverlays[sourceTooth].SetActive(false);
            return;
        }

        // Cache world position and rotation once for the tooth.
        Transform t = sourceTooth.boundModelGO.transform;
        Vector3 wPos = t.position;
        Quaternion wRot = t.rotation;

        // Mesh.vertices returns a copy, so it is read once per tooth rather than once per vertex.
        Vector3[] localVertices = mf.sharedMesh.vertices;
        bool v2 = TeldezoFeatureFlags.OcclusalHeatmapPerfV2;

        // V2: reuse per-tooth Color32[] across refreshes. V1: allocate a new
        // Color[] every time.
        Color32[] color32Buffer = null;
        Color[] colorBuffer = null;
        if (v2)
        {
            // The buffer is reallocated when the mesh vertex count changes. A stale length would
            // make the colors32 assignment fail.
            if (!colorBuffers.TryGetValue(sourceTooth, out color32Buffer) || color32Buffer == null
                || color32Buffer.Length != localVertices.Length)
            {
                color32Buffer = new Color32[localVertices.Length];
                colorBuffers[sourceTooth] = color32Buffer;
            }
        }
        else
        {
            colorBuffer = new Color[localVertices.Length];
        }

        // ---- Collect opposing teeth whose bounds meet the tooth's bounds
        // expanded by 2 units.
        List<ToothModel> relevantTeeth = new List<ToothModel>();
        Renderer srcRenderer = sourceTooth.boundModelGO.GetComponent<Renderer>();
        // This return comes after the V2 buffer is allocated, so the buffer stays cached even
        // though the overlay is left untouched.
        if (srcRenderer == null) return;
        Bounds srcBounds = srcRenderer.bounds;
        // A 2-unit margin keeps opposing teeth that are close but not yet touching, so their
        // positive gaps can still be measured.
        srcBounds.Expand(2.0f);

        foreach (ToothModel otherTooth in opposingJaw.teethModels)
        {
            if (otherTooth == null || otherTooth.boundModelGO == null) continue;
            Renderer r = otherTooth.boundModelGO.GetComponent<Renderer>();
            if (r == null) continue;
            if (srcBounds.Intersects(r.bounds)) relevantTeeth.Add(otherTooth);
        }

        // No nearby opposing tooth — V2 hides the overlay, V1 clears it.
        if (relevantTeeth.Count == 0)
        {
            if (v2)
            {
                if (heatmapOverlays.TryGetValue(sourceTooth, out GameObject existing) && existing != null)
                    existing.SetActive(false);
            }
            else
            {
                for (int k = 0; k < colorBuffer.Length; k++)
                    colorBuffer[k] = Color.clear;
                applyOverlay(sourceTooth, mf.sharedMesh, colorBuffer);
            }
            return;
        }

        // V2 only: precompute each opposing tooth's bounds, expanded by 3 units,
        // for a per-vertex pre-check.
        Bounds[] opposingBounds = null;
        if (v2)
        {
            opposingBounds = new Bounds[relevantTeeth.Count];
            for (int k = 0; k < relevantTeeth.Count; k++)
            {
                Bounds ob = relevantTeeth[k].boundModelGO.GetComponent<Renderer>().bounds;
                // 3 units is wider than the 1.5 query range, so vertices that could still find a
                // neighbour pass the pre-check.
                ob.Expand(3.0f);
                opposingBounds[k] = ob;
            }
        }

        bool anyHit = false;

        for (int i = 0; i < localVertices.Length; i++)
        {
            // World position from rotation and translation only
            Vector3 wV = wRot * localVertices[i] + wPos;

            // If no opposing tooth gives a hit, this stays at MaxValue and maps to clear.
            float closestDistSigned = float.MaxValue;

            // V2: the vertex must lie inside at least one opposing tooth's
            // expanded bounds; else clear.
            if (v2)
            {
                bool inGroupAABB = false;
                for (int k = 0; k < opposingBounds.Length; k++)
                {
                    if (opposingBounds[k].Contains(wV)) { inGroupAABB = true; break; }
                }
                if (!inGroupAABB)
                {
                    color32Buffer[i] = CLEAR32;
                    continue;
                }
            }

            foreach (ToothModel opp in relevantTeeth)
            {
                // The lite tree and lite mesh are preferred for speed. Each tree must index the
                // mesh paired with it, or vertex indices would point into the wrong mesh.
                DMeshAABBTree3 oppTree = opp.liteDTreeMesh ?? opp.dTreeMesh;
                DMesh3 oppMesh = opp.liteDMesh ?? opp.dMesh;
                if (oppTree == null || oppMesh == null) continue;

                Vector3d oppPos = (Vector3d)opp.boundModelGO.transform.position;
                Quaterniond oppRot = (Quaterniond)opp.boundModelGO.transform.rotation;
                // The vertex is moved into the opposing tooth's local frame, so its tree can be
                // queried without rebuilding it in world space.
                Vector3d localVInOpp = oppRot.Inverse() * ((Vector3d)wV - oppPos);

                // V2: limit the search to the query range. V1: unlimited.
                int closestIdx = v2
                    ? oppTree.FindNearestVertex(localVInOpp, HEATMAP_QUERY_RANGE_MM)
                    : oppTree.FindNearestVertex(localVInOpp, double.MaxValue);
                // -1 means no vertex was found within range, which only happens on the V2 limited
                // search.
                if (closestIdx == -1) continue;

                Vector3d oppVPos = oppMesh.GetVertex(closestIdx);
                // This is the distance to the nearest vertex, not to the surface, so on coarse
                // meshes it can overstate the true gap.
                double distUnsigned = localVInOpp.Distance(oppVPos);

                // Signed distance: negative when the vertex lies behind the
                // opposing surface (against its normal).
                double distSigned = distUnsigned;
                Vector3d oppNormal = Vector3d.Zero;
                bool hasNormal = false;

                if (oppMesh.HasVertexNormals)
                {
                    oppNormal = (Vector3d)oppMesh.GetVertexNormal(closestIdx);
                    hasNormal = true;
                }
                else
                {
                    foreach (int orig_tri in oppMesh.VtxTrianglesItr(closestIdx))
                        oppNormal += oppMesh.GetTriNormal(orig_tri);

                    // The 0.0001 threshold skips vertices whose face normals cancel out or that
                    // have no triangles. Those keep a positive, unsigned distance.
                    if (oppNormal.LengthSquared > 0.0001d)
                    {
                        oppNormal.Normalize();
                        hasNormal = true;
                    }
                }

                if (hasNormal)
                {
                    Vector3d toOpp = localVInOpp - oppVPos;
                    double dot = toOpp.Dot(oppNormal);
                    // A negative dot means the point lies behind the opposing surface, so it
                    // counts as penetration.
                    if (dot < 0)
                        distSigned = -distUnsigned;
                }

                // Across the opposing teeth, the smallest signed value wins, so penetration into
                // any one tooth overrides a gap to another.
                if ((float)distSigned < closestDistSigned)
                    closestDistSigned = (float)distSigned;
            }

            Color colorValue = mapDistanceToColor(closestDistSigned);
            if (v2)
            {
                color32Buffer[i] = colorValue;
                // Only colours with alpha above zero count. Any distance above 0 maps to clear, so
                // a tooth with only gaps hides its overlay.
                if (colorValue.a > 0f) anyHit = true;
            }
            else
            {
                colorBuffer[i] = colorValue;
            }
        }

        if (v2)
        {
            // Hide overlay if no vertex hit — avoids rendering an all-clear mesh.
            if (!anyHit)
            {
                if (heatmapOverlays.TryGetValue(sourceTooth, out GameObject existing) && existing != null)
                    existing.SetActive(false);
                return;
            }
            applyOverlay32(sourceTooth, mf.sharedMesh, color32Buffer);
        }
        else
        {
            applyOverlay(sourceTooth, mf.sharedMesh, colorBuffer);
        }
    }

    // ---------------------------------------------------------------
    // V2 path — Color32 buffer with cached overlay GO
    // ---------------------------------------------------------------

    /// <summary>
    /// V2 overlay write: writes Color32 into the existing overlay mesh's
    /// vertex colors, creating the overlay if needed.
    /// </summary>
    private void applyOverlay32(ToothModel sourceTooth, Mesh originalMesh, Color32[] colors32)
    {
        if (heatmapOverlays.TryGetValue(sourceTooth, out GameObject existingOverlay)
            && existingOverlay != null)
        {
            existingOverlay.SetActive(true);
            MeshFilter mfo = existingOverlay.GetComponent<MeshFilter>();
            // MeshFilter.mesh hands back this filter's own instance, so writing colours never
            // touches the tooth's shared mesh.
            mfo.mesh.colors32 = colors32;
        }
        else
        {
            GameObject overlayGO = createOverlayGO(sourceTooth, originalMesh, out MeshFilter overlayMF);
            overlayMF.mesh.colors32 = colors32;
        }
    }

    // ---------------------------------------------------------------
    // Color mapping
    // ---------------------------------------------------------------

    private Color mapDistanceToColor(float dist)
    {
        // Example: -1.2 gives solid red. -0.65 gives t = 0.5, halfway from red to yellow. -0.15
        // gives t = 0.5 between yellow and green.
        if (dist <= DIST_DEEP_INTERSECTION)
            return new Color(1.0f, 0.0f, 0.0f, 0.85f); // Red

        if (dist <= DIST_MEDIUM_INTERSECTION)
        {
            float t = (dist - DIST_DEEP_INTERSECTION) / (DIST_MEDIUM_INTERSECTION - DIST_DEEP_INTERSECTION);
            return Color.Lerp(
                new Color(1.0f, 0.0f, 0.0f, 0.85f),
                new Color(1.0f, 1.0f, 0.0f, 0.80f),
                t);
        }

        if (dist <= DIST_LIGHT_INTERSECTION)
        {
            float t = (dist - DIST_MEDIUM_INTERSECTION) / (DIST_LIGHT_INTERSECTION - DIST_MEDIUM_INTERSECTION);
            return Color.Lerp(
                new Color(1.0f, 1.0f, 0.0f, 0.80f),
                new Color(0.0f, 1.0f, 0.0f, 0.75f),
                t);
        }

        // Any gap above zero, and MaxValue from a vertex with no hits, gives alpha 0.
        return Color.clear; // Clear outside gap
    }

    // ---------------------------------------------------------------
    // Overlay GameObject management
    // ---------------------------------------------------------------

    /// <summary>
    /// Creates or updates a child GameObject that renders the heatmap on top of
    /// the source tooth using the Teldezo/OcclusalHeatmapOverlay shader with
    /// vertex colors.
    /// </summary>
    private void applyOverlay(ToothModel sourceTooth, Mesh originalMesh, Color[] colors)
    {
        GameObject overlayGO;
        MeshFilter overlayMF;

        if (heatmapOverlays.TryGetValue(sourceTooth, out overlayGO) && overlayGO != null)
        {
            overlayGO.SetActive(true);
            overlayMF = overlayGO.GetComponent<MeshFilter>();
        }
        else
        {
            overlayGO = createOverlayGO(sourceTooth, originalMesh, out overlayMF);
        }

        overlayMF.mesh.colors = colors;
    }

    /// <summary>
    /// Creates the child overlay GameObject with cloned mesh + overlay material.
    /// </summary>
    private GameObject createOverlayGO(ToothModel sourceTooth, Mesh originalMesh, out MeshFilter overlayMF)
    {
        GameObject overlayGO = new GameObject($"HeatmapOverlay_{sourceTooth.boundModelGO.name}");
        // With an identity local transform the cloned vertices line up exactly with the tooth's,
        // including its scale.
        overlayGO.transform.SetParent(sourceTooth.boundModelGO.transform, false);
        overlayGO.transform.localPosition = Vector3.zero;
        overlayGO.transform.localRotation = Quaternion.identity;
        overlayGO.transform.localScale = Vector3.one;

        overlayMF = overlayGO.AddComponent<MeshFilter>();
        MeshRenderer overlayMR = overlayGO.AddComponent<MeshRenderer>();

        // Clone the source mesh (same vertex positions as the tooth)
        Mesh overlayMesh = Instantiate(originalMesh);
        overlayMF.mesh = overlayMesh;

        // All overlays share this one material instance. The per-tooth difference lives only in
        // vertex colours.
        overlayMR.material = heatmapMaterialTemplate;

        heatmapOverlays[sourceTooth] = overlayGO;

        // Exclude from selection/collision raycasts
        overlayGO.layer = LayerMask.NameToLayer("Ignore Raycast");

        Debug.Log($"OcclusalHeatmap: Created overlay for {sourceTooth.boundModelGO.name}");
        return overlayGO;
    }
}
