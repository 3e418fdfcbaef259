// Stand-in for the geometry library's dynamic triangle mesh: construction and topology edits (library not available here).
using System;
using System.Collections.Generic;

namespace g3
{
    public partial class DMesh3
    {
        public struct CompactInfo
        {
            public IIndexMap MapV;
        }
        public struct EdgeSplitInfo
        {
            public bool bIsBoundary;
            public int vNew, eNewBN, eNewCN, eNewDN, eNewT2, eNewT3;
        }
        public struct EdgeFlipInfo
        {
            public int eID, v0, v1, ov0, ov1, t0, t1;
        }
        public struct EdgeCollapseInfo
        {
            public int vKept, vRemoved;
            public bool bIsBoundary;
            public int eCollapsed, tRemoved0, tRemoved1, eRemoved0, eRemoved1, eKept0, eKept1;
        }
        public struct MergeEdgesInfo
        {
            public int eKept, eRemoved;
            public Index2i vKept, vRemoved, eRemovedExtra, eKeptExtra;
        }

        // ---- copy / clear
        public void Copy(DMesh3 copy, bool bNormals = true, bool bColors = true, bool bUVs = true)
        {
            vPool = new IdPool(copy.vPool); tPool = new IdPool(copy.tPool); ePool = new IdPool(copy.ePool);
            vertices = new DVector<double>(copy.vertices);
            normals = bNormals && copy.normals != null ? new DVector<float>(copy.normals) : null;
            colors = bColors && copy.colors != null ? new DVector<float>(copy.colors) : null;
            uv = bUVs && copy.uv != null ? new DVector<float>(copy.uv) : null;
            vEdges = new List<List<int>>(copy.vEdges.Count);
            foreach (List<int> l in copy.vEdges) vEdges.Add(new List<int>(l));
            triangles = new DVector<int>(copy.triangles); triEdges = new DVector<int>(copy.triEdges);
            triGroups = copy.triGroups != null ? new DVector<int>(copy.triGroups) : null;
            edges = new DVector<int>(copy.edges);
            maxGroupID = copy.maxGroupID;
            Changed();
        }
        void ClearAll(bool bNormals, bool bColors, bool bUVs, bool bGroups)
        {
            vPool = new IdPool(); tPool = new IdPool(); ePool = new IdPool();
            vertices = new DVector<double>(); vEdges = new List<List<int>>();
            triangles = new DVector<int>(); triEdges = new DVector<int>(); edges = new DVector<int>();
            normals = bNormals ? new DVector<float>() : null; colors = bColors ? new DVector<float>() : null;
            uv = bUVs ? new DVector<float>() : null; triGroups = bGroups ? new DVector<int>() : null;
            maxGroupID = 0;
        }
        public CompactInfo CompactCopy(DMesh3 copy, bool bNormals = true, bool bColors = true, bool bUVs = true)
        {
            if (copy == this) { DMesh3 tmp = new DMesh3(this); return CompactCopy(tmp, bNormals, bColors, bUVs); }
            ClearAll(bNormals && copy.HasVertexNormals, bColors && copy.HasVertexColors, bUVs && copy.HasVertexUVs, copy.HasTriangleGroups);
            IndexMap mapV = new IndexMap(copy.MaxVertexID);
            foreach (int v in copy.VertexIndices())
                mapV[v] = AppendVertex(copy.GetVertexAll(v));
            foreach (int t in copy.TriangleIndices())
            {
                Index3i tri = copy.GetTriangle(t);
                AppendTriangle(new Index3i(mapV[tri.a], mapV[tri.b], mapV[tri.c]), copy.GetTriangleGroup(t));
            }
            maxGroupID = Math.Max(maxGroupID, copy.maxGroupID);
            Changed();
            return new CompactInfo() { MapV = mapV };
        }
        /// <summary>
        /// bComputeCompactInfo is ignored here, so the vertex map is always built and returned; the
        /// library builds that map only when the flag is set.
        /// </summary>
        public CompactInfo CompactInPlace(bool bComputeCompactInfo = false)
        {
            DMesh3 tmp = new DMesh3(this);
            return CompactCopy(tmp, true, true, true);
        }

        // ---- append / remove
        public int AppendVertex(Vector3d v) { return AppendVertex(new NewVertexInfo(v)); }
        public int AppendVertex(NewVertexInfo info)
        {
            int vid = vPool.Allocate();
            int i = 3 * vid;
            vertices[i + 2] = info.v.z; vertices[i] = info.v.x; vertices[i + 1] = info.v.y;
            if (normals != null) { Vector3f n = info.bHaveN ? info.n : Vector3f.AxisY; normals[i + 2] = n.z; normals[i] = n.x; normals[i + 1] = n.y; }
            if (colors != null) { Vector3f c = info.bHaveC ? info.c : Vector3f.One; colors[i + 2] = c.z; colors[i] = c.x; colors[i + 1] = c.y; }
            if (uv != null) { Vector2f u = info.bHaveUV ? info.uv : Vector2f.Zero; uv[2 * vid + 1] = u.y; uv[2 * vid] = u.x; }
            while (vEdges.Count <= vid) vEdges.Add(null);
            vEdges[vid] = new List<int>();
            Changed();
            return vid;
        }
        public int AppendVertex(DMesh3 from, int fromVID) { return AppendVertex(from.GetVertexAll(fromVID)); }

        public int AppendTriangle(int v0, int v1, int v2, int gid = -1) { return AppendTriangle(new Index3i(v0, v1, v2), gid); }
        public int AppendTriangle(Index3i tv, int gid = -1)
        {
            if (!IsVertex(tv.a) || !IsVertex(tv.b) || !IsVertex(tv.c)) return InvalidID;
            if (tv.a == tv.b || tv.b == tv.c || tv.c == tv.a) return InvalidID;
            int e0 = FindEdge(tv.a, tv.b), e1 = FindEdge(tv.b, tv.c), e2 = FindEdge(tv.c, tv.a);
            if ((e0 != InvalidID && !IsBoundaryEdge(e0)) || (e1 != InvalidID && !IsBoundaryEdge(e1)) || (e2 != InvalidID && !IsBoundaryEdge(e2)))
                return NonManifoldID;
            int tid = tPool.Allocate();
            int i = 3 * tid;
            triangles[i + 2] = tv.c; triangles[i] = tv.a; triangles[i + 1] = tv.b;
            if (triGroups != null) { int g = gid < 0 ? 0 : gid; triGroups[tid] = g; maxGroupID = Math.Max(maxGroupID, g + 1); }
            triEdges[i + 2] = AttachEdge(e2, tv.c, tv.a, tid);
            triEdges[i] = AttachEdge(e0, tv.a, tv.b, tid);
            triEdges[i + 1] = AttachEdge(e1, tv.b, tv.c, tid);
            Changed();
            return tid;
        }
        int AttachEdge(int e, int a, int b, int tid)
        {
            if (e == InvalidID) return AddEdge(a, b, tid, InvalidID);
            edges[4 * e + 3] = tid; return e;
        }
        int AddEdge(int a, int b, int t0, int t1)
        {
            if (b < a) { int x = a; a = b; b = x; }
            int e = ePool.Allocate();
            edges[4 * e + 3] = t1; edges[4 * e] = a; edges[4 * e + 1] = b; edges[4 * e + 2] = t0;
            vEdges[a].Add(e); vEdges[b].Add(e);
            return e;
        }
        void FreeEdge(int e)
        {
            vEdges[edges[4 * e]].Remove(e); vEdges[edges[4 * e + 1]].Remove(e);
            edges[4 * e] = edges[4 * e + 1] = edges[4 * e + 2] = edges[4 * e + 3] = InvalidID;
            ePool.Free(e);
        }
        void FreeVertex(int v) { vEdges[v] = new List<int>(); vPool.Free(v); }
        void ReplaceEdgeTri(int e, int tOld, int tNew)
        {
            if (edges[4 * e + 2] == tOld) edges[4 * e + 2] = tNew;
            else if (edges[4 * e + 3] == tOld) edges[4 * e + 3] = tNew;
            if (edges[4 * e + 2] == InvalidID) { edges[4 * e + 2] = edges[4 * e + 3]; edges[4 * e + 3] = InvalidID; }
        }
        void ReplaceTriVertex(int t, int vOld, int vNew)
        {
            for (int j = 0; j < 3; j++) if (triangles[3 * t + j] == vOld) triangles[3 * t + j] = vNew;
        }
        void ReplaceTriEdge(int t, int eOld, int eNew)
        {
            for (int j = 0; j < 3; j++) if (triEdges[3 * t + j] == eOld) triEdges[3 * t + j] = eNew;
        }
        void ReplaceEdgeVertex(int e, int vOld, int vNew)
        {
            int a = edges[4 * e], b = edges[4 * e + 1];
            if (a == vOld) a = vNew; else if (b == vOld) b = vNew; else return;
            if (b < a) { int x = a; a = b; b = x; }
            edges[4 * e] = a; edges[4 * e + 1] = b;
            vEdges[vOld].Remove(e); vEdges[vNew].Add(e);
        }

        // Detaches a triangle from its edges (freeing edges left without triangles) and frees its id.
        void DetachTriangle(int tID)
        {
            for (int j = 0; j < 3; j++)
            {
                int e = triEdges[3 * tID + j];
                ReplaceEdgeTri(e, tID, InvalidID);
                if (edges[4 * e + 2] == InvalidID) FreeEdge(e);
            }
            tPool.Free(tID);
        }

        public MeshResult RemoveTriangle(int tID, bool bRemoveIsolatedVertices = true, bool bPreserveManifold = false)
        {
            if (!IsTriangle(tID)) return MeshResult.Failed_NotATriangle;
            Index3i tv = GetTriangle(tID);
            if (bPreserveManifold)
            {
                // removing a triangle whose vertex is already on the boundary, but not next to the gap, would split the fan
                for (int j = 0; j < 3; j++)
                {
                    int v = tv[j];
                    if (!IsBoundaryVertex(v)) continue;
                    int ea = triEdges[3 * tID + j], eb = triEdges[3 * tID + (j + 2) % 3];
                    if (!IsBoundaryEdge(ea) && !IsBoundaryEdge(eb)) return MeshResult.Failed_WouldCreateBowtie;
                }
            }
            DetachTriangle(tID);
            if (bRemoveIsolatedVertices)
                for (int j = 0; j < 3; j++) if (vEdges[tv[j]].Count == 0) FreeVertex(tv[j]);
            Changed();
            return MeshResult.Ok;
        }

        public MeshResult RemoveVertex(int vID, bool bRemoveAllTriangles = true, bool bPreserveManifold = false)
        {
            if (!IsVertex(vID)) return MeshResult.Failed_NotAVertex;
            if (bRemoveAllTriangles)
            {
                List<int> tris = new List<int>(); GetVtxTriangles(vID, tris, false);
                foreach (int t in tris)
                {
                    MeshResult r = RemoveTriangle(t, false, bPreserveManifold);
                    if (r != MeshResult.Ok) return r;
                }
            }
            if (vEdges[vID].Count != 0) return MeshResult.Failed_BrokenTopology;
            FreeVertex(vID);
            Changed();
            return MeshResult.Ok;
        }

        public bool SetTriangle(int tID, Index3i newv, bool bRemoveIsolatedVertices = true)
        {
            if (!IsTriangle(tID)) return false;
            if (!IsVertex(newv.a) || !IsVertex(newv.b) || !IsVertex(newv.c) || newv.a == newv.b || newv.b == newv.c || newv.a == newv.c) return false;
            Index3i tv = GetTriangle(tID);
            for (int j = 0; j < 3; j++)
            {
                int e = FindEdge(newv[j], newv[(j + 1) % 3]);
                if (e != InvalidID && edges[4 * e + 3] != InvalidID && edges[4 * e + 2] != tID && edges[4 * e + 3] != tID) return false;
            }
            for (int j = 0; j < 3; j++)
            {
                int e = triEdges[3 * tID + j];
                ReplaceEdgeTri(e, tID, InvalidID);
                if (edges[4 * e + 2] == InvalidID) FreeEdge(e);
            }
            for (int j = 0; j < 3; j++) triangles[3 * tID + j] = newv[j];
            for (int j = 0; j < 3; j++)
                triEdges[3 * tID + j] = AttachEdge(FindEdge(newv[j], newv[(j + 1) % 3]), newv[j], newv[(j + 1) % 3], tID);
            if (bRemoveIsolatedVertices)
                for (int j = 0; j < 3; j++) if (vEdges[tv[j]].Count == 0) FreeVertex(tv[j]);
            Changed();
            return true;
        }

        public void ReverseOrientation(bool bFlipNormals = true)
        {
            foreach (int t in TriangleIndices())
            {
                int i = 3 * t;
                int b = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = b;
                int e0 = triEdges[i]; triEdges[i] = triEdges[i + 2]; triEdges[i + 2] = e0;
            }
            if (bFlipNormals && normals != null)
                foreach (int v in VertexIndices()) { int i = 3 * v; normals[i] = -normals[i]; normals[i + 1] = -normals[i + 1]; normals[i + 2] = -normals[i + 2]; }
            Changed();
        }

        // ---- topology edits
        public MeshResult SplitEdge(int eab, out EdgeSplitInfo split, double split_t = 0.5)
        {
            split = new EdgeSplitInfo();
            if (!IsEdge(eab)) return MeshResult.Failed_NotAnEdge;
            int a = edges[4 * eab], b = edges[4 * eab + 1], t0 = edges[4 * eab + 2], t1 = edges[4 * eab + 3];
            NewVertexInfo va = GetVertexAll(a), vb = GetVertexAll(b);
            NewVertexInfo vm = new NewVertexInfo(Vector3d.Lerp(va.v, vb.v, split_t));
            if (va.bHaveN) { vm.bHaveN = true; vm.n = Vector3f.Lerp(va.n, vb.n, (float)split_t).Normalized; }
            if (va.bHaveC) { vm.bHaveC = true; vm.c = Vector3f.Lerp(va.c, vb.c, (float)split_t); }
            if (va.bHaveUV) { vm.bHaveUV = true; vm.uv = Vector2f.Lerp(va.uv, vb.uv, (float)split_t); }
            int m = AppendVertex(vm);
            ReplaceEdgeVertex(eab, b, m);          // eab becomes (a, m)
            int eBM = AddEdge(b, m, InvalidID, InvalidID);
            split.vNew = m; split.eNewBN = eBM; split.bIsBoundary = t1 == InvalidID;
            split.eNewCN = split.eNewDN = split.eNewT2 = split.eNewT3 = InvalidID;
            int[] ts = { t0, t1 };
            for (int k = 0; k < 2; k++)
            {
                int t = ts[k]; if (t == InvalidID) continue;
                int i = 3 * t, j = 0;
                for (; j < 3; j++)
                {
                    int p = triangles[i + j], q = triangles[i + (j + 1) % 3];
                    if ((p == a && q == b) || (p == b && q == a)) break;
                }
                int j1 = (j + 1) % 3, j2 = (j + 2) % 3;
                int c = triangles[i + j2];
                int tNew = tPool.Allocate();
                if (triGroups != null) triGroups[tNew] = triGroups[t];
                int eCM = AddEdge(c, m, t, tNew);
                if (triangles[i + j] == a)
                {
                    int eBC = triEdges[i + j1];
                    triangles[i + j1] = m; triEdges[i + j1] = eCM;
                    SetTriRaw(tNew, m, b, c, eBM, eBC, eCM);
                    ReplaceEdgeTri(eBC, t, tNew);
                }
                else
                {
                    int eCB = triEdges[i + j2];
                    triangles[i + j] = m; triEdges[i + j2] = eCM;
                    SetTriRaw(tNew, b, m, c, eBM, eCM, eCB);
                    ReplaceEdgeTri(eCB, t, tNew);
                }
                if (edges[4 * eBM + 2] == InvalidID) edges[4 * eBM + 2] = tNew; else edges[4 * eBM + 3] = tNew;
                if (k == 0) { split.eNewCN = eCM; split.eNewT2 = tNew; } else { split.eNewDN = eCM; split.eNewT3 = tNew; }
            }
            Changed();
            return MeshResult.Ok;
        }
        void SetTriRaw(int t, int v0, int v1, int v2, int e0, int e1, int e2)
        {
            int i = 3 * t;
            triangles[i + 2] = v2; triangles[i] = v0; triangles[i + 1] = v1;
            triEdges[i + 2] = e2; triEdges[i] = e0; triEdges[i + 1] = e1;
        }

        public MeshResult FlipEdge(int eab, out EdgeFlipInfo flip)
        {
            flip = new EdgeFlipInfo();
            if (!IsEdge(eab)) return MeshResult.Failed_NotAnEdge;
            if (IsBoundaryEdge(eab)) return MeshResult.Failed_IsBoundaryEdge;
            int ta = edges[4 * eab + 2], tb = edges[4 * eab + 3];
            int a = edges[4 * eab], b = edges[4 * eab + 1];
            if (!TriHasOutgoing(ta, a, b)) { int x = a; a = b; b = x; }   // ta has a->b
            int c = OtherVertex(ta, a, b), d = OtherVertex(tb, a, b);
            if (c == d || c == InvalidID || d == InvalidID) return MeshResult.Failed_BrokenTopology;
            if (FindEdge(c, d) != InvalidID) return MeshResult.Failed_FlippedEdgeExists;
            int ebc = FindEdgeFromTri(b, c, ta), eca = FindEdgeFromTri(c, a, ta);
            int ead = FindEdgeFromTri(a, d, tb), edb = FindEdgeFromTri(d, b, tb);
            vEdges[a].Remove(eab); vEdges[b].Remove(eab);
            int lo = Math.Min(c, d), hi = Math.Max(c, d);
            edges[4 * eab] = lo; edges[4 * eab + 1] = hi;
            vEdges[c].Add(eab); vEdges[d].Add(eab);
            SetTriRaw(ta, c, d, b, eab, edb, ebc);
            SetTriRaw(tb, d, c, a, eab, eca, ead);
            ReplaceEdgeTri(edb, tb, ta);
            ReplaceEdgeTri(eca, ta, tb);
            flip.eID = eab; flip.v0 = a; flip.v1 = b; flip.ov0 = c; flip.ov1 = d; flip.t0 = ta; flip.t1 = tb;
            Changed();
            return MeshResult.Ok;
        }

        HashSet<int> NbrSet(int v)
        {
            HashSet<int> s = new HashSet<int>();
            foreach (int e in vEdges[v]) s.Add(edges[4 * e] == v ? edges[4 * e + 1] : edges[4 * e]);
            return s;
        }

        // Moves everything attached to vRemove onto vKeep, merging edges that become duplicates. Caller ensures validity.
        void WeldVertexInto(int vKeep, int vRemove, List<int> eRemoved, List<int> eKept)
        {
            List<int> tris = new List<int>(); GetVtxTriangles(vRemove, tris, false);
            foreach (int e in vEdges[vRemove].ToArray())
            {
                int x = edges[4 * e] == vRemove ? edges[4 * e + 1] : edges[4 * e];
                int ek = FindEdge(vKeep, x);
                if (ek == InvalidID) { ReplaceEdgeVertex(e, vRemove, vKeep); continue; }
                for (int k = 2; k < 4; k++)
                {
                    int t = edges[4 * e + k]; if (t == InvalidID) continue;
                    ReplaceTriEdge(t, e, ek);
                    if (edges[4 * ek + 2] == InvalidID) edges[4 * ek + 2] = t; else edges[4 * ek + 3] = t;
                }
                FreeEdge(e);
                if (eRemoved != null) { eRemoved.Add(e); eKept.Add(ek); }
            }
            foreach (int t in tris) ReplaceTriVertex(t, vRemove, vKeep);
            FreeVertex(vRemove);
        }
        bool CanWeld(int vKeep, int vRemove, int ignoreEdge)
        {
            foreach (int e in vEdges[vRemove])
            {
                if (e == ignoreEdge) continue;
                int x = edges[4 * e] == vRemove ? edges[4 * e + 1] : edges[4 * e];
                if (x == vKeep) return false;
                int ek = FindEdge(vKeep, x);
                if (ek == InvalidID) continue;
                int n = (edges[4 * e + 3] == InvalidID ? 1 : 2) + (edges[4 * ek + 3] == InvalidID ? 1 : 2);
                if (n > 2) return false;
            }
            return true;
        }

        public MeshResult CollapseEdge(int vKeep, int vRemove, out EdgeCollapseInfo collapse)
        {
            collapse = new EdgeCollapseInfo();
            if (!IsVertex(vKeep) || !IsVertex(vRemove)) return MeshResult.Failed_NotAVertex;
            int eab = FindEdge(vKeep, vRemove);
            if (eab == InvalidID) return MeshResult.Failed_NotAnEdge;
            int t0 = edges[4 * eab + 2], t1 = edges[4 * eab + 3];
            bool bnd = t1 == InvalidID;
            int c = OtherVertex(t0, vKeep, vRemove), d = bnd ? InvalidID : OtherVertex(t1, vKeep, vRemove);
            // link condition: the only shared neighbours are the opposite vertices
            HashSet<int> nk = NbrSet(vKeep);
            foreach (int x in NbrSet(vRemove))
                if (nk.Contains(x) && x != c && x != d) return MeshResult.Failed_InvalidNeighbourhood;
            if (!bnd && IsBoundaryVertex(vKeep) && IsBoundaryVertex(vRemove)) return MeshResult.Failed_InvalidNeighbourhood;
            if (!bnd)
            {
                int ecd = FindEdge(c, d);
                if (ecd != InvalidID && !IsBoundaryEdge(ecd))
                {
                    Index2i o = GetEdgeOpposingV(ecd);
                    if ((o.a == vKeep && o.b == vRemove) || (o.a == vRemove && o.b == vKeep)) return MeshResult.Failed_CollapseTetrahedron;
                }
            }
            if (nk.Count == 2 && NbrSet(vRemove).Count == 2 && bnd && GetVtxEdgeCount(c) == 2) return MeshResult.Failed_CollapseTriangle;
            int erc = FindEdge(vRemove, c), ekc = FindEdge(vKeep, c);
            int erd = bnd ? InvalidID : FindEdge(vRemove, d), ekd = bnd ? InvalidID : FindEdge(vKeep, d);
            DetachTriangle(t0);
            if (!bnd) DetachTriangle(t1);
            List<int> er = new List<int>(), ek = new List<int>();
            bool ercAlive = IsEdge(erc), erdAlive = erd != InvalidID && IsEdge(erd);
            WeldVertexInto(vKeep, vRemove, er, ek);
            collapse.vKept = vKeep; collapse.vRemoved = vRemove; collapse.bIsBoundary = bnd; collapse.eCollapsed = eab;
            collapse.tRemoved0 = t0; collapse.tRemoved1 = t1;
            collapse.eRemoved0 = erc; collapse.eKept0 = IsEdge(ekc) ? ekc : InvalidID;
            collapse.eRemoved1 = erd; collapse.eKept1 = ekd != InvalidID && IsEdge(ekd) ? ekd : InvalidID;
            Changed();
            return MeshResult.Ok;
        }

        public MeshResult MergeEdges(int eKeep, int eDiscard, out MergeEdgesInfo merge)
        {
            merge = new MergeEdgesInfo();
            if (!IsEdge(eKeep) || !IsEdge(eDiscard)) return MeshResult.Failed_NotAnEdge;
            if (!IsBoundaryEdge(eKeep) || !IsBoundaryEdge(eDiscard)) return MeshResult.Failed_NotABoundaryEdge;
            Index2i ka = GetOrientedBoundaryEdgeV(eKeep), kd = GetOrientedBoundaryEdgeV(eDiscard);
            int a = ka.a, b = ka.b, c = kd.a, d = kd.b;   // weld d -> a, c -> b
            if (a == c && b == d) return MeshResult.Failed_SameOrientation;
            if ((a == d && b == c) || a == c || b == d) return MeshResult.Failed_BrokenTopology;
            if (d != a && !CanWeld(a, d, eDiscard)) return MeshResult.Failed_InvalidNeighbourhood;
            if (c != b && !CanWeld(b, c, eDiscard)) return MeshResult.Failed_InvalidNeighbourhood;
            int tKeep = edges[4 * eKeep + 2], tDisc = edges[4 * eDiscard + 2];
            if (OtherVertex(tKeep, a, b) == OtherVertex(tDisc, c, d) && (d == a || c == b)) return MeshResult.Failed_FoundDuplicateTriangle;
            List<int> er = new List<int>(), ek = new List<int>();
            merge.vKept = new Index2i(a, b); merge.vRemoved = new Index2i(d == a ? InvalidID : d, c == b ? InvalidID : c);
            if (d != a) WeldVertexInto(a, d, er, ek);
            if (c != b) WeldVertexInto(b, c, er, ek);
            merge.eKept = eKeep; merge.eRemoved = eDiscard;
            merge.eRemovedExtra = new Index2i(InvalidID, InvalidID); merge.eKeptExtra = new Index2i(InvalidID, InvalidID);
            int n = 0;
            for (int i = 0; i < er.Count && n < 2; i++)
                if (er[i] != eDiscard) { merge.eRemovedExtra[n] = er[i]; merge.eKeptExtra[n] = ek[i]; n++; }
            Changed();
            return MeshResult.Ok;
        }

        // ---- validity
        internal bool CheckValidity(bool bAllowNonManifoldVertices = false, FailMode eFailMode = FailMode.Throw)
        {
            // bAllowNonManifoldVertices is never read here and vertex fans are not examined, so
            // this stub passes meshes that the library rejects for non-manifold vertices unless
            // that flag is set.
            bool ok = true;
            Action<bool> check = (b) => { if (!b) { ok = false; if (eFailMode == FailMode.Throw) throw new Exception("DMesh3.CheckValidity: check failed"); } };
            foreach (int t in TriangleIndices())
            {
                Index3i tv = GetTriangle(t);
                for (int j = 0; j < 3; j++)
                {
                    check(IsVertex(tv[j]));
                    int e = triEdges[3 * t + j];
                    check(IsEdge(e));
                    if (!IsEdge(e)) continue;
                    Index4i ev = GetEdge(e);
                    int p = tv[j], q = tv[(j + 1) % 3];
                    check((ev.a == p && ev.b == q) || (ev.a == q && ev.b == p));
                    check(ev.c == t || ev.d == t);
                }
            }
            foreach (int e in EdgeIndices())
            {
                Index4i ev = GetEdge(e);
                check(IsVertex(ev.a) && IsVertex(ev.b) && IsTriangle(ev.c));
                check(ev.d == InvalidID || IsTriangle(ev.d));
                check(vEdges[ev.a].Contains(e) && vEdges[ev.b].Contains(e));
            }
            foreach (int v in VertexIndices())
                foreach (int e in vEdges[v]) check(IsEdge(e) && (edges[4 * e] == v || edges[4 * e + 1] == v));
            return ok;
        }
    }

    /// <summary>
    /// The library's FailMode also has assert-based modes; this stub offers only throwing or
    /// returning false.
    /// </summary>
    internal enum FailMode { Throw, ReturnOnly }

}
