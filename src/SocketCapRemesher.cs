/*
 * Closes the socket left by a removed tooth on a gum mesh. It takes the tooth's ring of vertex ids
 * and floods inward from a seed beside the ring to find the socket floor. It then deletes every
 * triangle touching that floor and fills the resulting hole with a smoothed patch raised along the
 * hole border's summed normal. CapSocket works on the live jaw mesh and first stores a mesh copy
 * plus an id snapshot keyed on that copy, so RestoreInto can roll both back. CapSocketOnExportMesh
 * runs the same steps on a loose mesh with no rollback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;

public static class SocketCapRemesher
{
    /// <summary>
    /// Offset of the fill patch along the hole's summed normal and target edge length of its
    /// triangles, passed to SmoothedHoleFill by both capping methods.
    /// </summary>
    private const double CAP_HEIGHT_MM = 1.5;
    private const double CAP_EDGE_LEN_MM = 1.2;

    // Id snapshots keyed by the backup mesh; RestoreInto rolls the id lists back with it.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<g3.DMesh3, IdSnapshot> idBackups
        = new System.Runtime.CompilerServices.ConditionalWeakTable<g3.DMesh3, IdSnapshot>();
    /// <summary>
    /// Copies of the id lists the cap edit can invalidate, taken before the mesh changes; the table
    /// holds keys weakly, so a snapshot lives only as long as its backup mesh.
    /// </summary>
    private class IdSnapshot
    {
        public System.Collections.Generic.List<int>[] rings;   // closestTeethPoints per tooth
        public int[][] papillaVids;                            // PapillaRun.vIds per tooth
        public int[] baseSeam, baseGrid, baseCap;              // GumBaseZone.*VIds
    }

    /// <summary>
    /// Caps the socket of tooth toothIndex in place on jc.mh.dMesh and returns the pre-edit mesh
    /// copy, which a caller can later hand to RestoreInto. Every skip or failure returns null, and
    /// a failure after the copy is taken restores mesh and ids first. Needs at least six ring ids
    /// that still exist in the mesh.
    /// </summary>
    public static g3.DMesh3 CapSocket(JawComposite jc, int toothIndex)
    {
        // Declared outside the try so the catch can tell whether an edit may have begun and a
        // restore is needed.
        g3.DMesh3 backup = null;
        try
        {
            ModelHandler mh = jc?.mh;
            List<int>[] rings = jc?.gumProcessor?.closestTeethPoints;
            if (mh?.dMesh == null || rings == null || toothIndex < 0 || toothIndex >= rings.Length
                || rings[toothIndex] == null || rings[toothIndex].Count < 6)
            {
                Debug.LogWarning("[socketCap] Chybí prstenec lůžka — čepička se přeskočí.");
                return null;
            }
            g3.DMesh3 iMesh = mh.dMesh;
            // The set gives fast membership tests for the seed search and flood fill, and drops
            // duplicate ids so none weighs the centroid twice.
            HashSet<int> socketSet = new HashSet<int>(rings[toothIndex]);
            g3.Vector3d socketCentroid = g3.Vector3d.Zero;
            int socketRingVertCount = 0;
            foreach (int v in socketSet) if (iMesh.IsVertex(v)) { socketCentroid += iMesh.GetVertex(v); socketRingVertCount++; }
            if (socketRingVertCount < 6) return null;
            socketCentroid /= socketRingVertCount;
            // ringRadius is the distance from the centroid to the farthest live ring vertex; every
            // later distance guard scales from it.
            double ringRadius = 0d;
            foreach (int v in socketSet)
                if (iMesh.IsVertex(v)) ringRadius = Math.Max(ringRadius, socketCentroid.Distance(iMesh.GetVertex(v)));
            // Flood-fill seed: the ring neighbour outside the ring nearest to the
            // centroid, which must lie strictly inside it (0.95 guard).
            int seed = -1;
            double bestDist = double.MaxValue;
            foreach (int v in socketSet)
                if (iMesh.IsVertex(v))
                    foreach (int nb in iMesh.VtxVerticesItr(v))
                        if (!socketSet.Contains(nb))
                        {
                            double d = socketCentroid.Distance(iMesh.GetVertex(nb));
                            if (d < bestDist) { bestDist = d; seed = nb; }
                        }
            // With ringRadius 10 the seed must lie within 9.5 of the centroid; if the nearest
            // outside neighbour is farther, the ring has no inner side to fill and nothing is
            // changed.
            if (seed < 0 || bestDist > ringRadius * 0.95)
            {
                Debug.LogWarning("[socketCap] Semínko vnitřku lůžka nenalezeno — přeskočeno.");
                return null;
            }
            HashSet<int> interior = new HashSet<int> { seed };
            Queue<int> q = new Queue<int>();
            q.Enqueue(seed);
            // Breadth-first walk that stops only at ring vertices; with ringRadius 10 the bound is
            // 16, and any vertex past it means the walk leaked through a gap in the ring, so the
            // cap is abandoned before any edit.
            double walkRadius = ringRadius * 1.6;
            while (q.Count > 0)
            {
                int cur = q.Dequeue();
                foreach (int nb in iMesh.VtxVerticesItr(cur))
                {
                    if (socketSet.Contains(nb) || interior.Contains(nb)) continue;
                    if (socketCentroid.Distance(iMesh.GetVertex(nb)) > walkRadius)
                    {
                        Debug.LogWarning("[socketCap] Flood-fill utekl z lůžka (prstenec děravý?) — přeskočeno.");
                        return null;
                    }
                    interior.Add(nb);
                    q.Enqueue(nb);
                }
            }
            // Rejects fewer than 10 interior vertices or more than a quarter of the mesh, e.g.
            // over 10000 on a 40000-vertex jaw.
            if (interior.Count < 10 || interior.Count > iMesh.VertexCount / 4)
            {
                Debug.LogWarning($"[socketCap] Podezřelá velikost vnitřku ({interior.Count}) — přeskočeno.");
                return null;
            }

            // Backup and id snapshot are taken only after all read-only checks pass, so the
            // earlier returns have nothing to restore.
            backup = new g3.DMesh3(iMesh, true, true, true, true);
            g3.MeshEditor editor = new g3.MeshEditor(iMesh);

            // Id-snapshot = paired backup: RestoreInto rolls the ID lists back too
            // (after a restore the next attempt re-caps from the SAME pristine jaw state).
            var snap = new IdSnapshot();
            // Each list and array is copied rather than referenced, so later edits to the live
            // lists don't reach the snapshot.
            snap.rings = new List<int>[rings.Length];
            for (int r = 0; r < rings.Length; r++) snap.rings[r] = rings[r] != null ? new List<int>(rings[r]) : null;
            if (jc.papillaRuns != null)
            {
                snap.papillaVids = new int[jc.papillaRuns.Count][];
                for (int r = 0; r < jc.papillaRuns.Count; r++) snap.papillaVids[r] = (int[])jc.papillaRuns[r].vIds.Clone();
            }
            GumBaseZone bz = jc.gumProcessor?.baseZone;
            if (bz != null && bz.seamVids != null)
            {
                snap.baseSeam = (int[])bz.seamVids.Clone();
                snap.baseGrid = (int[])bz.gridVids.Clone();
                snap.baseCap = (int[])bz.capVids.Clone();
            }
            idBackups.Add(backup, snap);
            // Remove every triangle touching the interior -> one boundary hole.
            List<int> killTriList = new List<int>();
            foreach (int ti in iMesh.TriangleIndices())
            {
                g3.Index3i t = iMesh.GetTriangle(ti);
                if (interior.Contains(t.a) || interior.Contains(t.b) || interior.Contains(t.c)) killTriList.Add(ti);
            }
            editor.RemoveTriangles(killTriList.ToArray(), true);
            // Removal can leave several open borders; the hole is the loop whose vertex average
            // lies nearest the socket centroid, and it must be within ringRadius of it.
            g3.MeshBoundaryLoops mbl = new g3.MeshBoundaryLoops(iMesh, true);
            g3.EdgeLoop holeLoop = null;
            double holeDist = double.MaxValue;
            foreach (g3.EdgeLoop l2 in mbl.Loops)
            {
                g3.Vector3d lc = g3.Vector3d.Zero;
                foreach (int lv in l2.Vertices) lc += iMesh.GetVertex(lv);
                lc /= l2.VertexCount;
                double d = lc.Distance(socketCentroid);
                if (d < holeDist) { holeDist = d; holeLoop = l2; }
            }
            if (holeLoop == null || holeDist > ringRadius)
            {
                Debug.LogWarning("[socketCap] Díra po vnitřku nenalezena — obnovuji z backups.");
                RestoreInto(jc, backup);
                return null;
            }
            // Fill direction is the summed border vertex normal, falling back to +Y when the
            // normals cancel, and the patch is raised 1.5 along it.
            g3.Vector3d up = g3.Vector3d.Zero;
            foreach (int hv in holeLoop.Vertices) if (iMesh.IsVertex(hv)) up += iMesh.GetVertexNormal(hv);
            if (up.LengthSquared < 1e-9) up = g3.Vector3d.AxisY;
            up.Normalize();
            var shfSock = new gs.SmoothedHoleFill(iMesh, holeLoop);
            shfSock.TargetEdgeLength = CAP_EDGE_LEN_MM;
            shfSock.OffsetDirection = up;
            shfSock.OffsetDistance = CAP_HEIGHT_MM;
            shfSock.ConstrainToHoleInterior = true;
            if (!shfSock.Apply())
            {
                Debug.LogWarning("[socketCap] SmoothedHoleFill selhal — obnovuji z backupu.");
                RestoreInto(jc, backup);
                return null;
            }
            // The live mesh changed, so ids are compacted and remapped, scene objects rebuilt and
            // dependent caches invalidated; RestoreInto repeats the same rebuild and invalidation.
            jc.gumProcessor.compactAndRemapAfterEdit();
            mh.rebuildFoundationObjectsFromDmesh(false);
            jc.invalidateSkinWeights();
            jc.invalidateBasePlaneLock();
            jc.invalidateSocketRelax();
            Debug.Log($"[socketCap] Lůžko zubu {toothIndex}: {interior.Count} vrcholů vnitřku → čepička " +
                      $"({CAP_HEIGHT_MM} mm, hrana {CAP_EDGE_LEN_MM} mm).");
            return backup;
        }
        catch (Exception ex)
        {
            // Exceptions before the backup exists came before any edit, so only later ones need a
            // restore; nothing is rethrown to the caller.
            if (backup != null) RestoreInto(jc, backup);
            Debug.LogWarning($"[socketCap] Selhalo (non-fatální, mesh nezměněn): {ex.Message}");
            return null;
        }
    }

    // Same flood-fill contract as CapSocket (hard radius bound, RemoveTriangles,
    // centroid-nearest loop, smoothed hole fill) but on an export mesh, without
    // backup or id bookkeeping.
    public static bool CapSocketOnExportMesh(g3.DMesh3 mesh, List<int> ringList, string label)
    {
        // Edits mesh in place with no copy: it returns true only when the hole was filled, and a
        // false return after triangle removal leaves the hole open.
        try
        {
            if (mesh == null || ringList == null || ringList.Count < 6) return false;
            HashSet<int> socketSet = new HashSet<int>(ringList);
            g3.Vector3d socketCentroid = g3.Vector3d.Zero;
            int cnt = 0;
            foreach (int v in socketSet) if (mesh.IsVertex(v)) { socketCentroid += mesh.GetVertex(v); cnt++; }
            if (cnt < 6) return false;
            socketCentroid /= cnt;
            double ringRadius = 0d;
            foreach (int v in socketSet)
                if (mesh.IsVertex(v)) ringRadius = Math.Max(ringRadius, socketCentroid.Distance(mesh.GetVertex(v)));
            int seed = -1; double bestDist = double.MaxValue;
            foreach (int v in socketSet)
                if (mesh.IsVertex(v))
                    foreach (int nb in mesh.VtxVerticesItr(v))
                        if (!socketSet.Contains(nb))
                        {
                            double d = socketCentroid.Distance(mesh.GetVertex(nb));
                            if (d < bestDist) { bestDist = d; seed = nb; }
                        }
            if (seed < 0 || bestDist > ringRadius * 0.95)
            {
                Debug.LogWarning($"[socketCap] §66 export {label}: semínko vnitřku nenalezeno — přeskočeno.");
                return false;
            }
            HashSet<int> interior = new HashSet<int> { seed };
            Queue<int> q = new Queue<int>();
            q.Enqueue(seed);
            double walkRadius = ringRadius * 1.6;
            while (q.Count > 0)
            {
                int cur = q.Dequeue();
                foreach (int nb in mesh.VtxVerticesItr(cur))
                {
                    if (socketSet.Contains(nb) || interior.Contains(nb)) continue;
                    if (socketCentroid.Distance(mesh.GetVertex(nb)) > walkRadius)
                    {
                        Debug.LogWarning($"[socketCap] §66 export {label}: flood utekl z lůžka — přeskočeno.");
                        return false;
                    }
                    interior.Add(nb);
                    q.Enqueue(nb);
                }
            }
            if (interior.Count < 10 || interior.Count > mesh.VertexCount / 4)
            {
                Debug.LogWarning($"[socketCap] §66 export {label}: podezřelá velikost vnitřku ({interior.Count}) — přeskočeno.");
                return false;
            }
            List<int> killTriList = new List<int>();
            foreach (int ti in mesh.TriangleIndices())
            {
                g3.Index3i t = mesh.GetTriangle(ti);
                if (interior.Contains(t.a) || interior.Contains(t.b) || interior.Contains(t.c)) killTriList.Add(ti);
            }
            // The editor is created only after every check, so each earlier return leaves the mesh
            // untouched.
            g3.MeshEditor editor = new g3.MeshEditor(mesh);
            editor.RemoveTriangles(killTriList.ToArray(), true);
            g3.MeshBoundaryLoops mbl = new g3.MeshBoundaryLoops(mesh, true);
            g3.EdgeLoop holeLoop = null;
            double holeDist = double.MaxValue;
            foreach (g3.EdgeLoop l2 in mbl.Loops)
            {
                g3.Vector3d lc = g3.Vector3d.Zero;
                foreach (int lv in l2.Vertices) lc += mesh.GetVertex(lv);
                lc /= l2.VertexCount;
                double d = lc.Distance(socketCentroid);
                if (d < holeDist) { holeDist = d; holeLoop = l2; }
            }
            if (holeLoop == null || holeDist > ringRadius)
            {
                Debug.LogWarning($"[socketCap] §66 export {label}: díra po vnitřku nenalezena.");
                return false;
            }
            g3.Vector3d up = g3.Vector3d.Zero;
            foreach (int hv in holeLoop.Vertices) if (mesh.IsVertex(hv)) up += mesh.GetVertexNormal(hv);
            if (up.LengthSquared < 1e-9) up = g3.Vector3d.AxisY;
            up.Normalize();
            var shfExp = new gs.SmoothedHoleFill(mesh, holeLoop);
            shfExp.TargetEdgeLength = CAP_EDGE_LEN_MM;
            shfExp.OffsetDirection = up;
            shfExp.OffsetDistance = CAP_HEIGHT_MM;
            shfExp.ConstrainToHoleInterior = true;
            if (!shfExp.Apply())
            {
                Debug.LogWarning($"[socketCap] §66 export {label}: SmoothedHoleFill selhal.");
                return false;
            }
            Debug.Log($"[socketCap] §66 export {label}: lůžko zalepeno ({interior.Count} vrcholů vnitřku).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[socketCap] §66 export {label} selhal (non-fatální): {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Replaces jc.mh.dMesh with a fresh copy of backup, keeping backup intact for another restore.
    /// If backup came from CapSocket, its snapshot puts the ring, papilla and base-zone id lists
    /// back to match; a backup without one restores only the mesh. Dependent objects are then
    /// rebuilt and caches invalidated.
    /// </summary>
    public static void RestoreInto(JawComposite jc, g3.DMesh3 backup)
    {
        if (jc?.mh == null || backup == null) return;
        jc.mh.dMesh = new g3.DMesh3(backup, true, true, true, true);
        // Rolled the mesh back -> roll the ID lists back too.
        if (idBackups.TryGetValue(backup, out IdSnapshot snap))
        {
            var rings = jc.gumProcessor?.closestTeethPoints;
            if (rings != null && snap.rings != null)
                for (int r = 0; r < rings.Length && r < snap.rings.Length; r++) rings[r] = snap.rings[r];
            if (jc.papillaRuns != null && snap.papillaVids != null)
                for (int r = 0; r < jc.papillaRuns.Count && r < snap.papillaVids.Length; r++) jc.papillaRuns[r].vIds = (int[])snap.papillaVids[r].Clone();
            GumBaseZone bz = jc.gumProcessor?.baseZone;
            if (bz != null && snap.baseSeam != null)
            {
                bz.seamVids = (int[])snap.baseSeam.Clone();
                bz.gridVids = (int[])snap.baseGrid.Clone();
                bz.capVids = (int[])snap.baseCap.Clone();
                // The base zone's id arrays were replaced underneath it, so its runtime data is
                // invalidated.
                bz.InvalidateRuntime();
            }
        }
        jc.mh.rebuildFoundationObjectsFromDmesh(false);
        jc.invalidateSkinWeights();
        jc.invalidateBasePlaneLock();
        jc.invalidateSocketRelax();
        Debug.Log("[socketCap] Klidový mesh dásně obnoven ze snapshotu (undo).");
    }
}
