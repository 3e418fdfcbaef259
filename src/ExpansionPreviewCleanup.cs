using System.Collections.Generic;
using g3;
using UnityEngine;

/// <summary>
/// Export Expansion - tidies the preview highlight mask (a set of selected triangles).
///
/// What this does on a copy of the mask:
///   1) keeps ONE connected component (the one with the most triangles);
///   2) FILLS enclosed holes (background regions with no path to the mesh boundary),
///      capped at a fraction of the selected triangle count;
///   3) a one-layer closing (adds unselected triangles with >= 2 selected neighbours),
///      followed by an opening (drops selected triangles with <= 1 selected neighbour).
/// </summary>
public static class ExpansionPreviewCleanup
{
    private const double MAX_HOLE_RATIO = 0.25;
    private const int DILATE_MIN_NEIGHBOURS = 2;

    /// <summary>Returns a cleaned copy (or `selected` itself when the master switch is off,
    /// or when cleaning would have nothing left to work with).</summary>
    public static SortedSet<int> Clean(DMesh3 mesh, SortedSet<int> selected)
    {
        if (!TeldezoFeatureFlags.ExpansionPreviewCleanup) return selected;
        // Null or empty input is returned as is, not copied.
        if (mesh == null || selected == null || selected.Count == 0) return selected;

        try
        {
            var set = new HashSet<int>();
            // Stale ids that are no longer triangles in the mesh are dropped before any flood uses
            // them.
            foreach (int tid in selected) if (mesh.IsTriangle(tid)) set.Add(tid);
            if (set.Count == 0) return selected;

            // Must run before hole filling, since the hole cap is sized from the set count after
            // stray islands are removed.
            set = LargestComponent(mesh, set);
            FillEnclosedHoles(mesh, set);
            Close(mesh, set);
            var result = new SortedSet<int>();
            foreach (int tid in set) result.Add(tid);
            return result;
        }
        catch (System.Exception e)
        {
            // A failed tidy must never cost the user their selection - draw the raw one.
            Debug.LogWarning($"[expansion-preview] úklid selhal, kreslím syrový náhled: {e.Message}");
            return selected;
        }
    }

    /// <summary>Connected component (across the 3 edge neighbours) holding the most
    /// triangles.</summary>
    static HashSet<int> LargestComponent(DMesh3 mesh, HashSet<int> set)
    {
        var remaining = new HashSet<int>(set);
        HashSet<int> best = null;
        var stack = new Stack<int>();
        while (remaining.Count > 0)
        {
            var component = new HashSet<int>();
            // Takes an arbitrary element as seed; which one does not matter because every
            // remaining triangle is eventually visited.
            int seed = -1; foreach (int t in remaining) { seed = t; break; }
            stack.Push(seed); remaining.Remove(seed);
            while (stack.Count > 0)
            {
                int tid = stack.Pop();
                component.Add(tid);
                Index3i nb = mesh.GetTriNeighbourTris(tid);
                for (int e = 0; e < 3; e++)
                {
                    int n = nb[e];
                    if (n >= 0 && remaining.Contains(n)) { remaining.Remove(n); stack.Push(n); }
                }
            }
            // Strict greater-than keeps the first found among equal-sized components.
            if (best == null || component.Count > best.Count) best = component;
        }
        // Fallback is only reached for an empty input set, which Clean already excludes.
        return best ?? set;
    }

    /// <summary>Floods every background region touching the selection. A region that never
    /// reaches the mesh boundary is a hole - add it to the set. Regions larger than a quarter
    /// of the selection (plus a small margin) are left alone.</summary>
    static void FillEnclosedHoles(DMesh3 mesh, HashSet<int> set)
    {
        // Cap is taken once from the size before any filling, e.g. 100 selected triangles gives 25
        // + 8 = 33; the margin lets tiny selections still fill small holes.
        int cap = (int)(set.Count * MAX_HOLE_RATIO) + 8;
        var outside = new HashSet<int>();

        // Flood seeds come ONLY from neighbours of selected triangles; every flooded
        // region is remembered in `outside` so it is processed once.
        var seeds = new List<int>();
        foreach (int tid in set)
        {
            Index3i nb = mesh.GetTriNeighbourTris(tid);
            for (int e = 0; e < 3; e++)
            {
                int n = nb[e];
                if (n >= 0 && mesh.IsTriangle(n) && !set.Contains(n)) seeds.Add(n);
            }
        }

        foreach (int start in seeds)
        {
            // A seed already absorbed by an earlier fill or flood is skipped, so each background
            // region is flooded at most once.
            if (set.Contains(start) || outside.Contains(start)) continue;
            var region = new List<int>();
            var seen = new HashSet<int>();
            var stack = new Stack<int>();
            stack.Push(start); seen.Add(start);
            bool open = true;
            while (stack.Count > 0)
            {
                // Stops once more than cap triangles are collected; the region is then treated as
                // open background, not a hole.
                if (region.Count > cap) { open = false; break; }  // too large to be filled
                int tid = stack.Pop();
                region.Add(tid);
                Index3i nb = mesh.GetTriNeighbourTris(tid);
                for (int e = 0; e < 3; e++)
                {
                    int n = nb[e];
                    // A missing neighbour means a boundary edge, so the region reaches the mesh
                    // boundary and is not enclosed.
                    if (n < 0) { open = false; break; }
                    if (set.Contains(n) || seen.Contains(n) || !mesh.IsTriangle(n)) continue;
                    seen.Add(n); stack.Push(n);
                }
                if (!open) break;
            }
            // Marks everything seen, including partly flooded open regions, so later seeds in them
            // are not re-flooded.
            foreach (int r in seen) outside.Add(r);
            if (open) foreach (int r in region) set.Add(r);
        }
    }

    /// <summary>Adds every unselected triangle that touches the selection on at least two
    /// sides, then drops every selected triangle with at most one selected neighbour.</summary>
    static void Close(DMesh3 mesh, HashSet<int> set)
    {
        var fill = new List<int>();
        // Candidates are gathered before adding so this is one layer: newly added triangles do not
        // count toward others in the same pass.
        foreach (int tid in mesh.TriangleIndices())
            if (!set.Contains(tid) && mesh.IsTriangle(tid) && CountSelectedNeighbours(mesh, set, tid) >= 2)
                fill.Add(tid);
        foreach (int tid in fill) set.Add(tid);

        // And re-open.
        var drop = new List<int>();
        // Counts use the set after the closing additions, so a triangle propped up by newly filled
        // neighbours survives; drops are collected first so the pass is not order-dependent.
        foreach (int tid in set)
            if (CountSelectedNeighbours(mesh, set, tid) <= 1) drop.Add(tid);
        foreach (int tid in drop) set.Remove(tid);
    }

    static int CountSelectedNeighbours(DMesh3 mesh, HashSet<int> set, int tid)
    {
        Index3i nb = mesh.GetTriNeighbourTris(tid);
        int n = 0;
        // Boundary edges, with negative ids, never count as selected neighbours.
        for (int e = 0; e < 3; e++) if (nb[e] >= 0 && set.Contains(nb[e])) n++;
        return n;
    }
}
