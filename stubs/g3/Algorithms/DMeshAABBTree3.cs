// Stand-in for the geometry library's triangle bounding-volume tree (library not available here).
using System;
using System.Collections.Generic;

namespace g3
{
    // Binary tree of axis-aligned boxes over the triangles of a mesh, split top-down at the midpoint
    // of the longest axis of the triangle centroids. Queries walk it nearest-box first and prune.
    public class DMeshAABBTree3
    {
        public enum BuildStrategy { Default, TopDownMidpoint, BottomUpFromOneRings, TopDownMedian }
        public enum ClusterPolicy { Default, Fastest, FastVolumeMetric, MinimalVolume }

        public struct PointIntersection { public int t0, t1; public Vector3d point; }
        public struct SegmentIntersection { public int t0, t1; public Vector3d point0, point1; }
        public class IntersectionsQueryResult
        {
            public List<PointIntersection> Points = new List<PointIntersection>();
            public List<SegmentIntersection> Segments = new List<SegmentIntersection>();
        }

        const int LeafSize = 8;
        readonly DMesh3 mesh;
        int[] tris;                       // triangle ids, leaves index ranges of this array
        List<Vector3d> bmin = new List<Vector3d>(), bmax = new List<Vector3d>();
        List<int> left = new List<int>(), right = new List<int>(), start = new List<int>(), count = new List<int>();
        bool built;
        int builtTimestamp;

        public DMeshAABBTree3(DMesh3 m, bool autoBuild = false) { mesh = m; if (autoBuild) Build(); }
        public DMesh3 Mesh { get { return mesh; } }

        /// <summary>
        /// Both arguments are ignored here: every build splits the triangle centroids at the
        /// midpoint of their longest axis, with leaves of up to eight triangles, whereas
        /// geometry3Sharp builds the tree by the chosen BuildStrategy and ClusterPolicy.
        /// </summary>
        public void Build(BuildStrategy strategy = BuildStrategy.Default, ClusterPolicy policy = ClusterPolicy.Default)
        {
            var ids = new List<int>(mesh.TriangleIndices());
            tris = ids.ToArray();
            int nt = mesh.MaxTriangleID;
            var cent = new Vector3d[nt]; var tlo = new Vector3d[nt]; var thi = new Vector3d[nt];
            Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero;
            foreach (int t in tris)
            {
                mesh.GetTriVertices(t, ref a, ref b, ref c);
                tlo[t] = Vector3d.Min(a, Vector3d.Min(b, c)); thi[t] = Vector3d.Max(a, Vector3d.Max(b, c));
                cent[t] = (a + b + c) / 3.0;
            }
            bmin.Clear(); bmax.Clear(); left.Clear(); right.Clear(); start.Clear(); count.Clear();
            if (tris.Length > 0) BuildNode(0, tris.Length, cent, tlo, thi);
            built = true;
            builtTimestamp = mesh.ShapeTimestamp;
        }

        void EnsureBuilt() { if (!built) Build(); }
        // False before the first Build and after the mesh's shape or topology changed since.
        public bool IsValid { get { return built && builtTimestamp == mesh.ShapeTimestamp; } }

        int BuildNode(int s, int n, Vector3d[] cent, Vector3d[] tlo, Vector3d[] thi)
        {
            int id = bmin.Count;
            bmin.Add(Vector3d.Zero); bmax.Add(Vector3d.Zero); left.Add(-1); right.Add(-1); start.Add(s); count.Add(n);
            Vector3d lo = Vector3d.MaxValue, hi = Vector3d.MinValue, clo = Vector3d.MaxValue, chi = Vector3d.MinValue;
            for (int i = s; i < s + n; i++)
            {
                int t = tris[i];
                lo = Vector3d.Min(lo, tlo[t]); hi = Vector3d.Max(hi, thi[t]);
                clo = Vector3d.Min(clo, cent[t]); chi = Vector3d.Max(chi, cent[t]);
            }
            bmin[id] = lo; bmax[id] = hi;
            if (n <= LeafSize) return id;
            Vector3d ext = chi - clo;
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : (ext.y >= ext.z ? 1 : 2);
            double mid = 0.5 * (clo[axis] + chi[axis]);
            int ia = s, ib = s + n - 1;
            while (ia <= ib)
            {
                if (cent[tris[ia]][axis] < mid) ia++;
                else { int tmp = tris[ia]; tris[ia] = tris[ib]; tris[ib] = tmp; ib--; }
            }
            int nl = ia - s;
            if (nl == 0 || nl == n) nl = n / 2;   // all centroids equal on this axis: split the range in half
            int l = BuildNode(s, nl, cent, tlo, thi);
            int r = BuildNode(s + nl, n - nl, cent, tlo, thi);
            left[id] = l; right[id] = r;
            return id;
        }

        double BoxDistSqr(int node, Vector3d p)
        {
            double d = 0;
            for (int k = 0; k < 3; k++)
            {
                double lo = bmin[node][k], hi = bmax[node][k], v = p[k];
                if (v < lo) d += (lo - v) * (lo - v); else if (v > hi) d += (v - hi) * (v - hi);
            }
            return d;
        }

        public int FindNearestTriangle(Vector3d p, double fMaxDist = double.MaxValue)
        {
            // Queries here build the tree only if it was never built, and run on a stale tree
            // after the mesh changes, skipping removed triangles, whereas geometry3Sharp throws
            // when the mesh's ShapeTimestamp has changed since the build.
            EnsureBuilt();
            if (tris.Length == 0) return DMesh3.InvalidID;
            double best = fMaxDist < Math.Sqrt(double.MaxValue) ? fMaxDist * fMaxDist : double.MaxValue;
            int bestT = DMesh3.InvalidID;
            NearestTri(0, p, ref best, ref bestT);
            return bestT;
        }

        void NearestTri(int node, Vector3d p, ref double best, ref int bestT)
        {
            if (left[node] < 0)
            {
                Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero, bary;
                for (int i = start[node]; i < start[node] + count[node]; i++)
                {
                    if (!mesh.IsTriangle(tris[i])) continue;   // removed since Build
                    mesh.GetTriVertices(tris[i], ref a, ref b, ref c);
                    double d = p.DistanceSquared(DistPoint3Triangle3.ClosestOnTriangle(p, a, b, c, out bary));
                    if (d < best) { best = d; bestT = tris[i]; }
                }
                return;
            }
            int l = left[node], r = right[node];
            double dl = BoxDistSqr(l, p), dr = BoxDistSqr(r, p);
            if (dr < dl) { int t = l; l = r; r = t; double td = dl; dl = dr; dr = td; }
            if (dl < best) NearestTri(l, p, ref best, ref bestT);
            if (dr < best) NearestTri(r, p, ref best, ref bestT);
        }

        public int FindNearestVertex(Vector3d p, double fMaxDist = double.MaxValue)
        {
            EnsureBuilt();
            if (tris.Length == 0) return DMesh3.InvalidID;
            double best = fMaxDist < Math.Sqrt(double.MaxValue) ? fMaxDist * fMaxDist : double.MaxValue;
            int bestV = DMesh3.InvalidID;
            NearestVtx(0, p, ref best, ref bestV);
            return bestV;
        }

        void NearestVtx(int node, Vector3d p, ref double best, ref int bestV)
        {
            if (left[node] < 0)
            {
                for (int i = start[node]; i < start[node] + count[node]; i++)
                {
                    if (!mesh.IsTriangle(tris[i])) continue;   // removed since Build
                    Index3i tv = mesh.GetTriangle(tris[i]);
                    for (int j = 0; j < 3; j++)
                    {
                        double d = p.DistanceSquared(mesh.GetVertex(tv[j]));
                        if (d < best) { best = d; bestV = tv[j]; }
                    }
                }
                return;
            }
            int l = left[node], r = right[node];
            double dl = BoxDistSqr(l, p), dr = BoxDistSqr(r, p);
            if (dr < dl) { int t = l; l = r; r = t; double td = dl; dl = dr; dr = td; }
            if (dl < best) NearestVtx(l, p, ref best, ref bestV);
            if (dr < best) NearestVtx(r, p, ref best, ref bestV);
        }

        // Entry parameter of the ray into the node's box, or +inf when it misses.
        double RayBox(int node, Vector3d o, Vector3d d)
        {
            double t0 = 0, t1 = double.MaxValue;
            for (int k = 0; k < 3; k++)
            {
                double lo = bmin[node][k], hi = bmax[node][k];
                if (Math.Abs(d[k]) < 1e-300) { if (o[k] < lo || o[k] > hi) return double.PositiveInfinity; continue; }
                double ta = (lo - o[k]) / d[k], tb = (hi - o[k]) / d[k];
                if (ta > tb) { double t = ta; ta = tb; tb = t; }
                if (ta > t0) t0 = ta;
                if (tb < t1) t1 = tb;
                if (t0 > t1 * (1 + 1e-12) + 1e-12) return double.PositiveInfinity;
            }
            return t0;
        }

        public int FindNearestHitTriangle(Ray3f ray, double fMaxDist = double.MaxValue)
        {
            return FindNearestHitTriangle(new Ray3d(new Vector3d(ray.Origin), new Vector3d(ray.Direction)), fMaxDist);
        }

        public int FindNearestHitTriangle(Ray3d ray, double fMaxDist = double.MaxValue)
        {
            EnsureBuilt();
            if (tris.Length == 0) return DMesh3.InvalidID;
            double best = fMaxDist; int bestT = DMesh3.InvalidID;
            Vector3d dir = ray.Direction.Normalized;
            RayHit(0, ray.Origin, dir, ref best, ref bestT);
            return bestT;
        }

        void RayHit(int node, Vector3d o, Vector3d d, ref double best, ref int bestT)
        {
            if (left[node] < 0)
            {
                Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero, bary;
                for (int i = start[node]; i < start[node] + count[node]; i++)
                {
                    if (!mesh.IsTriangle(tris[i])) continue;   // removed since Build
                    mesh.GetTriVertices(tris[i], ref a, ref b, ref c);
                    double t;
                    if (IntrRay3Triangle3.RayTriangle(o, d, a, b, c, out t, out bary) && t < best) { best = t; bestT = tris[i]; }
                }
                return;
            }
            int l = left[node], r = right[node];
            double tl = RayBox(l, o, d), tr = RayBox(r, o, d);
            if (tr < tl) { int tmp = l; l = r; r = tmp; double td = tl; tl = tr; tr = td; }
            if (tl <= best) RayHit(l, o, d, ref best, ref bestT);
            if (tr <= best) RayHit(r, o, d, ref best, ref bestT);
        }

        void AllHits(int node, Vector3d o, Vector3d d, List<double> hits)
        {
            if (double.IsPositiveInfinity(RayBox(node, o, d))) return;
            if (left[node] < 0)
            {
                Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero, bary;
                for (int i = start[node]; i < start[node] + count[node]; i++)
                {
                    if (!mesh.IsTriangle(tris[i])) continue;   // removed since Build
                    mesh.GetTriVertices(tris[i], ref a, ref b, ref c);
                    double t;
                    if (IntrRay3Triangle3.RayTriangle(o, d, a, b, c, out t, out bary)) hits.Add(t);
                }
                return;
            }
            AllHits(left[node], o, d, hits); AllHits(right[node], o, d, hits);
        }

        // Inside test by crossing parity along three skewed rays, majority vote (needs a closed mesh).
        public bool IsInside(Vector3d p)
        {
            EnsureBuilt();
            if (tris.Length == 0) return false;
            Vector3d[] dirs = { new Vector3d(0.5773, 0.5774, 0.5775).Normalized, new Vector3d(-0.3124, 0.8127, -0.4916).Normalized, new Vector3d(0.1357, -0.7283, 0.6717).Normalized };
            int votes = 0;
            var hits = new List<double>();
            foreach (var d in dirs)
            {
                hits.Clear();
                AllHits(0, p, d, hits);
                hits.Sort();
                int n = 0; double last = double.NegativeInfinity;
                foreach (double t in hits) { if (t - last > 1e-9) n++; last = t; }   // a hit on a shared edge counts once
                if ((n & 1) == 1) votes++;
            }
            return votes >= 2;
        }

        // All triangle-triangle intersection segments between this tree's mesh and the other tree's
        // mesh, the other mesh's vertices first mapped by TransformF (into this mesh's frame).
        public IntersectionsQueryResult FindAllIntersections(DMeshAABBTree3 other, Func<Vector3d, Vector3d> TransformF = null)
        {
            EnsureBuilt(); other.EnsureBuilt();
            var result = new IntersectionsQueryResult();
            if (tris.Length == 0 || other.tris.Length == 0) return result;
            var xf = new Dictionary<int, Vector3d>();
            Func<int, Vector3d> ov = vid =>
            {
                Vector3d v;
                if (!xf.TryGetValue(vid, out v)) { v = other.mesh.GetVertex(vid); if (TransformF != null) v = TransformF(v); xf[vid] = v; }
                return v;
            };
            var obmin = new Vector3d[other.bmin.Count]; var obmax = new Vector3d[other.bmin.Count];
            for (int i = 0; i < obmin.Length; i++)
            {
                Vector3d lo = Vector3d.MaxValue, hi = Vector3d.MinValue;
                for (int c = 0; c < 8; c++)
                {
                    var corner = new Vector3d((c & 1) == 0 ? other.bmin[i].x : other.bmax[i].x, (c & 2) == 0 ? other.bmin[i].y : other.bmax[i].y, (c & 4) == 0 ? other.bmin[i].z : other.bmax[i].z);
                    if (TransformF != null) corner = TransformF(corner);
                    lo = Vector3d.Min(lo, corner); hi = Vector3d.Max(hi, corner);
                }
                obmin[i] = lo; obmax[i] = hi;
            }
            var stack = new Stack<Index2i>();
            stack.Push(new Index2i(0, 0));
            Vector3d[] A = new Vector3d[3], B = new Vector3d[3];
            while (stack.Count > 0)
            {
                var pr = stack.Pop();
                int na = pr.a, nb = pr.b;
                if (!Overlap(bmin[na], bmax[na], obmin[nb], obmax[nb])) continue;
                bool la = left[na] < 0, lb = other.left[nb] < 0;
                if (la && lb)
                {
                    for (int i = start[na]; i < start[na] + count[na]; i++)
                    {
                        if (!mesh.IsTriangle(tris[i])) continue;
                        Index3i ta = mesh.GetTriangle(tris[i]);
                        for (int k = 0; k < 3; k++) A[k] = mesh.GetVertex(ta[k]);
                        for (int j = other.start[nb]; j < other.start[nb] + other.count[nb]; j++)
                        {
                            if (!other.mesh.IsTriangle(other.tris[j])) continue;
                            Index3i tb = other.mesh.GetTriangle(other.tris[j]);
                            for (int k = 0; k < 3; k++) B[k] = ov(tb[k]);
                            Vector3d p0, p1;
                            if (TriTriSegment(A, B, out p0, out p1))
                            {
                                if (p0.DistanceSquared(p1) < 1e-20)
                                    result.Points.Add(new PointIntersection { t0 = tris[i], t1 = other.tris[j], point = p0 });
                                else
                                    result.Segments.Add(new SegmentIntersection { t0 = tris[i], t1 = other.tris[j], point0 = p0, point1 = p1 });
                            }
                        }
                    }
                }
                else if (lb || (!la && Volume(bmin[na], bmax[na]) >= Volume(obmin[nb], obmax[nb])))
                {
                    stack.Push(new Index2i(left[na], nb)); stack.Push(new Index2i(right[na], nb));
                }
                else
                {
                    stack.Push(new Index2i(na, other.left[nb])); stack.Push(new Index2i(na, other.right[nb]));
                }
            }
            return result;
        }

        static double Volume(Vector3d lo, Vector3d hi) { Vector3d e = hi - lo; return e.x * e.y * e.z; }
        static bool Overlap(Vector3d amin, Vector3d amax, Vector3d bmin, Vector3d bmax)
        {
            return amin.x <= bmax.x && bmin.x <= amax.x && amin.y <= bmax.y && bmin.y <= amax.y && amin.z <= bmax.z && bmin.z <= amax.z;
        }

        // Segment where triangle A's crossing of B's plane overlaps B's crossing of A's plane.
        // Coplanar pairs report nothing.
        public static bool TriTriSegment(Vector3d[] A, Vector3d[] B, out Vector3d p0, out Vector3d p1)
        {
            p0 = p1 = Vector3d.Zero;
            Vector3d na = (A[1] - A[0]).Cross(A[2] - A[0]), nb = (B[1] - B[0]).Cross(B[2] - B[0]);
            if (na.LengthSquared < 1e-30 || nb.LengthSquared < 1e-30) return false;
            Vector3d sa0, sa1, sb0, sb1;
            if (!PlaneCrossing(A, nb, B[0], out sa0, out sa1)) return false;
            if (!PlaneCrossing(B, na, A[0], out sb0, out sb1)) return false;
            Vector3d dir = na.Cross(nb);
            if (dir.LengthSquared < 1e-30 * na.LengthSquared * nb.LengthSquared) return false;
            double a0 = dir.Dot(sa0), a1 = dir.Dot(sa1), b0 = dir.Dot(sb0), b1 = dir.Dot(sb1);
            if (a0 > a1) { double t = a0; a0 = a1; a1 = t; Vector3d tv = sa0; sa0 = sa1; sa1 = tv; }
            if (b0 > b1) { double t = b0; b0 = b1; b1 = t; Vector3d tv = sb0; sb0 = sb1; sb1 = tv; }
            if (a1 < b0 || b1 < a0) return false;
            p0 = a0 >= b0 ? sa0 : sb0;
            p1 = a1 <= b1 ? sa1 : sb1;
            return true;
        }

        static bool PlaneCrossing(Vector3d[] T, Vector3d n, Vector3d o, out Vector3d s0, out Vector3d s1)
        {
            s0 = s1 = Vector3d.Zero;
            double scale = 1e-12 * n.Length;
            double[] d = new double[3];
            for (int i = 0; i < 3; i++) { d[i] = n.Dot(T[i] - o); if (Math.Abs(d[i]) < scale * 1e-3) d[i] = 0; }
            if ((d[0] > 0 && d[1] > 0 && d[2] > 0) || (d[0] < 0 && d[1] < 0 && d[2] < 0)) return false;
            if (d[0] == 0 && d[1] == 0 && d[2] == 0) return false;
            var pts = new List<Vector3d>(3);
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if (d[i] == 0) pts.Add(T[i]);
                if ((d[i] < 0 && d[j] > 0) || (d[i] > 0 && d[j] < 0))
                    pts.Add(T[i] + (T[j] - T[i]) * (d[i] / (d[i] - d[j])));
            }
            if (pts.Count == 0) return false;
            s0 = pts[0]; s1 = pts[pts.Count - 1];
            return true;
        }
    }
}
