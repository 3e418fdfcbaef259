// Stand-in for the geometry library's loops, curves, components and submeshes (library not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    public class EdgeLoop
    {
        public DMesh3 Mesh;
        public int[] Vertices;
        public int[] Edges;
        public EdgeLoop(DMesh3 mesh, int[] vertices, int[] edges, bool bCopyArrays)
        {
            Mesh = mesh;
            Vertices = bCopyArrays ? (int[])vertices.Clone() : vertices;
            Edges = bCopyArrays ? (int[])edges.Clone() : edges;
        }
        public int VertexCount { get { return Vertices.Length; } }
        public int EdgeCount { get { return Edges.Length; } }
        public Vector3d GetVertex(int i) { return Mesh.GetVertex(Vertices[i]); }

        public static EdgeLoop FromVertices(DMesh3 mesh, IList<int> vertices)
        {
            int n = vertices.Count;
            int[] v = vertices.ToArray(), e = new int[n];
            // Each edge id is stored exactly as FindEdge returns it, so two consecutive vertices
            // with no edge between them still give a loop in this stub. geometry3Sharp's
            // EdgeLoop.FromVertices throws in that case instead.
            for (int i = 0; i < n; i++) e[i] = mesh.FindEdge(v[i], v[(i + 1) % n]);
            return new EdgeLoop(mesh, v, e, false);
        }

        // True when the mesh's triangles run along the loop in its vertex order (v[i] -> v[i+1]).
        public bool IsMeshOriented()
        {
            for (int i = 0; i < Vertices.Length; i++)
            {
                int a = Vertices[i], b = Vertices[(i + 1) % Vertices.Length];
                int eid = Mesh.FindEdge(a, b);
                if (eid < 0 || !Mesh.IsBoundaryEdge(eid)) continue;
                return Mesh.GetOrientedBoundaryEdgeV(eid).a == a;
            }
            return true;
        }

        // The loop's vertices in the direction the mesh's triangles run along them.
        public int[] MeshOrientedVertices()
        {
            int[] v = (int[])Vertices.Clone();
            if (!IsMeshOriented()) Array.Reverse(v);
            return v;
        }
    }

    internal static class LoopBuilder
    {
        // Chains directed edges (eid, from, to) into closed vertex loops; where a vertex is met
        // twice (bowtie) the closed part is split off as its own loop.
        public static List<EdgeLoop> Build(DMesh3 mesh, List<Index3i> dirEdges)
        {
            var outgoing = new Dictionary<int, List<int>>();
            for (int i = 0; i < dirEdges.Count; i++)
            {
                List<int> l;
                if (!outgoing.TryGetValue(dirEdges[i].b, out l)) outgoing[dirEdges[i].b] = l = new List<int>();
                l.Add(i);
            }
            var used = new bool[dirEdges.Count];
            var loops = new List<EdgeLoop>();
            for (int s = 0; s < dirEdges.Count; s++)
            {
                if (used[s]) continue;
                var pv = new List<int>(); var pe = new List<int>();
                var pos = new Dictionary<int, int>();
                int cur = s;
                while (cur >= 0)
                {
                    used[cur] = true;
                    int from = dirEdges[cur].b, to = dirEdges[cur].c;
                    pos[from] = pv.Count; pv.Add(from); pe.Add(dirEdges[cur].a);
                    int at;
                    if (pos.TryGetValue(to, out at))
                    {
                        loops.Add(new EdgeLoop(mesh, pv.GetRange(at, pv.Count - at).ToArray(), pe.GetRange(at, pe.Count - at).ToArray(), false));
                        for (int k = at; k < pv.Count; k++) pos.Remove(pv[k]);
                        pv.RemoveRange(at, pv.Count - at); pe.RemoveRange(at, pe.Count - at);
                        if (pv.Count == 0) break;
                    }
                    int next = -1;
                    List<int> outs;
                    if (outgoing.TryGetValue(to, out outs)) foreach (int o in outs) if (!used[o]) { next = o; break; }
                    cur = next;
                }
            }
            return loops;
        }
    }

    public class MeshBoundaryLoops : IEnumerable<EdgeLoop>
    {
        public DMesh3 Mesh;
        public List<EdgeLoop> Loops = new List<EdgeLoop>();
        public MeshBoundaryLoops(DMesh3 mesh, bool bAutoCompute = true) { Mesh = mesh; if (bAutoCompute) Compute(); }
        public int Count { get { return Loops.Count; } }
        public EdgeLoop this[int i] { get { return Loops[i]; } }
        public IEnumerator<EdgeLoop> GetEnumerator() { return Loops.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public bool Compute()
        {
            var edges = new List<Index3i>();
            foreach (int eid in Mesh.EdgeIndices())
                if (Mesh.IsBoundaryEdge(eid)) { Index2i ev = Mesh.GetOrientedBoundaryEdgeV(eid); edges.Add(new Index3i(eid, ev.a, ev.b)); }
            Loops = LoopBuilder.Build(Mesh, edges);
            return true;
        }

        public int FindLoopContainingVertex(int vid)
        {
            for (int i = 0; i < Loops.Count; i++) if (Array.IndexOf(Loops[i].Vertices, vid) >= 0) return i;
            return -1;
        }
    }

    // Boundary loops of a set of triangles, oriented as those triangles run.
    public class MeshRegionBoundaryLoops
    {
        public DMesh3 Mesh;
        public List<EdgeLoop> Loops = new List<EdgeLoop>();
        readonly HashSet<int> region;
        public MeshRegionBoundaryLoops(DMesh3 mesh, int[] regionTris, bool bAutoCompute = true)
        {
            Mesh = mesh; region = new HashSet<int>(regionTris);
            if (bAutoCompute) Compute();
        }
        public int Count { get { return Loops.Count; } }
        public EdgeLoop this[int i] { get { return Loops[i]; } }

        public bool Compute()
        {
            var edges = new List<Index3i>();
            foreach (int tid in region)
            {
                if (!Mesh.IsTriangle(tid)) continue;
                Index3i tv = Mesh.GetTriangle(tid), te = Mesh.GetTriEdges(tid);
                for (int j = 0; j < 3; j++)
                {
                    Index2i et = Mesh.GetEdgeT(te[j]);
                    int other = et.a == tid ? et.b : et.a;
                    if (other < 0 || !region.Contains(other)) edges.Add(new Index3i(te[j], tv[j], tv[(j + 1) % 3]));
                }
            }
            Loops = LoopBuilder.Build(Mesh, edges);
            return true;
        }
    }

    public class DSubmesh3
    {
        public DMesh3 BaseMesh;
        public DMesh3 SubMesh;
        public IndexMap BaseToSubV;
        public DVector<int> SubToBaseV;
        public IndexMap BaseToSubT;
        public DVector<int> SubToBaseT;

        public DSubmesh3(DMesh3 mesh, IEnumerable<int> triangles)
        {
            BaseMesh = mesh;
            SubMesh = new DMesh3(mesh.HasVertexNormals, mesh.HasVertexColors, mesh.HasVertexUVs, mesh.HasTriangleGroups);
            BaseToSubV = new IndexMap(mesh.MaxVertexID); SubToBaseV = new DVector<int>();
            BaseToSubT = new IndexMap(mesh.MaxTriangleID); SubToBaseT = new DVector<int>();
            foreach (int tid in triangles)
            {
                if (!mesh.IsTriangle(tid) || BaseToSubT.Contains(tid)) continue;
                Index3i tv = mesh.GetTriangle(tid), nt = Index3i.Zero;
                for (int j = 0; j < 3; j++)
                {
                    int v = tv[j];
                    if (!BaseToSubV.Contains(v))
                    {
                        int nv = SubMesh.AppendVertex(mesh, v);
                        BaseToSubV[v] = nv; SubToBaseV.Add(v);
                    }
                    nt[j] = BaseToSubV[v];
                }
                int ntid = SubMesh.AppendTriangle(nt, mesh.HasTriangleGroups ? mesh.GetTriangleGroup(tid) : -1);
                if (ntid >= 0) { BaseToSubT[tid] = ntid; SubToBaseT.Add(tid); }
            }
        }

        public int MapVertexToSubmesh(int vid) { return BaseToSubV[vid]; }

        public static DMesh3 QuickSubmesh(DMesh3 mesh, int[] triangles) { return new DSubmesh3(mesh, triangles).SubMesh; }
    }

    public class MeshConnectedComponents
    {
        // Triangle sets connected through shared edges.
        public static List<List<int>> Components(DMesh3 mesh)
        {
            var comps = new List<List<int>>();
            var seen = new bool[mesh.MaxTriangleID];
            var stack = new Stack<int>();
            foreach (int t0 in mesh.TriangleIndices())
            {
                if (seen[t0]) continue;
                var comp = new List<int>();
                seen[t0] = true; stack.Push(t0);
                while (stack.Count > 0)
                {
                    int t = stack.Pop(); comp.Add(t);
                    Index3i nb = mesh.GetTriNeighbourTris(t);
                    for (int j = 0; j < 3; j++) if (nb[j] >= 0 && !seen[nb[j]]) { seen[nb[j]] = true; stack.Push(nb[j]); }
                }
                comps.Add(comp);
            }
            return comps;
        }

        // The component with the most triangles, as a submesh.
        public static DSubmesh3 LargestT(DMesh3 mesh)
        {
            List<int> best = new List<int>();
            foreach (var c in Components(mesh)) if (c.Count > best.Count) best = c;
            return new DSubmesh3(mesh, best);
        }
    }

    public class DCurve3
    {
        List<Vector3d> vertices;
        public bool Closed;
        public DCurve3(IEnumerable<Vector3d> verts, bool bClosed) { vertices = new List<Vector3d>(verts); Closed = bClosed; }
        public int VertexCount { get { return vertices.Count; } }
        public Vector3d this[int i] { get { return vertices[i]; } set { vertices[i] = value; } }
        public Vector3d GetVertex(int i) { return vertices[i]; }
        public void SetVertex(int i, Vector3d v) { vertices[i] = v; }
        public IEnumerable<Vector3d> Vertices { get { return vertices; } }
    }

    // Laplacian smoothing of a curve in place; open curves keep their end points.
    public class InPlaceIterativeCurveSmooth
    {
        public DCurve3 Curve;
        public double Alpha;
        public InPlaceIterativeCurveSmooth(DCurve3 curve, double alpha) { Curve = curve; Alpha = alpha; }

        public void UpdateDeformation(int nIterations = 1)
        {
            int n = Curve.VertexCount;
            if (n < 3) return;
            int s = Curve.Closed ? 0 : 1, e = Curve.Closed ? n : n - 1;
            for (int it = 0; it < nIterations; it++)
                for (int i = s; i < e; i++)
                {
                    Vector3d prev = Curve[(i - 1 + n) % n], next = Curve[(i + 1) % n];
                    Curve[i] = (1 - Alpha) * Curve[i] + Alpha * 0.5 * (prev + next);
                }
        }
    }
}
