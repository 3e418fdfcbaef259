/*
 * Assigns mesh triangles to the closed tooth outlines that enclose them by flooding breadth-first
 * from a seed triangle near each outline's center, stopping at the mesh edges the outline runs
 * along. A flood that grows past 40% of the mesh's triangles counts as leaked; when the rescue
 * flag is on, it is retried with extra barriers that reject triangles nearer another outline's
 * center or farther from the long axis than the outline reaches. Accepted interiors are written
 * into a per-triangle array where the first outline to claim a triangle keeps it. The finished map
 * is queried per triangle ID through outlineAt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using g3;

/// <summary>
/// Přiřazení trojúhelníků meshe ke křivkám zubů (vnitřek každé uzavřené křivky).
/// </summary>
public sealed class OutlineInteriorMap {
    /// <summary>
    /// Fraction of the live triangle count a single flood may reach before it is treated as leaking
    /// through its outline; with 10000 triangles the limit is 4000.
    /// </summary>
    private const double LEAK_LIMIT_RATIO = 0.4;
    /// <summary>
    /// Indexed by triangle ID; holds the index into the outlines list that claimed the triangle, or
    /// -1.
    /// </summary>
    private readonly int[] triToOutline;

    /// <summary>
    /// Equals the length of the outlines list passed to build, including outlines that were skipped
    /// or leaked.
    /// </summary>
    public int outlineCount { get; private set; }
    /// <summary>
    /// leakedOutlines counts outlines whose flood still overran after any rescue; conflictTris
    /// counts each later claim on a triangle that an earlier outline already held.
    /// </summary>
    public int leakedOutlines { get; private set; }
    public int conflictTris { get; private set; }

    private OutlineInteriorMap(int[] map, int outlineCount, int leaked, int conflicts) {
        triToOutline = map;
        this.outlineCount = outlineCount;
        leakedOutlines = leaked;
        conflictTris = conflicts;
    }

    /// <summary>
    /// Returns -1 for IDs outside the map as well as for triangles no outline claimed.
    /// </summary>
    public int outlineAt(int tid) {
        if (triToOutline == null || tid < 0 || tid >= triToOutline.Length) {
            return -1;
        }

        return triToOutline[tid];
    }

    /// <summary>
    /// Returns null when there is no mesh or no outlines; otherwise it returns a map even if every
    /// outline was skipped. The tree may be null or invalid, in which case seeds are found by
    /// scanning all triangles.
    /// </summary>
    public static OutlineInteriorMap build(DMesh3 mesh, DMeshAABBTree3 tree, List<ToothOutline> outlines) {
        if (mesh == null || outlines == null || outlines.Count == 0) {
            return null;
        }

        // Sized by MaxTriangleID rather than TriangleCount because triangle IDs can have gaps;
        // every slot starts unclaimed.
        int[] map = new int[mesh.MaxTriangleID];
        for (int i = 0; i < map.Length; i++) {
            map[i] = -1;
        }

        // The leak limit uses the live triangle count, truncated toward zero.
        int maxTris = (int)(mesh.TriangleCount * LEAK_LIMIT_RATIO);
        int leaked = 0;
        int conflicts = 0;
        int rescued = 0;
        StringBuilder leakedNames = new StringBuilder();

        // Centers are stored at the same index as their outline so the Voronoi rescue can leave
        // out its own entry by index; a null outline gets a point at maximum coordinates in its
        // slot.
        List<Vector3d> centers = new List<Vector3d>(outlines.Count);
        for (int i = 0; i < outlines.Count; i++) {
            ToothOutline outline = outlines[i];
            centers.Add(outline == null
                ? new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue)
                : new Vector3d(outline.centerPoint.x, outline.centerPoint.y, outline.centerPoint.z));
        }

        for (int outlineIndex = 0; outlineIndex < outlines.Count; outlineIndex++) {
            ToothOutline outline = outlines[outlineIndex];
            // Outlines with fewer than three points cannot enclose an area and are skipped without
            // a log entry.
            if (outline == null || outline.outline == null || outline.outline.Count < 3) {
                continue;
            }

            HashSet<int> boundaryEdges = new HashSet<int>();
            // The mesh edges along the outline form the barrier the flood may not cross; a failure
            // here or an empty set leaves this outline's triangles unassigned.
            try {
                ToothModel.collectBoundaryEdges(outline, mesh, boundaryEdges);
            }
            catch (Exception ex) {
                UnityEngine.Debug.LogWarning("[interior] zub " + outline.name + ": hradbu se nepodařilo postavit — " +
                                             ex.Message);
                continue;
            }

            if (boundaryEdges.Count == 0) {
                UnityEngine.Debug.LogWarning("[interior] zub " + outline.name +
                                             ": hradba je prázdná (křivka nemá hrany na meshi) → zub zůstane neobarvený.");
                continue;
            }

            int seed = findSeedTriangle(mesh, tree, outline);
            if (seed == -1 || !mesh.IsTriangle(seed)) {
                UnityEngine.Debug.LogWarning("[interior] zub " + outline.name +
                                             ": nenašel se výchozí trojúhelník (seed) u těžiště křivky → zub zůstane neobarvený.");
                continue;
            }

            // A null result means the plain flood exceeded maxTris, which is how a gap in the
            // barrier shows up.
            HashSet<int> interior = floodInside(mesh, boundaryEdges, seed, maxTris);
            if (interior == null && TeldezoFeatureFlags.OutlineInteriorLeakRescue) {
                // The radial cap comes from the outline's own vertices around its center and is
                // passed in as a squared distance.
                interior = floodInsideVoronoi(mesh, boundaryEdges, seed, maxTris, outlineIndex, centers, outline,
                    outlineRadialCap(mesh, outline, centers[outlineIndex]));
                if (interior != null) {
                    rescued++;
                }
            }

            if (interior == null) {
                leaked++;
                if (leakedNames.Length > 0) {
                    leakedNames.Append(", ");
                }

                leakedNames.Append(outline.name);
                continue;
            }

            // IDs outside the map are ignored; a triangle already claimed stays with the earlier
            // outline and only raises the conflict count, so list order decides overlaps.
            foreach (int tid in interior) {
                if (tid < 0 || tid >= map.Length) {
                    continue;
                }

                if (map[tid] == -1) {
                    map[tid] = outlineIndex;
                }
                else {
                    conflicts++;
                }
            }
        }

        if (rescued > 0 && TeldezoFeatureFlags.OutlineTerritoryDiagnostics) {
            UnityEngine.Debug.Log("[interior] mapa vnitřků: " + rescued +
                                  " křivek zachráněno Voronoi bariérou (§131).");
        }

        // The conflict count is logged only when nothing leaked and the diagnostics flag is on.
        if (leaked > 0) {
            UnityEngine.Debug.LogWarning("[interior] mapa vnitřků: " + leaked + " křivek přeteklo i po záchraně (" +
                                         leakedNames + ") — zůstanou nevybarvené a výběr u nich jede po starém.");
        }
        else if (conflicts > 0 && TeldezoFeatureFlags.OutlineTerritoryDiagnostics) {
            UnityEngine.Debug.Log("[interior] mapa vnitřků: " + conflicts +
                                  " trojúhelníků si nárokují dvě křivky (překryv).");
        }

        return new OutlineInteriorMap(map, outlines.Count, leaked, conflicts);
    }

    /// <summary>
    /// Prefers the AABB tree's nearest triangle to the outline center; if the tree is missing or
    /// invalid, or returns no live triangle, a linear scan picks the triangle whose centroid is
    /// closest, which yields -1 only on a mesh without triangles.
    /// </summary>
    private static int findSeedTriangle(DMesh3 mesh, DMeshAABBTree3 tree, ToothOutline o) {
        Vector3d center = new Vector3d(o.centerPoint.x, o.centerPoint.y, o.centerPoint.z);

        if (tree != null && tree.IsValid) {
            int nearest = tree.FindNearestTriangle(center, double.MaxValue);
            if (nearest != -1 && mesh.IsTriangle(nearest)) {
                return nearest;
            }
        }

        int best = -1;
        double bestDistSq = double.MaxValue;
        foreach (int tid in mesh.TriangleIndices()) {
            double distSq = mesh.GetTriCentroid(tid).DistanceSquared(center);
            if (distSq < bestDistSq) {
                bestDistSq = distSq;
                best = tid;
            }
        }

        return best;
    }

    /// <summary>
    /// Projects each outline vertex's offset from the center onto the plane perpendicular to the
    /// long axis, keeps the largest squared distance and scales it by 1.5625, which is 1.25
    /// squared. Example: a furthest radial distance of 4 gives 16, scaled to 25, a radius of 5.
    /// Returns double.MaxValue, meaning no cap, when the axis is near zero length or no outline
    /// vertex lies off the axis.
    /// </summary>
    private static double outlineRadialCap(DMesh3 mesh, ToothOutline o, Vector3d center) {
        Vector3d axis = new Vector3d(o.longAxisVector.x, o.longAxisVector.y, o.longAxisVector.z);
        if (axis.LengthSquared < 1e-12) {
            return double.MaxValue;
        }

        axis.Normalize();

        double maxRadialSq = 0d;
        for (int i = 0; i < o.outline.Count; i++) {
            int vid = o.outline[i].id;
            // Outline points whose vertex ID no longer exists in the mesh are ignored.
            if (!mesh.IsVertex(vid)) {
                continue;
            }

            Vector3d offset = mesh.GetVertex(vid) - center;
            Vector3d radial = offset - axis * offset.Dot(axis);
            if (radial.LengthSquared > maxRadialSq) {
                maxRadialSq = radial.LengthSquared;
            }
        }

        if (maxRadialSq <= 0d) {
            return double.MaxValue;
        }

        return maxRadialSq * 1.5625;
    }

    /// <summary>
    /// Same flood as floodInside, but a neighbour triangle is also refused when ToothModel judges
    /// it closer to another outline's center or, if a cap was given, beyond maxRadialSq from the
    /// long axis through this center. Returns null when there are no other centers, so a lone
    /// outline is never rescued, or when the flood still exceeds maxTris.
    /// </summary>
    private static HashSet<int> floodInsideVoronoi(DMesh3 mesh, HashSet<int> boundaryEdges, int seed, int maxTris,
        int selfIndex, List<Vector3d> centers, ToothOutline outline, double maxRadialSq) {
        if (centers == null || selfIndex < 0 || selfIndex >= centers.Count) {
            return null;
        }

        Vector3d selfCenter = centers[selfIndex];
        Vector3d axis = new Vector3d(outline.longAxisVector.x, outline.longAxisVector.y, outline.longAxisVector.z);
        if (axis.LengthSquared > 1e-12) {
            axis.Normalize();
        }
        else {
            // For axes with squared length below 1e-12, outlineRadialCap has already returned no
            // cap, so the radius test is skipped.
            axis = Vector3d.AxisY;
        }

        List<Vector3d> neighbourCenters = new List<Vector3d>(centers.Count - 1);
        for (int i = 0; i < centers.Count; i++) {
            if (i != selfIndex) {
                neighbourCenters.Add(centers[i]);
            }
        }

        if (neighbourCenters.Count == 0) {
            return null;
        }

        HashSet<int> visited = new HashSet<int>();
        Queue<int> queue = new Queue<int>();
        visited.Add(seed);
        queue.Enqueue(seed);

        while (queue.Count > 0) {
            int tid = queue.Dequeue();
            if (!mesh.IsTriangle(tid)) {
                continue;
            }

            Index3i triEdges = mesh.GetTriEdges(tid);
            foreach (int eid in triEdges.array) {
                if (boundaryEdges.Contains(eid)) {
                    continue;
                }

                Index2i edgeTris = mesh.GetEdgeT(eid);
                int other = edgeTris.a == tid ? edgeTris.b : edgeTris.a;
                if (other == -1 || !mesh.IsTriangle(other)) {
                    continue;
                }

                // The barrier checks run on a neighbour before it is queued, so the seed itself is
                // never tested.
                if (ToothModel.triIsCloserToNeighbour(mesh, other, selfCenter, neighbourCenters)) {
                    continue;
                }

                if (maxRadialSq < double.MaxValue &&
                    ToothModel.triExceedsRadius(mesh, other, selfCenter, axis, maxRadialSq)) {
                    continue;
                }

                if (visited.Add(other)) {
                    queue.Enqueue(other);
                }
            }

            // The size check runs once per dequeued triangle, after its neighbours were added, so
            // visited can slightly exceed maxTris before the flood is abandoned.
            if (visited.Count > maxTris) {
                return null;
            }
        }

        return visited;
    }

    /// <summary>
    /// Breadth-first flood over triangles that share an edge not in boundaryEdges; an edge with
    /// only one triangle gives -1 for the other side and is skipped. Neighbours are only checked
    /// for liveness when dequeued. Returns the visited set including the seed, or null as soon as
    /// it grows beyond maxTris.
    /// </summary>
    private static HashSet<int> floodInside(DMesh3 mesh, HashSet<int> boundaryEdges, int seed, int maxTris) {
        HashSet<int> visited = new HashSet<int>();
        Queue<int> queue = new Queue<int>();
        visited.Add(seed);
        queue.Enqueue(seed);

        while (queue.Count > 0) {
            int tid = queue.Dequeue();
            if (!mesh.IsTriangle(tid)) {
                continue;
            }

            Index3i triEdges = mesh.GetTriEdges(tid);
            foreach (int eid in triEdges.array) {
                if (boundaryEdges.Contains(eid)) {
                    continue;
                }

                Index2i edgeTris = mesh.GetEdgeT(eid);
                int other = edgeTris.a == tid ? edgeTris.b : edgeTris.a;
                if (other != -1 && visited.Add(other)) {
                    queue.Enqueue(other);
                }
            }

            if (visited.Count > maxTris) {
                return null;
            }
        }

        return visited;
    }
}
