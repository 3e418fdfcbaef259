using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Smooth per-tooth radial height profile h(angle) around the fit ring. Measured from the clear
/// contact point cloud: per angle-bin, the mean axial height and radial distance of the CLEAR points.
/// Filled with circular interpolation and a light smooth, so unscanned sectors get a sane
/// curve-derived height instead of a flat line. Used as a ground (floor) reference by the nesting
/// engine so tooth heights follow the tooth shape.
/// </summary>
public class ToothCurveProfile
{
    public Vector3 centroid;
    public Vector3 axis;          // unit
    public Vector3 u, w;          // in-plane basis
    private float[] hBin;         // axial height at each angle bin
    private float[] rBin;         // radial distance at each angle bin
    private int N;

    public void Project(Vector3 p, out float ph, out float hh)
    {
        Vector3 d = p - centroid;
        hh = Vector3.Dot(d, axis);
        ph = Mathf.Atan2(Vector3.Dot(d, w), Vector3.Dot(d, u));  // [-pi, pi]
    }

    /// <summary>Interpolated fit radius + height at an angle [-pi, pi] (circular interpolation).</summary>
    public void SampleRH(float angle, out float r, out float h)
    {
        r = h = 0f;
        if (hBin == null || N == 0) return;
        while (angle >= Mathf.PI) angle -= Mathf.PI * 2f;
        while (angle < -Mathf.PI) angle += Mathf.PI * 2f;
        // Shifts by half a bin so bin centers map to whole indices: with N = 48, an angle at the
        // center of bin 0 gives f = 0 and t = 0.
        float f = (angle + Mathf.PI) / (Mathf.PI * 2f) * N - 0.5f;
        int i0 = Mathf.FloorToInt(f);
        float t = f - i0;
        // Wraps both neighbours around the ring, so an angle just below -pi + half a bin blends
        // bin 47 with bin 0 instead of indexing -1.
        int a = ((i0 % N) + N) % N, b = (a + 1) % N;
        h = Mathf.Lerp(hBin[a], hBin[b], t);
        r = Mathf.Lerp(rBin[a], rBin[b], t);
    }

    /// <summary>Backwards-compatible height-only accessor.</summary>
    public float SampleHeight(float angle)
    {
        SampleRH(angle, out _, out float h);
        return h;
    }

    public static ToothCurveProfile Build(Vector3 centroid, Vector3 axis, List<Vector3> clearPts)
    {
        // Fewer than four points yields no profile, and callers get null rather than an empty one.
        if (clearPts == null || clearPts.Count < 4) return null;
        axis = axis.normalized;
        Vector3 u = Vector3.Cross(axis, Vector3.forward);
        // Falls back when the axis is parallel to forward, where the first cross product is near
        // zero and cannot be normalized.
        if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(axis, Vector3.right);
        u = u.normalized;
        Vector3 w = Vector3.Cross(axis, u).normalized;

        int N = 48;
        // Average the height AND radius of the clear points in each angle window, then smooth a
        // couple of times. Average (not percentile) decouples it from thin spike/ripple noise
        // while still keeping the tooth's actual footprint (no out-of-node walls); the clearance
        // margin is added later by the packing engine.
        float[] sumH = new float[N];
        float[] sumR = new float[N];
        int[] cnt = new int[N];
        foreach (var p in clearPts)
        {
            Vector3 d = p - centroid;
            float h = Vector3.Dot(d, axis);
            float rad = (d - h * axis).magnitude;  // radial distance = effective fit radius
            float ph = Mathf.Atan2(Vector3.Dot(d, w), Vector3.Dot(d, u));
            // The clamp covers Atan2 returning exactly pi, which would otherwise give index N.
            int i = Mathf.Clamp(Mathf.FloorToInt((ph + Mathf.PI) / (Mathf.PI * 2f) * N), 0, N - 1);
            sumH[i] += h; sumR[i] += rad; cnt[i]++;
        }
        bool any = false;
        for (int i = 0; i < N; i++) if (cnt[i] > 0) any = true;
        if (!any) return null;

        float[] hBin = BuildBins(sumH, cnt, N);
        float[] rBin = BuildBins(sumR, cnt, N);

        return new ToothCurveProfile { centroid = centroid, axis = axis, u = u, w = w, hBin = hBin, rBin = rBin, N = N };
    }

    /// <summary>Average per bin → fill empty bins circularly → smooth twice.</summary>
    private static float[] BuildBins(float[] sum, int[] cnt, int N)
    {
        float[] bin = new float[N];
        for (int i = 0; i < N; i++) if (cnt[i] > 0) bin[i] = sum[i] / cnt[i];
        for (int i = 0; i < N; i++)
        {
            if (cnt[i] <= 0)
            {
                // Walks outward to the nearest filled bin on each side; Build guarantees at least
                // one filled bin, so both walks stop.
                int left = 0; while (cnt[((i - left) % N + N) % N] <= 0 && left < N) left++;
                int right = 0; while (cnt[(i + right) % N] <= 0 && right < N) right++;
                int ia = ((i - left) % N + N) % N, ib = (i + right) % N;
                // Weights by distance: an empty bin 1 step from the left and 3 from the right
                // takes 75% of the left value.
                float t = (left + right) > 0 ? (float)left / (left + right) : 0;
                bin[i] = Mathf.Lerp(bin[ia], bin[ib], t);
            }
        }
        float[] tmp = new float[N];
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < N; i++)
                tmp[i] = 0.25f * bin[((i - 1) % N + N) % N] + 0.5f * bin[i] + 0.25f * bin[(i + 1) % N];
            // Copying back after each pass keeps every tap reading the previous pass, never a
            // half-updated array.
            System.Array.Copy(tmp, bin, N);
        }
        return bin;
    }
}
