using System.Collections.Generic;
using g3;

/// <summary>
/// Vertex-id sets of the gum's base band, kept by JawGumProcessor.baseZone: the seam (the gum's
/// open outer rim), the grid (the band of vertices within BAND_MM of the seam) and the cap
/// (vertices that close the base, when a base cap was added). The ids follow the gum mesh through
/// remaps; movedSet is the runtime set of base vertices the deformation displaced.
/// </summary>
public class GumBaseZone
{
    public const double BAND_MM = 2.0;

    public int[] seamVids = new int[0];
    public int[] gridVids = new int[0];
    public int[] capVids = new int[0];
    private HashSet<int> moved;

    public HashSet<int> movedSet
    {
        get { return moved; }
    }

    public static GumBaseZone build(DMesh3 gum, HashSet<int> toothRingVids)
    {
        var zone = new GumBaseZone();
        var loops = new MeshBoundaryLoops(gum, true);
        var seam = new List<int>();
        foreach (EdgeLoop loop in loops.Loops)
        {
            bool isSocket = false;
            foreach (int v in loop.Vertices)
                if (toothRingVids.Contains(v)) { isSocket = true; break; }
            if (!isSocket)
                seam.AddRange(loop.Vertices);
        }
        zone.seamVids = seam.ToArray();
        var seamSet = new HashSet<int>(seam);
        var grid = new List<int>();
        foreach (int vid in gum.VertexIndices())
        {
            if (seamSet.Contains(vid))
                continue;
            Vector3d p = gum.GetVertex(vid);
            foreach (int nb in gum.VtxVerticesItr(vid))
            {
                if (seamSet.Contains(nb) && p.Distance(gum.GetVertex(nb)) < BAND_MM)
                {
                    grid.Add(vid);
                    break;
                }
            }
        }
        zone.gridVids = grid.ToArray();
        return zone;
    }

    public void markMoved(int vid)
    {
        if (moved == null)
            moved = new HashSet<int>();
        moved.Add(vid);
    }

    public void remap(System.Func<int, int> map)
    {
        seamVids = remapArray(seamVids, map);
        gridVids = remapArray(gridVids, map);
        capVids = remapArray(capVids, map);
        InvalidateRuntime();
    }

    private static int[] remapArray(int[] ids, System.Func<int, int> map)
    {
        var result = new List<int>(ids.Length);
        foreach (int id in ids)
        {
            int n = map(id);
            if (n >= 0)
                result.Add(n);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Drops runtime data that refers to vertex ids (the moved set); it is rebuilt by the next
    /// deformation.
    /// </summary>
    public void InvalidateRuntime()
    {
        moved = null;
    }
}
