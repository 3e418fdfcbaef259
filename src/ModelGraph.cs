/*
 * Builds a vertex-adjacency graph over a DMesh3 and uses it to grow regions and to trace closed
 * outlines across the mesh surface. init must run first. It creates one Vrtx per mesh vertex with
 * an averaged normal, which may be flipped, and links neighbours along every mesh edge.
 * computeHeight or computeHeightOmniDirectional then fill normalHeight, and the edge costs, region
 * growers and boundary walkers all read it. Outline tracers join consecutive control points,
 * wrapping round to close the loop, with shortest paths over the DijkstraGraphDistance in field d.
 * The variants swap d for a graph with a different edge cost and restore it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using g3;
using UnityEngine;

public class ModelGraph {
    /// <summary>
    /// Set by init; ready is set separately by computeSpreads, so the two flags track different
    /// stages.
    /// </summary>
    public bool initialized = false;
    public bool ready = false;

    /// <summary>
    /// Keyed by mesh vertex id. Each Vrtx carries its own neighbour list in next, which the
    /// searches below follow instead of querying the mesh.
    /// </summary>
    public Dictionary<int, Vrtx> vertices = new Dictionary<int, Vrtx>();
    public DMeshAABBTree3 treeMesh;
    public DMesh3 dMesh;
    /// <summary>
    /// Each entry is (start vertex, chosen vertex, arm index), appended by getBestPathStepVrtxDC
    /// whenever it finds a step.
    /// </summary>
    public List<System.ValueTuple<Vector3, Vector3, int>> debugPositions = new List<System.ValueTuple<Vector3, Vector3, int>>();

    /// <summary>
    /// Null until first requested. It is volatile so the unlocked fast path in
    /// ensureConcaveCurvature sees a fully assigned array.
    /// </summary>
    private volatile double[] concaveCurvature;
    private readonly object curvatureLock = new object();

    /// <summary>
    /// Curvature-mode cost factor is CURV_COST_FLOOR + e^(-λ·max(0, κ − knee)). κ = 0 gives 1.035,
    /// and κ = 0.2 rad gives 0.035 + e^(-3) ≈ 0.085, so a strongly concave edge costs about twelve
    /// times less per unit length.
    /// </summary>
    private const double CURV_COST_FLOOR = 0.035;
    private const double CURV_COST_LAMBDA = 20d;
    private const double CURV_NOISE_KNEE = 0.05;
    /// <summary>
    /// Multipliers applied per endpoint by ownershipPenalty, so an edge between two vertices of
    /// another slot costs 20 × 20 = 400 times the base.
    /// </summary>
    private const float OWN_PENALTY_OTHER = 20f;
    private const float OWN_PENALTY_UNCLAIMED = 8f;

    /// <summary>
    /// Static, so it is shared by every instance. A scale of 2 makes another slot's vertex cost 40
    /// and an unclaimed one 16.
    /// </summary>
    public static float ownershipPenaltyScale = 1f;

    /// <summary>
    /// Must run once per instance, because Dictionary.Add throws on ids already present from an
    /// earlier call.
    /// </summary>
    public void init(DMesh3 dMesh, DMeshAABBTree3 dTreeMesh) {
        this.initialized = true;
        this.treeMesh = dTreeMesh;
        this.dMesh = dMesh;
        foreach (int v_id in dMesh.VertexIndices()) {// Vertices
            List<int> updatedTriangles = new List<int>();
            dMesh.GetVtxTriangles(v_id, updatedTriangles, false);

            // Sums the unit normals of all incident triangles with equal weight, regardless of
            // triangle area, then normalizes the sum.
            Vector3d normal = Vector3d.Zero;
            foreach (int t_id in updatedTriangles) {
                normal += dMesh.GetTriNormal(t_id);
            }
            vertices.Add(v_id, new Vrtx(dMesh.GetVertex(v_id), (Vector3f)normal.Normalized, v_id));
        }

        // Normal orientation diagnostics: radial test of each vertex normal
        // against the model centroid.
        if (vertices.Count > 0) {
            // Despite its name, avgN accumulates vertex positions (the centroid), while avgRadial
            // accumulates the mean normal; the log prints avgRadial under the label avgN.
            Vector3d avgN = Vector3d.Zero, avgRadial = Vector3d.Zero;
            foreach (Vrtx v in vertices.Values) {
                avgN += v.position;
                avgRadial += new Vector3d(v.normal.x, v.normal.y, v.normal.z);
            }
            avgN      /= vertices.Count;
            avgRadial /= vertices.Count;
            int nOut = 0, nIn = 0;
            foreach (Vrtx v in vertices.Values) {
                // A normal counts as outward when it points away from the centroid. A dot product
                // of exactly zero counts as outward.
                Vector3d r = (v.position - avgN).Normalized;
                if (v.normal.x * r.x + v.normal.y * r.y + v.normal.z * r.z >= 0) nOut++;
                else nIn++;
            }
            Debug.Log($"[graph] diag normál: avgN=({avgRadial.x:F2},{avgRadial.y:F2},{avgRadial.z:F2}), " +
                      $"ven {nOut} / dovnitř {nIn} z {vertices.Count}" +
                      (TeldezoFeatureFlags.GraphNormalOutwardFix ? " (flip AKTIVNÍ)" : " (flip vypnut)"));

            // Flip normals only with the feature on and only when most of them point inward.
            if (TeldezoFeatureFlags.GraphNormalOutwardFix && nIn > nOut) {
                foreach (Vrtx v in vertices.Values) v.normal = -v.normal;
                Debug.LogWarning($"[graph] Normály otočeny ({nIn}/{vertices.Count} dovnitř).");
            }
        }

        // Each undirected mesh edge (a and b are its vertex ids) adds a link in both directions,
        // so next is symmetric after init.
        foreach (Index4i e_idx in dMesh.Edges()) {
            vertices[e_idx.a].next.Add(vertices[e_idx.b]);
            vertices[e_idx.b].next.Add(vertices[e_idx.a]);
        }
    }

    /// <summary>
    /// Fills the isBoundary flags read by areBothOnSameHoleBoundary and by flowSelect's
    /// stopAtMeshBoundary. Until this runs, those checks rely on whatever isBoundary already holds.
    /// </summary>
    public void markBoundaryVertices() {
        foreach (KeyValuePair<int, Vrtx> entry in vertices) {
            entry.Value.isBoundary = dMesh.IsBoundaryVertex(entry.Key);
        }
    }

    // True if v1 and v2 are connected by a mesh-boundary (hole rim) edge.
    private bool areBothOnSameHoleBoundary(Vrtx v1, Vrtx v2) {
        if (!v1.isBoundary || !v2.isBoundary) return false;
        // FindEdge returns -1 when the two vertices share no mesh edge; two rim vertices on
        // different holes land here.
        int eid = dMesh.FindEdge(v1.id, v2.id);
        if (eid == -1) return false;
        return dMesh.IsBoundaryEdge(eid);
    }

    // Inserts a Vrtx into the graph and links its neighbours back to it.
    public void addVrtx(Vrtx vrtx) {
        // An existing id is overwritten with the new object. Only the neighbours listed in
        // vrtx.next get a back-link to it; rereferenceVrtxList can re-point held lists to the
        // stored objects by id.
        if (vertices.ContainsKey(vrtx.id)) vertices[vrtx.id] = vrtx;
        else vertices.Add(vrtx.id, vrtx);
        foreach (Vrtx nb in vrtx.next) {
            nb.next.Add(vrtx);
        }
    }

    // Per-vertex concave curvature, computed lazily once.
    private double[] ensureConcaveCurvature() {
        // Double-checked lazy initialization. The volatile field is read once without the lock,
        // and only a null result enters the lock.
        double[] arr = this.concaveCurvature;
        if (arr != null) return arr;
        lock (curvatureLock) {
            // The second null check inside the lock makes concurrent first callers compute the
            // array once and share it.
            if (this.concaveCurvature == null) this.concaveCurvature = computeConcaveCurvature();
            return this.concaveCurvature;
        }
    }
    // Read-only access to the lazily-computed per-vertex concave-curvature array.
    public double[] getConcaveCurvatureArray() => ensureConcaveCurvature();

    /// <summary>
    /// Returns the triangle corner that is not on the edge. When a and b are both edge vertices, c
    /// is the remaining corner.
    /// </summary>
    private static int oppositeVertexOfEdge(Index3i tri, Index2i edgeV) {
        if (tri.a != edgeV.a && tri.a != edgeV.b) return tri.a;
        if (tri.b != edgeV.a && tri.b != edgeV.b) return tri.b;
        return tri.c;
    }
    // Dihedral angle of every concave interior edge (the opposite vertices lie
    // on the normal side of the neighbouring triangles), averaged per vertex.
    private double[] computeConcaveCurvature() {
        // Indexed by edge id and sized MaxEdgeID, so slots of removed edges, boundary edges and
        // convex edges all stay 0.
        double[] curvedness = new double[dMesh.MaxEdgeID];
        foreach (int eid in dMesh.EdgeIndices()) {
            Index2i t = dMesh.GetEdgeT(eid);
            if (t.b == -1) continue; // boundary edge
            Vector3d na = dMesh.GetTriNormal(t.a), nb = dMesh.GetTriNormal(t.b);
            // Skips triangles whose normal is near zero, because the dihedral angle is undefined
            // for them.
            if (na.LengthSquared < 1e-12 || nb.LengthSquared < 1e-12) continue;
            // Angle between the two face normals in radians. The clamp keeps rounding error from
            // pushing the dot product outside Acos's domain. Coplanar faces give 0, which the next
            // line skips; a right-angle fold gives π/2.
            double dih = Math.Acos(MathUtil.Clamp(na.Dot(nb), -1.0, 1.0));
            if (dih < 1e-9) continue;
            Index2i v = dMesh.GetEdgeV(eid);
            Vector3d mid = (dMesh.GetVertex(v.a) + dMesh.GetVertex(v.b)) * 0.5;
            Vector3d opp1 = dMesh.GetVertex(oppositeVertexOfEdge(dMesh.GetTriangle(t.a), v));
            Vector3d opp2 = dMesh.GetVertex(oppositeVertexOfEdge(dMesh.GetTriangle(t.b), v));
            // Concavity test: each triangle's normal is dotted with the vector from the edge
            // midpoint to the other triangle's apex. A positive sum means the apexes rise toward
            // the normals, which is a valley, so the angle is stored; convex ridges keep 0.
            if (na.Dot(opp2 - mid) + nb.Dot(opp1 - mid) > 0) curvedness[eid] = dih;
        }
        // Sized MaxVertexID so it can be indexed directly by vertex id, like curv in
        // outlineEdgeCost.
        double[] concave = new double[dMesh.MaxVertexID];
        foreach (int vid in dMesh.VertexIndices()) {
            double sum = 0; int n = 0;
            foreach (int eid in dMesh.VtxEdgesItr(vid)) {
                if (dMesh.GetEdgeT(eid).b == -1) continue; // boundary edge
                sum += curvedness[eid]; n++;
            }
            // Example: a vertex with six interior edges, two at 0.3 rad and the rest convex or
            // flat, gets (0.3 + 0.3) / 6 = 0.1. A vertex with only boundary edges gets 0.
            concave[vid] = n > 0 ? sum / n : 0; // mean over the vertex's interior edges
        }
        return concave;
    }

    // Edge cost shared by the outline Dijkstra variants.
    private float outlineEdgeCost(DMesh3 mesh, double[] curv, int a, int b) {
        if (curv != null) {
            // Distance × (floor + e^(-λ·max(0, κ - knee))): the more concave
            // the edge, the cheaper it is, so the path is attracted to valleys.
            double ca = (a >= 0 && a < curv.Length) ? curv[a] : 0;
            double cb = (b >= 0 && b < curv.Length) ? curv[b] : 0;
            double edgeConcave = (ca + cb) * 0.5;
            // Example: an edge 0.5 long with mean κ 0.2 costs 0.5 × 0.085 ≈ 0.042; a flat edge of
            // the same length costs 0.5 × 1.035 ≈ 0.52.
            return (float)(mesh.GetVertex(a).Distance(mesh.GetVertex(b))
                * (CURV_COST_FLOOR
                    + Math.Exp(-CURV_COST_LAMBDA * Math.Max(0.0, edgeConcave - CURV_NOISE_KNEE))));
        }

        // u is 3 − height, floored at 1: a height of 0 gives 3, and any height of 2 or more gives
        // 1. The squared product therefore ranges from 1 (both high) to 81 (both at zero), which
        // makes paths prefer high-normalHeight vertices.
        float uA = Mathf.Max(3f - (float)vertices[a].normalHeight, 1f);
        float uB = Mathf.Max(3f - (float)vertices[b].normalHeight, 1f);
        float heightPenalty = uA * uB;
        heightPenalty *= heightPenalty;
        float cost = (float)mesh.GetVertex(a).Distance(mesh.GetVertex(b)) * heightPenalty;

        // A further step penalty on the lower endpoint. Example: heights 0.1 and 1.0 give u = 2.9
        // and 2, a penalty of 5.8² ≈ 33.6, and then ×5 because 0.1 < 0.15, about 168 per unit
        // length.
        float minH = Mathf.Min((float)vertices[a].normalHeight, (float)vertices[b].normalHeight);
        if (minH < 0.05f) cost *= 50f;
        else if (minH < 0.15f) cost *= 5f;
        return cost;
    }

    // Curvature cost is used only with the feature on and a loaded mesh.
    private double[] outlineCurvatureOrNull() {
        // A null result sends outlineEdgeCost into its height mode.
        return (TeldezoFeatureFlags.CurvatureGradientCost && dMesh != null) ? ensureConcaveCurvature() : null;
    }

    public DijkstraGraphDistance makeDijkstra(DMesh3 mesh) {
        // The curvature array is captured once, so turning the feature flag on or off afterwards
        // does not change a graph already built.
        double[] curv = outlineCurvatureOrNull();
        return new DijkstraGraphDistance(mesh.MaxVertexID, false,
            id => true, (int a, int b) => (float)outlineEdgeCost(mesh, curv, a, b), mesh.VtxVerticesItr);
    }

    // Lasso-specific Dijkstra: penalizes distance from reference Y.
    // Height penalty increases with Y deviation — prevents the lasso from
    // finding paths in distant structures.
    public DijkstraGraphDistance makeDijkstraLasso(DMesh3 mesh, float referenceY, bool isUpperJaw) {
        // Uses the same height cost as outlineEdgeCost's height mode and never the curvature mode,
        // then adds the vertical penalty below.
        DijkstraGraphDistance d = new DijkstraGraphDistance(mesh.MaxVertexID, false,
            id => true,
            (int a, int b) => {
                // Base cost: same as makeDijkstra
                float uA = Mathf.Max(3f - (float)vertices[a].normalHeight, 1f);
                float uB = Mathf.Max(3f - (float)vertices[b].normalHeight, 1f);
                float heightPenalty = uA * uB;
                heightPenalty *= heightPenalty;
                float cost = (float)mesh.GetVertex(a).Distance(mesh.GetVertex(b)) * heightPenalty;

                float minH = Mathf.Min((float)vertices[a].normalHeight, (float)vertices[b].normalHeight);
                if (minH < 0.05f) cost *= 50f;
                else if (minH < 0.15f) cost *= 5f;

                // Extra penalty: vertices far from reference Y
                // Upper jaw: penalize vertices above reference
                // Lower jaw: penalize vertices below reference
                float ya = (float)mesh.GetVertex(a).y;
                float yb = (float)mesh.GetVertex(b).y;
                float yAvg = (ya + yb) * 0.5f;
                float yDelta;
                // Only deviation on the jaw's far side counts. Example: an upper jaw with
                // referenceY 0 and an edge midpoint at y 1.2 is multiplied by 1 + 12 = 13. Up to
                // 0.5 there is no penalty, so the factor jumps from 1 to about 6 just past that
                // limit.
                if (isUpperJaw) yDelta = Mathf.Max(0f, yAvg - referenceY);
                else yDelta = Mathf.Max(0f, referenceY - yAvg);
                if (yDelta > 0.5f) cost *= 1f + yDelta * 10f;

                return cost;
            }, mesh.VtxVerticesItr);
        return d;
    }

    public void computeDijkstra() {
        // Must run before getPathToPointDj and before any outline method that falls back to it,
        // because those read field d.
        this.d = makeDijkstra(dMesh);
    }

    /// <summary>
    /// The graph used by getPathToPointDj. The Lasso, Owned and score variants replace it for the
    /// duration of their loop and then put the previous one back.
    /// </summary>
    private DijkstraGraphDistance d;
    /// <summary>
    /// A vertex's spread is the mean length of its edges, and a vertex with no neighbours gets 0
    /// through listAverage.
    /// </summary>
    public void computeSpreads() {
        List<double> spreads = new List<double>();
        foreach (Vrtx v in vertices.Values) {
            List<double> distances = new List<double>();
            foreach (Vrtx n in v.next) {
                distances.Add(n.position.Distance(v.position));
            }
            v.spread = (float)listAverage(distances);
            spreads.Add(v.spread);
        }
        ready = true;
    }

    /// <summary>
    /// For each vertex, walks greedily distanceIteration + 1 hops toward basePoint and the same
    /// number away from it. Its height is the sum of the signed distances of both end vertices from
    /// the vertex's tangent plane, so endpoints above the surface on the normal side raise the
    /// height.
    /// </summary>
    public void computeHeight(Vector3d basePoint, int distanceIteration = 2) {
        foreach (Vrtx v in vertices.Values) {
            Vrtx m = getNearestNext(v, basePoint, distanceIteration);
            Vrtx f = getFurthestNext(v, basePoint, distanceIteration);

            // The plane passes through the vertex with its normal, so a normal flipped in init
            // also flips the sign of every height.
            Plane3d p = new Plane3d(v.normal, v.position);
            v.normalHeight = p.DistanceTo(m.position) + p.DistanceTo(f.position);
        }
    }

    /// <summary>
    /// Linear scan over squared distances. Because the starting minimum is 1e7, a vertex farther
    /// than about 3162 units is never chosen, and the result is null when no vertex qualifies or
    /// all qualifying ones are ignored.
    /// </summary>
    public Vrtx getNearestToPoint(Vector3d toPoint, HashSet<int> ignoredIds = null){
        Vrtx result = null;
        double minDistance = 10000000f;
        foreach (Vrtx v in vertices.Values) {
            double distance = toPoint.DistanceSquared(v.position);
            if (distance < minDistance) {
                if (ignoredIds == null || !ignoredIds.Contains(v.id)) {
                    result = v;
                    minDistance = distance;
                }
            }
        }
        return result;
    }

    // Fast nearest-to-point using the AABB tree (O(log n) vs O(n) full scan).
    // Uses treeMesh.FindNearestTriangle() then picks the closest vertex of that triangle.
    // Falls back to getNearestToPoint() if tree is unavailable.
    public Vrtx getNearestToPointFast(Vector3d toPoint) {
        // Falls back to the linear scan when there is no tree or mesh, when the tree reports no
        // triangle, or when none of the triangle's corners is in vertices.
        if (treeMesh != null && dMesh != null) {
            int tri = treeMesh.FindNearestTriangle(toPoint);
            if (tri >= 0) {
                Index3i idx = dMesh.GetTriangle(tri);
                Vrtx best = null;
                double bestDist = double.MaxValue;
                for (int i = 0; i < 3; i++) {
                    // Considers only the three corners of the nearest triangle, picking the one
                    // closest to the query point.
                    if (vertices.TryGetValue(idx[i], out Vrtx v)) {
                        double d = toPoint.DistanceSquared(v.position);
                        if (d < bestDist) { bestDist = d; best = v; }
                    }
                }
                if (best != null) return best;
            }
        }
        return getNearestToPoint(toPoint);
    }

    // Shortest hop path from `from` to `to` over the vertex `next` adjacency
    // (breadth-first). Returns the intermediate vertices ordered from→to
    // (both endpoints excluded), or null when no path exists within the
    // explored budget (`maxVisited`).
    public List<Vrtx> findShortBridge(Vrtx from, Vrtx to, int maxVisited = 2000) {
        // An empty list means there is nothing to bridge (null input or the same vertex), which
        // differs from null, the result when no path was found.
        if (from == null || to == null || from.id == to.id) return new List<Vrtx>();
        Dictionary<int, Vrtx> parent = new Dictionary<int, Vrtx>();
        Queue<Vrtx> queue = new Queue<Vrtx>();
        // The start vertex is its own parent. That marks it visited and gives the walk-back loop
        // its stopping point.
        parent[from.id] = from;
        queue.Enqueue(from);
        bool found = false;
        // The budget counts discovered vertices, not dequeued ones, so the search ends once
        // maxVisited ids have parents.
        while (queue.Count > 0 && parent.Count < maxVisited) {
            Vrtx cur = queue.Dequeue();
            foreach (Vrtx nb in cur.next) {
                if (parent.ContainsKey(nb.id)) continue;
                parent[nb.id] = cur;
                // Stops at the first time to is discovered; breadth-first order makes that a path
                // with the fewest hops.
                if (nb.id == to.id) { found = true; queue.Clear(); break; }
                queue.Enqueue(nb);
            }
        }
        if (!found) return null;
        List<Vrtx> rev = new List<Vrtx>();
        // The walk starts at to's parent and stops before reaching from, so both endpoints are
        // left out. Example: from–x–y–to gives [x, y], and direct neighbours give an empty list.
        Vrtx walk = parent[to.id];
        while (walk.id != from.id && rev.Count < maxVisited) {
            rev.Add(walk);
            walk = parent[walk.id];
        }
        rev.Reverse(); // from→to direction, excludes both endpoints
        return rev;
    }

    /// <summary>
    /// Greedy hop to the neighbour closest to toPoint, repeated iteration more times. There is no
    /// visited set, so it can step back and forth; a vertex without neighbours returns itself.
    /// </summary>
    private Vrtx getNearestNext(Vrtx input, Vector3d toPoint, int iteration = 0) {
        if (input.next.Count == 0) return input;
        Vrtx result = null;
        double minDistance = 10000000f;
        foreach (Vrtx n in input.next) {
            double distance = toPoint.DistanceSquared(n.position);
            if (distance < minDistance) {
                result = n;
                minDistance = distance;
            }
        }
        if (iteration > 0) {
            return getNearestNext(result, toPoint, iteration-1);
        }
        return result;
    }

    /// <summary>
    /// The mirror of getNearestNext, hopping to the neighbour farthest from toPoint. The maximum
    /// starts at 0, so only a strictly positive distance is taken.
    /// </summary>
    private Vrtx getFurthestNext(Vrtx input, Vector3d toPoint, int iteration = 0) {
        if (input.next.Count == 0) return input;
        Vrtx result = null;
        double maxDistance = 0f;
        foreach (Vrtx n in input.next) {
            double distance = toPoint.DistanceSquared(n.position);
            if (distance > maxDistance) {
                result = n;
                maxDistance = distance;
            }
        }
        if (iteration > 0) {
            return getFurthestNext(result, toPoint, iteration-1);
        }
        return result;
    }




    /// <summary>
    /// Two passes. The first stores each vertex's raw value from getNormalHeightOfVrtx. The second
    /// writes the sum of the neighbours' first-pass values divided by a fixed 10 into a separate
    /// array and copies it back, so a pass never reads its own writes. Example: six neighbours at
    /// 0.5 give 0.3. Because the array is indexed by vertex id but sized by vertex count, ids must
    /// run from 0 without gaps.
    /// </summary>
    public void computeHeightOmniDirectional() {
        double[] heightsArray = new double[vertices.Count];
        foreach(KeyValuePair<int, Vrtx> entry in vertices) {
            Vrtx v = entry.Value;
            vertices[entry.Key].normalHeight = getNormalHeightOfVrtx(v);
        }

        foreach (KeyValuePair<int, Vrtx> entry in vertices) {
            Vrtx v = entry.Value;
            List<double> nextHeights = new List<double>();
            foreach (Vrtx n in vertices[entry.Key].next) {
                nextHeights.Add(n.normalHeight);
            }
            heightsArray[entry.Key] = nextHeights.Sum()/10;
        }
        for (int i = 0; i < heightsArray.Length; i++) {
            vertices[i].normalHeight = heightsArray[i];
        }
    }

    /// <summary>
    /// The plane passes through the origin, so the signed distance of each unit edge direction is
    /// its elevation above the tangent plane. The pivot is the neighbour with the largest
    /// elevation. The result is that elevation multiplied by the elevation of the neighbour whose
    /// direction lies closest to the pivot's opposite. Example: a pivot at 0.4 and an opposite
    /// neighbour at 0.3 give 0.12; an opposite neighbour at −0.2 gives −0.08.
    /// </summary>
    private double getNormalHeightOfVrtx(Vrtx v) {
        UnityEngine.Plane p = new UnityEngine.Plane((Vector3)v.normal, 0);
        double[] distances = new double[v.next.Count];
        Vector3[] normalSides = new Vector3[v.next.Count];

        int pivotId = 0;
        // With no neighbour above the plane, maxDistance stays 0, pivotId stays 0 and the result
        // is 0.
        double maxDistance = 0f;

        int i = 0;
        foreach (Vrtx n in v.next) {
            normalSides[i] = (Vector3)(n.position - v.position).Normalized;
            float distance = p.GetDistanceToPoint(normalSides[i]);
            if (distance > maxDistance) {
                maxDistance = distance;
                pivotId = i;
            }
            distances[i++] = distance;
        }
        double result = 0f;
        double minDif = 100f;
        Vector3 pivot = normalSides[pivotId] * -1;
        for (int a = 0; a < distances.Length; a++) {
            double curDif = ((Vector3d)normalSides[a]).Distance((Vector3d)pivot);
            if (minDif > curDif) {
                minDif = curDif;
                result = distances[a];
            }
        }

        return result * maxDistance;
    }

    /// <summary>
    /// An empty list returns 0, not NaN.
    /// </summary>
    public static double listAverage(List<double> list) {
        double sum = 0;
        foreach (double el in list) {
            sum += el;
        }
        if (list.Count == 0) return 0;
        return sum/list.Count;
    }

    /// <summary>
    /// Sorts the caller's list in place and returns the upper median: [1, 2, 3, 4] gives 3. The
    /// list must hold at least one element.
    /// </summary>
    public static double listMeanAverage(List<double> list) {
        list.Sort();
        return list[list.Count / 2];
    }

    /// <summary>
    /// Walks from the vertex nearest startPoint, at each step onto the unvisited neighbour whose
    /// edge best follows direction. It keeps the highest-normalHeight vertex seen and stops on a
    /// dead end, a backward turn, 200 steps or the distance budget. Once past a peak, it also stops
    /// at the first vertex below half that peak. Example: a peak of 0.8 followed by a vertex at
    /// 0.35 ends the walk and returns the 0.8 vertex.
    /// </summary>
    public Vrtx findGumToothBoundaryPoint(Vector3d startPoint, Vector3d direction, float maxDistanceMm = 15f) {
        // Find nearest vertex to the start point
        Vrtx current = getNearestToPoint(startPoint);
        if (current == null) return null;
        
        Vrtx best = current;
        double maxHeight = current.normalHeight;
        HashSet<int> visited = new HashSet<int>();
        visited.Add(current.id);
        
        Vector3d dir = direction.Normalized;
        float distanceTraveled = 0f;
        
        for (int step = 0; step < 200 && distanceTraveled < maxDistanceMm; step++) {
            Vrtx bestNext = null;
            // −2 lies below any cosine, so any unvisited neighbour can win the first comparison.
            double bestScore = -2.0;
            
            foreach (Vrtx n in current.next) {
                if (visited.Contains(n.id)) continue;
                
                    Vector3d edgeDir = (n.position - current.position).Normalized;
                    double dot = edgeDir.Dot(dir);
                    
                    if (dot > bestScore) {
                        bestScore = dot;
                        bestNext = n;
                    }
            }
            
            // A best cosine below 0 means every remaining neighbour points backwards relative to
            // direction.
            if (bestNext == null || bestScore < 0.0) break; // dead end or we turned around
            
            visited.Add(bestNext.id);
            // Distance is added after the step, so the final step can carry the walk past
            // maxDistanceMm.
            distanceTraveled += (float)bestNext.position.Distance(current.position);
            current = bestNext;
            
            if (current.normalHeight > maxHeight) {
                maxHeight = current.normalHeight;
                best = current;
            } else if (maxHeight > 0.001f && current.normalHeight < maxHeight * 0.5f) {
                // We climbed up a cusp and now dropped to half his height, so we crossed the separation.
                break;
            }
        }
        
        return best;
    }

    /// <summary>
    /// For each tooth centre, collects the boundary points found by walking in two transverse
    /// directions, two 45° diagonals and toward every other centre within 20 units. It then widens
    /// the set to their 2-ring. longAxisVectors must hold at least as many entries as centerPoints.
    /// </summary>
    public HashSet<int> findAllBoundaryFavoredVertices(List<Vector3d> centerPoints, List<Vector3d> longAxisVectors, string[] nameArray, Dictionary<string, ToothSeparationPoint> toothPoints) {
        HashSet<int> favored = new HashSet<int>();
        List<string> separationNames = new List<string>();
        foreach (string name in toothPoints.Keys) {
            separationNames.Add(name);
        }

        for (int i = 0; i < centerPoints.Count; i++) {
            Vector3d toothCenter = centerPoints[i];
            Vector3d longAxis = longAxisVectors[i].Normalized;

            // Canonical radial directions on the gum plane (perpendicular to long axis):
            Vector3d worldUp = new Vector3d(1, 0, 0);
            // The reference axis switches from x to z when the long axis is nearly parallel to x
            // (|cos| > 0.9), which keeps the cross product away from zero length.
            if (Math.Abs(longAxis.Dot(worldUp)) > 0.9) worldUp = new Vector3d(0, 0, 1);
            Vector3d transverseRight = longAxis.Cross(worldUp).Normalized;
            Vector3d transverseLeft = -transverseRight;
            Vector3d longAxisOut = longAxis;

            // 1) Strictly transverse (purely perpendicular to long axis)
            Vrtx vL = findGumToothBoundaryPoint(toothCenter, transverseRight, 15f);
            Vrtx vR = findGumToothBoundaryPoint(toothCenter, transverseLeft, 15f);
            
            // 2) Intermediate diagonal directions: Query exactly 45 degrees between transverse and longAxisOut
            Vector3d diagL = (transverseRight + longAxisOut).Normalized; // 45 deg up from transverse
            Vector3d diagR = (transverseLeft + longAxisOut).Normalized;  // 45 deg up from transverse
            Vrtx vDiagL = findGumToothBoundaryPoint(toothCenter, diagL, 15f);
            Vrtx vDiagR = findGumToothBoundaryPoint(toothCenter, diagR, 15f);
            
            if (vL != null) favored.Add(vL.id);
            if (vR != null) favored.Add(vR.id);
            if (vDiagL != null) favored.Add(vDiagL.id);
            if (vDiagR != null) favored.Add(vDiagR.id);
            
            // 3) Neighbor directions: Query the gum border towards each nearby neighbor tooth.
            for (int j = 0; j < centerPoints.Count; j++) {
                if (j == i) continue;
                
                Vector3d neighborCenter = centerPoints[j];
                double dist = toothCenter.Distance(neighborCenter);
                
                // Query up to 20.0mm for all teeth
                if (dist > 20.0) continue;
                
                // Vector directly to the neighbor's center
                Vector3d dirToNeighbor = (neighborCenter - toothCenter).Normalized;
                // The walk for each neighbour direction also starts at this tooth's own centre, so
                // it finds the border on the side facing that neighbour.
                Vrtx vN = findGumToothBoundaryPoint(toothCenter, dirToNeighbor, 15f);
                if (vN != null) favored.Add(vN.id);
            }
        }

        // Expand favored vertices by adding their 2-ring neighbors to ensure the
        // Dijkstra path cannot skip over them.
        HashSet<int> expandedFavored = new HashSet<int>(favored);
        // Adds each favored vertex's neighbours and their neighbours; ids missing from vertices
        // are kept but not expanded.
        foreach (int id in favored) {
            if (vertices.ContainsKey(id)) {
                foreach (Vrtx n in vertices[id].next) {
                    expandedFavored.Add(n.id);
                    foreach (Vrtx n2 in n.next) {
                        expandedFavored.Add(n2.id);
                    }
                }
            }
        }
        
        return expandedFavored;
    }

    // Region growing that uses boundary points as SOFT stops: they are
    // included in the output but never expanded beyond.
    public List<Vrtx> flowSelectWithFavoredStops(Vector3d startPoint, float baseDistance,
            float expandThreshold, HashSet<int> favoredStops,
            HashSet<int> excludedVertexIds = null) {
        // Frontier-based growth from the vertex nearest startPoint. Favored stops are added to
        // actuals but never to newOnes, so they never become frontier vertices. Unlike flowSelect,
        // one candidate farther than maxDist from startPoint ends the whole growth, not just that
        // candidate.
        int loops = 150;
        float maxDist = 10f;//ALL_TEETH_CIRCULAR_SEARCH_LIMIT
        HashSet<Vrtx> selection = new HashSet<Vrtx>();
        HashSet<Vrtx> actuals = new HashSet<Vrtx>();
        Vrtx startVrtx = getNearestToPoint(startPoint);
        selection.Add(startVrtx);
        actuals.Add(startVrtx);

        bool interSectionFound = false;
        for (; loops > 0; loops--) {
            HashSet<Vrtx> newOnes = new HashSet<Vrtx>();
            foreach (Vrtx v in selection) {
                foreach (Vrtx n in v.next) {
                    if (areBothOnSameHoleBoundary(v, n)) continue;
                    if (excludedVertexIds != null && excludedVertexIds.Contains(n.id)) continue;
                    double dist = n.position.Distance(startPoint);
                    // The break leaves the neighbour loop; the checks after the vertex loop and
                    // the round then end growth immediately.
                    if (maxDist < dist) { interSectionFound = true; break; }

                    if (favoredStops != null && favoredStops.Contains(n.id)) {
                        // SOFT stop: include in output but don't expand further
                        actuals.Add(n);
                    } else {
                        // Adaptive expand bounds: beyond baseDistance the height
                        // threshold shrinks with the distance ratio.
                        float ratio = (float)dist / baseDistance;
                        // Past baseDistance the height threshold shrinks in proportion. Example:
                        // baseDistance 3 and expandThreshold 0.6 at distance 4.5 give ratio 1.5
                        // and threshold 0.4. Inside baseDistance a neighbour is accepted whatever
                        // its height.
                        float dynamicThreshold = (ratio <= 1.0f) ? expandThreshold : (expandThreshold / ratio);
                        if (dist < baseDistance || n.normalHeight < dynamicThreshold) {
                            newOnes.Add(n);
                        }
                    }
                }
                if (interSectionFound) break;
            }
            if (interSectionFound || newOnes.Count == 0) break;
            // Removing the vertices already selected leaves only genuinely new ones to count and
            // to expand.
            foreach (Vrtx actual in selection) newOnes.Remove(actual);
            foreach (Vrtx actual in actuals) newOnes.Remove(actual);
            // Stops when a round adds under 1% of the selection: 15 new against 2000 selected is
            // 0.75%.
            if (actuals.Count > 0 && (float)newOnes.Count / actuals.Count < 0.01f) break;
            selection.Clear();
            // Only this round's new vertices form the next frontier, so earlier vertices are not
            // re-expanded.
            foreach (Vrtx nov in newOnes) { selection.Add(nov); actuals.Add(nov); }
        }

        return actuals.ToList();
    }

    /// <summary>
    /// With fewer loop vertices than numPoints, returns the same list instance unchanged. Otherwise
    /// each loop vertex is mapped to the highest-scored vertex within two rings, where missing
    /// scores count as 0 and ties keep the earlier one. numPoints evenly spaced samples then each
    /// take the best of those maxima within a wrapping window. Windows overlap and maxima can
    /// repeat, so the result may contain a vertex twice.
    /// </summary>
    public List<Vrtx> getHighScoreControlPoints(List<Vrtx> edgeLoopVrtxes, Dictionary<int, int> scores, int numPoints = 12) {
        if (edgeLoopVrtxes.Count < numPoints) return edgeLoopVrtxes;
        List<KeyValuePair<Vrtx, int>> localMaxima = new List<KeyValuePair<Vrtx, int>>();

        foreach (Vrtx v in edgeLoopVrtxes) {
            int bestScore = scores.ContainsKey(v.id) ? scores[v.id] : 0;
            Vrtx bestVrtx = v;
            // 2-ring search for the highest-scored vertex
            foreach (Vrtx n in v.next) {
                int ns = scores.ContainsKey(n.id) ? scores[n.id] : 0;
                if (ns > bestScore) { bestScore = ns; bestVrtx = n; }
                foreach (Vrtx n2 in n.next) {
                    int n2s = scores.ContainsKey(n2.id) ? scores[n2.id] : 0;
                    if (n2s > bestScore) { bestScore = n2s; bestVrtx = n2; }
                }
            }
            localMaxima.Add(new KeyValuePair<Vrtx, int>(bestVrtx, bestScore));
        }

        List<Vrtx> result = new List<Vrtx>();
        // Example: 100 loop vertices and 12 points give step 8 and window 4, so samples fall at 0,
        // 8, …, 88 and each looks at indices i − 4 to i + 4, wrapping around the loop.
        int step = edgeLoopVrtxes.Count / numPoints;
        if (step < 1) step = 1;
        
        for (int i = 0; i < edgeLoopVrtxes.Count && result.Count < numPoints; i += step) {
            int bestSegmentIdx = i;
            // A window whose maxima all score 0 or less keeps the loop vertex's own maximum at
            // index i.
            int maxScore = 0;
            int window = step / 2;

            for (int j = -window; j <= window; j++) {
                int curIdx = (i + j + localMaxima.Count) % localMaxima.Count;
                if (localMaxima[curIdx].Value > maxScore) {
                    maxScore = localMaxima[curIdx].Value;
                    bestSegmentIdx = curIdx;
                }
            }
            result.Add(localMaxima[bestSegmentIdx].Key);
        }
        return result;
    }

    /// <summary>
    /// Scores become per-vertex discounts (score / highest score, with the denominator at least 1).
    /// The outline cost of each edge is multiplied by 1 minus the mean discount of its endpoints.
    /// Example: a highest score of 10 and endpoint scores 10 and 4 give discounts 1.0 and 0.4, a
    /// factor of 0.3; two top-scored endpoints make the edge free.
    /// </summary>
    public List<Vrtx> detectOutlineByControlPointsWithScores(List<Vrtx> controlPoints, 
                                                             Dictionary<int, int> scores, 
                                                             ref bool stop) {
        if (scores != null && scores.Count > 0) {
            // Starting at 1 keeps the division defined when every score is 0 or negative.
            int maxSoft = 1;
            foreach (int s in scores.Values) if (s > maxSoft) maxSoft = s;

            // Temporary per-vertex discount from the normalized scores.
            foreach (KeyValuePair<int, int> kvp in scores) {
                if (vertices.ContainsKey(kvp.Key)) {
                    Vrtx vNode = vertices[kvp.Key];
                    float discount = (float) kvp.Value / (float)maxSoft;
                    vNode.dijkstraScoreDiscount = discount;
                }
            }
        }

        // Same swap-and-restore pattern as the owned variant: the outline cost, lowered by the
        // mean discount of the edge's two vertices.
        DijkstraGraphDistance originalDj = this.d;
        double[] curv = outlineCurvatureOrNull();
        // Builds a graph with the discounted cost and captures the curvature array now. The
        // discounts are read live from the Vrtx objects, so they must stay set until the loop
        // below finishes.
        this.d = new DijkstraGraphDistance(dMesh.MaxVertexID, false, id => true,
            (int a, int b) => outlineEdgeCost(dMesh, curv, a, b)
                * (1f - (vertices[a].dijkstraScoreDiscount + vertices[b].dijkstraScoreDiscount) * 0.5f), dMesh.VtxVerticesItr);
        List<Vrtx> output = new List<Vrtx>();
        for (int i = 0; i < controlPoints.Count; i++) {
            // Index i + 1 wraps to 0 on the last pass, so the final segment closes the loop back
            // to the first control point.
            VrtxPath vrtxPath = getPathToPointDj(controlPoints[i % controlPoints.Count], 
                                                 controlPoints[(i + 1) % controlPoints.Count], ref stop);
            output.AddRange(vrtxPath.path);
            if (stop) break;
        }
        this.d = originalDj;

        // Cleanup temporary discount properties
        if (scores != null) {
            // Resets the discount to 0 for every scored id, so a later query on this graph sees no
            // leftover discount.
            foreach (KeyValuePair<int, int> kvp in scores) {
                if (vertices.ContainsKey(kvp.Key)) vertices[kvp.Key].dijkstraScoreDiscount = 0f;
            }
        }
        return output;
    }

    public List<Vrtx> flowSelect(Vector3d startPoint, float baseDistance, float expandThreshold, HashSet<int> excludedVertexIds = null, List<Vector3d> neighborBallCenters = null, List<float> neighborBallRadii = null, bool stopAtMeshBoundary = false, Vector3d? posteriorDir = null, Vector3d? toothAxisUp = null, float posteriorBoost = 1f) {
        int loops = 150;
        float maxDist = 10f;//ALL_TEETH_CIRCULAR_SEARCH_LIMIT
        HashSet<Vrtx> selection = new HashSet<Vrtx>();
        HashSet<Vrtx> actuals = new HashSet<Vrtx>();
        Vrtx startVrtx = getNearestToPoint(startPoint);
        selection.Add(startVrtx);
        actuals.Add(startVrtx);

        for (; loops > 0; loops--) {
            HashSet<Vrtx> newOnes = new HashSet<Vrtx>();
            foreach (Vrtx v in selection) {
                foreach (Vrtx n in v.next) {
                    if (areBothOnSameHoleBoundary(v, n)) continue;
                    // stopAtMeshBoundary: keep the selection off the mesh
                    // border vertices.
                    if (stopAtMeshBoundary && n.isBoundary) continue;
                    if (excludedVertexIds != null && excludedVertexIds.Contains(n.id)) continue;
                    if (neighborBallCenters != null) {
                        bool inside = false;
                        for (int bi = 0; bi < neighborBallCenters.Count; bi++) {
                            if (n.position.Distance(neighborBallCenters[bi]) <= neighborBallRadii[bi]) { inside = true; break; }
                        }
                        if (inside) continue;
                    }
                    double dist = n.position.Distance(startPoint);
                    if(maxDist < dist) continue;

                    float ratio = (float)dist / baseDistance;
                    float dynamicThreshold = (ratio <= 1.0f) ? expandThreshold : (expandThreshold / ratio);

                    // Posterior boost: raise the threshold for neighbours lying
                    // behind the start point (more than 0.5 mm along posteriorDir)
                    // and between -8 and 1.5 mm along the tooth axis.
                    if (posteriorBoost > 1f && posteriorDir.HasValue && toothAxisUp.HasValue) {
                        Vector3d dir = n.position - startPoint;
                        double along = dir.Dot(posteriorDir.Value);
                        double upAxis = dir.Dot(toothAxisUp.Value);
                        if (along > 0.5 && upAxis < 1.5 && upAxis > -8.0)
                            dynamicThreshold *= posteriorBoost;
                    }

                    if (dist < baseDistance || n.normalHeight < dynamicThreshold)
                        newOnes.Add(n);
                }
            }
            if(newOnes.Count == 0) break;
            foreach (Vrtx actual in selection)
                newOnes.Remove(actual);
            foreach (Vrtx actual in actuals)
                newOnes.Remove(actual);
            if (actuals.Count > 0) {
                float newRatio = (float)newOnes.Count / actuals.Count;
                Debug.Log("New expand ratio (" + newOnes.Count + "|" + actuals.Count + "): " + (newRatio * 100) + "%");
                if (newRatio < 0.01f) break;
            }
            selection.Clear();
            foreach (Vrtx nov in newOnes) {
                selection.Add(nov);
                actuals.Add(nov);
            }
        }

        if(loops < 2){
            Debug.LogError("Selection wasn't found! " + loops);
            return actuals.ToList();
        }

        return actuals.ToList();
    }

    public List<Vrtx> flowSelect(List<Vrtx> boundary, Vector3d startPoint, List<List<Vrtx>> alreadyUsedVrtxs = null, Vrtx startVrtx = null) {
        int loops = 75;
        HashSet<Vrtx> selection = new HashSet<Vrtx>();
        HashSet<Vrtx> actuals = new HashSet<Vrtx>();
        HashSet<Vrtx> alreadyUsed = new HashSet<Vrtx>();
        if (startVrtx == null) startVrtx = getNearestToPoint(startPoint);
        selection.Add(startVrtx);
        actuals.Add(startVrtx);
        for (; loops > 0; loops--) {
            HashSet<Vrtx> newOnes = new HashSet<Vrtx>();
            foreach (Vrtx v in actuals) {
                if (alreadyUsed.Contains(v)) continue;
                foreach (Vrtx n in v.next) {
                    if (areBothOnSameHoleBoundary(v, n)) continue;
                    if (boundary.Contains(n) || selection.Contains(n)) continue;
                    newOnes.Add(n);
                }
            }
            if (newOnes.Count == 0) break;
            foreach (Vrtx actual in actuals)
                newOnes.Remove(actual);
            actuals.Clear();
            foreach (Vrtx nov in newOnes) {
                actuals.Add(nov);
                selection.Add(nov);
            }
        }
        boundary.ForEach(boundVrtx => { if(!alreadyUsed.Contains(boundVrtx)) selection.Add(boundVrtx); });

        if(loops < 2){
            Debug.LogError("Selection wasn't found! " + loops);
            return new List<Vrtx>();
        }
        return selection.ToList();
    }

    internal void rereferenceVrtxList(ref List<Vrtx> vrtxes) {
        for (int i = 0; i < vrtxes.Count; i++)
            vrtxes[i] = vertices[vrtxes[i].id];
    }

    private static int hold = 0;


    // Regionální získání přesných vrhů outlinu okraje
    public List<Vrtx> detectOutline(List<Vrtx> controlPoints, Vector3d centerPoint, out bool byRim) {
        // Grows two arms from each control point, even index 2i one way round centerPoint and odd
        // index 2i + 1 the other, each round stepping at most three hops with
        // getBestPathStepVrtxDC. When an odd arm meets the next point's even arm, both are cut at
        // the shared vertex and frozen. If all arms freeze, byRim is true and the arms are
        // stitched into the outline. If the 50 rounds run out or a range check fails, the method
        // instead falls back to six circle control points joined over d.
        bool stop = true;
        byRim = false;

        List<Vrtx>[] outputs = new List<Vrtx>[controlPoints.Count * 2];
        bool[] expandable = new bool[controlPoints.Count * 2];

        for(int i = 0; i < outputs.Length; i++) {
            outputs[i] = new List<Vrtx>();
            // Integer division gives both arms of control point i (indices 2i and 2i + 1) the same
            // starting vertex.
            outputs[i].Add(controlPoints[i/2]);
            expandable[i] = true;
        }

        int loops = 50;
        bool outOfRange = false;

        // The even arms and the odd arms each keep their own used set, so an arm avoids vertices
        // taken by arms of its own side but not by the other side.
        HashSet<Vrtx> usedVrtxes = new HashSet<Vrtx>(); 
        HashSet<Vrtx> usedVrtxes2 = new HashSet<Vrtx>();
        do {
            for (int i = 0; i < controlPoints.Count; i++) {
                // When any arm fails these range checks, the whole loop is abandoned with stop
                // false, which later triggers the circle fallback.
                if (!outputs.isInRange(i*2) || !outputs[i*2].isInRange(outputs[i * 2].Count - 1) || 
                    !outputs.isInRange(i*2 + 1) || !outputs[i * 2 + 1].isInRange(outputs[i * 2 + 1].Count -1)) {
                    stop = false;
                    outOfRange = true;
                    break;
                }
                Vrtx v1 = outputs[i*2][outputs[i*2].Count - 1];
                Vrtx v2 = outputs[i*2 + 1][outputs[i*2 + 1].Count - 1];

                // normal × (position − centre) is tangent to a circle round centerPoint on the
                // surface. The odd arm negates it, so its arm heads the opposite way.
                Vector3f cross = v1.normal.Cross((Vector3f)(v1.position - centerPoint));
                Vector3f cross2 = v2.normal.Cross((Vector3f)(v2.position - centerPoint)) * -1;

                if (expandable[i*2]) {
                    // A null step means no candidate qualified, and the arm stops for good.
                    // Otherwise the arm's current tip is replaced by the returned path.
                    VrtxPath bestLeft = getBestPathStepVrtxDC(v1, cross, ref usedVrtxes, i*2, 3);
                    if(bestLeft == null) { expandable[i*2] = false; }
                    else {
                        outputs[i*2].RemoveAt(outputs[i*2].Count - 1);
                        outputs[i*2].AddRange(bestLeft.path);
                        foreach (Vrtx vrt in bestLeft.path)
                            usedVrtxes.Add(vrt);
                    }
                }
                if (expandable[i*2 + 1]) {
                    VrtxPath bestRight = getBestPathStepVrtxDC(v2, cross2, ref usedVrtxes2, i*2 + 1, 3);
                    if(bestRight == null) { expandable[i*2 + 1] = false; }
                    else {
                        outputs[i*2 + 1].RemoveAt(outputs[i*2 + 1].Count - 1);
                        outputs[i*2 + 1].AddRange(bestRight.path);
                        // The right arms record into usedVrtxes2, which the right-arm search
                        // reads.
                        foreach (Vrtx vrt in bestRight.path)
                            usedVrtxes2.Add(vrt);
                    }
                }
            }

            if(outOfRange)
                break;

            // Pairs odd arm 2i + 1 with even arm 2i + 2, wrapping the last one to arm 0. With
            // three control points the pairs are 1–2, 3–4 and 5–0. The first shared vertex, in the
            // odd arm's order, marks where they meet.
            for (int i = 0; i < controlPoints.Count; ++i) {
                int j1 = -1, j2 = -1;

                if(expandable[i*2+1]) {
                    for(int z = 0; z < outputs[i*2+1].Count; z++) {
                        Vrtx v1 = outputs[i*2+1][z];
                        for(int x = 0; x < outputs[(i*2 + 2)%outputs.Length].Count; ++x) {
                            Vrtx v2 = outputs[(i*2 + 2)%outputs.Length][x];
                            if(v1.id == v2.id) {
                                j1 = z;
                                j2 = x;
                                break;
                            }
                        }
                        if(j1 != -1)
                            break;
                    }
                }

                if(j1 != -1) {
                    // GetRange(0, j) keeps everything before the meeting vertex, so the shared
                    // vertex is dropped from both arms.
                    outputs[i*2+1] = outputs[i*2+1].GetRange(0, j1);
                    outputs[(i*2 + 2)%outputs.Length] = outputs[(i*2 + 2)%outputs.Length].GetRange(0, j2);
                    expandable[i*2+1] = false;
                    expandable[(i*2 + 2)%outputs.Length] = false;  
                }
            }

            // Leaving here on the round limit keeps byRim false. The expandable check below then
            // sends the result to the circle fallback.
            if(loops <= 0)
                break;
                
            stop = true;
            for(int i = 0; i < expandable.Length; i++) {
                if (expandable[i]) {
                    stop = false; 
                    break;
                }
            }
            if(stop) {
                // Reached only when every arm has frozen, whether by meeting a neighbour arm or by
                // finding no further step.
                byRim = true;
                break;
            }
            loops--;
        } while(true);

        List<Vrtx> selection = new List<Vrtx>();
        string re = "";

        outputs = cleanExpands(controlPoints, outputs, expandable);

        // Each even arm is added in reverse, skipping index 0 (its control point), then the odd
        // arm forward, including it. Each control point therefore appears once, between its two
        // arms.
        for(int i = 0; i < controlPoints.Count; i++) {
            for(int j = outputs[i*2].Count - 1; j >= 1; j--)
                selection.Add(outputs[i*2][j]);
            selection.AddRange(outputs[i*2+1]);
            // Logs a 1 for each frozen arm and a 0 for an arm still expandable.
            re += (expandable[i*2] ? 0 : 1) + "," + (expandable[i*2+1] ? 0 : 1) + "|";
        }
        Debug.Log("EX: " + re);

        re = "";
        for (int i = 0; i < selection.Count; i++) {
            Vrtx boundVrtx = selection[i];
            re += "(" + boundVrtx.position.x + "," + boundVrtx.position.y + "," + boundVrtx.position.z + ")->";
        }
        Debug.Log(re);

        Debug.Log("Outline finished! " + loops + "||" + selection.Count);

        stop = true;
        for(int i = 0; i < expandable.Length; i++) {
            if (expandable[i]) {
                stop = false; 
                break;
            }
        }

        if(!stop) {
            bool st = false;
            // Any arm still expandable triggers a fallback to a six-point circle through
            // controlPoints[0], joined over field d, so computeDijkstra must already have run.
            return detectOutlineByControlPoints(generateControlPointsCircle(centerPoint, controlPoints[0]), ref st);
        }

        return selection;
    }

    /// <summary>
    /// Places six points 60° apart on a horizontal circle round centerPoint, measured in the xz
    /// plane, starting at startPoint's angle and kept at startPoint's height. Each is snapped to
    /// the nearest mesh vertex, so treeMesh must be set, and consecutive points may snap to the
    /// same vertex.
    /// </summary>
    public List<Vrtx> generateControlPointsCircle(Vector3d centerPoint, Vrtx startPoint) {
        int controlPointsAmount = 6;
        List<Vrtx> controlPoints = new List<Vrtx>();

        double rad = centerPoint.xz.Distance(startPoint.position.xz);
        Vector2f vec = (Vector2f)(startPoint.position - centerPoint).xz;
        double startAngle = Mathf.Atan2(vec.y, vec.x);
        controlPoints.Add(startPoint);

        for(int i = 1; i < controlPointsAmount; i++) {
            float angle = Mathf.PI * 2 / (controlPointsAmount) * i + (float)startAngle;
            Vector3d p = new Vector3d(Mathf.Cos(angle) * rad + centerPoint.x,
                startPoint.position.y, Mathf.Sin(angle) * rad + centerPoint.z);
            int vrtxId = treeMesh.FindNearestVertex(p);
            controlPoints.Add(vertices[vrtxId]);
        }

        return controlPoints;
    }

    private List<Vrtx>[] cleanExpands(List<Vrtx> controlPoints, List<Vrtx>[] input, bool[] expandable) {
        return input;
    }


    // Regionální získání kontur a zužování vrhů do outlinu okraje
    public List<Vrtx> detectOutlineByControlPoints(List<Vrtx> controlPoints, ref bool stop) {
        // Joins each control point to the next over field d, wrapping to close the loop. A stop
        // value that is already true ends it after the first segment.
        List<Vrtx> selection = new List<Vrtx>();
        for(int i = 0; i < controlPoints.Count; i++) {
            VrtxPath vrtxPath =  getPathToPointDj(controlPoints[i % controlPoints.Count], 
                                                  controlPoints[(i + 1) % controlPoints.Count], ref stop);
            selection.AddRange(vrtxPath.path);
            if(stop) break;
        }
        return selection;
    }
    // Lasso-specific outline detection with height penalty
    public List<Vrtx> detectOutlineByControlPointsLasso(List<Vrtx> controlPoints, float referenceY, bool isUpperJaw, ref bool stop) {
        // Swaps in the lasso graph only for this loop and restores the previous d before
        // returning.
        DijkstraGraphDistance originalDj = this.d;
        this.d = makeDijkstraLasso(dMesh, referenceY, isUpperJaw);
        List<Vrtx> selection = new List<Vrtx>();
        for (int i = 0; i < controlPoints.Count; i++) {
            VrtxPath vrtxPath =  getPathToPointDj(controlPoints[i % controlPoints.Count], 
                                                  controlPoints[(i + 1) % controlPoints.Count], ref stop);
            selection.AddRange(vrtxPath.path);
            if(stop) break;
        }
        this.d = originalDj;
        return selection;
    }

    // Cost multiplier for a vertex by its owner slot: own = 1, another
    // slot's = OWN_PENALTY_OTHER, unclaimed = OWN_PENALTY_UNCLAIMED.
    private static float ownershipPenalty(Dictionary<int, int> owner, int thisSlot, int vid) {
        // A null owner map leaves every cost unchanged.
        if (owner == null) return 1f;
        if (owner.TryGetValue(vid, out int slot)) {
            if (slot != thisSlot) return OWN_PENALTY_OTHER * ownershipPenaltyScale;
            return 1f;
        }
        return OWN_PENALTY_UNCLAIMED * ownershipPenaltyScale;
    }

    // Height-penalty Dijkstra that also penalizes vertices owned by other slots.
    public DijkstraGraphDistance makeDijkstraOwned(DMesh3 mesh, Dictionary<int, int> vertexOwner, int thisSlot) {
        // Always uses the height cost, never the curvature mode. Both endpoints' ownership factors
        // multiply in, so an edge from another slot's vertex to an unclaimed one costs 20 × 8 =
        // 160 times more.
        DijkstraGraphDistance d = new DijkstraGraphDistance(mesh.MaxVertexID, false,
            id => true,
            (int a, int b) => {
                float uA = Mathf.Max(3f - (float)vertices[a].normalHeight, 1f);
                float uB = Mathf.Max(3f - (float)vertices[b].normalHeight, 1f);
                float heightPenalty = uA * uB;
                heightPenalty *= heightPenalty;
                float cost = (float)mesh.GetVertex(a).Distance(mesh.GetVertex(b)) * heightPenalty;

                float minH = Mathf.Min((float)vertices[a].normalHeight, (float)vertices[b].normalHeight);
                if (minH < 0.05f) cost *= 50f;
                else if (minH < 0.15f) cost *= 5f;

                cost *= ownershipPenalty(vertexOwner, thisSlot, a) * ownershipPenalty(vertexOwner, thisSlot, b);
                return cost;
            }, mesh.VtxVerticesItr);
        return d;
    }

    public List<Vrtx> detectOutlineByControlPointsOwned(List<Vrtx> controlPoints, Dictionary<int, int> vertexOwner, int thisSlot, ref bool stop) {
        // The owned graph replaces d only for this loop, and the previous graph is restored
        // afterwards.
        DijkstraGraphDistance originalDj = this.d;
        this.d = makeDijkstraOwned(dMesh, vertexOwner, thisSlot);
        List<Vrtx> selection = new List<Vrtx>();
        for (int i = 0; i < controlPoints.Count; i++) {
            VrtxPath vrtxPath = getPathToPointDj(controlPoints[i % controlPoints.Count],
                                                 controlPoints[(i + 1) % controlPoints.Count], ref stop);
            selection.AddRange(vrtxPath.path);
            if (stop) break;
        }
        this.d = originalDj;
        return selection;
    }

    // Territory-aware Dijkstra: with `hard` the vertices the view marks as
    // hard are excluded; edge costs are scaled by the view's penalties and,
    // when given, by the segment corridor factor.
    public DijkstraGraphDistance makeDijkstraTerritory(DMesh3 mesh, ToothTerritory.View view, bool hard, SegmentCorridor corridor = null) {
        double[] curv = outlineCurvatureOrNull();
        // The corridor is captured by reference, so each setSegment call in
        // detectOutlineByControlPointsTerritory retargets graphs already built, and reusing hardDj
        // and softDj across segments depends on that.
        DijkstraGraphDistance d = new DijkstraGraphDistance(mesh.MaxVertexID, false,
            id => !hard || !view.isHard(id),
            (int a, int b) => {
                float cost = outlineEdgeCost(mesh, curv, a, b) * view.penalty(a) * view.penalty(b);
                if (corridor != null) {
                    Vector3d mid = (mesh.GetVertex(a) + mesh.GetVertex(b)) * 0.5;
                    cost *= (float)corridor.factorAt(mid);
                }
                return cost;
            }, mesh.VtxVerticesItr);
        return d;
    }

    // Path from → to over the given Dijkstra, or null when none was found.
    private List<Vrtx> tryPathDj(DijkstraGraphDistance dj, Vrtx from, Vrtx to) {
        // Seeds, solves and reads the path, then calls Reset so the same Dijkstra instance can
        // serve the next segment. GetPathToSeed lists nodes from the target back to the seed, so
        // the loop reverses them into from → to order.
        if (from == null || to == null) return null;
        dj.AddSeed(from.id, 0);
        dj.ComputeToNode(to.id);
        List<int> path = new List<int>();
        bool found = dj.GetPathToSeed(to.id, path);
        dj.Reset();
        // A missing or empty path returns null, which sends the caller on to its next fallback
        // graph.
        if (!found || path.Count == 0) return null;
        List<Vrtx> output = new List<Vrtx>(path.Count);
        for (int i = path.Count - 1; i >= 0; i--) {
            if (vertices.TryGetValue(path[i], out Vrtx v)) output.Add(v);
        }
        if (output.Count <= 0) return null;
        return output;
    }

    // Outline through the control points kept inside the tooth territory:
    // each segment tries the hard territory graph first, then the soft one,
    // then the plain graph.
    public List<Vrtx> detectOutlineByControlPointsTerritory(List<Vrtx> controlPoints, ref bool stop, ToothTerritory.View view, HashSet<int> exemptIds, string logName) {
        // Without a usable view or with fewer than three control points, the plain outline over d
        // is used instead.
        if (view == null || !view.isUsable || controlPoints == null || controlPoints.Count < 3)
            return detectOutlineByControlPoints(controlPoints, ref stop);

        List<Vrtx> points = new List<Vrtx>(controlPoints.Count);
        int clamped = 0;
        foreach (Vrtx cp in controlPoints) {
            if (cp == null) continue;
            bool exempt = exemptIds != null && exemptIds.Contains(cp.id);
            Vrtx point = cp;
            // Control points that sit in hard territory and are not exempt are moved to a vertex
            // the view returns from clampToOwn. Only a different vertex counts as clamped.
            if (!exempt && view.isHard(cp.id)) {
                Vrtx own = view.clampToOwn(cp, 600);
                if (own != null && own.id != cp.id) {
                    point = own;
                    clamped++;
                }
            }
            // Consecutive points that clamp to the same vertex are merged.
            if (points.Count == 0 || points[points.Count - 1].id != point.id) points.Add(point);
        }
        // Drops trailing copies of the first point, so A, B, C, A becomes A, B, C before the loop
        // closes itself.
        while (points.Count > 1 && points[0].id == points[points.Count - 1].id)
            points.RemoveAt(points.Count - 1);
        // Falls back with the original, unclamped control points.
        if (points.Count < 3)
            return detectOutlineByControlPoints(controlPoints, ref stop);

        SegmentCorridor corridor = TeldezoFeatureFlags.OutlineSegmentCorridor ? new SegmentCorridor() : null;
        // The hard graph is built up front; the soft graph is built only when a segment first
        // needs it.
        DijkstraGraphDistance hardDj = makeDijkstraTerritory(dMesh, view, true, corridor);
        DijkstraGraphDistance softDj = null;
        List<Vrtx> output = new List<Vrtx>();
        int hardCount = 0, softCount = 0, plainCount = 0;
        for (int i = 0; i < points.Count; i++) {
            Vrtx from = points[i];
            Vrtx to = points[(i + 1) % points.Count];
            bool exempt = exemptIds != null && (exemptIds.Contains(from.id) || exemptIds.Contains(to.id));
            // Radius is max(min, relative × segment length), capped at max. Example: min 1.5,
            // relative 0.25 and max 4 give 2.5 for a 10-unit segment, 1.5 for a 2-unit one and 4
            // for a 20-unit one.
            if (corridor != null)
                corridor.setSegment(from.position, to.position, TeldezoFeatureFlags.OutlineCorridorMinMm,
                    TeldezoFeatureFlags.OutlineCorridorRelative, TeldezoFeatureFlags.OutlineCorridorMaxMm);
            List<Vrtx> segment = null;
            // A segment touching an exempt point skips the hard graph and starts at the soft one.
            if (!exempt) {
                segment = tryPathDj(hardDj, from, to);
                if (segment != null) hardCount++;
            }
            if (segment == null) {
                if (softDj == null) softDj = makeDijkstraTerritory(dMesh, view, false, corridor);
                segment = tryPathDj(softDj, from, to);
                if (segment != null) softCount++;
            }
            if (segment == null) {
                // The last resort uses field d, which needs computeDijkstra to have run. It is
                // counted as plain even when it returns only the start vertex.
                segment = getPathToPointDj(from, to, ref stop).path;
                plainCount++;
            }
            output.AddRange(segment);
            if (stop) break;
        }

        // Logs only when some segment needed a fallback or some point was clamped.
        if (TeldezoFeatureFlags.OutlineTerritoryDiagnostics && (softCount > 0 || plainCount > 0 || clamped > 0)) {
            Debug.Log("[territory] " + (logName ?? "?") + ": úseky tvrdě/měkce/bez mantinelu = " + hardCount + "/" + softCount + "/" + plainCount
                + ", staženo kontrolních bodů: " + clamped);
        }
        return output;
    }

    /// <summary>
    /// Only controlPoints[0] is used. From it the walk repeatedly steps to a neighbour ahead of the
    /// tangent plane (normal × radial), picking the one whose squared distance to the centre best
    /// matches the start's. It ends on returning to the start, on a vertex with no forward
    /// neighbour, or after about 500 steps.
    /// </summary>
    public List<Vrtx> detectOutlineCircle(List<Vrtx> controlPoints, Vector3d centerPoint) {
        Debug.Log("Circle detection!");
        List<Vrtx> selection = new List<Vrtx>();
        selection.Add(controlPoints[0]);
        int loops = 500;

        Vrtx actual = controlPoints[0];

        double centerDist = centerPoint.DistanceSquared(actual.position);

        do {
            Vector3f dir = actual.normal.Cross((Vector3f)(actual.position - centerPoint));
            Vrtx vert = null;
            double dif = 1000000f;

            Plane3d plane = new Plane3d(dir, actual.position);
            foreach(Vrtx v in actual.next) {
                // Neighbours strictly behind the plane are skipped; a neighbour exactly on it is
                // still a candidate.
                if(plane.DistanceTo(v.position) < 0) continue;

                float cDif = Mathf.Abs((float)centerDist - (float)centerPoint.DistanceSquared(v.position));

                // The vert == null test makes the first forward neighbour a candidate whatever its
                // difference.
                if(cDif < dif || vert == null) {
                    dif = cDif;
                    vert = v;
                }
            }

            Debug.Log("BO" + actual.next.Count);

            if (vert == null) {
                Debug.Log("Errorek");
                return selection;
            }

            // Returning to the first control point closes the circle; it is not added a second
            // time.
            if (vert.id == controlPoints[0].id) break;

            selection.Add(vert);
            actual = vert;
        } while (loops-- > 0);

        return selection;
    }

    /// <summary>
    /// The path starts with from and then appends the solved nodes in from → to order. When no path
    /// exists it holds only from. stop is never changed here.
    /// </summary>
    public VrtxPath getPathToPointDj(Vrtx from, Vrtx to, ref bool stop) {
        d.AddSeed(from.id, 0);
        d.ComputeToNode(to.id);
        List<int> path = new List<int>();
        d.GetPathToSeed(to.id, path);
        VrtxPath output = new VrtxPath(from);
        for(int i = path.Count - 1; i >= 0; i--) {
            output.appendVrtx(vertices[path[i]]);
        }
        // Clears the seed and distances; without this the next AddSeed would add to this query's
        // state.
        d.Reset();
        return output;
    }

    /// <summary>
    /// Depth-first alternative to the Dijkstra path that starts an empty failure set for
    /// populateVrtxPath.
    /// </summary>
    private VrtxPath getPathToPoint(Vrtx from, Vrtx to, ref bool stop) {


        VrtxPath output = new VrtxPath(from);
        HashSet<int> failedVrtxs = new HashSet<int>();

        populateVrtxPath(from, to, ref output, ref failedVrtxs, ref stop);
        return output;
    }

    /// <summary>
    /// Pairs each neighbour with the angle between its edge and the straight line to the target,
    /// sorted ascending so the best-aligned neighbour comes first.
    /// </summary>
    private List<KeyValuePair<Vrtx, double>> evaluateNexts(Vrtx source, Vrtx target) {
        List<KeyValuePair<Vrtx, double>> vrtxs = new List<KeyValuePair<Vrtx, double>>();

        Vector3d pos;

        Vector3d direction = target.position - source.position;
        pos = direction.Normalized;

        foreach(Vrtx n in source.next) {
            Vector3d p = n.position;

            direction = p - source.position;

            Vector3d inputDirect = direction.Normalized;

            vrtxs.Add(new KeyValuePair<Vrtx, double>(n, 
            inputDirect.AngleR(pos)
            ));
        }

        // Equal angles keep no fixed order.
        vrtxs.Sort((a, b) => a.Value.CompareTo(b.Value));

        return vrtxs;
    } 

    /// <summary>
    /// Depth-first search that tries neighbours in order of alignment with the target, at most 150
    /// levels deep. On success each level puts its chosen vertex at the front, so the path reads
    /// from the first step to the target. A vertex whose neighbours all fail is added to
    /// failedVrtxs and never tried again.
    /// </summary>
    private bool populateVrtxPath(Vrtx vrtx, Vrtx targetVrtx, ref VrtxPath outputPath, ref HashSet<int> failedVrtxs, ref bool stop, int step = 150) {
        if(step <= 0 | stop)
            return false;

        List<KeyValuePair<Vrtx, double>> nexts = evaluateNexts(vrtx, targetVrtx);

        foreach(KeyValuePair<Vrtx, double> pair in nexts) {
            if(failedVrtxs.Contains(pair.Key.id)) continue;
            // Reaching the target counts as success, and the target itself is inserted as the last
            // path element.
            if(pair.Key.id == targetVrtx.id || populateVrtxPath(pair.Key, targetVrtx, ref outputPath, ref failedVrtxs, ref stop, step - 1)) {
                outputPath.path.Insert(0, pair.Key);
                return true;
            }
        }
        Debug.Log("Population failed! " +  failedVrtxs.Count + " fails + " + step + " currentStep");
        failedVrtxs.Add(vrtx.id);
        return false;
    }

    /// <summary>
    /// Gathers paths of up to maxIterations hops, where each hop must land on or ahead of the plane
    /// with normal bestDirection through the current vertex. Each path end is scored as
    /// normalHeight × (1 − xz angle / π), which is 1 straight ahead and 0 directly behind. Example:
    /// height 0.4 at 45° scores 0.4 × 0.75 = 0.3. Ends with height at or below 0.003, the start
    /// itself or already used vertices are rejected, and null means no end qualified.
    /// </summary>
    private VrtxPath getBestPathStepVrtxDC(Vrtx from, Vector3d bestDirection, ref HashSet<Vrtx> alreadyAddedVrtexes, int group, int maxIterations) {
        HashSet<VrtxPath> results1 = new HashSet<VrtxPath>();
        VrtxPath result = null;

        // Any qualifying score is non-negative, so the first qualifying path always replaces this
        // starting value.
        double resultOffset = -1000;
        VrtxPath p = new VrtxPath(from);
        p.appendPath(new List<Vrtx>());

        results1.Add(p);

        int i = 0;
        // Every iteration re-expands all paths gathered so far, not just the newest, so the set
        // can grow quickly as maxIterations rises.
        for(; i < maxIterations; i++) {
            List<VrtxPath> toAdd = new List<VrtxPath>();
            foreach(VrtxPath p1 in results1) {
                foreach(Vrtx n in p1.vrtx.next) {
                    if(new Plane3d(bestDirection, p1.vrtx.position).DistanceTo(n.position) >= 0) {
                        VrtxPath path2 = new VrtxPath(n);
                        path2.appendPath(p1.path);
                        toAdd.Add(path2);
                    }
                }
            }
            foreach(VrtxPath v in toAdd)
                results1.Add(v);
        }

        foreach (VrtxPath path in results1) {
            double dotProd;
            Vector2d vecPath = bestDirection.xz;
            vecPath = vecPath.Normalized;
            dotProd = vecPath.AngleR((path.vrtx.position.xz - from.position.xz).Normalized);

            double normalHeight = path.vrtx.normalHeight;

            double localDist = (1 - ((dotProd / ((float)(Math.PI/2))) * 0.5f));
            double resultLocal = normalHeight * localDist;
            if (normalHeight > 0.003f && resultLocal > resultOffset && path.vrtx != from && !alreadyAddedVrtexes.Contains(path.vrtx)) {
                resultOffset = resultLocal;
                result = path;
            }
        }

        if(result != null) debugPositions.Add(((Vector3)from.position, (Vector3)result.vrtx.position, group));
        else Debug.Log("Best is null");

        return result;
    }

    // Cost factor that keeps a path near the straight segment between two
    // points: 1 inside `radius`, rising linearly to `penalty` over half a radius beyond it.
    public sealed class SegmentCorridor {
        public Vector3d a;
        public Vector3d b;
        public double radius = -1d;
        public double penalty = 30d;

        public void setSegment(Vector3d from, Vector3d to, double minRadiusMm, double relRadius, double maxRadiusMm) {
            a = from;
            b = to;
            // The radius grows with segment length but stays between the given minimum and
            // maximum; the cap is applied last.
            double r = Math.Max(minRadiusMm, relRadius * from.Distance(to));
            radius = Math.Min(r, maxRadiusMm);
        }

        public double factorAt(Vector3d p) {
            if (radius <= 0) return 1d;
            double dist = distanceToSegment(p);
            if (dist <= radius) return 1d;
            // The distance past the radius is measured in half-radius units and capped at 1, so
            // the factor rises linearly to penalty and then stays there.
            double t = (dist - radius) / (0.5 * radius);
            if (t > 1) t = 1;
            return 1d + (penalty - 1d) * t;
        }

        private double distanceToSegment(Vector3d p) {
            Vector3d ab = b - a;
            double lenSq = ab.LengthSquared;
            // A segment of near-zero length is treated as the point a.
            if (lenSq < 1e-12) return p.Distance(a);
            // Projects p onto the segment line and clamps the projection between the endpoints, so
            // points beyond an end measure to that endpoint.
            double t = (p - a).Dot(ab) / lenSq;
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
            return p.Distance(a + ab * t);
        }
    }
}
