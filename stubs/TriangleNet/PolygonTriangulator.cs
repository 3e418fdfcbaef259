// Stand-in for Triangle.NET's meshing: triangulates a polygon with holes into its constrained Delaunay
// triangulation (holes bridged into the outer ring, ear clipping, then Delaunay edge flips).
using System.Collections.Generic;
using System.Linq;
using TriangleNet.Geometry;
using TriangleNet.Meshing;

namespace TriangleNet
{
    internal static class PolygonTriangulator
    {
        class Node { public int v; public Node prev, next; }

        public static IMesh Triangulate(Polygon polygon, Configuration config)
        {
            IPredicates pred = config.Predicates();
            TrianglePool pool = config.TrianglePool();
            var V = new List<Vertex>();
            var rings = new List<(List<int> ids, bool hole)>();
            foreach (var (contour, hole) in polygon.Contours)
            {
                var ids = new List<int>();
                foreach (var v in contour.Points) { v.id = V.Count; V.Add(v); ids.Add(v.id); }
                if (ids.Count >= 3) rings.Add((ids, hole));
            }

            // Ring edges are recorded exactly as given, and this stub never adds a vertex of its
            // own, whereas Triangle.NET splits segments that cross each other at a new vertex
            // placed at their crossing.
            var constrained = new HashSet<long>();
            foreach (var (ids, _) in rings)
                for (int i = 0; i < ids.Count; i++) constrained.Add(Key(ids[i], ids[(i + 1) % ids.Count]));

            var tris = new List<int[]>();
            var outers = rings.Where(r => !r.hole).Select(r => r.ids).ToList();
            var holesOf = outers.ToDictionary(o => o, o => new List<List<int>>());
            foreach (var (ids, hole) in rings)
            {
                if (!hole) continue;
                var owner = outers.Where(o => Contains(o, V[ids[0]], V)).OrderBy(o => System.Math.Abs(Area(o, V))).FirstOrDefault();
                if (owner != null) holesOf[owner].Add(Oriented(ids, false, V));
            }
            // Each outer ring is ear-clipped on its own, so two outer contours that overlap give
            // overlapping triangles here, while Triangle.NET merges all contours into a single
            // triangulation with no overlap.
            foreach (var outer in outers)
            {
                Node head = Link(Oriented(outer, true, V));
                foreach (var h in holesOf[outer].OrderByDescending(h => h.Max(i => V[i].x))) Bridge(head, h, V, pred);
                EarClip(head, V, pred, tris);
            }
            MakeDelaunay(tris, constrained, V, pred);
            return new Mesh(V, tris.Select(t => pool.Get(V[t[0]], V[t[1]], V[t[2]])).ToList());
        }

        static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        static double Area(List<int> ids, List<Vertex> V)
        {
            double a = 0;
            for (int i = 0, j = ids.Count - 1; i < ids.Count; j = i++) a += (V[ids[j]].x - V[ids[i]].x) * (V[ids[j]].y + V[ids[i]].y);
            return a / 2;
        }

        static List<int> Oriented(List<int> ids, bool ccw, List<Vertex> V)
        {
            var r = new List<int>(ids);
            if ((Area(r, V) > 0) != ccw) r.Reverse();
            return r;
        }

        static bool Contains(List<int> ring, Point p, List<Vertex> V)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Point a = V[ring[i]], b = V[ring[j]];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        static Node Link(List<int> ids)
        {
            Node last = null;
            foreach (int id in ids) last = InsertAfter(last, id);
            return last.next;
        }

        static Node InsertAfter(Node at, int v)
        {
            var n = new Node { v = v };
            if (at == null) { n.prev = n.next = n; return n; }
            n.prev = at; n.next = at.next; at.next.prev = n; at.next = n;
            return n;
        }

        static void Remove(Node n) { n.prev.next = n.next; n.next.prev = n.prev; }

        static double Ccw(List<Vertex> V, IPredicates pred, int a, int b, int c) => pred.CounterClockwise(V[a], V[b], V[c]);

        // Whether point m lies in the interior wedge of the ring at node n.
        static bool LocallyInside(Node n, int m, List<Vertex> V, IPredicates pred)
        {
            bool right = Ccw(V, pred, n.v, n.next.v, m) >= 0, left = Ccw(V, pred, n.prev.v, n.v, m) >= 0;
            return Ccw(V, pred, n.prev.v, n.v, n.next.v) > 0 ? right && left : right || left;
        }

        static bool InTriangle(IPredicates pred, Point a, Point b, Point c, Point p)
            => pred.CounterClockwise(a, b, p) >= 0 && pred.CounterClockwise(b, c, p) >= 0 && pred.CounterClockwise(c, a, p) >= 0;

        // Joins a clockwise hole to the ring through a pair of coincident edges from its rightmost vertex to a
        // ring vertex it can see.
        static void Bridge(Node head, List<int> hole, List<Vertex> V, IPredicates pred)
        {
            int mi = 0;
            for (int i = 1; i < hole.Count; i++) if (V[hole[i]].x > V[hole[mi]].x) mi = i;
            int m = hole[mi];
            double mx = V[m].x, my = V[m].y, hitX = double.PositiveInfinity;
            Node p = null, n = head;
            do
            {
                Vertex a = V[n.v], b = V[n.next.v];
                if (a.y <= my && b.y >= my && a.y != b.y)
                {
                    double x = a.x + (my - a.y) * (b.x - a.x) / (b.y - a.y);
                    if (x >= mx && x < hitX)
                    {
                        hitX = x;
                        p = a.y == my ? n : b.y == my ? n.next : (a.x > b.x ? n : n.next);
                    }
                }
                n = n.next;
            } while (n != head);
            if (p == null) return;

            // A ring vertex inside the triangle (m, hit point, p) would block the view: take the one closest in
            // angle to the ray instead.
            Point hit = new Point(hitX, my), M = V[m];
            int pv = p.v;
            bool up = pred.CounterClockwise(M, hit, V[pv]) >= 0;
            Node best = null;
            double bestTan = double.PositiveInfinity, bestDist = double.PositiveInfinity;
            n = head;
            do
            {
                int c = n.v;
                bool inside = c == pv || (up ? InTriangle(pred, M, hit, V[pv], V[c]) : InTriangle(pred, M, V[pv], hit, V[c]));
                if (inside && V[c].x >= mx && LocallyInside(n, m, V, pred))
                {
                    double dx = V[c].x - mx, dy = System.Math.Abs(V[c].y - my);
                    double tan = dx > 0 ? dy / dx : (dy == 0 ? 0 : double.PositiveInfinity), dist = dx * dx + dy * dy;
                    if (tan < bestTan || (tan == bestTan && dist < bestDist)) { best = n; bestTan = tan; bestDist = dist; }
                }
                n = n.next;
            } while (n != head);
            if (best == null) best = p;

            Node at = best;
            for (int k = 0; k <= hole.Count; k++) at = InsertAfter(at, hole[(mi + k) % hole.Count]);
            InsertAfter(at, best.v);
        }

        static bool IsEar(Node e, List<Vertex> V, IPredicates pred)
        {
            int a = e.prev.v, b = e.v, c = e.next.v;
            if (Ccw(V, pred, a, b, c) <= 0) return false;
            double minX = System.Math.Min(V[a].x, System.Math.Min(V[b].x, V[c].x)), maxX = System.Math.Max(V[a].x, System.Math.Max(V[b].x, V[c].x));
            double minY = System.Math.Min(V[a].y, System.Math.Min(V[b].y, V[c].y)), maxY = System.Math.Max(V[a].y, System.Math.Max(V[b].y, V[c].y));
            for (Node n = e.next.next; n != e.prev; n = n.next)
            {
                int p = n.v;
                if (p == a || p == b || p == c) continue;
                Vertex q = V[p];
                if (q.x < minX || q.x > maxX || q.y < minY || q.y > maxY) continue;
                if (Same(q, V[a]) || Same(q, V[b]) || Same(q, V[c])) continue;
                if (InTriangle(pred, V[a], V[b], V[c], q)) return false;
            }
            return true;
        }

        static bool Same(Vertex p, Vertex q) => p.x == q.x && p.y == q.y;

        static void EarClip(Node head, List<Vertex> V, IPredicates pred, List<int[]> tris)
        {
            int count = 1;
            for (Node n = head.next; n != head; n = n.next) count++;
            Node cur = head;
            while (count > 3)
            {
                Node ear = null, n = cur;
                for (int k = 0; k < count && ear == null; k++, n = n.next) if (IsEar(n, V, pred)) ear = n;
                if (ear == null)
                {
                    // No clean ear (touching or degenerate input): cut the most convex corner to go on.
                    double bestArea = double.NegativeInfinity;
                    n = cur;
                    for (int k = 0; k < count; k++, n = n.next)
                    {
                        double area = Ccw(V, pred, n.prev.v, n.v, n.next.v);
                        if (area > bestArea) { bestArea = area; ear = n; }
                    }
                    if (bestArea <= 0) { cur = ear.next; Remove(ear); count--; continue; }
                }
                tris.Add(new[] { ear.prev.v, ear.v, ear.next.v });
                cur = ear.prev;
                Remove(ear);
                count--;
            }
            if (Ccw(V, pred, cur.prev.v, cur.v, cur.next.v) > 0) tris.Add(new[] { cur.prev.v, cur.v, cur.next.v });
        }

        // Lawson flips of every unconstrained edge whose opposite vertex lies inside the other triangle's
        // circumcircle, until none is left: the result is the constrained Delaunay triangulation.
        static void MakeDelaunay(List<int[]> tris, HashSet<long> constrained, List<Vertex> V, IPredicates pred)
        {
            var edges = new Dictionary<long, List<int>>();
            for (int t = 0; t < tris.Count; t++)
                for (int k = 0; k < 3; k++)
                {
                    long key = Key(tris[t][k], tris[t][(k + 1) % 3]);
                    if (!edges.TryGetValue(key, out var list)) edges[key] = list = new List<int>(2);
                    list.Add(t);
                }
            var stack = new Stack<long>(edges.Keys);
            while (stack.Count > 0)
            {
                long key = stack.Pop();
                if (constrained.Contains(key) || !edges.TryGetValue(key, out var list) || list.Count != 2) continue;
                int i1 = list[0], i2 = list[1];
                int[] t1 = tris[i1], t2 = tris[i2];
                int k1 = 0;
                while (Key(t1[k1], t1[(k1 + 1) % 3]) != key) k1++;
                int u = t1[k1], v = t1[(k1 + 1) % 3], p = t1[(k1 + 2) % 3];
                int q = t2.First(x => x != u && x != v);
                if (pred.InCircle(V[u], V[v], V[p], V[q]) >= 0) continue;
                if (Ccw(V, pred, u, q, p) <= 0 || Ccw(V, pred, q, v, p) <= 0) continue;
                tris[i1] = new[] { u, q, p };
                tris[i2] = new[] { q, v, p };
                edges.Remove(key);
                edges[Key(p, q)] = new List<int> { i1, i2 };
                Swap(edges[Key(v, p)], i1, i2);
                Swap(edges[Key(u, q)], i2, i1);
                stack.Push(Key(u, q)); stack.Push(Key(q, v)); stack.Push(Key(v, p)); stack.Push(Key(p, u));
            }
        }

        static void Swap(List<int> list, int from, int to) => list[list.IndexOf(from)] = to;
    }
}
