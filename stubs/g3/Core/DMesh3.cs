// Stand-in for the geometry library's dynamic triangle mesh with edge topology (library not available here).
using System;
using System.Collections.Generic;

namespace g3
{
    public partial class DMesh3 : IPointSet
    {
        public const int InvalidID = -1;
        public const int NonManifoldID = -2;
        public static readonly Index3i InvalidTriangle = new Index3i(InvalidID, InvalidID, InvalidID);
        public static readonly Index2i InvalidEdge = new Index2i(InvalidID, InvalidID);

        IdPool vPool = new IdPool(), tPool = new IdPool(), ePool = new IdPool();
        DVector<double> vertices = new DVector<double>();
        DVector<float> normals, colors, uv;
        List<List<int>> vEdges = new List<List<int>>();
        DVector<int> triangles = new DVector<int>();
        DVector<int> triEdges = new DVector<int>();
        DVector<int> triGroups;
        DVector<int> edges = new DVector<int>();
        int timestamp, shapeTimestamp, maxGroupID;

        public DMesh3(bool bWantNormals = true, bool bWantColors = false, bool bWantUVs = false, bool bWantTriGroups = false)
        {
            if (bWantNormals) normals = new DVector<float>();
            if (bWantColors) colors = new DVector<float>();
            if (bWantUVs) uv = new DVector<float>();
            if (bWantTriGroups) triGroups = new DVector<int>();
        }
        public DMesh3(DMesh3 copy, bool bCompact = false, bool bWantNormals = true, bool bWantColors = true, bool bWantUVs = true)
        {
            if (bCompact) CompactCopy(copy, bWantNormals, bWantColors, bWantUVs);
            else Copy(copy, bWantNormals, bWantColors, bWantUVs);
        }

        // ---- counts, ids, flags
        public int VertexCount { get { return vPool.Count; } }
        public int TriangleCount { get { return tPool.Count; } }
        public int EdgeCount { get { return ePool.Count; } }
        public int MaxVertexID { get { return vPool.Max; } }
        public int MaxTriangleID { get { return tPool.Max; } }
        public int MaxEdgeID { get { return ePool.Max; } }
        public bool IsVertex(int vID) { return vPool.IsValid(vID); }
        public bool IsTriangle(int tID) { return tPool.IsValid(tID); }
        public bool IsEdge(int eID) { return ePool.IsValid(eID); }
        public bool IsCompact { get { return vPool.IsCompact && tPool.IsCompact && ePool.IsCompact; } }
        public bool HasVertexNormals { get { return normals != null; } }
        public bool HasVertexColors { get { return colors != null; } }
        public bool HasVertexUVs { get { return uv != null; } }
        public bool HasTriangleGroups { get { return triGroups != null; } }
        public int Timestamp { get { return timestamp; } }
        public int ShapeTimestamp { get { return shapeTimestamp; } }
        void Changed(bool shape = true) { timestamp++; if (shape) shapeTimestamp++; }

        public DVector<float> ColorsBuffer { get { return colors; } set { colors = value; Changed(false); } }

        public IEnumerable<int> VertexIndices() { return vPool.Indices(); }
        public IEnumerable<int> TriangleIndices() { return tPool.Indices(); }
        public IEnumerable<int> EdgeIndices() { return ePool.Indices(); }
        public IEnumerable<Vector3d> Vertices() { foreach (int v in vPool.Indices()) yield return GetVertex(v); }
        public IEnumerable<Index3i> Triangles() { foreach (int t in tPool.Indices()) yield return GetTriangle(t); }
        public IEnumerable<Index4i> Edges() { foreach (int e in ePool.Indices()) yield return GetEdge(e); }

        // ---- vertex attributes
        public Vector3d GetVertex(int vID) { int i = 3 * vID; return new Vector3d(vertices[i], vertices[i + 1], vertices[i + 2]); }
        public Vector3f GetVertexf(int vID) { int i = 3 * vID; return new Vector3f((float)vertices[i], (float)vertices[i + 1], (float)vertices[i + 2]); }
        public void SetVertex(int vID, Vector3d v) { int i = 3 * vID; vertices[i] = v.x; vertices[i + 1] = v.y; vertices[i + 2] = v.z; Changed(); }
        public Vector3f GetVertexNormal(int vID)
        {
            if (normals == null) return Vector3f.AxisY;
            int i = 3 * vID; return new Vector3f(normals[i], normals[i + 1], normals[i + 2]);
        }
        public void SetVertexNormal(int vID, Vector3f n)
        {
            if (normals == null) return;
            int i = 3 * vID; normals[i] = n.x; normals[i + 1] = n.y; normals[i + 2] = n.z; Changed(false);
        }
        public Vector3f GetVertexColor(int vID)
        {
            if (colors == null) return Vector3f.One;
            // Slots past the end of the colour buffer give white in this stub, while the library
            // reads the buffer at that slot without checking its length.
            int i = 3 * vID; return i + 2 < colors.Length ? new Vector3f(colors[i], colors[i + 1], colors[i + 2]) : Vector3f.One;
        }
        public void SetVertexColor(int vID, Vector3f c)
        {
            if (colors == null) return;
            int i = 3 * vID; colors[i] = c.x; colors[i + 1] = c.y; colors[i + 2] = c.z; Changed(false);
        }
        public Vector2f GetVertexUV(int vID) { if (uv == null) return Vector2f.Zero; int i = 2 * vID; return new Vector2f(uv[i], uv[i + 1]); }
        public NewVertexInfo GetVertexAll(int vID)
        {
            NewVertexInfo vi = new NewVertexInfo(GetVertex(vID));
            if (HasVertexNormals) { vi.bHaveN = true; vi.n = GetVertexNormal(vID); }
            if (HasVertexColors) { vi.bHaveC = true; vi.c = GetVertexColor(vID); }
            if (HasVertexUVs) { vi.bHaveUV = true; vi.uv = GetVertexUV(vID); }
            return vi;
        }

        public void EnableVertexNormals(Vector3f initial_normal)
        {
            if (HasVertexNormals) return;
            normals = new DVector<float>();
            for (int v = 0; v < MaxVertexID; v++) { normals[3 * v] = initial_normal.x; normals[3 * v + 1] = initial_normal.y; normals[3 * v + 2] = initial_normal.z; }
        }
        public void EnableVertexColors(Vector3f initial_color)
        {
            if (HasVertexColors) return;
            colors = new DVector<float>();
            for (int v = 0; v < MaxVertexID; v++) { colors[3 * v] = initial_color.x; colors[3 * v + 1] = initial_color.y; colors[3 * v + 2] = initial_color.z; }
        }
        public void EnableTriangleGroups(int initial_group = 0)
        {
            if (HasTriangleGroups) return;
            triGroups = new DVector<int>();
            for (int t = 0; t < MaxTriangleID; t++) triGroups[t] = initial_group;
            maxGroupID = Math.Max(maxGroupID, initial_group + 1);
        }

        // ---- triangle / edge access
        public Index3i GetTriangle(int tID) { int i = 3 * tID; return new Index3i(triangles[i], triangles[i + 1], triangles[i + 2]); }
        public Index3i GetTriEdges(int tID) { int i = 3 * tID; return new Index3i(triEdges[i], triEdges[i + 1], triEdges[i + 2]); }
        /// <summary>
        /// A mesh with no triangle groups gives group 0 in this stub, whereas the library returns
        /// -1 in that case.
        /// </summary>
        public int GetTriangleGroup(int tID) { return triGroups == null ? 0 : triGroups[tID]; }
        public void SetTriangleGroup(int tID, int gID)
        {
            if (triGroups == null) return;
            triGroups[tID] = gID; maxGroupID = Math.Max(maxGroupID, gID + 1); Changed(false);
        }
        public Index3i GetTriNeighbourTris(int tID)
        {
            Index3i r = InvalidTriangle;
            for (int j = 0; j < 3; j++)
            {
                int e = triEdges[3 * tID + j];
                int t0 = edges[4 * e + 2], t1 = edges[4 * e + 3];
                r[j] = t0 == tID ? t1 : t0;
            }
            return r;
        }
        public void GetTriVertices(int tID, ref Vector3d v0, ref Vector3d v1, ref Vector3d v2)
        {
            Index3i t = GetTriangle(tID); v0 = GetVertex(t.a); v1 = GetVertex(t.b); v2 = GetVertex(t.c);
        }
        public Vector3d GetTriNormal(int tID)
        {
            Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero; GetTriVertices(tID, ref a, ref b, ref c);
            return (b - a).Cross(c - a).Normalized;
        }
        public double GetTriArea(int tID)
        {
            Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero; GetTriVertices(tID, ref a, ref b, ref c);
            return 0.5 * (b - a).Cross(c - a).Length;
        }
        public Vector3d GetTriCentroid(int tID)
        {
            Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero; GetTriVertices(tID, ref a, ref b, ref c);
            return (a + b + c) / 3.0;
        }
        public Index4i GetEdge(int eID) { int i = 4 * eID; return new Index4i(edges[i], edges[i + 1], edges[i + 2], edges[i + 3]); }
        public Index2i GetEdgeV(int eID) { int i = 4 * eID; return new Index2i(edges[i], edges[i + 1]); }
        public Index2i GetEdgeT(int eID) { int i = 4 * eID; return new Index2i(edges[i + 2], edges[i + 3]); }
        public Index2i GetEdgeOpposingV(int eID)
        {
            int a = edges[4 * eID], b = edges[4 * eID + 1], t0 = edges[4 * eID + 2], t1 = edges[4 * eID + 3];
            return new Index2i(OtherVertex(t0, a, b), t1 == InvalidID ? InvalidID : OtherVertex(t1, a, b));
        }
        int OtherVertex(int tID, int a, int b)
        {
            for (int j = 0; j < 3; j++) { int v = triangles[3 * tID + j]; if (v != a && v != b) return v; }
            return InvalidID;
        }
        public Index2i GetOrientedBoundaryEdgeV(int eID)
        {
            if (!IsEdge(eID) || edges[4 * eID + 3] != InvalidID) return InvalidEdge;
            int a = edges[4 * eID], b = edges[4 * eID + 1], t0 = edges[4 * eID + 2];
            Index3i t = GetTriangle(t0);
            for (int j = 0; j < 3; j++)
                if (t[j] == a && t[(j + 1) % 3] == b) return new Index2i(a, b);
            return new Index2i(b, a);
        }
        public bool IsBoundaryEdge(int eID) { return edges[4 * eID + 3] == InvalidID; }
        public bool IsBoundaryVertex(int vID)
        {
            foreach (int e in vEdges[vID]) if (edges[4 * e + 3] == InvalidID) return true;
            return false;
        }
        public int FindEdge(int vA, int vB)
        {
            if (!IsVertex(vA) || !IsVertex(vB)) return InvalidID;
            List<int> la = vEdges[vA], lb = vEdges[vB];
            List<int> l = la.Count <= lb.Count ? la : lb; int other = la.Count <= lb.Count ? vB : vA;
            foreach (int e in l) if (edges[4 * e] == other || edges[4 * e + 1] == other) return e;
            return InvalidID;
        }
        public int FindEdgeFromTri(int vA, int vB, int tID)
        {
            for (int j = 0; j < 3; j++)
            {
                int e = triEdges[3 * tID + j]; int a = edges[4 * e], b = edges[4 * e + 1];
                if ((a == vA && b == vB) || (a == vB && b == vA)) return e;
            }
            return InvalidID;
        }

        // ---- vertex neighbourhoods
        public IEnumerable<int> VtxEdgesItr(int vID) { foreach (int e in vEdges[vID].ToArray()) yield return e; }
        public IEnumerable<int> VtxVerticesItr(int vID)
        {
            foreach (int e in vEdges[vID].ToArray()) { int a = edges[4 * e]; yield return a == vID ? edges[4 * e + 1] : a; }
        }
        public IEnumerable<int> VtxTrianglesItr(int vID)
        {
            List<int> r = new List<int>(); GetVtxTriangles(vID, r, false);
            foreach (int t in r) yield return t;
        }
        public int GetVtxEdgeCount(int vID) { return IsVertex(vID) ? vEdges[vID].Count : -1; }
        // Triangle at vID: the one in which vID is followed by the other edge vertex (each triangle has one such edge).
        bool TriHasOutgoing(int tID, int v, int w)
        {
            for (int j = 0; j < 3; j++) if (triangles[3 * tID + j] == v) return triangles[3 * tID + (j + 1) % 3] == w;
            return false;
        }
        public MeshResult GetVtxTriangles(int vID, List<int> vTriangles, bool bUseOrientation = false)
        {
            if (!IsVertex(vID)) return MeshResult.Failed_NotAVertex;
            int start = vTriangles.Count;
            foreach (int e in vEdges[vID])
            {
                int w = edges[4 * e] == vID ? edges[4 * e + 1] : edges[4 * e];
                for (int k = 2; k < 4; k++)
                {
                    int t = edges[4 * e + k];
                    if (t != InvalidID && TriHasOutgoing(t, vID, w)) vTriangles.Add(t);
                }
            }
            // In the library, bUseOrientation only selects how triangles are gathered (each
            // triangle once by its outgoing edge, rather than a brute-force de-duplicated scan),
            // and the result is not ordered; this stub always gathers by orientation, and when the
            // flag is set it also reorders the triangles into fans walked across shared edges.
            if (!bUseOrientation || vTriangles.Count - start < 2) return MeshResult.Ok;
            // order the fan: walk from each triangle across its incoming edge (prev -> vID)
            List<int> fan = vTriangles.GetRange(start, vTriangles.Count - start);
            vTriangles.RemoveRange(start, fan.Count);
            HashSet<int> left = new HashSet<int>(fan);
            while (left.Count > 0)
            {
                int first = -1;
                foreach (int t in fan)
                {
                    if (!left.Contains(t)) continue;
                    if (first < 0) first = t;
                    if (PrevInFan(t, vID) == InvalidID) { first = t; break; }
                }
                int cur = first;
                while (cur != InvalidID && left.Remove(cur)) { vTriangles.Add(cur); cur = NextInFan(cur, vID); }
            }
            return MeshResult.Ok;
        }
        int NextInFan(int tID, int v)
        {
            // across edge (prev, v): triangle that has v -> prev
            Index3i t = GetTriangle(tID); int j = t.a == v ? 0 : (t.b == v ? 1 : 2);
            int e = triEdges[3 * tID + (j + 2) % 3];
            int o = edges[4 * e + 2] == tID ? edges[4 * e + 3] : edges[4 * e + 2];
            return o;
        }
        int PrevInFan(int tID, int v)
        {
            Index3i t = GetTriangle(tID); int j = t.a == v ? 0 : (t.b == v ? 1 : 2);
            int e = triEdges[3 * tID + j];
            return edges[4 * e + 2] == tID ? edges[4 * e + 3] : edges[4 * e + 2];
        }

        // ---- bounds
        public AxisAlignedBox3d GetBounds()
        {
            AxisAlignedBox3d b = AxisAlignedBox3d.Empty;
            foreach (int v in VertexIndices()) b.Contain(GetVertex(v));
            return b;
        }
        AxisAlignedBox3d cachedBounds; int cachedBoundsTS = -1;
        public AxisAlignedBox3d CachedBounds
        {
            get { if (cachedBoundsTS != shapeTimestamp) { cachedBounds = GetBounds(); cachedBoundsTS = shapeTimestamp; } return cachedBounds; }
        }
    }
}
