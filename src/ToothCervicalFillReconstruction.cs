/*
 * Extends each tooth mesh past its open rim and then reshapes the new geometry toward adjacent
 * teeth, working through the jaw's teeth in list order. For each tooth with a mesh and at least
 * three outline points, classifySide measures the closest distance from its neighbor-facing
 * vertices to the previous and next teeth's meshes. reconstructTooth then extrudes the largest
 * boundary loop into tapered rings, closes the resulting hole and, for closed or near contacts,
 * pushes the new ring vertices toward that neighbor. Meshes store coordinates relative to each
 * tooth's centroid, so every cross-tooth query adds one centroid and subtracts the other. Each
 * mesh is edited in place and its AABB tree is rebuilt before the next tooth, so the previous
 * neighbor is measured in its reconstructed shape and the next in its original one, and
 * validateReconstruction finally re-measures each adjacent pair and logs gaps and penetrations.
 */
using System;
using System.Collections.Generic;
using g3;
using UnityEngine;

/// <summary>
/// PRODUCTION-GRADE tooth root/interproximal reconstruction module.
/// Performed on ToothModel's dMesh BEFORE rendering.
///
/// Inputs: Mapped tooth meshes with known rendered contact state.
/// Outputs: Reconstructed tooth meshes with closed D/M surfaces and restored cervical volume.
/// </summary>
public static class ToothCervicalFillReconstruction
{
    /// <summary>
    /// When false, the entry point returns before logging anything or touching any mesh.
    /// </summary>
    public static bool enableReconstruction = true;
    /// <summary>
    /// Gates the per-tooth log lines, the warnings inside reconstructTooth and the per-pair
    /// validation logs, including the violation count.
    /// </summary>
    public static bool debugReconstruction = true;

    // Contact classification thresholds (mm)
    private const double OPEN_GAP_THRESHOLD = 0.3;
    /// <summary>
    /// Used only by closeGapAtContact, as the smallest region radius it accepts before falling back
    /// to 1 mm.
    /// </summary>
    private const double CONTACT_PATCH_RADIUS = 0.1;
    /// <summary>
    /// Gaps below this are closed contacts. Only gaps at or above it get the contact-point
    /// extension in applyExactFill, and closeGapAtContact adds it to half the gap.
    /// </summary>
    private const double CONTACT_CLEARANCE_TOLERANCE = 0.01;
    private const double BOUNDARY_SHRINK = 0.5;
    private const double ELLIPSE_WIDTH_FRACTION = 0.1;
    /// <summary>
    /// Each ring adds one vertex per rim vertex and two triangles per rim edge, so a 40-vertex rim
    /// gains 480 vertices and 960 triangles.
    /// </summary>
    private const int SISOID_RING_COUNT = 12;      // Ara katman sayısı (pürüzsüz Sisöid eğriler için)
    /// <summary>
    /// Each pass moves a smoothed vertex 30% of the way toward the average of its mesh neighbors.
    /// </summary>
    private const int SMOOTH_PASSES = 20;
    private const double SMOOTH_WEIGHT = 0.3;

    /// <summary>
    /// Chosen in classifySide from the smallest facing-vertex distance. If no facing vertex finds a
    /// triangle, the distance stays at double.MaxValue and the mode is open.
    /// </summary>
    public enum SideContactMode
    {
        CLOSED_CONTACT_MODE = 0,     // gap < 0.01mm actual
        NEAR_CONTACT_MODE = 1,       // 0.01mm <= gap < 0.3mm
        OPEN_GAP_MODE = 2            // gap >= 0.3mm or no neighbor
    }

    /// <summary>
    /// Built once per side by classifySide. Points are in the owning tooth's centroid-relative
    /// frame, except contactPointNeighborLocal, which is in the neighbor's frame and must be
    /// shifted by both centroids before it is compared.
    /// </summary>
    private struct SideClassification
    {
        public SideContactMode mode;
        public int neighborIndex;
        public double gapDistance;
        public Vector3d contactPointLocal;         // Contact point near this tooth
        public Vector3d contactPointNeighborLocal;  // Contact point on neighbor
        public Vector3d interToothDir;              // Unit vector from this tooth to neighbor
    }

    // ══════════════════════════════════════════════════════════════
    // ANA FONKSİYON
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// Main entry point: process all teeth after mapping. 
    /// </summary>
    public static void runCervicalFillReconstruction(JawComposite jaw)
    {
        if (!enableReconstruction) return;

        Debug.Log("═══ TOOTH_CERVICAL_FILL_RECONSTRUCTION: START ═══");

        // One exception ends processing of the remaining teeth and skips validation. Meshes
        // already edited keep their changes.
        try
        {
            var teeth = jaw.teethModels;
            for (int i = 0; i < teeth.Count; i++)
            {
                var tooth = teeth[i];
                // Skipped teeth stay unchanged but can still serve as neighbors, because the
                // neighbor checks below only require a mesh.
                if (tooth.dMesh == null || tooth.outlinePositions == null || tooth.outlinePositions.Count < 3)
                    continue;

                // Built here so this tooth has a tree when the next tooth classifies it as a
                // neighbor. It is rebuilt after reconstruction so later queries see the new skirt.
                if (tooth.dTreeMesh == null)
                    tooth.dTreeMesh = new DMeshAABBTree3(tooth.dMesh, autoBuild: true);

                // Classify neighbors
                SideClassification? mesialClass = null;
                SideClassification? distalClass = null;

                // The previous tooth has already been reconstructed in this loop, so its skirt
                // takes part in the distance query. The next tooth is still unmodified.
                if (i > 0 && teeth[i - 1].dMesh != null)
                    mesialClass = classifySide(tooth, teeth[i - 1], i, i - 1);

                if (i < teeth.Count - 1 && teeth[i + 1].dMesh != null)
                    distalClass = classifySide(tooth, teeth[i + 1], i, i + 1);

                // Reconstruct cervical region
                reconstructTooth(tooth, mesialClass, distalClass, teeth);

                // Invalidate tree
                tooth.dTreeMesh = new DMeshAABBTree3(tooth.dMesh, autoBuild: true);

                if (debugReconstruction)
                {
                    // A side whose gap is double.MaxValue, because no facing vertex hit a
                    // triangle, prints that raw value.
                    string mDesc = mesialClass.HasValue ? mesialClass.Value.mode.ToString() + " gap=" + mesialClass.Value.gapDistance.ToString("F3") : "N/A";
                    string dDesc = distalClass.HasValue ? distalClass.Value.mode.ToString() + " gap=" + distalClass.Value.gapDistance.ToString("F3") : "N/A";
                    Debug.Log($"  TOOTH_CERVICAL_FILL_RECONSTRUCTION: Tooth {i} [{tooth.medicalIndex}] mesial={mDesc} distal={dDesc}");
                }
            }

            // Post-reconstruction validation
            validateReconstruction(teeth);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            Debug.LogError("TOOTH_CERVICAL_FILL_RECONSTRUCTION: FAILED — " + ex.Message);
        }

        Debug.Log("═══ TOOTH_CERVICAL_FILL_RECONSTRUCTION: DONE ═══");
    }

    // ══════════════════════════════════════════════════════════════
    // A. CONTACT REGION CLASSIFICATION
    // ══════════════════════════════════════════════════════════════

    private static SideClassification classifySide(
        ToothModel tooth, ToothModel neighbor, int toothIdx, int neighborIdx)
    {
        // Unit direction between centroids. It defines both the facing half-space and the push
        // direction used later in applyExactFill.
        Vector3d interToothDir = (neighbor.centroid - tooth.centroid).Normalized;

        // Ensure neighbor tree exists
        if (neighbor.dTreeMesh == null)
            neighbor.dTreeMesh = new DMeshAABBTree3(neighbor.dMesh, autoBuild: true);

        // Find closest point on neighbor for vertices on the facing side
        double minDist = double.MaxValue;
        Vector3d bestContactLocal = Vector3d.Zero;
        Vector3d bestContactNeighbor = Vector3d.Zero;

        // Brute force: every facing vertex runs one nearest-triangle query against the neighbor's
        // tree.
        foreach (int vLocal in tooth.dMesh.VertexIndices())
        {
            var vw = tooth.dMesh.GetVertex(vLocal);       // local coords
            // Vertices are centroid-relative, so this keeps the half of the tooth on the
            // neighbor's side of a plane through the centroid.
            if (vw.Dot(interToothDir) <= 0) continue;     // skip non-facing

            // Query in local space: convert local → world (+centroid), query neighbor tree in local space
            var queryWorld = vw + tooth.centroid;                               // local → world
            // Example: with this centroid at (10,0,0) and the neighbor's at (18,0,0), vertex
            // (3,0,0) becomes world point (13,0,0), which is (-5,0,0) in the neighbor's frame.
            var qLocal = queryWorld - neighbor.centroid;                         // → neighbor local space

            // With an unlimited search distance, a triangle is found whenever the neighbor mesh
            // has any triangles.
            int tri = neighbor.dTreeMesh.FindNearestTriangle(qLocal, double.MaxValue);
            if (tri >= 0)
            {
                var result = MeshQueries.TriangleDistance(neighbor.dTreeMesh.Mesh, tri, qLocal);
                double dist = Math.Sqrt(result.DistanceSquared);
                if (dist < minDist)
                {
                    minDist = dist;
                    bestContactLocal = vw;           // local coords (what we work with in this function)
                    bestContactNeighbor = result.TriangleClosest; // in neighbor local space
                }
            }
        }

        SideContactMode mode;
        // Example: 0.005 mm gives closed, 0.1 mm gives near, and exactly 0.3 mm is open because
        // the test is strict.
        if (minDist < OPEN_GAP_THRESHOLD && minDist != double.MaxValue)
        {
            mode = minDist < CONTACT_CLEARANCE_TOLERANCE
                ? SideContactMode.CLOSED_CONTACT_MODE
                : SideContactMode.NEAR_CONTACT_MODE;
        }
        else
        {
            mode = SideContactMode.OPEN_GAP_MODE;
        }

        // If no facing vertex was tested, both contact points stay at zero and gapDistance stays
        // at double.MaxValue.
        return new SideClassification
        {
            mode = mode,
            neighborIndex = neighborIdx,
            gapDistance = minDist,
            contactPointLocal = bestContactLocal,
            contactPointNeighborLocal = bestContactNeighbor,
            interToothDir = interToothDir
        };
    }

    // ══════════════════════════════════════════════════════════════
    // B–C. REGIONAL CERVICAL FILL + JUNCTION CONTINUITY
    // ══════════════════════════════════════════════════════════════

    private static void reconstructTooth(
        ToothModel tooth,
        SideClassification? mesialClass,
        SideClassification? distalClass,
        List<ToothModel> teeth)
    {
        // The tooth's stored axis, normalized. The skirt direction is later forced to point
        // against it.
        Vector3d origLongAxis = new Vector3d(tooth.longAxis.x, tooth.longAxis.y, tooth.longAxis.z).Normalized;
        // A mesh with no open boundary, or whose largest loop has fewer than 10 vertices, is
        // returned unchanged.
        var initialBoundaryLoops = new MeshBoundaryLoops(tooth.dMesh);
        if (initialBoundaryLoops.Loops == null || initialBoundaryLoops.Loops.Count == 0)
        {
            if (debugReconstruction) Debug.LogWarning($"    Tooth {tooth.medicalIndex} has no boundary loops.");
            return;
        }

        // The loop with the most vertices is taken as the rim to extend. Any other loops are left
        // open.
        var initialMainLoop = initialBoundaryLoops.Loops[0];
        foreach (var ln in initialBoundaryLoops.Loops)
            if (ln.Vertices.Length > initialMainLoop.Vertices.Length)
                initialMainLoop = ln;
            
        if (initialMainLoop.Vertices.Length < 10) return;
        
        int initialOuterCount = initialMainLoop.Vertices.Length;

        // --- COMPUTE KNOWN SAFE BASELINE ---
        Vector3d knownApicalCenter = Vector3d.Zero;
        // knownApicalCenter ends as the average of the rim vertices. allProjs stores each rim
        // position index, not a vertex id, with its height along the stored axis.
        double minGlobalProj = double.MaxValue;
        var allProjs = new List<KeyValuePair<int, double>>();
        for (int j = 0; j < initialOuterCount; j++)
        {
            var p = tooth.dMesh.GetVertex(initialMainLoop.Vertices[j]);
            knownApicalCenter += p;
            double proj = p.Dot(origLongAxis);
            if (proj < minGlobalProj) minGlobalProj = proj;
            allProjs.Add(new KeyValuePair<int, double>(j, proj));
        }
        knownApicalCenter /= initialOuterCount;
        
        // --- COMPUTE DYNAMIC BARYCENTERS FOR LONGAXIS (LEAST DISTORTIVE) ---
        allProjs.Sort((a, b) => a.Value.CompareTo(b.Value));
        // Number of lowest rim vertices to average: a quarter of the rim, at least 3. For example,
        // 40 vertices gives 10 and 10 vertices gives 3.
        int nominalCount = Math.Max(3, initialOuterCount / 4);
        Vector3d nominalBarycenter = Vector3d.Zero;
        for (int j = 0; j < nominalCount; j++)
        {
            int vLocal = allProjs[j].Key;
            nominalBarycenter += tooth.dMesh.GetVertex(initialMainLoop.Vertices[vLocal]);
        }
        // After the ascending sort, this is the average of the rim's lowest-lying vertices along
        // the stored axis.
        nominalBarycenter /= nominalCount;
        
        // The skirt direction runs from the rim center toward that low-lying barycenter.
        var dynamicLongAxisNormal = nominalBarycenter - knownApicalCenter;
        // If the offset's squared length is 0.001 or less (a length under about 0.032 mm), the
        // opposite of the stored axis is used instead.
        if (dynamicLongAxisNormal.LengthSquared > 0.001) dynamicLongAxisNormal.Normalize();
        else dynamicLongAxisNormal = -origLongAxis;
        
        // Forces the direction to have a non-positive dot with the stored axis, so the skirt
        // always grows against it.
        if (dynamicLongAxisNormal.Dot(origLongAxis) > 0) dynamicLongAxisNormal = -dynamicLongAxisNormal;
        
        if (debugReconstruction)
        {
            Debug.Log($"    TOOTH_CERVICAL_FILL_RECONSTRUCTION: Dynamic axis from {nominalCount} lowest verts. Dir={dynamicLongAxisNormal}");
        }

        // --- PARAMETERS (Cervical Zafiyet Kapatma) ---
        const double BASE_SKIRT_LENGTH = 6.0;  // Aşağı uzunluk (mm)

        int currentLoopCount = SISOID_RING_COUNT;
        // A copy, so later ring arrays never alias the boundary loop's own array.
        int[] currentLoopVertices = (int[])initialMainLoop.Vertices.Clone();
        // Holds every vertex added by extrusion, plus the hole filler's center vertex.
        // applyExactFill only moves these, so the original crown vertices stay where they are.
        HashSet<int> skirtVids = new HashSet<int>();

        // Runs only after extrusion and hole closure, so it sees the full skirt. Open-gap sides
        // and neighbors without an outline are left unchanged.
        void applyExactFill(SideClassification sideClass)
        {
            if (sideClass.mode == SideContactMode.OPEN_GAP_MODE) return;

            Vector3d contactNormal = sideClass.interToothDir; // Komşunun suzulduğu eksen
            Vector3d sideFilterNormal = Vector3d.Cross(origLongAxis, contactNormal);
            if (sideFilterNormal.Length > 0.001) sideFilterNormal.Normalize(0.0);

            // neighborIndex holds the index into teeth stored by classifySide, so this is the same
            // neighbor that was measured.
            var neighbor = teeth[sideClass.neighborIndex];
            if (neighbor.outlinePositions == null) return;

            // Komşuya en yakın olan en geniş (vestibüler) kenar çizgisini bulmak için:
            List<Vector3d> neighborFacingOuterVerts = new List<Vector3d>();
            // Outline points are converted to world space to compare teeth. Points within 2 mm of
            // any neighbor outline point are kept in local form, and fewer than two such points
            // ends the fill.
            foreach (var o in tooth.outlinePositions)
            {
                var w = o + tooth.centroid;
                double minDist = double.MaxValue;
                foreach (var no in neighbor.outlinePositions)
                {
                    double dist = w.Distance(no + neighbor.centroid);
                    if (dist < minDist) minDist = dist;
                }
                if (minDist < 2.0) neighborFacingOuterVerts.Add(o);
            }

            if (neighborFacingOuterVerts.Count < 2) return;

            // Among those points, picks the one highest along the stored axis.
            double maxWideProj = double.MinValue;
            Vector3d widestOuterVert = Vector3d.Zero;
            foreach (var o in neighborFacingOuterVerts)
            {
                double proj = o.Dot(origLongAxis);
                if (proj > maxWideProj)
                {
                    maxWideProj = proj;
                    widestOuterVert = o;
                }
            }
            
            // That point's reach toward the neighbor sets the upper limit. The lower limit,
            // minInterdentalRef, is 10% of it.
            double wideContactRef = widestOuterVert.Dot(contactNormal);
            // Threshold ("%10 * 0.1 KURALI"): Geniş kenarın gideceği minimum interdental genişlik noktası
            double minInterdentalRef = wideContactRef * 0.1; 
            
            // Collects skirt vertices on the neighbor's side of the centroid and the largest reach
            // among them, which normalizes reachRatio below.
            var affectedFacingVertices = new List<int>();
            double maxFacingProjection = double.MinValue;
            foreach (int vLocal in skirtVids)
            {
                var cand = tooth.dMesh.GetVertex(vLocal);
                double candProj = cand.Dot(contactNormal);
                if (candProj > 0) 
                {
                    affectedFacingVertices.Add(vLocal);
                    if (candProj > maxFacingProjection) maxFacingProjection = candProj;
                }
            }

            // Counted only for the debug log.
            int constrainedCount = 0;

            foreach (int vLocal in affectedFacingVertices)
            {
                var v = tooth.dMesh.GetVertex(vLocal);
                double proj = v.Dot(contactNormal);
                
                // The limit grows from minInterdentalRef to wideContactRef with the vertex's reach toward the neighbor
                double reachRatio = proj / maxFacingProjection;
                if (reachRatio < 0 || reachRatio > 1) reachRatio = 0;
                // Example: with wideContactRef 4 mm and minInterdentalRef 0.4 mm, a vertex at half
                // of maxFacingProjection gets a limit of 0.4 + 3.6 × 0.5 = 2.2 mm.
                double limit = minInterdentalRef + (wideContactRef - minInterdentalRef) * reachRatio;
                // Vertices short of their limit are pushed along the contact direction exactly
                // onto it. Vertices already past it are left where they are and are never pulled
                // back.
                if (proj < limit)
                {
                    double shift = limit - proj;
                    tooth.dMesh.SetVertex(vLocal, v + contactNormal * shift);
                    constrainedCount++;
                }
            }
            
            // Only near contacts reach this stage: closed contacts fail this test and open gaps
            // returned earlier. The stage starts from the positions the limit pass above produced.
            if (sideClass.gapDistance > CONTACT_CLEARANCE_TOLERANCE)
            {
                var cLocal = sideClass.contactPointLocal;
                // Only skirt vertices within 2 mm of this tooth's contact point are extended.
                double cRadius = 2.0; 
                bool clampHalf = TeldezoFeatureFlags.ContactHalfGapClamp;
                double sharedLimit = 0;
                if (clampHalf)
                {
                    var neighborContactWorld = sideClass.contactPointNeighborLocal + neighbor.centroid;
                    var neighborContactLocal = neighborContactWorld - tooth.centroid;
                    // Midpoint between the two contact points along the contact direction, both in
                    // this tooth's frame. For example, 4.0 and 4.2 give 4.1.
                    sharedLimit = 0.5 * (sideClass.contactPointLocal.Dot(contactNormal) + neighborContactLocal.Dot(contactNormal));
                }

                foreach (int vLocal in affectedFacingVertices)
                {
                    var v = tooth.dMesh.GetVertex(vLocal);
                    double d = v.Distance(cLocal);
                    if (d > cRadius) continue;

                    // Weight is cos² of the scaled distance. It is 1 at the contact point and 0 at
                    // 2 mm, so the full extension lands at the contact point and fades out at the rim.
                    double factor = Math.Cos((d / cRadius) * Math.PI * 0.5);
                    factor *= factor;

                    double desiredExtension;
                    if (clampHalf)
                    {
                        // Example: gap 0.2 mm and factor 1 give 0.1 mm. A vertex already at 4.05
                        // with sharedLimit 4.1 is capped to 0.05 mm, and one past the midpoint
                        // gets 0 rather than a backward move.
                        desiredExtension = sideClass.gapDistance * 0.5 * factor;
                        double maxAllowed = Math.Max(0, sharedLimit - v.Dot(contactNormal));
                        if (desiredExtension > maxAllowed) desiredExtension = maxAllowed;
                    }
                    else
                    {
                        // Without the flag, a vertex at the contact point moves by the full gap.
                        desiredExtension = sideClass.gapDistance * factor;
                    }
                    var moved = v + sideClass.interToothDir * desiredExtension;
                    tooth.dMesh.SetVertex(vLocal, moved);
                }
            }

            if (debugReconstruction)
            {
                Debug.Log($"    Extrusion fill applied to {constrainedCount} skirt vertices on side {sideClass.neighborIndex}");
            }
        }

        // --- DOĞRU HAILE NORMALİ HESAPLA ---
        Vector3d loopNormal = Vector3d.Zero;
        // Sums cross products of consecutive rim vertices taken from the rim center, which gives
        // twice the loop's vector area. Its sign against the skirt direction shows which way the
        // rim runs.
        for (int j = 0; j < currentLoopVertices.Length; j++)
        {
            var v0 = tooth.dMesh.GetVertex(currentLoopVertices[j]);
            var v1 = tooth.dMesh.GetVertex(currentLoopVertices[(j + 1) % currentLoopVertices.Length]);
            var a = v0 - knownApicalCenter;
            var b = v1 - knownApicalCenter;
            loopNormal += Vector3d.Cross(a, b);
        }
        bool originalCCW = loopNormal.Dot(dynamicLongAxisNormal) > 0;

        // === ONION RING EXTRUSION (DOĞRU WINDING) ===
        for (int i = 1; i <= currentLoopCount; i++)
        {
            // Example: ring 6 of 12 gives linearT 0.5, a smoothstep of 0.5, getNarrowerT 0.55 and
            // an offset of 3 mm. Ring 12 gives 1, 1, 0.1 and 6 mm.
            double linearT = (double)i / currentLoopCount;
            double sisoidT = linearT * linearT * (3.0 - 2.0 * linearT);
            double getNarrowerT = 1.0 - (sisoidT * 0.9);
            double dynamicTranslation = linearT * BASE_SKIRT_LENGTH;

            var outwardDir = dynamicLongAxisNormal * dynamicTranslation;
            // Keeps only the part of the low-barycenter offset perpendicular to the skirt
            // direction, normalized when it is non-zero. Its inputs never change, so every ring
            // gets the same value.
            Vector3d centerToOuter = nominalBarycenter - knownApicalCenter;
            centerToOuter = centerToOuter - dynamicLongAxisNormal * centerToOuter.Dot(dynamicLongAxisNormal);
            if (centerToOuter.LengthSquared > 0.0)
                centerToOuter.Normalize();
            
            // Dikey eksen boyunca uzan, ışınsal yönde de bak
            double radialScale = sisoidT * 1.5;
            // The rim center, shifted by the same offset as this ring's points. Each point is
            // pulled toward it.
            var tiltedCenter = knownApicalCenter + outwardDir + centerToOuter * radialScale;

            var nextLoopVertices = new int[currentLoopVertices.Length];
            for (int j = 0; j < currentLoopVertices.Length; j++)
            {
                int prevVert = currentLoopVertices[j];
                var prevPtPos = tooth.dMesh.GetVertex(prevVert);
                // Each point starts from the previous ring's point, so the per-ring offsets add up
                // from ring to ring.
                var translatedPt = prevPtPos + outwardDir + centerToOuter * radialScale;
                var toCenter = tiltedCenter - translatedPt;

                // Moves the point a fraction 0.9 × smoothstep of the way toward the shifted
                // center. At ring 6 that is 45% and at the last ring 90%, which narrows the skirt.
                var blendedPos = translatedPt + toCenter * (1.0 - getNarrowerT);
                // One new vertex per rim position, in the same order, so index j matches across
                // all rings.
                int appendedVid = tooth.dMesh.AppendVertex(blendedPos);
                nextLoopVertices[j] = appendedVid;
                skirtVids.Add(appendedVid);
            }

            // Halkaların arası boşsa, her halka için üçgenleri ördür (künt kemer etkisi).
            for (int j = 0; j < currentLoopVertices.Length; j++)
            {
                // Each edge between consecutive rings forms a quad split into two triangles. The
                // modulo wraps the last edge back to index 0.
                int curA = currentLoopVertices[j];
                int curB = currentLoopVertices[(j + 1) % currentLoopVertices.Length];
                int nxtA = nextLoopVertices[j];
                int nxtB = nextLoopVertices[(j + 1) % nextLoopVertices.Length];

                // Poly yüzlerine dokunmuyoruz, normale göre dönüşü ayarlıyoruz
                if (originalCCW)
                {
                    // The triangle order follows the rim's orientation found above, so both
                    // triangles of every quad wind the same way.
                    tooth.dMesh.AppendTriangle(curA, curB, nxtA);
                    tooth.dMesh.AppendTriangle(curB, nxtB, nxtA);
                }
                else
                {
                    tooth.dMesh.AppendTriangle(curA, nxtA, curB);
                    tooth.dMesh.AppendTriangle(curB, nxtA, nxtB);
                }
            }

            // The next ring is built from this ring's new vertices.
            currentLoopVertices = nextLoopVertices;
        }

        // === BOTTOM HOLE CLOSURE (Cervical Zafiyet Çıpakay Kapatma) ===
        try
        {
            // After extrusion, the old rim is interior, so the open loops are found again. The
            // loop holding the most skirt vertices is taken as the far end.
            var bottomBoundaryLoops = new MeshBoundaryLoops(tooth.dMesh);
            if (bottomBoundaryLoops.Loops != null && bottomBoundaryLoops.Loops.Count > 0)
            {
                EdgeLoop bottomLoopToClose = null;
                int maxSkirtVerts = 0;

                foreach (var ln in bottomBoundaryLoops.Loops)
                {
                    int skirtCount = 0;
                    foreach (int vid in ln.Vertices)
                    {
                        if (skirtVids.Contains(vid)) skirtCount++;
                    }

                    if (skirtCount > maxSkirtVerts)
                    {
                        maxSkirtVerts = skirtCount;
                        bottomLoopToClose = ln;
                    }
                }

                // If no loop contains a skirt vertex, nothing is filled.
                if (bottomLoopToClose != null)
                {
                    // The filler's new center vertex is added to skirtVids so the side fills may
                    // move it too.
                    var filler = new SimpleHoleFiller(tooth.dMesh, (EdgeLoop)bottomLoopToClose);
                    filler.Fill();
                    if (filler.NewVertex != -1) skirtVids.Add(filler.NewVertex);

                    if (debugReconstruction)
                    {
                        var loopVec = (EdgeLoop)bottomLoopToClose;
                        Debug.Log($"    Bottom hole closed via SimpleHoleFiller ({loopVec.Vertices.Length} verts)");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only logged when debugging. Reconstruction continues to the side fills with the far
            // end left open.
            if (debugReconstruction) Debug.LogWarning($"    Bottom hole closure failed: {ex.Message}");
        }

        // The next-tooth side runs second and reads positions the previous-tooth side may already
        // have moved.
        if (mesialClass.HasValue) applyExactFill(mesialClass.Value);
        if (distalClass.HasValue) applyExactFill(distalClass.Value);

        if (debugReconstruction)
        {
            Debug.Log($"    TOOTH_CERVICAL_FILL_RECONSTRUCTION: Skirt Extruded ({SISOID_RING_COUNT} levels). Crown preserved 100%.");
        }
    }

    /// <summary>
    /// Close the gap at the contact side by translating vertices toward contact plane.
    /// Only modifies vertices within the local region near the contact.
    /// </summary>
    private static void closeGapAtContact(ToothModel tooth, SideClassification side, List<ToothModel> teeth)
    {
        // contactPointLocal is in this tooth's centroid-relative frame, the same frame as the mesh
        // vertices, so no centroid shift is needed.
        var facingDir = side.interToothDir;     // Direction away from tooth
        var contactWorld = side.contactPointLocal;

        // Half the gap plus the tolerance. For example, a 0.2 mm gap gives 0.11 mm.
        double closeDist = side.gapDistance * 0.5 + CONTACT_CLEARANCE_TOLERANCE;

        // Find the region radius
        double regionRadius = 0.0;
        // Region radius is the largest distance, perpendicular to the facing direction, from the
        // contact point to any facing vertex.
        foreach (int vLocal in tooth.dMesh.VertexIndices())
        {
            var v = tooth.dMesh.GetVertex(vLocal);
            if (v.Dot(facingDir) <= 0) continue;
            var vDir = v - contactWorld;
            var proj = Vector3d.Dot(vDir, facingDir);
            var perp = vDir - proj * facingDir;
            double r = perp.Length;
            if (r > regionRadius) regionRadius = r;
        }

        // A region under 0.1 mm is replaced by 1 mm, so the division below never uses a tiny
        // radius.
        if (regionRadius < CONTACT_PATCH_RADIUS) regionRadius = 1.0;

        foreach (int vLocal in tooth.dMesh.VertexIndices())
        {
            var vw = tooth.dMesh.GetVertex(vLocal);
            if (vw.Dot(facingDir) <= 0) continue;

            var toContact = vw - contactWorld;
            var proj = Vector3d.Dot(toContact, facingDir);
            var perp = toContact - proj * facingDir;
            double perpDist = perp.Length;

            // t is capped at 1, so vertices at or beyond the region radius get a factor of
            // cos²(π/2), about 0. Example: half the radius gives cos²(π/4) = 0.5, moving 0.055 mm
            // for a 0.2 mm gap.
            double t = Math.Min(perpDist / regionRadius, 1.0);
            double factor = Math.Cos(t * Math.PI * 0.5);
            factor = factor * factor;

            tooth.dMesh.SetVertex(vLocal, new Vector3d(
                vw.x + facingDir.x * closeDist * factor,
                vw.y + facingDir.y * closeDist * factor,
                vw.z + facingDir.z * closeDist * factor));
        }
    }

    /// <summary>
    /// Laplacian-based smoothing on vertices that face toward contact neighbor.
    /// Preserves contact patch vertices exactly (locked).
    /// </summary>
    private static void smoothFacingVertices(
        ToothModel tooth, Vector3d faceDir, Vector3d contactCenter,
        bool hasContact, double contactPatchRadius2)
    {
        // Find vertices facing this direction
        var vertsToSmooth = new HashSet<int>();
        // Selects facing-side vertices and skips those whose squared distance to contactCenter is
        // under four times contactPatchRadius2, so they stay fixed.
        foreach (int v in tooth.dMesh.VertexIndices())
        {
            var vw = tooth.dMesh.GetVertex(v);
            if (vw.Dot(faceDir) <= 0) continue;

            // Exclude contact core (locked)
            if (hasContact)
            {
                double distSq = (vw - contactCenter).LengthSquared;
                if (distSq < contactPatchRadius2 * 4)  // 2x radius safety buffer
                    continue;
            }

            vertsToSmooth.Add(v);
        }

        // Nothing faces the direction, or every facing vertex is locked.
        if (vertsToSmooth.Count == 0) return;

        // Laplacian smoothing iterations
        for (int pass = 0; pass < SMOOTH_PASSES; pass++)
        {
            // All new positions are computed from the state at the start of the pass and written
            // only afterwards, so the visiting order does not matter. Fixed and non-facing
            // neighbors act as anchors.
            var movements = new Dictionary<int, Vector3d>();

            foreach (int v in vertsToSmooth)
            {
                // Compute neighbor average
                Vector3d avg = Vector3d.Zero;
                int count = 0;
                foreach (int n in tooth.dMesh.VtxVerticesItr(v))
                {
                    avg += tooth.dMesh.GetVertex(n);
                    count++;
                }

                // A vertex with no connected neighbors is not moved.
                if (count > 0)
                {
                    // Example: a vertex at 0 with a neighbor average of 1 moves to 0.3 in one
                    // pass.
                    Vector3d avgPos = avg / count;
                    movements[v] = Vector3d.Lerp(
                        tooth.dMesh.GetVertex(v), avgPos, SMOOTH_WEIGHT);
                }
            }

            foreach (var kv in movements)
            {
                tooth.dMesh.SetVertex(kv.Key, kv.Value);
            }
        }
    }

    // ══════════════════════════════════════════════════════════════
    // E. POST-RECONSTRUCTION VALIDATION
    // ══════════════════════════════════════════════════════════════

    private static void validateReconstruction(List<ToothModel> teeth)
    {
        // Only penetrations are counted as violations. An open gap is reported in the log but not
        // counted.
        int violations = 0;

        // Check inter-tooth gaps
        for (int i = 0; i < teeth.Count - 1; i++)
        {
            var a = teeth[i];
            var b = teeth[i + 1];
            if (a.dMesh == null || b.dMesh == null) continue;

            // Rebuild trees
            a.dTreeMesh = new DMeshAABBTree3(a.dMesh, autoBuild: true);
            b.dTreeMesh = new DMeshAABBTree3(b.dMesh, autoBuild: true);

            var dir = (b.centroid - a.centroid).Normalized;

            // Check minimum distance between facing surfaces
            double minGap = double.MaxValue;
            // The same facing-vertex nearest-distance measure as classifySide, now on the
            // reconstructed meshes.
            foreach (int vLocal in a.dMesh.VertexIndices())
            {
                var vw = a.dMesh.GetVertex(vLocal);
                if (vw.Dot(dir) <= 0) continue;

                var queryWorld = vw + a.centroid;
                var qLocal = queryWorld - b.centroid;
                
                int tri = b.dTreeMesh.FindNearestTriangle(qLocal, double.MaxValue);
                if (tri >= 0)
                {
                    var result = MeshQueries.TriangleDistance(b.dTreeMesh.Mesh, tri, qLocal);
                    double dist = Math.Sqrt(result.DistanceSquared);
                    if (dist < minGap) minGap = dist;
                }
            }

            // Count penetration
            int penCount = 0;
            // Counts facing vertices of a that lie inside b according to b's tree. The reverse
            // direction, b into a, is not tested.
            foreach (int vLocal in a.dMesh.VertexIndices())
            {
                var vw = a.dMesh.GetVertex(vLocal);
                if (vw.Dot(dir) <= 0) continue;
                var qLocal = (vw + a.centroid) - b.centroid;
                if (b.dTreeMesh.IsInside(qLocal)) penCount++;
            }

            // violations is only incremented inside this block, so the summary warning below also
            // depends on debugReconstruction.
            if (debugReconstruction)
            {
                string status = "OK";
                if (penCount > 0)
                {
                    status = "PENETRATION(" + penCount + ")";
                    violations++;
                }
                if (minGap > OPEN_GAP_THRESHOLD)
                {
                    status += " OPEN_GAP(" + minGap.ToString("F3") + "mm)";
                }

                Debug.Log($"  TOOTH_CERVICAL_FILL_RECONSTRUCTION: Validation pair {i}-{i + 1} gap={minGap.ToString("F3")}mm {status}");
            }
        }

        // Logged once per call, covering all adjacent pairs.
        if (violations > 0)
        {
            Debug.LogWarning($"TOOTH_CERVICAL_FILL_RECONSTRUCTION: {violations} validation violations detected!");
        }
    }
}
