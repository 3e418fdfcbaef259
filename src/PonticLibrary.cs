/*
 * Loads pontic meshes from Resources by FDI tooth number and derives sizes from their bounds.
 * getMesh first tries a prefab's child MeshFilter, then a bare Mesh asset, and caches the result
 * even when it is null, so each number is loaded at most once. The width and height queries build
 * on getMesh and fall back to fixed defaults when no mesh exists. guessFdiByWidth compares widths
 * across one quadrant, and missingFdiBetween lists the listed numbers lying strictly between two
 * teeth.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Knihovna ponticů — mesh z Resources podle FDI.
/// </summary>
public static class PonticLibrary
{
    private const string RESOURCE_DIR = "Pontics/";

    private static readonly Dictionary<int, Mesh> meshCache = new Dictionary<int, Mesh>();
    /// <summary>
    /// Stores widths after the fallback is applied, so a tooth with no mesh is cached as 8.
    /// </summary>
    private static readonly Dictionary<int, float> mdCache = new Dictionary<int, float>();

    /// <summary>FDI, pro které knihovna hledá mesh.
    /// Horní čelist: 11–17, 21–27. Dolní: 31–37, 41–47.</summary>
    public static readonly int[] AllFdi = new int[]
    {
        11,12,13,14,15,16,17,
        21,22,23,24,25,26,27,
        31,32,33,34,35,36,37,
        41,42,43,44,45,46,47
    };

    public static bool has(int fdi)
    {
        int idx = System.Array.IndexOf(AllFdi, fdi);
        return idx >= 0;
    }

    public static Mesh getMesh(int fdi)
    {
        if (meshCache.TryGetValue(fdi, out Mesh cached)) return cached;
        // Unlisted numbers return null without being written to the cache.
        if (!has(fdi)) return null;

        Mesh result = null;
        var go = Resources.Load<GameObject>(RESOURCE_DIR + fdi);
        if (go != null)
        {
            var mf = go.GetComponentInChildren<MeshFilter>();
            if (mf != null) result = mf.sharedMesh;
        }
        if (result == null) result = Resources.Load<Mesh>(RESOURCE_DIR + fdi);
        if (result == null)
        {
            Debug.LogWarning($"[pontic] Mesh {fdi} se nepodařilo načíst z Resources/{RESOURCE_DIR}.");
        }
        meshCache[fdi] = result;
        return result;
    }

    public static float getNominalMesiodistalMm(int fdi)
    {
        if (mdCache.TryGetValue(fdi, out float cached)) return cached;
        float mm = 0;
        var mesh = getMesh(fdi);
        if (mesh != null) mm = mesh.bounds.size.x;
        // A width at or below 0.01, from a missing mesh or flat bounds, becomes 8.
        if (mm <= 0.01f) mm = 8f;
        mdCache[fdi] = mm;
        return mm;
    }

    public static float getHeightMm(int fdi)
    {
        var mesh = getMesh(fdi);
        // Uses the top of the bounds measured from the mesh origin, not the bounds height; returns
        // 12 when there is no mesh.
        return mesh != null ? mesh.bounds.max.y : 12f;
    }

    public static int guessFdiByWidth(float gapMm, bool upperJaw, bool leftSide)
    {
        // Upper left is quadrant 2, upper right 1, lower left 3, lower right 4.
        int quadrant = upperJaw ? (leftSide ? 2 : 1) : (leftSide ? 3 : 4);
        int best = quadrant * 10 + 1;
        float bestDelta = float.MaxValue;
        for (int t = 1; t <= 7; t++)
        {
            int fdi = quadrant * 10 + t;
            float d = Mathf.Abs(getNominalMesiodistalMm(fdi) - gapMm);
            // Strict less-than keeps the first of equal deltas, so ties go to the tooth nearer the
            // midline, for example 11 before 12.
            if (d < bestDelta)
            {
                bestDelta = d;
                best = fdi;
            }
        }
        return best;
    }

    /// <summary>
    /// FDI chybějících zubů mezi fdiA a fdiB (exkluzivně) ve stejném kvadrantu,
    /// vzestupně. Pro různé nebo neplatné kvadranty vrací prázdné pole.
    /// </summary>
    public static int[] missingFdiBetween(int fdiA, int fdiB)
    {
        int qa = fdiA / 10, qb = fdiB / 10;
        if (qa != qb || qa < 1 || qa > 4) return new int[0];
        // Argument order doesn't matter: 17 and 13 give 3 and 7, which yields 14, 15 and 16.
        // Adjacent teeth yield an empty array.
        int ta = Mathf.Min(fdiA % 10, fdiB % 10);
        int tb = Mathf.Max(fdiA % 10, fdiB % 10);
        var result = new List<int>();
        for (int t = ta + 1; t < tb; t++)
        {
            int fdi = qa * 10 + t;
            if (has(fdi)) result.Add(fdi);
        }
        return result.ToArray();
    }
}
