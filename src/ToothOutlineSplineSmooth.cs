using System.Collections.Generic;
using g3;
using UnityEngine;

/// <summary>
/// Smooths a tooth outline before the teeth are cut: a closed Catmull-Rom spline through every
/// KNOT_STEP-th outline vertex, resampled evenly at the outline's vertex count and pulled back
/// onto the mesh surface. The smoothed curve becomes the outline's displayed curve and the cutting
/// path is snapped onto it (ToothOutline.snapOutlineToDisplayedCurve).
/// </summary>
public class ToothOutlineSplineSmooth
{
    private const int KNOT_STEP = 3;
    private DMesh3 treeFor;
    private DMeshAABBTree3 tree;

    public void smoothOutline(ToothOutline outline, DMesh3 mesh)
    {
        if (outline?.outline == null || outline.outline.Count < 4 || mesh == null)
            return;
        int n = outline.outline.Count;
        var knots = new List<Vector3d>();
        for (int i = 0; i < n; i += KNOT_STEP)
            knots.Add(outline.outline[i].position);
        if (knots.Count < 4)
            return;

        int k = knots.Count;
        var samples = new Vector3d[n];
        for (int s = 0; s < n; s++)
        {
            double u = s * k / (double)n;
            int seg = (int)u;
            double t = u - seg;
            samples[s] = catmullRom(knots[(seg - 1 + k) % k], knots[seg % k], knots[(seg + 1) % k], knots[(seg + 2) % k], t);
        }
        samples = ToothOutline.resampleClosedCurveUniform(samples);

        DMeshAABBTree3 spatial = treeOf(outline, mesh);
        var smoothed = new Vector3[n];
        for (int s = 0; s < n; s++)
        {
            int tri = spatial.FindNearestTriangle(samples[s], double.MaxValue);
            if (tri >= 0)
                samples[s] = MeshQueries.TriangleDistance(mesh, tri, samples[s]).TriangleClosest;
            smoothed[s] = (Vector3)samples[s];
        }
        outline.smoothedOutlinePositions = smoothed;
        outline.snapOutlineToDisplayedCurve();
    }

    private DMeshAABBTree3 treeOf(ToothOutline outline, DMesh3 mesh)
    {
        if (outline.mh != null && outline.mh.dMesh == mesh && outline.mh.treeMesh != null)
            return outline.mh.treeMesh;
        if (treeFor != mesh)
        {
            treeFor = mesh;
            tree = new DMeshAABBTree3(mesh, true);
        }
        return tree;
    }

    private static Vector3d catmullRom(Vector3d p0, Vector3d p1, Vector3d p2, Vector3d p3, double t)
    {
        double t2 = t * t, t3 = t2 * t;
        return 0.5 * (2.0 * p1 + (p2 - p0) * t + (2.0 * p0 - 5.0 * p1 + 4.0 * p2 - p3) * t2 + (3.0 * p1 - p0 - 3.0 * p2 + p3) * t3);
    }
}
