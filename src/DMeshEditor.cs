/*
 * Propagates the displacement of a few moved mesh vertices to their surroundings so the surface
 * bends smoothly instead of spiking. smoothDeform and smoothDeformToUnityMesh walk outward ring by
 * ring from the moved vertices and compute each neighbor's new position at once.
 * calculateDeformValues instead records per-vertex weights against the moved vertices, in the
 * shape that smoothDeformToUnityMeshPrecalculated replays for any later set of targets. All
 * distances are measured on the DMesh3's current vertex positions, which these methods treat as
 * the rest shape. Only smoothDeform writes back to the DMesh3, and only after every new position
 * is computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using g3;

using Vector3 = UnityEngine.Vector3;

public static class DMeshEditor  
{
    /// <summary>
    /// Falloff radius, in mesh units, for the ring-walk methods: a vertex this far or farther from
    /// the sources gets no motion.
    /// </summary>
    private const float JAW_GUM_DEFORM_RANGE = 15f;
    /// <summary>
    /// Default exponent on the closest-source influence in computeVrtxStrengths; with 6, a vertex
    /// halfway to the radius keeps 0.5^6 ≈ 0.016 of the move.
    /// </summary>
    private const float MAX_FACTOR_POWER = 6f;
    /// <summary>
    /// Radius and exponent used instead when calculateDeformValues runs in wide-coverage mode over
    /// every vertex.
    /// </summary>
    private const float WIDE_DEFORM_RANGE = 15f;
    private const float WIDE_FACTOR_POWER = 6f;
    /// <summary>
    /// Moves the given vertices to their targets and drags neighbors along, out to at most 10 rings
    /// of the mesh graph and within a fixed radius of 2.
    /// </summary>
    public static void smoothDeform(DMesh3 dMesh, List<(int, Vector3f)> positions)
    {
        float maxDist = 2;
        SortedSet<int> processedVerteces = new SortedSet<int>();
        List<(int id, Vector3f pos)> newPositions = new List<(int id, Vector3f pos)>();
        HashSet<int> touchedVerteces = new HashSet<int>();
        HashSet<int> newTouchedVerteces = new HashSet<int>();

        // Moved vertices seed the first ring and are marked processed, so they are never
        // recomputed as neighbors.
        foreach (var pos in positions)
        {
            touchedVerteces.Add(pos.Item1);
            processedVerteces.Add(pos.Item1);
        }
        // A neighbor joins the next ring only if it got a new position, so the walk stops where
        // the falloff reaches zero or after 10 rings.
        int iterations = 10;
        while (touchedVerteces.Count > 0 && iterations > 0)
        {
            iterations--;
            foreach (var tVId in touchedVerteces)
            {
                foreach (var vid in dMesh.VtxVerticesItr(tVId))
                {
                    if (!processedVerteces.Contains(vid))
                    {
                        processedVerteces.Add(vid);
                        Vector3f? newPos = computeVrtxNewPos(dMesh, vid, positions, maxDist);
                        if (newPos != null)
                        {
                            newPositions.Add((vid, (Vector3f)newPos));
                            newTouchedVerteces.Add(vid);
                        }

                    }
                }
            }
            touchedVerteces.Clear();
            foreach (var ttvid in newTouchedVerteces)
            {
                touchedVerteces.Add(ttvid);
            }
            newTouchedVerteces.Clear();
        }
        // Writes wait until the walk ends because computeVrtxNewPos reads source and neighbor
        // positions from dMesh and must see the undeformed shape.
        foreach (var pos in positions)
        {
            dMesh.SetVertex(pos.Item1, (Vector3d)pos.Item2);
        }
        foreach (var pos in newPositions)
        {
            dMesh.SetVertex(pos.id, (Vector3d)pos.pos);
        }
    }

    /// <summary>
    /// Fills meshVectors, indexed by vertex id, from precomputed weights and the current targets in
    /// positions. With maxFromRest, a slot is overwritten only when the new position lies farther
    /// from the rest vertex than the value already there, so repeated calls keep the largest
    /// displacement per vertex.
    /// </summary>
    public static void smoothDeformToUnityMeshPrecalculated(DMesh3 dMesh,
                                         Dictionary<int, Vector3f> positions, ref Vector3[] meshVectors,
                                         List<(int, List<(int, float)>)> constrains, List<(int, Vector3f)> ensuredPositions, bool maxFromRest = false)
    {
        for (int ci = 0; ci < constrains.Count; ci++)
        {
            var item = constrains[ci];
            // Skips ids that are not live mesh vertices or fall outside meshVectors.
            if (!dMesh.IsVertex(item.Item1) || item.Item1 >= meshVectors.Length || item.Item1 < 0) continue;
            Vector3f pos = getCalculatedPosition(item.Item1, item.Item2, dMesh, positions);
            if (maxFromRest)
            {
                Vector3 basePos = (Vector3)dMesh.GetVertex(item.Item1);
                if (((Vector3)pos - basePos).sqrMagnitude > (meshVectors[item.Item1] - basePos).sqrMagnitude)
                {
                    meshVectors[item.Item1] = (Vector3)pos;
                }
            }
            else
            {
                meshVectors[item.Item1] = (Vector3)pos;
            }
        }
        // Ensured positions go in after the constraints, so unless maxFromRest rejects them they
        // override computed values. An in-range id that is not a mesh vertex is written
        // unconditionally, since the rest comparison needs a rest position.
        for (int ei = 0; ei < ensuredPositions.Count; ei++)
        {
            var posKey = ensuredPositions[ei].Item1;
            if (posKey >= 0 && posKey < meshVectors.Length)
            {
                if (maxFromRest && dMesh.IsVertex(posKey))
                {
                    var pos = (Vector3)dMesh.GetVertex(posKey);
                    if (((Vector3)ensuredPositions[ei].Item2 - pos).sqrMagnitude > (meshVectors[posKey] - pos).sqrMagnitude)
                    {
                        meshVectors[posKey] = (Vector3)ensuredPositions[ei].Item2;
                    }
                }
                else
                {
                    meshVectors[posKey] = (Vector3)ensuredPositions[ei].Item2;
                }
            }
        }
    }
    /**
     * constrain holds weights for moved nodes; each weight scales
     * the influence of that node's move on the constrained vertex.
     * If only one with value 1, then only that node will influence neightborhood.
     */
    static Vector3f getCalculatedPosition(int vId, List<(int, float)> constrains, DMesh3 dMesh, Dictionary<int, Vector3f> positions)
    {
        // Rest position plus each listed node's displacement times its weight; a node absent from
        // positions contributes nothing. Example: weight 0.5 on a node moved by (2,0,0) shifts the
        // vertex by (1,0,0).
        Vector3f originalPos = (Vector3f)dMesh.GetVertex(vId);
        Vector3f totalVDif = new Vector3f();
        foreach (var constrain in constrains)
        {
            Vector3f constrainPosition = (Vector3f)dMesh.GetVertex(constrain.Item1);
            Vector3f constrainPoitionDif = constrainPosition;
            if (positions.ContainsKey(constrain.Item1))
                constrainPoitionDif = positions[constrain.Item1];
            totalVDif += (constrainPoitionDif - constrainPosition) * constrain.Item2;
        }
        return originalPos + totalVDif;
    }

    /// <summary>
    /// Same ring walk as smoothDeform, up to 20 rings with JAW_GUM_DEFORM_RANGE, but results go
    /// into meshVectors and the DMesh3 is left unchanged. Support positions shape the falloff as
    /// extra sources, yet only main positions are written as targets.
    /// </summary>
    public static void smoothDeformToUnityMesh(DMesh3 dMesh,
                                            List<(int, Vector3f)> positions, List<(int, Vector3f)> supportPositions, ref Vector3[] meshVectors)
    {
        float maxDist = JAW_GUM_DEFORM_RANGE;
        SortedSet<int> processedVerteces = new SortedSet<int>();
        List<(int id, Vector3f pos)> newPositions = new List<(int id, Vector3f pos)>();
        HashSet<int> touchedVerteces = new HashSet<int>();
        HashSet<int> newTouchedVerteces = new HashSet<int>();
        List<(int id, Vector3f pos)> aggrPositions = new List<(int id, Vector3f pos)>();

        foreach (var pos in positions)
        {
            aggrPositions.Add(pos);
        }
        foreach (var pos in supportPositions)
        {
            aggrPositions.Add(pos);
        }

        foreach (var pos in aggrPositions)
        {
            touchedVerteces.Add(pos.Item1);
            processedVerteces.Add(pos.Item1);
        }
        int iterations = 20;
        while (touchedVerteces.Count > 0 && iterations > 0)
        {
            iterations--;
            foreach (var tVId in touchedVerteces)
            {
                foreach (var vid in dMesh.VtxVerticesItr(tVId))
                {
                    if (!processedVerteces.Contains(vid))
                    {
                        processedVerteces.Add(vid);
                        Vector3f? newPos = computeVrtxNewPos(dMesh, vid, aggrPositions, maxDist);
                        if (newPos != null)
                        {
                            newPositions.Add((vid, (Vector3f)newPos));
                            newTouchedVerteces.Add(vid);
                        }

                    }
                }
            }
            touchedVerteces.Clear();
            foreach (var ttvid in newTouchedVerteces)
            {
                touchedVerteces.Add(ttvid);
            }
            newTouchedVerteces.Clear();
        }
        // Drops propagated vertices whose new position is not near some main target, trimming
        // motion driven only by support sources.
        List<(int id, Vector3f pos)> filterdPositions = filterClosePositions(newPositions, positions, maxDist);
        foreach (var pos in positions)
        {
            // Main targets first, then filtered neighbors; every id must be a valid index into
            // meshVectors.
            meshVectors[pos.Item1] = (Vector3)pos.Item2;
        }
        foreach (var pos in filterdPositions)
        {
            meshVectors[pos.id] = (Vector3)pos.pos;
        }
    }


    /// <summary>
    /// Keeps an input entry when its squared distance to at least one main position is below
    /// maxDistance. Example with 15: points 3 apart give 9 and are kept, 4 apart give 16 and are
    /// dropped. Order is preserved and each entry is added at most once.
    /// </summary>
    private static List<(int id, Vector3f pos)> filterClosePositions(List<(int id, Vector3f pos)> inputPositions, List<(int id, Vector3f pos)> mainPositions, float maxDistance)
    {
        List<(int id, Vector3f pos)> outputPositions = new List<(int id, Vector3f pos)>();
        inputPositions.ForEach((pos) =>
        {
            for (int i = 0; i < mainPositions.Count; i++)
            {
                var opos = mainPositions[i];
                if (opos.pos.DistanceSquared(pos.pos) < maxDistance)
                {

                    outputPositions.Add(pos);
                    return;
                }
            }

        });
        return outputPositions;
    }

    /// <summary>
    /// Applies the displacement of the nearest source only, scaled linearly by distance, since
    /// totalMove is replaced rather than summed. Example with maxDistance 2: a source 0.5 away that
    /// moved by (0,1,0) gives multiplier 0.75 and a move of (0,0.75,0). Returns null when the
    /// nearest source is at maxDistance or beyond, which ends the walk at this vertex.
    /// </summary>
    private static Vector3f? computeVrtxNewPos(DMesh3 dMesh, int vid, List<(int, Vector3f)> positions, float maxDistance)
    {
        Vector3f vertex = (Vector3f)dMesh.GetVertex(vid);
        bool isMoved = false;
        Vector3f totalMove = new Vector3f();
        float minDist = 10000000;
        foreach (var pos in positions)
        {
            Vector3f originPos = (Vector3f)dMesh.GetVertex(pos.Item1);
            float dist = originPos.Distance(vertex);
            // minDist updates before the range check, so only ever-nearer sources are considered
            // and the last one applied is the nearest.
            if (dist >= minDist) continue;
            minDist = dist;
            float multiplier = Mathf.Clamp((maxDistance - dist) / maxDistance, 0, 1);
            if (multiplier <= 0) continue;

            isMoved = true;
            totalMove = (pos.Item2 - originPos) * multiplier;
        }
        if (isMoved)
        {
            return vertex + totalMove;
        }
        return null;
    }

    /// <summary>
    /// Appends, without moving anything, (vertex id, list of (source id, weight)) entries to
    /// constrainMap. wideCoverage weighs every mesh vertex; otherwise a ring walk from the sources
    /// limits entries to the connected neighborhood. Vertices in baseVertexes get no entry.
    /// </summary>
    public static void calculateDeformValues(DMesh3 dMesh, ref List<(int, List<(int, float)>)> constrainMap, List<(int id, Vector3f pos)> positions, List<(int, Vector3f)> supportPositions, HashSet<int> baseVertexes, bool wideCoverage = false, Dictionary<int, float> rigidFollow = null)
    {
        float maxDist = JAW_GUM_DEFORM_RANGE;
        SortedSet<int> processedVerteces = new SortedSet<int>();
        List<(int id, Vector3f pos)> aggrPositions = new List<(int id, Vector3f pos)>();

        foreach (var pos in positions)
        {
            aggrPositions.Add(pos);
        }
        foreach (var pos in supportPositions)
        {
            aggrPositions.Add(pos);
        }
        if (wideCoverage)
        {
            foreach (var pos in aggrPositions)
            {
                processedVerteces.Add(pos.Item1);
            }
            // Every vertex that is not itself a source is visited; those with no source within
            // WIDE_DEFORM_RANGE get no entry.
            foreach (int vid in dMesh.VertexIndices())
            {
                if (!processedVerteces.Contains(vid))
                {
                    processedVerteces.Add(vid);
                    // Weight is split evenly across main positions: 0.6 over three gives 0.2 each,
                    // so moving all three alike moves the vertex by 0.6 of that. With no main
                    // positions the vertex gets no entry at all.
                    if (rigidFollow is not null && rigidFollow.TryGetValue(vid, out var rigidWeight)) {
                        if (positions.Count > 0)
                        {
                            float weightPerTransform = rigidWeight / positions.Count;
                            var rigidResult = new List<(int, float)>(positions.Count);
                            foreach (var pos in positions)
                            {
                                rigidResult.Add((pos.id, weightPerTransform));
                            }
                            constrainMap.Add((vid, rigidResult));
                        }

                        continue;
                    }
                    var result = computeVrtxStrengths(dMesh, vid, aggrPositions, WIDE_DEFORM_RANGE, baseVertexes, WIDE_FACTOR_POWER);
                    if (result is not null && result.Count > 0) {
                        constrainMap.Add((vid, result));
                    }
                }
            }
            return;
        }
        // As in smoothDeformToUnityMesh, the walk spreads only through vertices that got a
        // non-empty weight list, so base vertices and out-of-range vertices stop it.
        HashSet<int> touchedVerteces = new HashSet<int>();
        HashSet<int> newTouchedVerteces = new HashSet<int>();
        List<(int id, Vector3f pos)> initialPositions = new List<(int id, Vector3f pos)>();
        foreach (var pos in aggrPositions)
        {
            touchedVerteces.Add(pos.Item1);
            processedVerteces.Add(pos.Item1);
        }
        int iterations = 20;
        while (touchedVerteces.Count > 0 && iterations > 0)
        {
            iterations--;
            foreach (var tVId in touchedVerteces)
            {
                foreach (var vid in dMesh.VtxVerticesItr(tVId))
                {
                    if (!processedVerteces.Contains(vid))
                    {
                        processedVerteces.Add(vid);
                        var inf = computeVrtxStrengths(dMesh, vid, aggrPositions, maxDist, baseVertexes);
                        if (inf == null || inf.Count == 0)
                        {
                            continue;

                        }
                        constrainMap.Add((vid, inf));
                        newTouchedVerteces.Add(vid);
                        initialPositions.Add((vid, (Vector3f)dMesh.GetVertex(vid)));
                    }
                }
            }
            touchedVerteces.Clear();
            foreach (var ttvid in newTouchedVerteces)
            {
                touchedVerteces.Add(ttvid);
            }
            newTouchedVerteces.Clear();
        }
        // Keeps entries whose rest position passes filterClosePositions against the main
        // positions. RemoveAll covers the whole list, so entries present before this call are also
        // removed unless their id passes.
        List<(int id, Vector3f pos)> filterdPositions = filterClosePositions(initialPositions, positions, maxDist);
        HashSet<int> filteredIds = new HashSet<int>();
        for (int fpi = 0; fpi < filterdPositions.Count; fpi++)
        {
            filteredIds.Add(filterdPositions[fpi].Item1);
        }
        constrainMap.RemoveAll((item) =>
        {
            return !filteredIds.Contains(item.Item1);
        });

    }

    /// <summary>
    /// Normalizes each in-range source distance to d = dist / maxDistance. The closest source sets
    /// the total influence (1 - dmin)^factorPower and the count kept, ceil(count * dmin) clamped to
    /// 1..count, so a vertex near a source follows fewer sources. Kept sources share the total in
    /// proportion to 1 - d. Returns an empty list for base vertices or when no source is in range.
    /// </summary>
    private static List<(int, float)> computeVrtxStrengths(DMesh3 dMesh, int vid, List<(int, Vector3f)> positions, float maxDistance, HashSet<int> baseVrtxes, float factorPower = MAX_FACTOR_POWER)
    {
        if (baseVrtxes.Contains(vid))
            return new List<(int, float)>();
        Vector3f vertex = (Vector3f)dMesh.GetVertex(vid);
        List<(int, float)> strengths = new List<(int, float)>();
        List<(int, float)> distances = new List<(int, float)>();

        float totalDistance = 0;
        float minDistance = 1f;
        float minDistanceValue = 1000000;
        foreach (var pos in positions)
        {
            Vector3f basePos = (Vector3f)dMesh.GetVertex(pos.Item1);
            float dist = basePos.Distance(vertex);
            if (dist < maxDistance)
            {
                float dvalue = dist / maxDistance;
                distances.Add((pos.Item1, dvalue));
                if (minDistance > dvalue)
                {
                    minDistance = dvalue;
                    minDistanceValue = dist;
                }
            }
        }
        // Example with maxDistance 15 and sources at 3 and 6: d is 0.2 and 0.4, influence 0.8^6 ≈
        // 0.26, kept count ceil(0.4) = 1, so only the nearest remains, weighted 0.8 / 0.8 * 0.26 ≈
        // 0.26.
        distances.Sort(delegate ((int, float) t1, (int, float) t2)
        {
            if (t1.Item2 == t2.Item2) return 0;
            if (t1.Item2 > t2.Item2) return 1;
            return -1;
        });
        float minInfluenceFactor = Mathf.Clamp01(1 - minDistance);
        float minInfluenceProcessed = Mathf.Pow(minInfluenceFactor, factorPower);
        int firstFromItemsNearby = Mathf.Clamp(Mathf.CeilToInt(distances.Count * minDistance), 1, distances.Count);//at least one
        // Within 0.1 units of a source only that source counts at full influence; with
        // totalDistance forced to 1 below, its weight is 1 - d.
        if (minDistanceValue < 0.1)
        {//one original item can be overpowering if it is a lot closer.
            firstFromItemsNearby = 1;
            minInfluenceProcessed = 1;
        }
        // Reversed to descending order, so removing from the front drops the farthest entries and
        // leaves the nearest firstFromItemsNearby.
        distances.Reverse();

        distances.RemoveRange(0, Mathf.Clamp(distances.Count - firstFromItemsNearby, 0, distances.Count));
        totalDistance = distances.Sum(indexAndDistance => 1 - indexAndDistance.Item2);
        if (minDistanceValue < 0.1) totalDistance = 1;
        for (int d = 0; d < distances.Count; d++)
        {
            float pp = (1 - distances[d].Item2) / totalDistance * minInfluenceProcessed;
            if (pp > 0)
                strengths.Add((distances[d].Item1, pp));
        }
        return strengths;
    }
}
