using System;
using System.Collections.Generic;
using System.Linq;
using g3;

/// <summary>
/// Export-time preparation of a closed gum for printing, all against the base plane (origin and
/// a normal pointing away from the teeth): re-closing the open rim onto the plane, trimming what
/// lies beyond the plane, hollowing (an inward offset wall, opened towards the plane), honeycomb
/// support walls inside the void, and feet under the base. Every method works on a copy and
/// returns it.
/// </summary>
public static class ClosedGumPrep
{
    public static bool EnableHollow = true;

    private const double FILL_EDGE_MM = 2.0;
    private const int SHELL_GROUP = 1;
    private const double CROWN_CLEARANCE_MM = 1.0;
    private const double FLOOR_BAND_MM = 2.0;
    private const double HEX_CELL_MM = 6.0;
    private const double HEX_WALL_MM = 0.8;
    private const double FOOT_HEIGHT_MM = 8.0;
    private const double FOOT_TAN = 0.2679491924311227; // tan(15°)

    private static Vector3d unit(Vector3d normal, bool isLower)
    {
        return normal.LengthSquared > 1e-12 ? normal.Normalized : (isLower ? -Vector3d.AxisY : Vector3d.AxisY);
    }

    private static EdgeLoop longestLoop(DMesh3 mesh)
    {
        EdgeLoop best = null;
        double bestLen = -1;
        foreach (EdgeLoop loop in new MeshBoundaryLoops(mesh, true).Loops)
        {
            double len = 0;
            for (int i = 0; i < loop.VertexCount; i++)
                len += loop.GetVertex(i).Distance(loop.GetVertex((i + 1) % loop.VertexCount));
            if (len > bestLen)
            {
                bestLen = len;
                best = loop;
            }
        }
        return best;
    }

    private static void fillFlat(DMesh3 mesh, IEnumerable<EdgeLoop> loops, Vector3d origin, Vector3d n)
    {
        foreach (EdgeLoop loop in loops)
        {
            var filler = new PlanarHoleFiller(mesh);
            filler.AddFillLoop(loop);
            filler.SetPlane(origin, n);
            filler.FillTargetEdgeLen = FILL_EDGE_MM;
            filler.Fill();
        }
    }

    /// <summary>
    /// The open outer rim of the gum (its longest boundary loop) is extruded straight onto the
    /// base plane and closed flat there; with smoothRim the new rim is smoothed within the plane
    /// first.
    /// </summary>
    public static DMesh3 RecloseBase(DMesh3 mesh, Vector3d origin, Vector3d normal, bool isLower, bool smoothRim)
    {
        var result = new DMesh3(mesh);
        Vector3d n = unit(normal, isLower);
        EdgeLoop rim = longestLoop(result);
        if (rim == null)
            return result;
        var extrude = new MeshExtrudeLoop(result, rim);
        extrude.PositionF = (pos, vn, i) => pos - n * (pos - origin).Dot(n);
        if (!extrude.Extrude())
            return result;
        if (smoothRim)
            new MeshLoopSmooth(result, extrude.NewLoop).Smooth();
        fillFlat(result, new[] { extrude.NewLoop }, origin, n);
        return result;
    }

    /// <summary>
    /// Removes everything beyond the base plane and closes each cut flat on the plane.
    /// </summary>
    public static DMesh3 TrimBase(DMesh3 mesh, Vector3d origin, Vector3d normal)
    {
        var result = new DMesh3(mesh);
        Vector3d n = unit(normal, true);
        var cut = new MeshPlaneCut(result, origin, n);
        cut.Cut();
        fillFlat(result, cut.CutLoops, origin, n);
        return result;
    }

    /// <summary>
    /// Adds an inner wall: a copy of the surface moved inwards by thickness along the vertex
    /// normals, with reversed faces (group SHELL_GROUP). Open rims of the two surfaces are joined,
    /// so the result is a closed wall around a void.
    /// </summary>
    public static DMesh3 HollowShell(DMesh3 mesh, double thickness, Vector3d origin, Vector3d normal, bool isLower)
    {
        var result = new DMesh3(mesh, true);
        if (!result.HasTriangleGroups)
            result.EnableTriangleGroups(0);
        var normals = new MeshNormals(result);
        normals.Compute();
        var outerVids = result.VertexIndices().ToList();
        var outerTris = result.TriangleIndices().ToList();
        var inner = new Dictionary<int, int>();
        foreach (int vid in outerVids)
            inner[vid] = result.AppendVertex(result.GetVertex(vid) - normals.Normals[vid] * thickness);
        foreach (int tid in outerTris)
        {
            Index3i t = result.GetTriangle(tid);
            result.AppendTriangle(inner[t.a], inner[t.c], inner[t.b], SHELL_GROUP);
        }
        foreach (EdgeLoop loop in new MeshBoundaryLoops(result, true).Loops)
        {
            if (!inner.ContainsKey(loop.Vertices[0]))
                continue;
            int[] o = loop.MeshOrientedVertices();
            for (int i = 0; i < o.Length; i++)
            {
                int a = o[i], b = o[(i + 1) % o.Length];
                result.AppendTriangle(b, a, inner[a], SHELL_GROUP);
                result.AppendTriangle(b, inner[a], inner[b], SHELL_GROUP);
            }
        }
        return result;
    }

    /// <summary>
    /// Opens the shell's void towards the base plane: the inner wall is kept CROWN_CLEARANCE_MM
    /// below the lowest crown (crownMinHeight, measured from the plane inwards), the inner floor
    /// near the plane is removed, everything beyond the plane is cut away and each inner rim is
    /// joined to the outer cut rim by a flat ring, so the void stays open at the base.
    /// </summary>
    public static DMesh3 HollowOpenVoid(DMesh3 mesh, Vector3d origin, Vector3d normal, bool isLower, double crownMinHeight)
    {
        DMesh3 result = hasShell(mesh) ? new DMesh3(mesh, true) : HollowShell(mesh, 1.5, origin, normal, isLower);
        Vector3d n = unit(normal, isLower);
        var innerVids = new HashSet<int>();
        foreach (int tid in result.TriangleIndices())
        {
            if (result.GetTriangleGroup(tid) != SHELL_GROUP)
                continue;
            Index3i t = result.GetTriangle(tid);
            innerVids.Add(t.a); innerVids.Add(t.b); innerVids.Add(t.c);
        }
        double limit = crownMinHeight - CROWN_CLEARANCE_MM;
        if (limit > 0 && limit < double.MaxValue / 2)
        {
            foreach (int vid in innerVids)
            {
                Vector3d p = result.GetVertex(vid);
                double h = -(p - origin).Dot(n);
                if (h > limit)
                    result.SetVertex(vid, p + n * (h - limit));
            }
        }
        // The inner floor (inner faces within the floor band of the plane) is opened and its rim
        // laid onto the plane, so the void reaches the base after the cut.
        var floor = new List<int>();
        foreach (int tid in result.TriangleIndices())
        {
            if (result.GetTriangleGroup(tid) != SHELL_GROUP)
                continue;
            Index3i t = result.GetTriangle(tid);
            if (heightAbove(result, t.a, origin, n) < FLOOR_BAND_MM && heightAbove(result, t.b, origin, n) < FLOOR_BAND_MM
                && heightAbove(result, t.c, origin, n) < FLOOR_BAND_MM)
                floor.Add(tid);
        }
        MeshEditor.RemoveTriangles(result, floor, true);
        var cut = new MeshPlaneCut(result, origin, n);
        cut.Cut();
        var innerLoops = new List<EdgeLoop>();
        var outerLoops = new List<EdgeLoop>(cut.CutLoops);
        foreach (EdgeLoop loop in new MeshBoundaryLoops(result, true).Loops)
        {
            if (!loop.Vertices.Any(v => isInnerVertex(result, v)))
                continue;
            outerLoops.RemoveAll(l => l.Vertices.Intersect(loop.Vertices).Any());
            foreach (int v in loop.Vertices)
            {
                Vector3d p = result.GetVertex(v);
                result.SetVertex(v, p - n * (p - origin).Dot(n));
            }
            innerLoops.Add(loop);
        }
        foreach (EdgeLoop innerLoop in innerLoops)
        {
            Vector3d c = loopCentroid(innerLoop);
            EdgeLoop outer = outerLoops.OrderBy(l => loopCentroid(l).Distance(c)).FirstOrDefault();
            if (outer != null)
            {
                zipperRing(result, outer, innerLoop);
                outerLoops.Remove(outer);
            }
        }
        fillFlat(result, outerLoops, origin, n);
        return result;
    }

    private static double heightAbove(DMesh3 mesh, int vid, Vector3d origin, Vector3d n)
    {
        return -(mesh.GetVertex(vid) - origin).Dot(n);
    }

    private static bool hasShell(DMesh3 mesh)
    {
        if (!mesh.HasTriangleGroups)
            return false;
        foreach (int tid in mesh.TriangleIndices())
            if (mesh.GetTriangleGroup(tid) == SHELL_GROUP)
                return true;
        return false;
    }

    private static bool isInnerVertex(DMesh3 mesh, int vid)
    {
        foreach (int tid in mesh.VtxTrianglesItr(vid))
            if (mesh.GetTriangleGroup(tid) == SHELL_GROUP)
                return true;
        return false;
    }

    private static Vector3d loopCentroid(EdgeLoop loop)
    {
        Vector3d c = Vector3d.Zero;
        for (int i = 0; i < loop.VertexCount; i++)
            c += loop.GetVertex(i);
        return c / Math.Max(1, loop.VertexCount);
    }

    /// <summary>
    /// Joins two boundary loops that bound a ring (an outer and an inner rim) with a strip of
    /// triangles, always advancing on the side with the shorter diagonal. Faces follow the
    /// orientation of the surfaces they close.
    /// </summary>
    private static void zipperRing(DMesh3 mesh, EdgeLoop outerLoop, EdgeLoop innerLoop)
    {
        int[] o = outerLoop.MeshOrientedVertices().Reverse().ToArray();
        int[] inn = innerLoop.MeshOrientedVertices();
        int no = o.Length, ni = inn.Length;
        int start = 0;
        double best = double.MaxValue;
        for (int j = 0; j < ni; j++)
        {
            double d = mesh.GetVertex(o[0]).DistanceSquared(mesh.GetVertex(inn[j]));
            if (d < best) { best = d; start = j; }
        }
        int k = 0, m = 0;
        while (k < no || m < ni)
        {
            int ok = o[k % no], ok1 = o[(k + 1) % no];
            int im = inn[(start + m) % ni], im1 = inn[(start + m + 1) % ni];
            bool advanceOuter;
            if (k >= no) advanceOuter = false;
            else if (m >= ni) advanceOuter = true;
            else advanceOuter = mesh.GetVertex(ok1).DistanceSquared(mesh.GetVertex(im)) <= mesh.GetVertex(ok).DistanceSquared(mesh.GetVertex(im1));
            if (advanceOuter)
            {
                mesh.AppendTriangle(ok, ok1, im);
                k++;
            }
            else
            {
                mesh.AppendTriangle(ok, im1, im);
                m++;
            }
        }
    }

    /// <summary>
    /// Honeycomb support inside the open void: thin walls along a hexagon grid on the base plane,
    /// each reaching from the plane to the inner wall above it (found by ray casting). Walls are
    /// appended as separate closed prisms.
    /// </summary>
    public static DMesh3 AppendHexInfillWalls(DMesh3 mesh, Vector3d origin, Vector3d normal, bool isLower)
    {
        var result = new DMesh3(mesh);
        Vector3d n = unit(normal, isLower);
        Vector3d inward = -n;
        Vector3d u = Vector3d.Cross(n, Math.Abs(n.x) < 0.9 ? Vector3d.AxisX : Vector3d.AxisZ).Normalized;
        Vector3d v = Vector3d.Cross(n, u).Normalized;
        var tree = new DMeshAABBTree3(mesh, true);
        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        foreach (Vector3d p in mesh.Vertices())
        {
            Vector3d d = p - origin;
            minU = Math.Min(minU, d.Dot(u)); maxU = Math.Max(maxU, d.Dot(u));
            minV = Math.Min(minV, d.Dot(v)); maxV = Math.Max(maxV, d.Dot(v));
        }
        double r = HEX_CELL_MM / 2;
        double w = Math.Sqrt(3) * r;
        var edges = new HashSet<(long, long, long, long)>();
        for (double cv = minV; cv <= maxV + r; cv += 1.5 * r)
        {
            int row = (int)Math.Round((cv - minV) / (1.5 * r));
            for (double cu = minU + (row % 2 == 1 ? w / 2 : 0); cu <= maxU + w; cu += w)
            {
                for (int s = 0; s < 6; s++)
                {
                    double a0 = Math.PI / 6 + s * Math.PI / 3, a1 = a0 + Math.PI / 3;
                    Vector2d p0 = new Vector2d(cu + r * Math.Cos(a0), cv + r * Math.Sin(a0));
                    Vector2d p1 = new Vector2d(cu + r * Math.Cos(a1), cv + r * Math.Sin(a1));
                    var key = edgeKey(p0, p1);
                    if (!edges.Add(key))
                        continue;
                    Vector3d q0 = origin + u * p0.x + v * p0.y, q1 = origin + u * p1.x + v * p1.y;
                    double h0 = heightToInnerWall(mesh, tree, q0, inward), h1 = heightToInnerWall(mesh, tree, q1, inward);
                    if (h0 <= 0 || h1 <= 0)
                        continue;
                    appendWall(result, q0, q1, inward, Math.Min(h0, h1), n);
                }
            }
        }
        return result;
    }

    private static (long, long, long, long) edgeKey(Vector2d a, Vector2d b)
    {
        long ax = (long)Math.Round(a.x * 100), ay = (long)Math.Round(a.y * 100), bx = (long)Math.Round(b.x * 100), by = (long)Math.Round(b.y * 100);
        return ax < bx || (ax == bx && ay <= by) ? (ax, ay, bx, by) : (bx, by, ax, ay);
    }

    /// <summary>
    /// Distance from a point on the base plane to the void's inner wall straight inwards; 0 when
    /// the ray does not first meet a reversed (inner) face.
    /// </summary>
    private static double heightToInnerWall(DMesh3 mesh, DMeshAABBTree3 tree, Vector3d p, Vector3d inward)
    {
        var ray = new Ray3d(p + inward * 0.01, inward);
        int tid = tree.FindNearestHitTriangle(ray, double.MaxValue);
        if (tid < 0 || mesh.GetTriNormal(tid).Dot(inward) >= 0)
            return 0;
        var hit = MeshQueries.TriangleIntersection(mesh, tid, ray);
        return hit.Find() ? hit.RayParameter : 0;
    }

    private static void appendWall(DMesh3 mesh, Vector3d a, Vector3d b, Vector3d inward, double height, Vector3d n)
    {
        Vector3d along = (b - a).Normalized;
        Vector3d side = Vector3d.Cross(along, inward).Normalized * (HEX_WALL_MM / 2);
        Vector3d top = inward * height;
        var corners = new[]
        {
            a - side, b - side, b + side, a + side,
            a - side + top, b - side + top, b + side + top, a + side + top
        };
        appendBox(mesh, corners);
    }

    // Corners 0-3 bottom, 4-7 top, both counter-clockwise seen from the top.
    private static void appendBox(DMesh3 mesh, Vector3d[] c)
    {
        int[] id = c.Select(p => mesh.AppendVertex(p)).ToArray();
        int[][] faces =
        {
            new[] { 0, 2, 1 }, new[] { 0, 3, 2 }, new[] { 4, 5, 6 }, new[] { 4, 6, 7 },
            new[] { 0, 1, 5 }, new[] { 0, 5, 4 }, new[] { 1, 2, 6 }, new[] { 1, 6, 5 },
            new[] { 2, 3, 7 }, new[] { 2, 7, 6 }, new[] { 3, 0, 4 }, new[] { 3, 4, 7 }
        };
        bool flip = Vector3d.Cross(c[1] - c[0], c[3] - c[0]).Dot(c[4] - c[0]) > 0;
        foreach (var f in faces)
        {
            if (flip) mesh.AppendTriangle(id[f[0]], id[f[2]], id[f[1]]);
            else mesh.AppendTriangle(id[f[0]], id[f[1]], id[f[2]]);
        }
    }

    /// <summary>
    /// Two feet at the front of the base, one per side of the arch (x ≥ 0 and x &lt; 0), built
    /// from BuildFootProfile like the live preview, so export and preview agree.
    /// </summary>
    public static DMesh3 AppendFeet(DMesh3 mesh, bool isLower, Vector3d origin, Vector3d normal)
    {
        var result = new DMesh3(mesh);
        Vector3d n = unit(normal, isLower);
        double ny = Math.Abs(n.y) < 1e-6 ? (isLower ? -1 : 1) : n.y;
        Func<double, double, double> bvz = (x, z) => origin.y - (n.x * (x - origin.x) + n.z * (z - origin.z)) / ny;
        double gMinZ = double.MaxValue;
        var sMinZ = new[] { double.MaxValue, double.MaxValue };
        foreach (Vector3d p in mesh.Vertices())
        {
            gMinZ = Math.Min(gMinZ, p.z);
            int si = p.x >= 0 ? 0 : 1;
            sMinZ[si] = Math.Min(sMinZ[si], p.z);
        }
        var sXMin = new[] { double.MaxValue, double.MaxValue };
        var sXMax = new[] { double.MinValue, double.MinValue };
        foreach (Vector3d p in mesh.Vertices())
        {
            int si = p.x >= 0 ? 0 : 1;
            if (p.z < sMinZ[si] + 4)
            {
                sXMin[si] = Math.Min(sXMin[si], p.x);
                sXMax[si] = Math.Max(sXMax[si], p.x);
            }
        }
        double footSign = isLower ? 1.0 : -1.0;
        var fn = new Vector3d[11];
        var fx = new Vector3d[11];
        for (int side = 0; side < 2; side++)
        {
            if (sXMax[side] - sXMin[side] < 1)
                continue;
            double cx = (sXMin[side] + sXMax[side]) / 2, half = (sXMax[side] - sXMin[side]) / 2;
            BuildFootProfile(cx, half * 0.8, cx, half * 1.2, sMinZ[side] + 4, gMinZ - 2.5, FOOT_TAN, footSign, FOOT_HEIGHT_MM, bvz, fn, fx);
            appendFootPrism(result, fn, fx, footSign < 0);
        }
        return result;
    }

    private static void appendFootPrism(DMesh3 mesh, Vector3d[] fn, Vector3d[] fx, bool flip)
    {
        int[] a = fn.Select(p => mesh.AppendVertex(p)).ToArray();
        int[] b = fx.Select(p => mesh.AppendVertex(p)).ToArray();
        void tri(int x, int y, int z)
        {
            if (flip) mesh.AppendTriangle(z, y, x);
            else mesh.AppendTriangle(x, y, z);
        }
        for (int k = 0; k < 11; k++)
        {
            int k1 = (k + 1) % 11;
            tri(a[k], b[k], b[k1]);
            tri(a[k], b[k1], a[k1]);
        }
        for (int k = 1; k < 10; k++)
        {
            tri(a[0], a[k], a[k + 1]);
            tri(b[0], b[k + 1], b[k]);
        }
    }

    /// <summary>
    /// The two 11-point cross-sections of a foot. Each is a closed outline in the x/y plane: six
    /// points along the base plane (height bvz(x, z)) across the width, then five points along
    /// the foot's sole, depth (along footSign) below the plane and narrowed by tanA·depth on each
    /// side. fn lies at z = nearZ with the foot's width, fx at z = farZ with the outer width.
    /// </summary>
    public static void BuildFootProfile(double footCx, double footHalf, double outerCx, double outerHalf, double farZ,
        double nearZ, double tanA, double footSign, double depth, Func<double, double, double> bvz, Vector3d[] fn, Vector3d[] fx)
    {
        fillProfile(footCx, footHalf, nearZ, tanA, footSign, depth, bvz, fn);
        fillProfile(outerCx, outerHalf, farZ, tanA, footSign, depth, bvz, fx);
    }

    private static void fillProfile(double cx, double half, double z, double tanA, double sign, double depth, Func<double, double, double> bvz, Vector3d[] ring)
    {
        double soleHalf = Math.Max(half * 0.25, half - tanA * depth);
        for (int k = 0; k <= 5; k++)
        {
            double x = cx - half + 2 * half * k / 5.0;
            ring[k] = new Vector3d(x, bvz(x, z), z);
        }
        for (int k = 6; k <= 10; k++)
        {
            double x = cx + soleHalf - 2 * soleHalf * (k - 6) / 4.0;
            ring[k] = new Vector3d(x, bvz(x, z) - sign * depth, z);
        }
    }
}
