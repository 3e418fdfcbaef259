// Stand-in for the geometry library's mesh repair, edge welding and boolean (library not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using g3;

namespace gs
{
    // Welds pairs of open boundary edges whose end points lie within MergeDistance of each other.
    public class MergeCoincidentEdges
    {
        public DMesh3 Mesh;
        public double MergeDistance = 1e-6;
        public MergeCoincidentEdges(DMesh3 mesh) { Mesh = mesh; }

        public bool Apply()
        {
            double tol = Math.Max(MergeDistance, 1e-12), cell = tol * 2;
            for (int pass = 0; pass < 3; pass++)
            {
                var grid = new Dictionary<(long, long, long), List<int>>();
                Func<Vector3d, (long, long, long)> key = p => ((long)Math.Floor(p.x / cell), (long)Math.Floor(p.y / cell), (long)Math.Floor(p.z / cell));
                var bedges = Mesh.EdgeIndices().Where(e => Mesh.IsBoundaryEdge(e)).ToList();
                foreach (int e in bedges)
                {
                    Index2i ev = Mesh.GetEdgeV(e);
                    var k = key(0.5 * (Mesh.GetVertex(ev.a) + Mesh.GetVertex(ev.b)));
                    List<int> l; if (!grid.TryGetValue(k, out l)) grid[k] = l = new List<int>();
                    l.Add(e);
                }
                int merged = 0;
                foreach (int e in bedges)
                {
                    if (!Mesh.IsEdge(e) || !Mesh.IsBoundaryEdge(e)) continue;
                    Index2i ev = Mesh.GetOrientedBoundaryEdgeV(e);
                    Vector3d a = Mesh.GetVertex(ev.a), b = Mesh.GetVertex(ev.b);
                    var k = key(0.5 * (a + b));
                    int found = -1;
                    for (long dx = -1; dx <= 1 && found < 0; dx++)
                        for (long dy = -1; dy <= 1 && found < 0; dy++)
                            for (long dz = -1; dz <= 1 && found < 0; dz++)
                            {
                                List<int> l;
                                if (!grid.TryGetValue((k.Item1 + dx, k.Item2 + dy, k.Item3 + dz), out l)) continue;
                                foreach (int o in l)
                                {
                                    if (o == e || !Mesh.IsEdge(o) || !Mesh.IsBoundaryEdge(o)) continue;
                                    Index2i ov = Mesh.GetOrientedBoundaryEdgeV(o);
                                    // opposite orientation: a matches o's end, b matches o's start
                                    if (Mesh.GetVertex(ov.b).Distance(a) <= tol && Mesh.GetVertex(ov.a).Distance(b) <= tol) { found = o; break; }
                                }
                            }
                    if (found < 0) continue;
                    DMesh3.MergeEdgesInfo info;
                    if (Mesh.MergeEdges(e, found, out info) == MeshResult.Ok) merged++;
                }
                if (merged == 0) break;
            }
            return true;
        }
    }

    // Cleans a mesh for export: welds coincident open edges, removes degenerate and duplicate
    // triangles, then closes the remaining holes with minimal-area fills.
    public class MeshAutoRepair
    {
        public DMesh3 Mesh;
        public double RepairTolerance = 1e-6;
        public MeshAutoRepair(DMesh3 mesh) { Mesh = mesh; }

        public bool Apply()
        {
            new MergeCoincidentEdges(Mesh) { MergeDistance = RepairTolerance }.Apply();
            var seen = new HashSet<(int, int, int)>();
            var remove = new List<int>();
            foreach (int tid in Mesh.TriangleIndices())
            {
                Index3i t = Mesh.GetTriangle(tid);
                int[] s = { t.a, t.b, t.c }; Array.Sort(s);
                if (!seen.Add((s[0], s[1], s[2])) || Mesh.GetTriArea(tid) < 1e-14) remove.Add(tid);
            }
            MeshEditor.RemoveTriangles(Mesh, remove, true);
            foreach (var loop in new MeshBoundaryLoops(Mesh, true).Loops)
                new MinimalHoleFill(Mesh, loop).Apply();
            return true;
        }
    }
}

namespace g3
{
    // Plain mesh boolean by triangle classification: each triangle of Target is kept or dropped by
    // whether it lies inside Tool, and the same for Tool against Target; the kept sets are merged
    // (Tool's part reversed for a difference). Triangles that cross the other surface (found with
    // the trees' intersection query) are judged one by one by their centroid; the rest are judged
    // once per edge-connected region they form (ray-parity inside test on the other tree).
    // Limits: crossing triangles are not split, so the seam follows the original triangles (jagged,
    // with small gaps or overlaps) and the result is not watertight there; inputs should be closed.
    public class MeshBoolean
    {
        public enum boolOperation { Union, Intersection, DIFFERENCE }
        public DMesh3 Target;
        public DMesh3 Tool;
        public DMesh3 Result;

        public bool Compute(boolOperation op = boolOperation.Union)
        {
            var targetTree = new DMeshAABBTree3(Target, true);
            var toolTree = new DMeshAABBTree3(Tool, true);
            var hits = targetTree.FindAllIntersections(toolTree);
            var crossA = new HashSet<int>(); var crossB = new HashSet<int>();
            foreach (var g in hits.Segments) { crossA.Add(g.t0); crossB.Add(g.t1); }
            foreach (var g in hits.Points) { crossA.Add(g.t0); crossB.Add(g.t1); }
            Result = new DMesh3();
            AppendSelected(Target, toolTree, crossA, op == boolOperation.Intersection, false);
            AppendSelected(Tool, targetTree, crossB, op != boolOperation.Union, op == boolOperation.DIFFERENCE);
            return true;
        }

        void AppendSelected(DMesh3 src, DMeshAABBTree3 otherTree, HashSet<int> crossing, bool keepInside, bool reverse)
        {
            var inside = new Dictionary<int, bool>();
            var stack = new Stack<int>();
            foreach (int t0 in src.TriangleIndices())
            {
                if (inside.ContainsKey(t0)) continue;
                bool ins = otherTree.IsInside(src.GetTriCentroid(t0));
                inside[t0] = ins;
                if (crossing.Contains(t0)) continue;
                stack.Push(t0);
                while (stack.Count > 0)
                {
                    Index3i nb = src.GetTriNeighbourTris(stack.Pop());
                    for (int j = 0; j < 3; j++)
                        if (nb[j] >= 0 && !crossing.Contains(nb[j]) && !inside.ContainsKey(nb[j])) { inside[nb[j]] = ins; stack.Push(nb[j]); }
                }
            }
            var map = new Dictionary<int, int>();
            Func<int, int> mv = v => { int r; if (!map.TryGetValue(v, out r)) map[v] = r = Result.AppendVertex(src.GetVertex(v)); return r; };
            foreach (int tid in src.TriangleIndices())
            {
                if (inside[tid] != keepInside) continue;
                Index3i t = src.GetTriangle(tid);
                if (reverse) Result.AppendTriangle(mv(t.b), mv(t.a), mv(t.c));
                else Result.AppendTriangle(mv(t.a), mv(t.b), mv(t.c));
            }
        }
    }
}
