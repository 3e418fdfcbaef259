using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using g3;

/// <summary>
/// Measures the gap or overlap between two neighbouring teeth by sampling A's surface and taking
/// signed distances to B's mesh.
/// </summary>
public static class InterproximalClearanceEngine
{
    public struct ClearanceResult
    {
        public float   minClearance;         // min SDF: negative = overlap, positive = gap (raw, no safe floor)
        public float   p05Clearance;         // 5th percentile of SDF samples (raw)
        public float   meanClearance;        // area-weighted mean SDF (raw)
        public float   penetrationVolume;    // overlap proxy from negative SDF samples
        public Vector3d contactCenter;       // average surface point within contact-zone band
        public bool    hasData;
    }

    const double FACING_THRESHOLD  = 0.05;  // excludes near-parallel faces
    /// <summary>
    /// The lowest quarter of A's height in world Y is ignored; for example Y from 0 to 8 skips
    /// faces with centroid below 2.
    /// </summary>
    const float  CERVICAL_EXCLUSION = 0.25f;
    const int    MAX_SAMPLES        = 400;
    const float  CONTACT_ZONE_RANGE = 2.0f; // samples within this band counted as contact-zone

    /// <summary>
    /// Computes signed clearance from meshA's surface to meshB using SDF (signed distance to closest
    /// point on B's surface).
    /// </summary>
    public static ClearanceResult compute(
        DMesh3 meshA, DMesh3 meshB, DMeshAABBTree3 treeB,
        Vector3d posA, Quaterniond rotA,
        Vector3d posB, Quaterniond rotB)
    {
        var result = default(ClearanceResult);

        // Separation direction: from A toward B
        Vector3d sepDir = (posB - posA).Normalized;

        // Cervical exclusion: skip low A faces
        double minY_A = double.MaxValue, maxY_A = double.MinValue;
        foreach (int vi in meshA.VertexIndices())
        {
            double y = (rotA * meshA.GetVertex(vi) + posA).y;
            if (y < minY_A) minY_A = y;
            if (y > maxY_A) maxY_A = y;
        }
        double cervicalY = minY_A + (maxY_A - minY_A) * CERVICAL_EXCLUSION;

        // Takes every stride-th triangle to stay near MAX_SAMPLES; 2000 triangles gives stride 5
        // and about 400 samples, and fewer than 400 triangles uses all of them.
        int stride = Math.Max(1, meshA.TriangleCount / MAX_SAMPLES);

        // Collect signed clearance samples and contact-zone surface points
        var samples = new List<(float sdf, double area)>(MAX_SAMPLES);
        var contactPoints = new List<Vector3d>(MAX_SAMPLES / 3);

        var rotBInv = rotB.Inverse();
        int triIdx = 0;

        foreach (int tA in meshA.TriangleIndices())
        {
            if ((triIdx++) % stride != 0) continue;

            Index3i tri = meshA.GetTriangle(tA);
            Vector3d v0 = meshA.GetVertex(tri.a);
            Vector3d v1 = meshA.GetVertex(tri.b);
            Vector3d v2 = meshA.GetVertex(tri.c);

            Vector3d centW = rotA * ((v0 + v1 + v2) / 3.0) + posA;

            // The normal is rounded through single precision before the facing test.
            Vector3d nrmW = (Vector3d)(Vector3f)(rotA * meshA.GetTriNormal(tA));

            // Cervical exclusion — skip bottom faces
            if (centW.y < cervicalY) continue;

            // Hemisphere filter — only A faces pointing toward B
            if (Vector3d.Dot(nrmW, sepDir) < FACING_THRESHOLD) continue;

            // Triangle area
            double area = 0.5 * Vector3d.Cross(
                rotA * v1 + posA - (rotA * v0 + posA),
                rotA * v2 + posA - (rotA * v0 + posA)).Length;

            // Transform sample point into B's local space, find nearest B triangle
            Vector3d pLocalB = rotBInv * (centW - posB);

            int tB = treeB.FindNearestTriangle(pLocalB, double.MaxValue);
            if (tB == IndexConstants.InvalidID) continue;

            // Compute unsigned distance and closest point on the found triangle
            Index3i tb = meshB.GetTriangle(tB);
            Triangle3d triObj = new Triangle3d(
                meshB.GetVertex(tb.a),
                meshB.GetVertex(tb.b),
                meshB.GetVertex(tb.c));
            DistPoint3Triangle3 dist = new DistPoint3Triangle3(pLocalB, triObj);
            dist.Compute();
            Vector3d closestOnB = dist.TriangleClosest;

            // Sign: dot of (p - closestOnB) with B face normal — negative when p is inside B
            Vector3d nrmB = (Vector3d)(Vector3f)meshB.GetTriNormal(tB);
            // The sign comes from the one nearest face's normal, so near edges or thin parts of B
            // the sign can flip between neighbouring samples.
            float signedDist = (float)Vector3d.Dot(pLocalB - closestOnB, nrmB);

            samples.Add((signedDist, area));

            // Track surface points in contact zone (within CONTACT_ZONE_RANGE of B surface)
            if (Math.Abs(signedDist) < CONTACT_ZONE_RANGE)
                contactPoints.Add(centW);
        }

        // With no usable samples minClearance is float.MaxValue and hasData is false; callers must
        // check hasData before using the other fields.
        if (samples.Count == 0)
        {
            result.hasData = false;
            result.minClearance = float.MaxValue;
            return result;
        }

        // Sort ascending — most negative (deepest overlap) first
        samples.Sort((a, b) => a.sdf.CompareTo(b.sdf));

        result.hasData = true;
        result.minClearance = samples[0].sdf;
        // The index is floored, so with 30 samples it is 1, and with fewer than 20 samples this
        // equals minClearance.
        result.p05Clearance = samples[Math.Max(0, (int)(samples.Count * 0.05f))].sdf;

        double totalArea = 0, weightedSum = 0, penetrationArea = 0;
        foreach (var s in samples)
        {
            totalArea += s.area;
            weightedSum += s.sdf * s.area;
            // Only negative samples add, each weighted by depth times area, so the result grows
            // with both how deep and how wide the overlap is.
            if (s.sdf < 0) penetrationArea += -s.sdf * s.area;
        }

        result.meanClearance       = totalArea > 0 ? (float)(weightedSum / totalArea) : 0f;
        result.penetrationVolume   = (float)penetrationArea;  // overlap depth × area

        // Contact center: geometric center of surface points within CONTACT_ZONE_RANGE
        Vector3d contactCenterAccum = Vector3d.Zero;
        if (contactPoints.Count > 0)
        {
            foreach (var cp in contactPoints) contactCenterAccum += cp;
            result.contactCenter = contactCenterAccum / contactPoints.Count;
        }
        else
        {
            // With no samples inside the contact band the centre falls back to the midpoint
            // between the two tooth positions.
            result.contactCenter = (posA + posB) * 0.5;
        }

        return result;
    }
}
