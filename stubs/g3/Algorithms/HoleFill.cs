// Stand-in for the geometry library's hole fillers and plane cut (library not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    // Shared polygon filling: ear-clip the loop projected on a plane, then (optionally) split long
    // interior edges, flip to Delaunay and smooth the new vertices in a scratch mesh before the
    // triangles go into the target mesh. `ord` lists loop vertices in the order the fill triangles
    // must run (the reverse of the mesh's own boundary direction).
    internal static class PolyFill
    {
        public static Vector3d NewellNormal(DMesh3 mesh, int[] ord)
        {
            Vector3d n = Vector3d.Zero;
            for (int i = 0; i < ord.Length; i++)
            {
                Vector3d a = mesh.GetVertex(ord[i]), b = mesh.GetVertex(ord[(i + 1) % ord.Length]);
                n += new Vector3d((a.y - b.y) * (a.z + b.z), (a.z - b.z) * (a.x + b.x), (a.x - b.x) * (a.y + b.y));
            }
            return n.LengthSquared > 1e-30 ? n.Normalized : Vector3d.AxisY;
        }

        static void Basis(Vector3d n, out Vector3d u, out Vector3d v)
        {
            u = Math.Abs(n.x) < 0.9 ? Vector3d.AxisX : Vector3d.AxisY;
            u = (u - n * n.Dot(u)).Normalized;
            v = n.Cross(u);
        }

        static double Orient(Vector2d a, Vector2d b, Vector2d c) { return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x); }

        public static List<Index3i> EarClip(Vector2d[] P)
        {
            int n = P.Length;
            var tris = new List<Index3i>();
            double area = 0;
            for (int i = 0; i < n; i++) area += P[i].x * P[(i + 1) % n].y - P[(i + 1) % n].x * P[i].y;
            double s = area >= 0 ? 1 : -1;
            int[] prev = new int[n], next = new int[n];
            for (int i = 0; i < n; i++) { prev[i] = (i + n - 1) % n; next[i] = (i + 1) % n; }
            int remaining = n, cur = 0, guard = 0;
            while (remaining > 3)
            {
                int p = prev[cur], nx = next[cur];
                bool ear = Orient(P[p], P[cur], P[nx]) * s > 0;
                if (ear)
                {
                    for (int v = next[nx]; v != p; v = next[v])
                    {
                        if (P[v].EpsilonEqual(P[p], 1e-12) || P[v].EpsilonEqual(P[cur], 1e-12) || P[v].EpsilonEqual(P[nx], 1e-12)) continue;
                        if (Orient(P[p], P[cur], P[v]) * s >= 0 && Orient(P[cur], P[nx], P[v]) * s >= 0 && Orient(P[nx], P[p], P[v]) * s >= 0) { ear = false; break; }
                    }
                }
                if (ear || guard > remaining)
                {
                    tris.Add(new Index3i(p, cur, nx));
                    next[p] = nx; prev[nx] = p; remaining--;
                    cur = p; guard = 0;
                    continue;
                }
                cur = nx; guard++;
            }
            tris.Add(new Index3i(prev[cur], cur, next[cur]));
            return tris;
        }

        public static bool Fill(DMesh3 mesh, int[] ord, Vector3d normal, double targetLen, int group, List<int> newTris, List<int> newVerts)
        {
            int n = ord.Length;
            if (n < 3) return false;
            if (normal.LengthSquared < 1e-20) normal = NewellNormal(mesh, ord);
            normal = normal.Normalized;
            Vector3d u, v; Basis(normal, out u, out v);
            var P = new Vector2d[n];
            for (int i = 0; i < n; i++) { Vector3d p = mesh.GetVertex(ord[i]); P[i] = new Vector2d(p.Dot(u), p.Dot(v)); }
            List<Index3i> tris = n == 3 ? new List<Index3i> { new Index3i(0, 1, 2) } : EarClip(P);

            var temp = new DMesh3();
            for (int i = 0; i < n; i++) temp.AppendVertex(mesh.GetVertex(ord[i]));
            foreach (var t in tris) temp.AppendTriangle(t.a, t.b, t.c);
            if (targetLen > 0 && !double.IsInfinity(targetLen) && n > 3) Refine(temp, n, u, v, targetLen);

            var map = new int[temp.MaxVertexID];
            foreach (int vid in temp.VertexIndices())
            {
                if (vid < n) map[vid] = ord[vid];
                else { map[vid] = mesh.AppendVertex(temp.GetVertex(vid)); newVerts.Add(map[vid]); }
            }
            bool ok = true;
            foreach (int tid in temp.TriangleIndices())
            {
                Index3i t = temp.GetTriangle(tid);
                int r = mesh.AppendTriangle(map[t.a], map[t.b], map[t.c], group);
                if (r >= 0) newTris.Add(r); else ok = false;
            }
            return ok;
        }

        static Vector2d P2(DMesh3 m, int vid, Vector3d u, Vector3d v) { Vector3d p = m.GetVertex(vid); return new Vector2d(p.Dot(u), p.Dot(v)); }

        static double TriSign(DMesh3 m, int tid, Vector3d u, Vector3d v)
        {
            Index3i t = m.GetTriangle(tid);
            return Orient(P2(m, t.a, u, v), P2(m, t.b, u, v), P2(m, t.c, u, v));
        }

        static void Refine(DMesh3 m, int nFixed, Vector3d u, Vector3d v, double target)
        {
            double sgn = 0;
            foreach (int t in m.TriangleIndices()) sgn += TriSign(m, t, u, v);
            sgn = sgn >= 0 ? 1 : -1;
            for (int pass = 0; pass < 30; pass++)
            {
                bool changed = false;
                foreach (int eid in m.EdgeIndices().ToList())
                {
                    if (!m.IsEdge(eid) || m.IsBoundaryEdge(eid)) continue;
                    Index2i ev = m.GetEdgeV(eid);
                    Vector3d a = m.GetVertex(ev.a), b = m.GetVertex(ev.b);
                    if (a.Distance(b) <= target * 1.4) continue;
                    DMesh3.EdgeSplitInfo info;
                    if (m.SplitEdge(eid, out info) == MeshResult.Ok) { m.SetVertex(info.vNew, 0.5 * (a + b)); changed = true; }
                }
                DelaunayFlips(m, u, v);
                Smooth(m, nFixed, u, v, sgn, 3);
                if (!changed) break;
            }
            DelaunayFlips(m, u, v);
            Smooth(m, nFixed, u, v, sgn, 5);
        }

        static double Angle(Vector3d at, Vector3d p, Vector3d q) { return (p - at).AngleR(q - at); }

        static void DelaunayFlips(DMesh3 m, Vector3d u, Vector3d v)
        {
            for (int it = 0; it < 10; it++)
            {
                int flips = 0;
                foreach (int eid in m.EdgeIndices().ToList())
                {
                    if (!m.IsEdge(eid) || m.IsBoundaryEdge(eid)) continue;
                    Index2i ev = m.GetEdgeV(eid), ov = m.GetEdgeOpposingV(eid);
                    Vector3d a = m.GetVertex(ev.a), b = m.GetVertex(ev.b), c = m.GetVertex(ov.a), d = m.GetVertex(ov.b);
                    if (Angle(c, a, b) + Angle(d, a, b) <= Math.PI + 1e-6) continue;
                    Vector2d a2 = P2(m, ev.a, u, v), b2 = P2(m, ev.b, u, v), c2 = P2(m, ov.a, u, v), d2 = P2(m, ov.b, u, v);
                    if (Orient(c2, d2, a2) * Orient(c2, d2, b2) >= 0 || Orient(a2, b2, c2) * Orient(a2, b2, d2) >= 0) continue;
                    if (m.FindEdge(ov.a, ov.b) >= 0) continue;
                    DMesh3.EdgeFlipInfo fi;
                    if (m.FlipEdge(eid, out fi) == MeshResult.Ok) flips++;
                }
                if (flips == 0) break;
            }
        }

        // Uniform Laplacian on the added vertices; a move that would fold a triangle is undone.
        public static void Smooth(DMesh3 m, int nFixed, Vector3d u, Vector3d v, double sgn, int iters)
        {
            for (int it = 0; it < iters; it++)
                foreach (int vid in m.VertexIndices().ToList())
                {
                    if (vid < nFixed || m.IsBoundaryVertex(vid)) continue;
                    Vector3d sum = Vector3d.Zero; int k = 0;
                    foreach (int nb in m.VtxVerticesItr(vid)) { sum += m.GetVertex(nb); k++; }
                    if (k == 0) continue;
                    Vector3d old = m.GetVertex(vid);
                    m.SetVertex(vid, sum / k);
                    foreach (int t in m.VtxTrianglesItr(vid))
                        if (TriSign(m, t, u, v) * sgn <= 0) { m.SetVertex(vid, old); break; }
                }
        }
    }

    // Fills loops that lie (roughly) in a plane: triangles at about FillTargetEdgeLen.
    public class PlanarHoleFiller
    {
        public DMesh3 Mesh;
        public double FillTargetEdgeLen = double.MaxValue;
        public Vector3d PlaneOrigin = Vector3d.Zero, PlaneNormal = Vector3d.Zero;
        public List<int> NewTriangles = new List<int>();
        List<EdgeLoop> loops = new List<EdgeLoop>();

        public PlanarHoleFiller(DMesh3 mesh) { Mesh = mesh; }
        public void AddFillLoop(EdgeLoop loop) { loops.Add(loop); }
        public void SetPlane(Vector3d origin, Vector3d normal) { PlaneOrigin = origin; PlaneNormal = normal; }

        public bool Fill()
        {
            bool ok = true;
            foreach (var loop in loops)
            {
                int[] ord = loop.MeshOrientedVertices();
                Array.Reverse(ord);
                // Only PlaneNormal reaches the fill; this stub never reads the PlaneOrigin set by
                // SetPlane, whereas the library's planar filler builds its plane frame from both
                // origin and normal.
                ok &= PolyFill.Fill(Mesh, ord, PlaneNormal, FillTargetEdgeLen, -1, NewTriangles, new List<int>());
            }
            return ok;
        }
    }

    // Fills a loop with a fan of triangles around one new centre vertex.
    public class SimpleHoleFiller
    {
        public DMesh3 Mesh;
        public EdgeLoop Loop;
        public int NewVertex = -1;
        public int[] NewTriangles;
        public SimpleHoleFiller(DMesh3 mesh, EdgeLoop loop) { Mesh = mesh; Loop = loop; }

        public bool Fill(int group_id = -1)
        {
            int[] ord = Loop.MeshOrientedVertices();
            Array.Reverse(ord);
            int n = ord.Length;
            if (n < 3) return false;
            var tris = new List<int>();
            if (n == 3)
            {
                int t = Mesh.AppendTriangle(ord[0], ord[1], ord[2], group_id);
                NewTriangles = new[] { t };
                return t >= 0;
            }
            Vector3d c = Vector3d.Zero;
            foreach (int v in ord) c += Mesh.GetVertex(v);
            NewVertex = Mesh.AppendVertex(c / n);
            bool ok = true;
            for (int i = 0; i < n; i++)
            {
                int t = Mesh.AppendTriangle(ord[i], ord[(i + 1) % n], NewVertex, group_id);
                if (t >= 0) tris.Add(t); else ok = false;
            }
            NewTriangles = tris.ToArray();
            return ok;
        }
    }

    // Cuts a mesh by a plane: edges crossing it are split at the crossing, and the triangles on the
    // side the normal points to are removed. CutLoops are the open loops left on the plane.
    public class MeshPlaneCut
    {
        public DMesh3 Mesh;
        public Vector3d PlaneOrigin, PlaneNormal;
        public List<EdgeLoop> CutLoops = new List<EdgeLoop>();
        public MeshPlaneCut(DMesh3 mesh, Vector3d origin, Vector3d normal) { Mesh = mesh; PlaneOrigin = origin; PlaneNormal = normal; }

        public bool Cut()
        {
            const double eps = 1e-7;
            Vector3d n = PlaneNormal.Normalized;
            var d = new Dictionary<int, double>();
            Func<int, double> sd = vid =>
            {
                double x;
                if (!d.TryGetValue(vid, out x)) { x = (Mesh.GetVertex(vid) - PlaneOrigin).Dot(n); if (Math.Abs(x) < eps) x = 0; d[vid] = x; }
                return x;
            };
            foreach (int eid in Mesh.EdgeIndices().ToList())
            {
                if (!Mesh.IsEdge(eid)) continue;
                Index2i ev = Mesh.GetEdgeV(eid);
                double da = sd(ev.a), db = sd(ev.b);
                if (!((da < 0 && db > 0) || (da > 0 && db < 0))) continue;
                Vector3d pa = Mesh.GetVertex(ev.a), pb = Mesh.GetVertex(ev.b);
                double t = da / (da - db);
                DMesh3.EdgeSplitInfo info;
                if (Mesh.SplitEdge(eid, out info, t) != MeshResult.Ok) continue;
                Mesh.SetVertex(info.vNew, pa + (pb - pa) * t);
                d[info.vNew] = 0;
            }
            var remove = new List<int>();
            foreach (int tid in Mesh.TriangleIndices())
            {
                Index3i t = Mesh.GetTriangle(tid);
                if (sd(t.a) > 0 || sd(t.b) > 0 || sd(t.c) > 0) remove.Add(tid);
            }
            MeshEditor.RemoveTriangles(Mesh, remove, true);
            CutLoops = new List<EdgeLoop>();
            foreach (var loop in new MeshBoundaryLoops(Mesh, true).Loops)
                if (loop.Vertices.All(vid => Math.Abs((Mesh.GetVertex(vid) - PlaneOrigin).Dot(n)) < 1e-5)) CutLoops.Add(loop);
            return true;
        }
    }
}

namespace gs
{
    using g3;

    // Closes a hole without new vertices, choosing the triangulation of least total area (dynamic
    // programming, loops up to 300 vertices); longer loops are ear-clipped on their best-fit plane.
    public class MinimalHoleFill
    {
        public DMesh3 Mesh;
        public EdgeLoop FillLoop;
        public List<int> NewTriangles = new List<int>();
        public MinimalHoleFill(DMesh3 mesh, EdgeLoop loop) { Mesh = mesh; FillLoop = loop; }

        public bool Apply()
        {
            int[] ord = FillLoop.MeshOrientedVertices();
            Array.Reverse(ord);
            int n = ord.Length;
            if (n < 3) return false;
            if (n > 300) return PolyFill.Fill(Mesh, ord, Vector3d.Zero, double.PositiveInfinity, -1, NewTriangles, new List<int>());
            var P = ord.Select(v => Mesh.GetVertex(v)).ToArray();
            var cost = new double[n, n];
            var split = new int[n, n];
            Func<int, int, bool> badDiag = (i, k) => k - i > 1 && !(i == 0 && k == n - 1) && Mesh.FindEdge(ord[i], ord[k]) >= 0;
            for (int len = 2; len < n; len++)
                for (int i = 0; i + len < n; i++)
                {
                    int k = i + len;
                    double best = double.MaxValue; int bj = -1;
                    if (!badDiag(i, k))
                        for (int j = i + 1; j < k; j++)
                        {
                            double c = cost[i, j] + cost[j, k];
                            if (c >= best) continue;
                            c += 0.5 * (P[j] - P[i]).Cross(P[k] - P[i]).Length;
                            if (c < best) { best = c; bj = j; }
                        }
                    cost[i, k] = best; split[i, k] = bj;
                }
            if (split[0, n - 1] < 0) return PolyFill.Fill(Mesh, ord, Vector3d.Zero, double.PositiveInfinity, -1, NewTriangles, new List<int>());
            bool ok = true;
            var stack = new Stack<Index2i>();
            stack.Push(new Index2i(0, n - 1));
            while (stack.Count > 0)
            {
                var r = stack.Pop();
                if (r.b - r.a < 2) continue;
                int j = split[r.a, r.b];
                if (j < 0) { ok = false; continue; }
                int t = Mesh.AppendTriangle(ord[r.a], ord[j], ord[r.b]);
                if (t >= 0) NewTriangles.Add(t); else ok = false;
                stack.Push(new Index2i(r.a, j)); stack.Push(new Index2i(j, r.b));
            }
            return ok;
        }
    }

    // Fills a hole with triangles of about TargetEdgeLength, smooths the patch and lifts its inside
    // along OffsetDirection by up to OffsetDistance (a smooth dome, zero at the rim).
    public class SmoothedHoleFill
    {
        public DMesh3 Mesh;
        public EdgeLoop FillLoop;
        public double TargetEdgeLength = 2.5;
        public Vector3d OffsetDirection = Vector3d.Zero;
        public double OffsetDistance = 0;
        /// <summary>
        /// This stub never reads this flag; the library's SmoothedHoleFill uses it to keep the
        /// smoothed patch inside the hole's outline.
        /// </summary>
        public bool ConstrainToHoleInterior = false;
        public List<int> NewTriangles = new List<int>();
        public List<int> NewVertices = new List<int>();
        public SmoothedHoleFill(DMesh3 mesh, EdgeLoop loop) { Mesh = mesh; FillLoop = loop; }

        public bool Apply()
        {
            int[] ord = FillLoop.MeshOrientedVertices();
            Array.Reverse(ord);
            if (ord.Length < 3) return false;
            Vector3d dir = OffsetDirection.LengthSquared > 1e-20 ? OffsetDirection.Normalized : PolyFill.NewellNormal(Mesh, ord);
            if (!PolyFill.Fill(Mesh, ord, dir, TargetEdgeLength, -1, NewTriangles, NewVertices)) return false;
            if (OffsetDistance == 0 || NewVertices.Count == 0) return true;
            // Hop distance from the rim over the patch gives each new vertex its share of the lift.
            var inside = new HashSet<int>(NewVertices);
            var hops = new Dictionary<int, int>();
            var queue = new Queue<int>();
            foreach (int v in ord) { hops[v] = 0; queue.Enqueue(v); }
            while (queue.Count > 0)
            {
                int v = queue.Dequeue();
                foreach (int nb in Mesh.VtxVerticesItr(v))
                    if (inside.Contains(nb) && !hops.ContainsKey(nb)) { hops[nb] = hops[v] + 1; queue.Enqueue(nb); }
            }
            int maxHop = Math.Max(1, hops.Values.Max());
            foreach (int v in NewVertices)
            {
                int h; if (!hops.TryGetValue(v, out h)) h = maxHop;
                double w = Math.Sin(0.5 * Math.PI * h / maxHop);
                Mesh.SetVertex(v, Mesh.GetVertex(v) + dir * (OffsetDistance * w));
            }
            return true;
        }
    }
}
