// Stand-in for the geometry library's decimation, constraints and graph distances (library not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    public struct VertexConstraint
    {
        public bool Fixed;
        public int FixedSetID;
        public VertexConstraint(bool isFixed, int setID = -1) { Fixed = isFixed; FixedSetID = setID; }
        public static readonly VertexConstraint Unconstrained = new VertexConstraint(false);
        public static readonly VertexConstraint Pinned = new VertexConstraint(true);
    }

    public class MeshConstraints
    {
        readonly Dictionary<int, VertexConstraint> vertices = new Dictionary<int, VertexConstraint>();
        public void SetOrUpdateVertexConstraint(int vid, VertexConstraint vc) { vertices[vid] = vc; }
        public VertexConstraint GetVertexConstraint(int vid) { VertexConstraint c; return vertices.TryGetValue(vid, out c) ? c : VertexConstraint.Unconstrained; }
    }

    // Edge-collapse decimation. ReduceToTriangleCount orders collapses by quadric error (sum of the
    // squared distances to the planes of the original faces around the merged vertices);
    // ReduceToEdgeLength collapses edges shorter than the given length, shortest first. Pinned
    // vertices stay where they are and are never removed; open boundaries keep their vertices in place.
    public class Reducer
    {
        public DMesh3 Mesh;
        MeshConstraints constraints;
        double[][] quadric;
        public Reducer(DMesh3 mesh) { Mesh = mesh; }
        public void SetExternalConstraints(MeshConstraints c) { constraints = c; }

        public void ReduceToTriangleCount(int count) { Run(false, count, 0); }
        public void ReduceToEdgeLength(double minEdgeLen) { Run(true, 0, minEdgeLen); }

        bool Pinned(int v) { return constraints != null && constraints.GetVertexConstraint(v).Fixed; }

        void Run(bool byLength, int targetCount, double minLen)
        {
            if (!byLength && Mesh.TriangleCount <= targetCount) return;
            if (!byLength) BuildQuadrics();
            var pq = new PriorityQueue<int, double>();
            var queued = new Dictionary<int, double>();
            Action<int> push = eid =>
            {
                int keep; Vector3d pos;
                double c = Cost(eid, byLength, out keep, out pos);
                if (double.IsInfinity(c) || (byLength && c >= minLen)) { queued.Remove(eid); return; }
                queued[eid] = c; pq.Enqueue(eid, c);
            };
            foreach (int eid in Mesh.EdgeIndices()) push(eid);
            while (pq.Count > 0)
            {
                if (!byLength && Mesh.TriangleCount <= targetCount) break;
                int eid; double c;
                pq.TryDequeue(out eid, out c);
                double qc;
                if (!Mesh.IsEdge(eid) || !queued.TryGetValue(eid, out qc) || qc != c) continue;
                queued.Remove(eid);
                int keep; Vector3d pos;
                double now = Cost(eid, byLength, out keep, out pos);
                if (double.IsInfinity(now) || (byLength && now >= minLen)) continue;
                if (Math.Abs(now - c) > 1e-12 * Math.Max(1, Math.Abs(c))) { queued[eid] = now; pq.Enqueue(eid, now); continue; }
                Index2i ev = Mesh.GetEdgeV(eid);
                int remove = ev.a == keep ? ev.b : ev.a;
                if (!LinkOk(keep, remove) || Flips(keep, remove, pos) || Flips(remove, keep, pos)) continue;
                DMesh3.EdgeCollapseInfo info;
                if (Mesh.CollapseEdge(keep, remove, out info) != MeshResult.Ok) continue;
                Mesh.SetVertex(keep, pos);
                if (quadric != null) for (int i = 0; i < 10; i++) quadric[keep][i] += quadric[remove][i];
                foreach (int e in Mesh.VtxEdgesItr(keep)) push(e);
            }
        }

        // Collapse cost of an edge, the vertex kept and its new position (infinite when not allowed).
        double Cost(int eid, bool byLength, out int keep, out Vector3d pos)
        {
            Index2i ev = Mesh.GetEdgeV(eid);
            int a = ev.a, b = ev.b;
            keep = a; pos = Mesh.GetVertex(a);
            bool pa = Pinned(a), pb = Pinned(b);
            bool ba = Mesh.IsBoundaryVertex(a), bb = Mesh.IsBoundaryVertex(b), be = Mesh.IsBoundaryEdge(eid);
            if (pa && pb) return double.PositiveInfinity;
            Vector3d A = Mesh.GetVertex(a), B = Mesh.GetVertex(b);
            var cands = new List<(int keep, Vector3d p)>();
            bool fa = pa || ba, fb = pb || bb;
            if (fa && fb)
            {
                if (!be || (pa && pb)) return double.PositiveInfinity;
                cands.Add(pb ? (b, B) : (a, A));
            }
            else if (fa) cands.Add((a, A));
            else if (fb) cands.Add((b, B));
            else { cands.Add((a, A)); cands.Add((b, B)); cands.Add((a, 0.5 * (A + B))); }
            if (byLength) { keep = cands[cands.Count - 1].keep; pos = cands[cands.Count - 1].p; return A.Distance(B); }
            double best = double.PositiveInfinity;
            foreach (var c in cands)
            {
                double e = QError(a, c.p) + QError(b, c.p);
                if (e < best) { best = e; keep = c.keep; pos = c.p; }
            }
            return best;
        }

        void BuildQuadrics()
        {
            quadric = new double[Mesh.MaxVertexID][];
            for (int i = 0; i < quadric.Length; i++) quadric[i] = new double[10];
            Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero;
            foreach (int tid in Mesh.TriangleIndices())
            {
                Mesh.GetTriVertices(tid, ref a, ref b, ref c);
                Vector3d n = (b - a).Cross(c - a);
                double area = 0.5 * n.Length;
                if (area < 1e-300) continue;
                n = n.Normalized;
                double d = -n.Dot(a);
                double[] q = { n.x * n.x, n.x * n.y, n.x * n.z, n.x * d, n.y * n.y, n.y * n.z, n.y * d, n.z * n.z, n.z * d, d * d };
                Index3i t = Mesh.GetTriangle(tid);
                for (int j = 0; j < 3; j++) for (int k = 0; k < 10; k++) quadric[t[j]][k] += q[k] * area;
            }
        }

        double QError(int v, Vector3d p)
        {
            if (quadric == null || v >= quadric.Length) return 0;
            double[] q = quadric[v];
            double x = p.x, y = p.y, z = p.z;
            return q[0] * x * x + 2 * q[1] * x * y + 2 * q[2] * x * z + 2 * q[3] * x + q[4] * y * y + 2 * q[5] * y * z + 2 * q[6] * y + q[7] * z * z + 2 * q[8] * z + q[9];
        }

        // The two ends may share only the (one or two) vertices opposite the edge.
        bool LinkOk(int a, int b)
        {
            var na = new HashSet<int>(Mesh.VtxVerticesItr(a));
            int eid = Mesh.FindEdge(a, b);
            Index2i opp = Mesh.GetEdgeOpposingV(eid);
            foreach (int v in Mesh.VtxVerticesItr(b))
                if (v != a && na.Contains(v) && v != opp.a && v != opp.b) return false;
            return true;
        }

        // Would moving vertex v to p (with `other` merged into it) turn any of v's other triangles over?
        bool Flips(int v, int other, Vector3d p)
        {
            foreach (int tid in Mesh.VtxTrianglesItr(v))
            {
                Index3i t = Mesh.GetTriangle(tid);
                if (t.a == other || t.b == other || t.c == other) continue;
                Vector3d[] P = { Mesh.GetVertex(t.a), Mesh.GetVertex(t.b), Mesh.GetVertex(t.c) };
                Vector3d n0 = (P[1] - P[0]).Cross(P[2] - P[0]);
                for (int j = 0; j < 3; j++) if ((j == 0 ? t.a : j == 1 ? t.b : t.c) == v) P[j] = p;
                Vector3d n1 = (P[1] - P[0]).Cross(P[2] - P[0]);
                if (n1.LengthSquared < 1e-24 || n0.Dot(n1) <= 0.05 * n0.Length * n1.Length) return true;
            }
            return false;
        }
    }

    // Shortest paths over a graph of integer nodes (e.g. mesh vertices with edge lengths).
    public class DijkstraGraphDistance
    {
        readonly Func<int, bool> nodeFilter;
        readonly Func<int, int, float> edgeCost;
        readonly Func<int, IEnumerable<int>> neighbours;
        readonly Dictionary<int, float> dist = new Dictionary<int, float>();
        readonly Dictionary<int, int> parent = new Dictionary<int, int>();
        readonly HashSet<int> done = new HashSet<int>();
        readonly List<int> seeds = new List<int>();
        public float MaxGraphDistance;

        public DijkstraGraphDistance(int nMaxID, bool bSparse, Func<int, bool> nodeFilterF, Func<int, int, float> nodeDistanceF,
            Func<int, IEnumerable<int>> neighboursF, IEnumerable<Vector2d> seeds = null)
        {
            // nMaxID and bSparse are ignored here, and nodes are always kept in dictionaries; the
            // library uses them to choose sparse or dense per-node storage.
            nodeFilter = nodeFilterF; edgeCost = nodeDistanceF; neighbours = neighboursF;
            if (seeds != null) foreach (var s in seeds) AddSeed((int)s.x, (float)s.y);
        }

        public static DijkstraGraphDistance MeshVertices(DMesh3 mesh, bool bSparse = false)
        {
            return new DijkstraGraphDistance(mesh.MaxVertexID, bSparse, id => mesh.IsVertex(id),
                (a, b) => (float)mesh.GetVertex(a).Distance(mesh.GetVertex(b)), mesh.VtxVerticesItr);
        }

        public void Reset() { dist.Clear(); parent.Clear(); done.Clear(); seeds.Clear(); MaxGraphDistance = 0; }

        public void AddSeed(int id, float seedDist)
        {
            dist[id] = seedDist; parent[id] = -1; seeds.Add(id);
        }

        // Runs Dijkstra until stop(node) says so; returns whether it stopped there.
        bool Run(Func<int, float, bool> stop)
        {
            var pq = new PriorityQueue<int, float>();
            foreach (var kv in dist) if (!done.Contains(kv.Key)) pq.Enqueue(kv.Key, kv.Value);
            while (pq.Count > 0)
            {
                int n; float d;
                pq.TryDequeue(out n, out d);
                if (done.Contains(n) || d > dist[n]) continue;
                if (stop(n, d)) return true;
                done.Add(n);
                if (d > MaxGraphDistance) MaxGraphDistance = d;
                foreach (int nb in neighbours(n))
                {
                    if (done.Contains(nb) || !nodeFilter(nb)) continue;
                    float nd = d + edgeCost(n, nb);
                    float old;
                    if (!dist.TryGetValue(nb, out old) || nd < old) { dist[nb] = nd; parent[nb] = n; pq.Enqueue(nb, nd); }
                }
            }
            return false;
        }

        public void ComputeToMaxDistance(float maxDistance) { Run((n, d) => d > maxDistance); }
        public bool ComputeToNode(int node, float fMaxDistance = float.MaxValue)
        {
            if (done.Contains(node)) return true;
            bool found = false;
            Run((n, d) => { if (n == node) { done.Add(n); found = true; return true; } return d > fMaxDistance; });
            return found;
        }

        public float GetDistance(int id) { float d; return dist.TryGetValue(id, out d) ? d : float.MaxValue; }

        // Node ids from `toId` back to its seed (both included); false when `toId` was not reached.
        public bool GetPathToSeed(int toId, List<int> path)
        {
            if (!parent.ContainsKey(toId)) return false;
            for (int cur = toId; cur >= 0; cur = parent[cur]) path.Add(cur);
            return true;
        }
    }
}
