/*
 * Builds a closed trim line around a jaw's teeth and renders it through a TubeRenderer.
 * findOutline picks, per tooth, the highest outline points on the outer and inner sides of the
 * arch and snaps them to jaw-mesh vertices. It joins them with midpoints and distal arcs into a
 * ring of waypoints, then samples, reprojects and smooths that ring into finalOutline. A hash gate
 * lets repositionOutline skip work while the teeth stay put, and recalculate forces a rebuild.
 * Draggable spheres mark each waypoint; onWaypointDragged locks the dragged one, nudges its
 * neighbours and rebuilds the curve from mesh data that only a completed findOutline caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using g3;
using Lean.Touch;
using UnityEngine;
using UnityEngine.UI;
using Object = System.Object;
using Plane = UnityEngine.Plane;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace ModelPart
{
    /// <summary>
    /// Expects a ModelHandler and a JawComposite among its parents and a TubeRenderer on the same
    /// GameObject, which findOutline and regenerateFromWaypoints fetch with GetComponent.
    /// </summary>
    public class MillingOutline : MonoBehaviour
    {
        // Primary waypoints use blue, midpoints use cyan, locked waypoints use red.
        public enum SphereRole { Primary, Midpoint, Locked }
        /// <summary>
        /// Receives each candidate position that passes every filter in getBestShiftedVertex,
        /// appended in scan order.
        /// </summary>
        public List<Vector3> crazyList = new List<Vector3>();

        /// <summary>
        /// Builds a new array from finalOutline on each read, so callers get a snapshot that later
        /// rebuilds do not change.
        /// </summary>
        public Vector3[] pointPositions
        {
            get { return finalOutline.ToArray(); }
        }

        /// <summary>
        /// Per-tooth geometry that findExtremes appends in tooth order; findCountours pairs entry
        /// i-1 with entry i, and generateFullPath treats the first and last entries as the ends of
        /// the arch.
        /// </summary>
        private List<ToothOutlineInfo> toothOutlineInfos = new List<ToothOutlineInfo>();
        /// <summary>
        /// Sampled and smoothed trim line in mesh-local coordinates; it is replaced by each
        /// findOutline or regenerateFromWaypoints pass that gets past its early returns.
        /// </summary>
        private List<Vector3> finalOutline = new List<Vector3>();

        // Indices of waypoints that have been manually dragged.
        // Locked waypoints keep their position when the outline is recomputed.
        private readonly HashSet<int> lockedWaypoints = new HashSet<int>();

        // Spheres rendered at each waypoint while the trim-line editor is
        // active, so the user can see exactly which points get manipulated.
        private readonly List<GameObject> waypointSpheres = new List<GameObject>();

        // Whether waypoint spheres should be visible — tied to jaw selection state.
        // Set via setSpheresVisible(); defaults to true so spheres are visible
        // on first load before the jaw selection system has fired for the first time.
        private bool spheresJawVisible = true;

        // Throttle state for repositionOutline.
        private float targetDistance;
        /// <summary>
        /// Both targets hold the distances from the last findOutline call that passed the gate;
        /// repositionOutline replays them, and findCountours reads targetContourDistance as its
        /// shift length.
        /// </summary>
        private float targetContourDistance;

        // Sum of the tooth world positions from the last recalculation.
        private Vector3 hashVector;

        // Forces the next repositionOutline call to recompute the outline.
        public void markDirty() { forceNextReposition = true; }

        // State signature of the teeth and pontic transforms from the last recalculation.
        private int stateHash;
        /// <summary>
        /// Set by markDirty and cleared once findOutline passes its gate. It only takes effect
        /// while TrimLineRecalcActive is on, because the other gate compares hashVector alone.
        /// </summary>
        private bool forceNextReposition;

        // Vertex-array cache; Mesh.vertices allocates a fresh array per call.
        private Vector3[] cachedJawVertices;
        /// <summary>
        /// Cache key: the mesh object, its vertex count and both hashes at the time the array was
        /// copied. Any mismatch makes getMeshVerticesCached read a fresh array.
        /// </summary>
        private Mesh cachedJawVerticesMesh;
        private int cachedJawVerticesCount;
        private Vector3 cachedJawVerticesHash;
        private int cachedJawVerticesStateHash;

        // AABB tree cache for the projection pass.
        private g3.DMeshAABBTree3 cachedProjTree;
        /// <summary>
        /// The mesh the cached tree was built from, compared by reference, so a different DMesh3
        /// instance forces a rebuild.
        /// </summary>
        private g3.DMesh3 cachedProjTreeMesh;

        // Waypoint positions in mesh-local space, rebuilt by findOutline.
        // Kept as a member so onWaypointDragged can use it for propagation.
        private List<Vector3> waypointPositions;

        // Vertex array and DMesh cached from the last findOutline call
        // so onWaypointDragged can reproject without a full recompute.
        private Vector3[] cachedMeshVertices;
        private DMesh3 cachedDMesh;
        /// <summary>
        /// All three are set together at the end of a completed findOutline. onWaypointDragged
        /// needs cachedMhTransform to turn world positions into mesh-local ones, and clearSpheres
        /// falls back to it for its sweep.
        /// </summary>
        private Transform cachedMhTransform;

        // Shared sphere materials, created once for all instances.
        private static Material sphereMatPrimary;
        private static Material sphereMatMidpoint;
        private static Material sphereMatLocked;

        // Set by findOutline once per call; null when Gum/Base cutting is off.
        private HashSet<int> baseZoneSkip;

        /// <summary>
        /// Forces a full rebuild: the gate is bypassed, locked waypoints and waypointPositions are
        /// dropped, and both distances become the new targets for repositionOutline.
        /// </summary>
        public void recalculate(float distance, float contourDistance)
        {
            findOutline(distance, contourDistance, true);
        }

        /// <summary>
        /// Replays the last accepted distances without force, so it returns early unless the gate
        /// sees a change. Before any call has been accepted, both targets are 0.
        /// </summary>
        public void repositionOutline()
        {
            findOutline(targetDistance, targetContourDistance, false);
        }

        /// <summary>
        /// Every early return leaves hashVector, stateHash and the caches untouched, so the next
        /// call tries again. Past the gate it derives the waypoint ring from the tooth outlines,
        /// merges it with the locked waypoints, rebuilds the spheres and writes the smoothed curve
        /// to the TubeRenderer.
        /// </summary>
        private void findOutline(float distance, float contourDistance, bool force = false)
        {
            ModelHandler mh = GetComponentInParent<ModelHandler>();
            JawComposite jc = GetComponentInParent<JawComposite>();

            if (mh == null || jc == null)
                return;

            // Skip Gum/Base cutting zones when a Gum+Base feature survived on this jaw.
            baseZoneSkip = TeldezoFeatureFlags.GumBaseFollowsMargin
                ? jc.gumProcessor?.baseZone?.movedSet
                : null;

            // baseZoneSkip is assigned above, before any of these checks, so it applies to later
            // closest-point searches even when this call returns early, including the searches in
            // onWaypointDragged.
            MeshFilter meshFilter = mh.GetComponent<MeshFilter>();

            if (meshFilter == null)
                return;

            if (meshFilter.mesh == null)
                return;

            if (mh.dMesh == null)
                    return;

            // In this method teethModels only feeds the change signatures; all geometry below is
            // indexed through toothOutlines.
            if (jc.teethModels == null || jc.teethModels.Count == 0)
                return;

            if (jc.toothOutlines == null)
                return;

            if (jc.toothOutlines.Count == 0)
                return;

            // Sum of the world positions of every tooth's bound model; it is compared with
            // hashVector when TrimLineRecalcActive is off.
            Vector3 computedHashVector = Vector3.zero;
            Vector3[] meshVertices;

            // With the recalc flag on, the state hash decides whether anything changed.
            int localStateHash = 0;
            bool stateChanged = true;
            // With the flag off, stateChanged stays true and is not consulted; the gate then
            // compares hashVector instead.
            if (TeldezoFeatureFlags.TrimLineRecalcActive)
            {
                localStateHash = computeStateHash(jc);
                stateChanged = (localStateHash != stateHash) || forceNextReposition;
            }

            if (TeldezoFeatureFlags.LoadPerfLazyStructures)
            {
                // Only the vertex count is read before the hash check; the array comes from the cache.
                if (meshFilter.mesh.vertexCount == 0)
                    return;

                jc.teethModels.ForEach(tm => computedHashVector += tm.boundModelGO.transform.position);

                // Returns unless force is set or the chosen signature changed. With the recalc
                // flag off and no tooth moved, computedHashVector equals hashVector and the call
                // ends here.
                if ((TeldezoFeatureFlags.TrimLineRecalcActive ? !stateChanged : (hashVector == computedHashVector)) && !force)
                    return;

                // force is passed through, so a forced recalculation also rereads the vertex array
                // even when every cache key still matches.
                meshVertices = getMeshVerticesCached(meshFilter.mesh, computedHashVector, localStateHash, force);
                if (meshVertices == null || meshVertices.Length == 0)
                    return;
            }
            else
            {
                // The full vertex array is read before the hash check.
                meshVertices = meshFilter.mesh.vertices;
                if (meshVertices == null || meshVertices.Length == 0)
                    return;

                jc.teethModels.ForEach(tm => computedHashVector += tm.boundModelGO.transform.position);

                if ((TeldezoFeatureFlags.TrimLineRecalcActive ? !stateChanged : (hashVector == computedHashVector)) && !force)
                    return;
            }

            // The signatures are committed only after a non-empty vertex array has been obtained,
            // so a failed call does not suppress the next attempt.
            hashVector = computedHashVector;
            stateHash = localStateHash;
            forceNextReposition = false;

            // A forced recalculation discards manual waypoint edits.
            if (force)
            {
                lockedWaypoints.Clear();
                waypointPositions = null;
            }

            targetDistance = distance;
            targetContourDistance = contourDistance;

            // Builds the Dijkstra shortest-path graph on the jaw mesh; the result is discarded.
            if (!TeldezoFeatureFlags.LoadPerfLazyStructures)
            {
                // Edge weights double the y component: a step of 1 along y costs 2, while the same
                // step along x or z costs 1. Index pairs outside the vertex array cost 1000.
                int vtxCount = meshVertices.Length;
                Vector3 heightScale = new Vector3(1f, 2f, 1f);
                new DijkstraGraphDistance(mh.dMesh.MaxVertexID, false, (int id) => true,
                    (int a, int b) => (a >= 0 && a < vtxCount && b >= 0 && b < vtxCount)
                        ? Vector3.Distance(Vector3.Scale(meshVertices[a], heightScale), Vector3.Scale(meshVertices[b], heightScale))
                        : 1000f,
                    mh.dMesh.VtxVerticesItr,
                    null);
            }

            // Centre of each tooth outline and of the whole arch (in the XZ plane).
            List<Vector3> translates = new List<Vector3>();

            // translates[i] is the mean of tooth i's outline positions, y included; avgCenter
            // below drops y.
            for (int i = 0; i < jc.toothOutlines.Count; i++)
            {
                Vector3 outlineAverage = Vector3.zero;
                foreach (var outlineV in jc.toothOutlines[i].outline)
                {
                    outlineAverage += outlineV.position;
                }

                outlineAverage /= (float)jc.toothOutlines[i].outline.Count;
                translates.Add(outlineAverage);
            }

            Vector3 avgCenter = Vector3.zero;
            foreach (var outlineV in translates)
            {
                avgCenter += new Vector3(
                    outlineV.x,
                    0,
                    outlineV.z);
            }

            // translates.Count equals toothOutlines.Count, which the guards above keep above zero.
            avgCenter /= (float)translates.Count;

            // Outward direction per tooth: perpendicular to the arch tangent, flipped
            // as a whole so that it points away from the arch centre on average.
            int toothCount = translates.Count;
            List<Vector3> outwardNormals = new List<Vector3>(toothCount);
            float outwardSum = 0f;
            // The tangent spans the neighbouring teeth and is clamped at the ends, so the first
            // tooth uses translates[1] minus translates[0] and the last tooth uses the final pair.
            for (int ti = 0; ti < toothCount; ti++)
            {
                int prevTooth = Mathf.Max(0, ti - 1);
                int nextTooth = Mathf.Min(toothCount - 1, ti + 1);
                Vector3 tangent = translates[nextTooth] - translates[prevTooth];
                tangent.y = 0f;
                Vector3 radial = new Vector3(translates[ti].x - avgCenter.x, 0f, translates[ti].z - avgCenter.z);
                // Rotates the tangent 90 degrees about y: a tangent of (1, 0, 0) gives (0, 0, -1).
                Vector3 normal = new Vector3(tangent.z, 0f, -tangent.x);
                // A single tooth has prev equal to next and so a zero tangent; the radial
                // direction stands in, and if that is also near zero, Vector3.forward is used.
                if (normal.sqrMagnitude < 1e-6f)
                    normal = radial;
                normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.forward;
                outwardNormals.Add(normal);
                // Only the sum of these dots is used, so the flip below applies to the whole arch
                // or to none of it.
                outwardSum += Vector3.Dot(normal, radial);
            }

            // Example: three normals with dots -2, -1 and 0.5 sum to -2.5, so all three flip,
            // including the one that already pointed outward.
            if (outwardSum < 0f)
            {
                for (int ti = 0; ti < toothCount; ti++)
                    outwardNormals[ti] = -outwardNormals[ti];
            }

            // Per tooth, the highest outline point (along ySign) on the outer side
            // and on the inner side of the arch.
            List<int> outerIds = new List<int>();
            List<int> innerIds = new List<int>();
            List<Vrtx> outerExtremes = new List<Vrtx>();
            List<Vrtx> innerExtremes = new List<Vrtx>();
            // Lower jaws use -1, so a smaller y counts as higher: y = -3 scores 3 and beats y =
            // -1, which scores 1.
            float ySign = mh.jawType != ModelHandler.ModelJawType.LOWER ? 1f : -1f;

            for (int ti = 0; ti < toothCount; ti++)
            {
                List<Vrtx> outline = jc.toothOutlines[ti].outline;
                // archCenter is the tooth's own outline centre here, so side splits each outline
                // by a line through that centre; a positive dot with the outward normal means the
                // outer side.
                Vector3 archCenter = translates[ti];
                Vector3 outward = outwardNormals[ti];

                Vrtx outerExt = null;
                Vrtx innerExt = null;
                float outerBest = float.MinValue;
                float innerBest = float.MinValue;
                foreach (Vrtx v in outline)
                {
                    Vector3 pos = v.position;
                    float side = Vector3.Dot(new Vector3(pos.x - archCenter.x, 0f, pos.z - archCenter.z), outward);
                    float height = ySign * pos.y;
                    // A vertex with side exactly 0 counts as outer.
                    if (side >= 0f)
                    {
                        if (height > outerBest)
                        {
                            outerBest = height;
                            outerExt = v;
                        }
                    }
                    else if (height > innerBest)
                    {
                        innerBest = height;
                        innerExt = v;
                    }
                }

                // If one side has no vertex, outline[0] stands in, so the outer and inner picks
                // can be the same vertex.
                if (outerExt == null)
                    outerExt = outline[0];
                if (innerExt == null)
                    innerExt = outline[0];

                outerExtremes.Add(outerExt);
                innerExtremes.Add(innerExt);

                Vector3 outerPos = outerExt.position;
                Vector3 innerPos = innerExt.position;

                // The end teeth are not shifted.
                bool isEndTooth = ti == 0 || ti == toothCount - 1;
                // Example: distance 2 on an upper jaw raises both points by 2 in y before
                // snapping. Distances of 0.01 or less are ignored.
                if (distance > 0.01f && !isEndTooth)
                {
                    Vector3 shift = new Vector3(0f, ySign, 0f);
                    outerPos += shift * distance;
                    innerPos += shift * distance;
                }

                // Outline positions are compared directly with Mesh.vertices, which are
                // mesh-local, so both must be in the same space.
                outerIds.Add(getClosestPoint(meshVertices, outerPos));
                innerIds.Add(getClosestPoint(meshVertices, innerPos));
            }

            // Closed ring: outer side forward, distal arc of the last tooth,
            // inner side backward, distal arc of the first tooth.
            List<Vector3> ring = new List<Vector3>();
            // contourSign is the opposite of ySign, so midpoints move against the direction of the
            // distance shift: contourDistance 0.5 on an upper jaw lowers the midpoint by 0.5 in y.
            float contourSign = mh.jawType != ModelHandler.ModelJawType.LOWER ? -1f : 1f;

            // The outer chain gives 2n-1 points for n teeth, each outer waypoint followed by the
            // snapped midpoint toward the next tooth. Three teeth yield outer0, mid, outer1, mid,
            // outer2.
            for (int k = 0; k < outerIds.Count; k++)
            {
                ring.Add(meshVertices[outerIds[k]]);
                if (k < outerIds.Count - 1)
                {
                    Vector3 mid = (meshVertices[outerIds[k]] + meshVertices[outerIds[k + 1]]) / 2f;
                    if (contourDistance > 0.01f)
                        mid += Vector3.up * contourDistance * contourSign;
                    ring.Add(meshVertices[getClosestPoint(meshVertices, mid)]);
                }
            }

            if (toothCount >= 2)
            {
                int last = toothCount - 1;
                Vector3 distalDir = translates[last] - translates[last - 1];
                distalDir.y = 0f;
                // Runs from the last tooth's outer extreme to its inner extreme along the side of
                // the outline that reaches further along distalDir. Both ends are excluded because
                // they are already in the ring.
                foreach (Vector3 p in distalArcPositions(jc.toothOutlines[last].outline, outerExtremes[last], innerExtremes[last], distalDir))
                    ring.Add(meshVertices[getClosestPoint(meshVertices, p)]);
            }

            // The inner chain runs from the last tooth back to the first, again with midpoints, so
            // the ring stays one closed loop.
            for (int k = innerIds.Count - 1; k >= 0; k--)
            {
                ring.Add(meshVertices[innerIds[k]]);
                if (k > 0)
                {
                    Vector3 mid = (meshVertices[innerIds[k]] + meshVertices[innerIds[k - 1]]) / 2f;
                    if (contourDistance > 0.01f)
                        mid += Vector3.up * contourDistance * contourSign;
                    ring.Add(meshVertices[getClosestPoint(meshVertices, mid)]);
                }
            }

            if (toothCount >= 2)
            {
                Vector3 distalDir = translates[0] - translates[1];
                distalDir.y = 0f;
                // The first tooth's arc runs from inner to outer and closes the ring back at the
                // first outer waypoint.
                foreach (Vector3 p in distalArcPositions(jc.toothOutlines[0].outline, innerExtremes[0], outerExtremes[0], distalDir))
                    ring.Add(meshVertices[getClosestPoint(meshVertices, p)]);
            }

            // Keep manually locked waypoints while the ring layout stays the same.
            if (waypointPositions == null || waypointPositions.Count != ring.Count)
            {
                // A change in ring length, for example from a different number of arc points,
                // makes the old indices meaningless, so all locks are dropped.
                waypointPositions = ring;
                lockedWaypoints.Clear();
            }
            else
            {
                // Locked entries keep their dragged positions; every other index takes the fresh
                // ring point at the same index.
                for (int k = 0; k < ring.Count && k < waypointPositions.Count; k++)
                {
                    if (!lockedWaypoints.Contains(k))
                        waypointPositions[k] = ring[k];
                }
            }

            // Every waypoint is snapped again, so locked positions also follow the current vertex
            // array and baseZoneSkip.
            List<int> ids = new List<int>();
            foreach (Vector3 wp in waypointPositions)
                ids.Add(getClosestPoint(meshVertices, wp));

            Transform mhTransform = mh.transform;
            rebuildWaypointSpheres(ids, meshVertices, mhTransform);

            // Each edge of the closed ring gets 10 samples at t = 0, 0.1, ..., 0.9, and its end
            // point comes from the next edge. 12 waypoints give 120 points, with the last edge
            // wrapping back to ids[0].
            finalOutline.Clear();
            int iterations = 10;
            for (int i = 0; i < ids.Count; i++)
            {
                Vector3 a = meshVertices[ids[i]];
                Vector3 b = meshVertices[ids[(i + 1) % ids.Count]];
                for (int j = 0; j < iterations; j++)
                {
                    float t = (float)j / (float)(iterations);
                    finalOutline.Add(Vector3.Lerp(a, b, t));
                }
            }

            // With 10 samples per waypoint, any ring with at least one waypoint passes this check.
            if (finalOutline.Count > 3)
            {
                DMeshAABBTree3 projTree = getProjectionTree(mh.dMesh);

                // Moves each sample to the closest point on the nearest dMesh triangle; a sample
                // with no triangle found keeps its position.
                void ReprojectToSurface()
                {
                    for (int i = 0; i < finalOutline.Count; i++)
                    {
                        Vector3d p = finalOutline[i];
                        int triId = projTree.FindNearestTriangle(p, double.MaxValue);
                        if (triId != -1)
                        {
                            Index3i tri = mh.dMesh.GetTriangle(triId);
                            DistPoint3Triangle3 q = new DistPoint3Triangle3(p,
                                new Triangle3d(mh.dMesh.GetVertex(tri.a), mh.dMesh.GetVertex(tri.b), mh.dMesh.GetVertex(tri.c)));
                            q.Compute();
                            finalOutline[i] = (Vector3)q.TriangleClosest;
                        }
                    }
                }
                // Returns a new list instead of editing finalOutline, treats the curve as closed
                // and uses a smoothing factor of 0.25.
                List<Vector3> SmoothOutline(int iters)
                {
                    InPlaceIterativeCurveSmooth smoother = new InPlaceIterativeCurveSmooth(
                        new DCurve3(finalOutline.Select(v => (Vector3d)v), true), 0.25f);
                    smoother.UpdateDeformation(iters);
                    return smoother.Curve.Vertices.Select(v => (Vector3)v).ToList();
                }

                // The passes alternate: smoothing pulls samples off the surface and reprojection
                // puts them back. The last pass is smoothing with 22 iterations, so the rendered
                // points are not snapped again afterwards.
                ReprojectToSurface();
                finalOutline = SmoothOutline(10);
                ReprojectToSurface();
                finalOutline = SmoothOutline(10);
                ReprojectToSurface();
                finalOutline = SmoothOutline(22);
            }

            GetComponent<TubeRenderer>().SetPositions(finalOutline.ToArray());
            // Cached only on a completed pass; onWaypointDragged and regenerateFromWaypoints
            // return early until this has run once.
            cachedMeshVertices = meshVertices;
            cachedDMesh = mh.dMesh;
            cachedMhTransform = mhTransform;
        }

        // Lazy AABB tree rebuild; the projection pass runs on every gizmo drag.
        private g3.DMeshAABBTree3 getProjectionTree(g3.DMesh3 mesh)
        {
            // With the flag off, a fresh tree is built on every call.
            if (!TeldezoFeatureFlags.LoadPerfLazyStructures)
            {
                g3.DMeshAABBTree3 t = new g3.DMeshAABBTree3(mesh);
                t.Build(); // legacy used Build() with default strategy
                return t;
            }

            // IsValid turns false once the mesh has changed since the build, so edits to the same
            // DMesh3 instance still trigger a rebuild.
            if (cachedProjTree == null ||
                !ReferenceEquals(cachedProjTreeMesh, mesh) ||
                !cachedProjTree.IsValid)
            {
                cachedProjTree = new g3.DMeshAABBTree3(mesh);
                cachedProjTree.Build(g3.DMeshAABBTree3.BuildStrategy.TopDownMidpoint, g3.DMeshAABBTree3.ClusterPolicy.Default);
                cachedProjTreeMesh = mesh;
            }
            return cachedProjTree;
        }

        // Cheap state signature for the recalc gate. Walks teeth + pontics
        // doing Transform reads + int hashing.
        private int computeStateHash(JawComposite jc)
        {
            // Order-sensitive: teeth, then pontics, each folded into h in a fixed field order, so
            // swapping two teeth changes the hash. -999 and -888 mark missing objects, so a gap
            // still shifts the result. Local transforms are read, so moving a shared parent does
            // not change the hash.
            int h = 17;
            var teeth = jc.teethModels;
            for (int i = 0; i < teeth.Count; i++)
            {
                var tm = teeth[i];
                if (tm == null || tm.boundModelGO == null)
                {
                    h = hashAcc(h, -999f);
                    continue;
                }
                var tr = tm.boundModelGO.transform;
                Vector3 lp = tr.localPosition;
                Quaternion lr = tr.localRotation;
                h = hashAcc(h, lp.x); h = hashAcc(h, lp.y); h = hashAcc(h, lp.z);
                h = hashAcc(h, lr.x); h = hashAcc(h, lr.y); h = hashAcc(h, lr.z); h = hashAcc(h, lr.w);
                h = hashAcc(h, tm.removedAtStep);
            }
            // Pontics contribute their local position and x scale only; their rotation is not
            // read.
            if (TeldezoFeatureFlags.Pontics && jc.hasPontics)
            {
                foreach (var inst in jc.ponticSet.instances)
                {
                    if (inst.go == null) { h = hashAcc(h, -888f); continue; }
                    Transform tr = inst.go.transform;
                    h = hashAcc(h, tr.localPosition.x);
                    h = hashAcc(h, tr.localPosition.y);
                    h = hashAcc(h, tr.localPosition.z);
                    h = hashAcc(h, tr.localScale.x);
                }
            }
            return h;
        }

        /// <summary>
        /// Example: h = 17 and v = 0.12345 give round(123.45) = 123, and 17 * 31 + 123 = 650.
        /// Clamping to plus or minus 1e6 keeps the scaled value within int range at 1e9, while h *
        /// 31 wraps silently in C#'s default unchecked arithmetic. Changes smaller than 0.0005 can
        /// round to the same step.
        /// </summary>
        private static int hashAcc(int h, float v)
        {
            // Quantize so that tiny float jitter doesn't change the hash.
            return h * 31 + Mathf.RoundToInt(Mathf.Clamp(v, -1e6f, 1e6f) * 1000f);
        }

        // Reuses the cached vertex array while the mesh, its vertex count and both hashes match.
        private Vector3[] getMeshVerticesCached(Mesh mesh, Vector3 teethHash, int stateH, bool force = false)
        {
            // On a match, the same array object is returned every time, so callers share it with
            // the cache and must not modify it.
            if (force ||
                cachedJawVertices == null ||
                cachedJawVerticesMesh != mesh ||
                cachedJawVerticesCount != mesh.vertexCount ||
                cachedJawVerticesHash != teethHash ||
                cachedJawVerticesStateHash != stateH)
            {
                cachedJawVertices = mesh.vertices;
                cachedJawVerticesMesh = mesh;
                cachedJawVerticesCount = mesh.vertexCount;
                cachedJawVerticesHash = teethHash;
                cachedJawVerticesStateHash = stateH;
            }
            return cachedJawVertices;
        }

        /// <summary>
        /// Calls clearSpheres with no parent, so the sweep falls back to cachedMhTransform.
        /// </summary>
        private void OnDisable()
        {
            // Without this the sphere GameObjects outlive the component and pile up.
            clearSpheres();
        }

        // Shows or hides the waypoint spheres together with the jaw selection.
        public void setSpheresVisible(bool visible)
        {
            // Stored so that spheres created by later rebuilds also start hidden; destroyed
            // entries in the list fail the null check and are skipped.
            spheresJawVisible = visible;
            foreach (var go in waypointSpheres)
            {
                if (go != null)
                    go.SetActive(visible);
            }
        }

        public static Material getSphereMaterial(SphereRole role)
        {
            // All three materials are created together whenever any one is missing, and they are
            // static, so every instance shares them. Without the Sprites/Default shader the method
            // returns null, and callers then leave the sphere's own material.
            if (sphereMatPrimary == null || sphereMatMidpoint == null || sphereMatLocked == null)
            {
                Shader litShader = Shader.Find("Sprites/Default");
                if (litShader == null)
                    return null;
                sphereMatPrimary = new Material(litShader) { name = "WP_Primary", color = TeldezoColors.blueColor };
                sphereMatMidpoint = new Material(litShader) { name = "WP_Midpoint", color = new Color(0.4627451f, 0.8980392f, 0.9490196f, 1f) };
                sphereMatLocked = new Material(litShader) { name = "WP_Locked", color = TeldezoColors.redColor };
            }

            switch (role)
            {
                case SphereRole.Midpoint: return sphereMatMidpoint;
                case SphereRole.Locked:   return sphereMatLocked;
                default:                  return sphereMatPrimary;
            }
        }

        /// <summary>
        /// The old spheres are always destroyed first; when the component is inactive or disabled,
        /// the method stops after that and leaves no spheres.
        /// </summary>
        private void rebuildWaypointSpheres(List<int> waypoints, Vector3[] vertices, Transform parent)
        {
            clearSpheres(parent);
            if (!isActiveAndEnabled)
                return;
            if (parent == null || vertices == null || waypoints == null)
                return;

            // id is the waypoint index and serves as the name suffix, the lock lookup and the
            // handle's index, so the handle reports back the index onWaypointDragged expects.
            // Indices outside vertices are skipped, including -1 from getClosestPoint.
            for (int id = 0; id < waypoints.Count; id++)
            {
                int idx = waypoints[id];
                if (idx < 0 || idx >= vertices.Length)
                    continue;

                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "WP_" + id;
                // The vertex is mesh-local, so parent.TransformPoint places the sphere on it in
                // world space. The 0.9 scale is set after parenting and is therefore relative to
                // the parent.
                go.transform.SetParent(parent, true);
                go.transform.position = parent.TransformPoint(vertices[idx]);
                go.transform.localScale = Vector3.one * 0.9f;
                go.layer = gameObject.layer;

                // Locked waypoints always render red; unlocked ones alternate blue and cyan.
                bool locked = lockedWaypoints.Contains(id);
                var rend = go.GetComponent<Renderer>();
                // Example: unlocked index 4 gets Primary, unlocked index 5 gets Midpoint, and
                // locked index 5 gets Locked.
                Material mat = getSphereMaterial(locked ? SphereRole.Locked : (id % 2 == 0 ? SphereRole.Primary : SphereRole.Midpoint));
                if (rend != null && mat != null) rend.sharedMaterial = mat;

                // LeanSelectable + the handle drive per-waypoint hover/selection on the jaw.
                go.AddComponent<LeanSelectable>();
                var handle = go.AddComponent<MillingWaypointHandle>();
                handle.setup(this, id, locked);

                if (!spheresJawVisible)
                    go.SetActive(false);

                waypointSpheres.Add(go);
            }
        }

        // Also sweeps leftover "WP_" children of the parent, so spheres don't stack up.
        private void clearSpheres(Transform sweepParent = null)
        {
            // Outside play mode, Unity does not allow the deferred Destroy, so DestroyImmediate is
            // used there.
            foreach (var go in waypointSpheres)
            {
                if (go == null) continue;
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(go);
                else
                    UnityEngine.Object.DestroyImmediate(go);
            }
            waypointSpheres.Clear();

            // Fall back to the mesh host transform when no parent was given.
            Transform roots = sweepParent != null ? sweepParent : cachedMhTransform;
            if (roots == null) return;

            // Iterates backward because DestroyImmediate removes a child at once, which would
            // shift the indices ahead of a forward loop. Any child whose name starts with WP_ is
            // removed, whoever created it.
            for (int i = roots.childCount - 1; i >= 0; i--)
            {
                Transform child = roots.GetChild(i);
                if (child.name.StartsWith("WP_"))
                {
                    if (Application.isPlaying)
                        UnityEngine.Object.Destroy(child.gameObject);
                    else
                        UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }
        }

        // Snaps and locks the closest vertex under the dragged sphere, then bleeds
        // a share of the shift into the immediate neighbours so the
        // ring smooths around the drop instead of snapping back.
        public void onWaypointDragged(int draggedIndex, Vector3 newWorldPos)
        {
            if (waypointPositions == null || cachedMeshVertices == null)
                return;
            if (draggedIndex < 0 || draggedIndex >= waypointPositions.Count)
                return;

            // The world position is converted into mesh-local space to match cachedMeshVertices,
            // and the dragged waypoint snaps to the nearest vertex rather than the exact drop
            // point.
            Vector3 localTarget = cachedMhTransform.InverseTransformPoint(newWorldPos);
            int closest = getClosestPoint(cachedMeshVertices, localTarget);
            Vector3 previousPosition = waypointPositions[draggedIndex];
            waypointPositions[draggedIndex] = cachedMeshVertices[closest];
            lockedWaypoints.Add(draggedIndex);

            // Propagate 30% of the drag delta to the two immediate neighbours.
            const float propagateRate = 0.3f;
            // The delta runs from the waypoint's old position to the snapped vertex. Example: a
            // delta of (2, 0, 0) moves each unlocked neighbour's target by (0.6, 0, 0), and that
            // target then snaps to a vertex too.
            Vector3 dragDelta = cachedMeshVertices[closest] - previousPosition;

            int totalCount = waypointPositions.Count;
            // Indices wrap around the closed ring: with 10 waypoints, dragging index 0 affects 9
            // and 1. With one waypoint, both neighbours are the locked dragged index and nothing
            // propagates. With two, prev and next are the same waypoint, which is nudged twice.
            int prevIndex = (draggedIndex - 1 + totalCount) % totalCount;
            int nextIndex = (draggedIndex + 1) % totalCount;

            if (!lockedWaypoints.Contains(prevIndex))
            {
                Vector3 target = waypointPositions[prevIndex] + dragDelta * propagateRate;
                int mc = getClosestPoint(cachedMeshVertices, target);
                waypointPositions[prevIndex] = cachedMeshVertices[mc];
            }
            if (!lockedWaypoints.Contains(nextIndex))
            {
                Vector3 target = waypointPositions[nextIndex] + dragDelta * propagateRate;
                int mc = getClosestPoint(cachedMeshVertices, target);
                waypointPositions[nextIndex] = cachedMeshVertices[mc];
            }

            // Neighbours are not locked, so a later recalculation can still move them.
            regenerateFromWaypoints();
        }

        // Rebuilds the curve from the current waypointPositions without touching
        // tooth or jaw state. Used by onWaypointDragged for quick interactive updates.
        private void regenerateFromWaypoints()
        {
            // Repeats the tail of findOutline against the cached data. It does not refresh
            // cachedMeshVertices or baseZoneSkip, so it works against the mesh state and skip set
            // of the last full pass.
            if (waypointPositions == null || cachedMeshVertices == null)
                return;

            List<int> ids = new List<int>();
            foreach (Vector3 wp in waypointPositions)
                ids.Add(getClosestPoint(cachedMeshVertices, wp));

            rebuildWaypointSpheres(ids, cachedMeshVertices, cachedMhTransform);

            finalOutline.Clear();
            int iterations = 10;
            for (int i = 0; i < ids.Count; i++)
            {
                Vector3 a = cachedMeshVertices[ids[i]];
                Vector3 b = cachedMeshVertices[ids[(i + 1) % ids.Count]];
                for (int j = 0; j < iterations; j++)
                {
                    float t = (float)j / (float)(iterations);
                    finalOutline.Add(Vector3.Lerp(a, b, t));
                }
            }

            // This check only guards the reprojection and smoothing stage; without a cached
            // DMesh3, the curve is just the straight-line samples.
            if (finalOutline.Count > 3 && cachedDMesh != null)
            {
                DMeshAABBTree3 projTree = getProjectionTree(cachedDMesh);

                void ReprojectToSurface()
                {
                    for (int i = 0; i < finalOutline.Count; i++)
                    {
                        Vector3d p = finalOutline[i];
                        int triId = projTree.FindNearestTriangle(p, double.MaxValue);
                        if (triId != -1)
                        {
                            Index3i tri = cachedDMesh.GetTriangle(triId);
                            DistPoint3Triangle3 q = new DistPoint3Triangle3(p,
                                new Triangle3d(cachedDMesh.GetVertex(tri.a), cachedDMesh.GetVertex(tri.b), cachedDMesh.GetVertex(tri.c)));
                            q.Compute();
                            finalOutline[i] = (Vector3)q.TriangleClosest;
                        }
                    }
                }
                List<Vector3> SmoothOutline(int iters)
                {
                    InPlaceIterativeCurveSmooth smoother = new InPlaceIterativeCurveSmooth(
                        new DCurve3(finalOutline.Select(v => (Vector3d)v), true), 0.25f);
                    smoother.UpdateDeformation(iters);
                    return smoother.Curve.Vertices.Select(v => (Vector3)v).ToList();
                }

                // Same three rounds as findOutline, so dragged and recalculated curves are
                // smoothed alike.
                ReprojectToSurface();
                finalOutline = SmoothOutline(10);
                ReprojectToSurface();
                finalOutline = SmoothOutline(10);
                ReprojectToSurface();
                finalOutline = SmoothOutline(22);
            }

            GetComponent<TubeRenderer>().SetPositions(finalOutline.ToArray());
        }

        // Finds the extremes of each tooth outline relative to the arch centre
        // and the planes around them.
        private void findExtremes(JawComposite jc, ModelHandler mh, List<VertexInfo> meshVerticesInfo, int filterYDirection)
        {
            // avgCenter is the XZ mean of the per-tooth outline averages, as in findOutline.
            Vector3 avgCenter = Vector3.zero;

            for (int i = 0; i < jc.toothOutlines.Count; i++)
            {
                Vector3 outlineAverage = Vector3.zero;
                foreach (var outlineV in jc.toothOutlines[i].outline)
                {
                    outlineAverage += outlineV.position;
                }

                outlineAverage /= (float)jc.toothOutlines[i].outline.Count;
                avgCenter += new Vector3(
                    outlineAverage.x,
                    0,
                    outlineAverage.z);
            }

            if (jc.toothOutlines.Count > 0)
                avgCenter /= (float)jc.toothOutlines.Count;

            for (int i = 0; i < jc.toothOutlines.Count; i++)
            {
                ToothOutline to = jc.toothOutlines[i];
                // teethModels[i] is paired with toothOutlines[i], so both lists must be in the
                // same order, with at least as many teeth as outlines.
                ToothModel tm = jc.teethModels[i];
                Vector3 toothPos = tm.boundModelGO.transform.localPosition;
                Quaternion toothRot = tm.boundModelGO.transform.localRotation;
                // info.transform below appends a translation by -centroid, so a point p maps to
                // toothRot * (p - centroid) + toothPos.
                Matrix4x4 toothTransform = Matrix4x4.TRS(toothPos, toothRot, Vector3.one);

                Vector3 outlineOrigin = Vector3.zero;
                foreach (var outlineV in to.outline)
                {
                    outlineOrigin += outlineV.position;
                }

                outlineOrigin /= (float)to.outline.Count;

                // The front extreme is the outline vertex farthest from avgCenter in XZ, and the
                // back extreme the nearest; on ties the earlier vertex is kept.
                Vrtx frontExtreme = to.outline[0];
                Vrtx backExtreme = to.outline[0];

                float maxSum = float.MinValue;
                float minSum = float.MaxValue;

                foreach (var outlineV in to.outline)
                {
                    float dist = Vector3.Distance(new Vector3((float)outlineV.position.x, 0, (float)outlineV.position.z), new Vector3(avgCenter.x, 0, avgCenter.z));
                    if (dist > maxSum)
                    {
                        maxSum = dist;
                        frontExtreme = outlineV;
                    }

                    if (dist < minSum)
                    {
                        minSum = dist;
                        backExtreme = outlineV;
                    }
                }

                Vector3 frontVector = new Vector3(outlineOrigin.x - avgCenter.x, 0, outlineOrigin.z - avgCenter.z).normalized;
                // A tooth centred on avgCenter normalizes to zero, so the fallback uses the
                // outline origin's own x and z. z is clamped to at least 0.001, so the vector is
                // never zero.
                if (frontVector.sqrMagnitude < 0.001f)
                    frontVector = new Vector3(outlineOrigin.x, 0, Mathf.Max(outlineOrigin.z, 0.001f)).normalized;
                // Lower jaws cross with up and other jaws with down, so the horizontal side
                // direction flips with the jaw type.
                Vector3 tempVector = Vector3.Cross(frontVector, mh.jawType == ModelHandler.ModelJawType.LOWER ? Vector3.up : Vector3.down);

                Vector3 leftVector = tempVector.normalized;
                // planeB contains the radial direction and splits the outline into its two sides;
                // planeA faces outward and splits it into front and rear.
                Plane3d planeB = new Plane3d(leftVector, outlineOrigin);
                Plane3d planeA = new Plane3d(frontVector, outlineOrigin);
                (List<Vrtx>, List<Vrtx>) sideSplit = splitOutlineByPlane(to.outline, planeB, 0.15f);
                (List<Vrtx>, List<Vrtx>) topDownSplit = splitOutlineByPlane(to.outline, planeA, 0.15f);

                ToothOutlineInfo info = new ToothOutlineInfo();
                info.centroidAvg = outlineOrigin;
                info.frontNormal = frontVector;
                info.leftNormal = leftVector.normalized;
                info.transform = toothTransform * Matrix4x4.Translate(-tm.centroid);

                info.FrontPath.AddRange(topDownSplit.Item1);
                info.RearPath.AddRange(topDownSplit.Item2);
                info.SideLeftPath.AddRange(sideSplit.Item1);
                info.SideRightPath.AddRange(sideSplit.Item2);

                info.frontExtremeVector = frontExtreme.position;
                info.backExtremeVector = backExtreme.position;
                info.frontExtremeVrtx = frontExtreme;
                info.backExtremeVrtx = backExtreme;

                info.centroid = tm.centroid;
                info.longAxisVector = tm.longAxis;

                // Since the vertex data overlap in positions between outline and meshVertices this approach can be used
                int frontShiftedExtremeId = getClosestPoint(mh.dMesh, frontExtreme.position);
                int backShiftedExtremeId = getClosestPoint(mh.dMesh, backExtreme.position);
                Debug.Log($"Tooth {i}: FID={frontShiftedExtremeId} BID={backShiftedExtremeId} | VestDir={frontVector}");

                // The normal lies in XZ, perpendicular to the front vertex's direction from the
                // origin. A front vertex at (3, y, 4) gives (-4, 0, 3), normalized to (-0.8, 0,
                // 0.6). Both intersection planes share this normal.
                Vector3d left = Vector3d.Cross(
                    new Vector3d(meshVerticesInfo[frontShiftedExtremeId].position.x, 0,
                        Mathf.Max(meshVerticesInfo[frontShiftedExtremeId].position.z, 0.001f)),
                    Vector3d.AxisY).Normalized;
                // The front plane passes through the front extreme mapped by info.transform, and
                // the back plane through the untransformed back mesh vertex.
                info.frontVectorIntersectionPlane = new Plane3d(left,
                    info.transform.MultiplyPoint(info.frontExtremeVector));

                info.backVectorIntersectionPlane = new Plane3d(left,
                    (Vector3d)meshVerticesInfo[backShiftedExtremeId].position);
                info.frontVectorFacePlane = planeA;
                // Faces opposite to planeA, through the same outline origin.
                info.backVectorFacePlane = new Plane3d(planeA.Normal * -1, (Vector3d)outlineOrigin);

                info.frontShiftedExtremeId = frontShiftedExtremeId;
                info.backShiftedExtremeId = backShiftedExtremeId;

                toothOutlineInfos.Add(info);
            }
        }

        private void findCountours(Vector3[] meshVertices, List<VertexInfo> meshVerticesInfo, int filterYDirectionOpposite, DijkstraGraphDistance dkGraphDistance)
        {
            // Walks neighbouring tooth pairs, so n teeth produce n-1 front and n-1 back midpoints,
            // each stored on both teeth of its pair.
            for (int i = 1; i < toothOutlineInfos.Count; i++)
            {
                // The previous tooth's front and rear paths are matched against the current
                // tooth's to find where the two outlines come closest.
                ToothOutlineInfo ccUpOutline = toothOutlineInfos[i - 1];
                ToothOutlineInfo curUpOutline = toothOutlineInfos[i];

                (Vrtx, Vrtx) frontMidExtremePoints = findClosestVrtxes(ccUpOutline.FrontPath, curUpOutline.FrontPath,
                    ccUpOutline.frontExtremeVrtx, curUpOutline.frontExtremeVrtx);
                (Vrtx, Vrtx) rearMidExtremePoints = findClosestVrtxes(ccUpOutline.RearPath, curUpOutline.RearPath,
                    ccUpOutline.backExtremeVrtx, curUpOutline.backExtremeVrtx);

                Vector3 t1v = ccUpOutline.transform.MultiplyPoint(ccUpOutline.frontExtremeVector);
                Vector3 t2v = curUpOutline.transform.MultiplyPoint(curUpOutline.frontExtremeVector);
                Vector3 t3v = ccUpOutline.transform.MultiplyPoint(ccUpOutline.backExtremeVector);
                Vector3 t4v = curUpOutline.transform.MultiplyPoint(curUpOutline.backExtremeVector);

                ccUpOutline.frontIncreaseMiddleVector = frontMidExtremePoints.Item1.position;
                curUpOutline.frontDecreaseMiddleVector = frontMidExtremePoints.Item2.position;
                ccUpOutline.backIncreaseMiddleVector = rearMidExtremePoints.Item1.position;
                curUpOutline.backDecreaseMiddleVector = rearMidExtremePoints.Item2.position;

                Vector3 t1 = ccUpOutline.transform.MultiplyPoint(ccUpOutline.frontIncreaseMiddleVector);
                Vector3 t2 = curUpOutline.transform.MultiplyPoint(curUpOutline.frontDecreaseMiddleVector);
                Vector3 t3 = ccUpOutline.transform.MultiplyPoint(ccUpOutline.backIncreaseMiddleVector);
                Vector3 t4 = curUpOutline.transform.MultiplyPoint(curUpOutline.backDecreaseMiddleVector);

                // interpolation distant
                float interpDist1 = Vector3.Distance(t1v, t1);
                float interpDist2 = Vector3.Distance(t2v, t2);

                float interpDist3 = Vector3.Distance(t3v, t3);
                float interpDist4 = Vector3.Distance(t4v, t4);

                // Each interp is the previous tooth's share of the gap. Distances 1 and 3 give
                // 0.25, so the point lies a quarter of the way from the previous tooth's shifted
                // extreme to the current tooth's, and is then snapped to a vertex.
                float interp = interpDist1 / (interpDist1 + interpDist2);
                float interp2 = interpDist3 / (interpDist3 + interpDist4);
                int frontMidShiftedExtremeId =
                    getClosestPoint(meshVertices,
                        Vector3.Lerp(meshVertices[ccUpOutline.frontShiftedExtremeId],
                            meshVertices[curUpOutline.frontShiftedExtremeId], interp));
                int backMidShiftedExtremeId =
                    getClosestPoint(meshVertices, Vector3.Lerp(meshVertices[ccUpOutline.backShiftedExtremeId],
                        meshVertices[curUpOutline.backShiftedExtremeId], interp2));

                // Allign middle vrtxez to (virtual) next frontal plane
                if (targetContourDistance > 0.001f)
                {
                    // These planes use the averaged intersection-plane normals and pass through
                    // the snapped midpoints; getBestShiftedVertex only considers vertices within
                    // 0.5 of them.
                    Plane3d frontEmis = new Plane3d(
                        (ccUpOutline.frontVectorIntersectionPlane.Normal +
                         curUpOutline.frontVectorIntersectionPlane.Normal) / 2,
                        meshVertices[frontMidShiftedExtremeId]);
                    Plane3d backEmis = new Plane3d(
                        (ccUpOutline.backVectorIntersectionPlane.Normal +
                         curUpOutline.backVectorIntersectionPlane.Normal) / 2, meshVertices[backMidShiftedExtremeId]);

                    Plane3d frontOutisde = new Plane3d(
                        (ccUpOutline.frontVectorFacePlane.Normal + curUpOutline.frontVectorFacePlane.Normal) / 2,
                        (t1 + t2) / 2);
                    Plane3d backOutisde = new Plane3d(
                        (ccUpOutline.backVectorFacePlane.Normal + curUpOutline.backVectorFacePlane.Normal) / 2,
                        (t3 + t4) / 2);

                    List<Plane3d> makeFrontListTest = new List<Plane3d>();
                    // This plane uses the midpoint's own position as its normal and passes through
                    // the origin, so requiring WhichSide == 1 keeps vertices on the midpoint's
                    // side of the origin.
                    makeFrontListTest.Add(new Plane3d(meshVertices[frontMidShiftedExtremeId], Vector3d.Zero));
                    List<Plane3d> FrontAllowMovingPlane =
                        makeFrontListTest;
                    List<Plane3d> makeBackListTest = new List<Plane3d>();
                    makeBackListTest.Add(new Plane3d(meshVertices[backMidShiftedExtremeId], Vector3d.Zero));
                    List<Plane3d> BackAllowMovingPlane =
                        makeBackListTest;

                    // Looks for a vertex targetContourDistance away from the midpoint whose normal
                    // agrees with the averaged outward face normal.
                    frontMidShiftedExtremeId = getBestShiftedVertex(meshVerticesInfo, meshVertices[frontMidShiftedExtremeId],
                        frontEmis, FrontAllowMovingPlane, frontOutisde.Normal, targetContourDistance, filterYDirectionOpposite);
                    backMidShiftedExtremeId = getBestShiftedVertex(meshVerticesInfo, meshVertices[backMidShiftedExtremeId],
                        backEmis, BackAllowMovingPlane, backOutisde.Normal, targetContourDistance, filterYDirectionOpposite);
                }

                // Paths are traced in arch order on meshVertices: previous tooth's extreme to the
                // midpoint, then midpoint to the current tooth's extreme.
                toothOutlineInfos[i - 1].pathToNextFront =
                    traceTwoVrtxes(ccUpOutline.frontShiftedExtremeId, frontMidShiftedExtremeId, meshVertices, dkGraphDistance);
                toothOutlineInfos[i].pathToPreviousFront = traceTwoVrtxes(frontMidShiftedExtremeId,
                    curUpOutline.frontShiftedExtremeId, meshVertices, dkGraphDistance);

                toothOutlineInfos[i - 1].pathToNextBack =
                    traceTwoVrtxes(ccUpOutline.backShiftedExtremeId, backMidShiftedExtremeId, meshVertices, dkGraphDistance);
                toothOutlineInfos[i].pathToPreviousBack =
                    traceTwoVrtxes(backMidShiftedExtremeId, curUpOutline.backShiftedExtremeId, meshVertices, dkGraphDistance);

                toothOutlineInfos[i - 1].frontNextMiddleShiftedId = frontMidShiftedExtremeId;
                toothOutlineInfos[i - 1].backNextMiddleShiftedId = backMidShiftedExtremeId;
                toothOutlineInfos[i].frontPreviousMiddleShiftedId = frontMidShiftedExtremeId;
                toothOutlineInfos[i].backPreviousMiddleShiftedId = backMidShiftedExtremeId;
            }
        }

        private List<Vector3> generateFullPath(Vector3[] deformedPath, List<int> endVrtxes, DijkstraGraphDistance dkGraphDistance)
        {
            //trace all points between closest middles
            List<Vector3> outList = new List<Vector3>();
            List<Vector3> outList2 = new List<Vector3>();
            // Only interior teeth contribute their traced paths; the first and last teeth are
            // joined through their half rings below.
            for (int i = 0; i < toothOutlineInfos.Count; i++)
            {
                ToothOutlineInfo toi = toothOutlineInfos[i];
                if (i != 0 && i != toothOutlineInfos.Count - 1)
                {
                    outList.AddRange(toi.pathToPreviousFront);
                    outList.AddRange(toi.pathToNextFront);
                    outList2.AddRange(toi.pathToPreviousBack);
                    outList2.AddRange(toi.pathToNextBack);
                }
            }

            // Close the ring around the last and the first tooth.
            JawComposite jc = GetComponentInParent<JawComposite>();
            var lastTo = toothOutlineInfos.Last();
            // endVrtxes holds four vertex IDs into deformedPath: [0] and [1] bracket the last
            // tooth's half ring, and [2] and [3] bracket the first tooth's.
            List<Vrtx> otherHalfBack = getBackHalfRing(lastTo.frontExtremeVrtx, lastTo.backExtremeVrtx, jc.toothOutlines[toothOutlineInfos.Count - 1].outline);
            outList.AddRange(traceTwoVrtxes(endVrtxes[0], getClosestPoint(deformedPath, otherHalfBack[0].position), deformedPath, dkGraphDistance));
            // Half-ring vertices are mapped through the tooth's transform before being appended,
            // while the traced segments come from deformedPath directly.
            otherHalfBack.ForEach(vrtx => outList.Add(lastTo.transform.MultiplyPoint(vrtx.position)));
            // The inner list is reversed so it runs from the last tooth back toward the first,
            // continuing the loop after the last tooth's half ring.
            outList2.Reverse();
            outList.AddRange(traceTwoVrtxes(getClosestPoint(deformedPath, otherHalfBack[otherHalfBack.Count - 1].position), endVrtxes[1], deformedPath, dkGraphDistance));
            outList.AddRange(outList2);
            var firstTo = toothOutlineInfos[0];
            List<Vrtx> otherHalfFront = getBackHalfRing(firstTo.frontExtremeVrtx, firstTo.backExtremeVrtx, jc.toothOutlines[0].outline);
            // Reversed, so this half ring is appended in the opposite vertex order to the one
            // getBackHalfRing returns.
            otherHalfFront.Reverse();
            outList.AddRange(traceTwoVrtxes(endVrtxes[2], getClosestPoint(deformedPath, otherHalfFront[0].position), deformedPath, dkGraphDistance));
            otherHalfFront.ForEach(mto => outList.Add(firstTo.transform.MultiplyPoint(mto.position)));
            outList.AddRange(traceTwoVrtxes(getClosestPoint(deformedPath, otherHalfFront[otherHalfFront.Count - 1].position), endVrtxes[3], deformedPath, dkGraphDistance));

            return outList;
        }

        // Returns the half of the outline between the two vertices whose middle has the smaller z.
        private List<Vrtx> getBackHalfRing(Vrtx furtherVrtx, Vrtx closerVrtx, List<Vrtx> outline)
        {
            List<Vrtx> pathA = new List<Vrtx>();
            List<Vrtx> pathB = new List<Vrtx>();

            // Example with 10 vertices, further at 2 and closer at 6: pathA is indices 2 to 5, and
            // pathB is 6 to 9 then 0 to 1, reversed to 1, 0, 9, 8, 7, 6. The z of pathA[2] (index
            // 4) is compared with that of pathB[3] (index 8).
            int furtherIndex = outline.IndexOf(furtherVrtx);
            int closerIndex = outline.IndexOf(closerVrtx);

            if (furtherIndex < closerIndex)
            {
                pathA.AddRange(outline.GetRange(furtherIndex, closerIndex - furtherIndex));
                pathB.AddRange(outline.GetRange(closerIndex, outline.Count - closerIndex));
                pathB.AddRange(outline.GetRange(0, furtherIndex));
                pathB.Reverse();
            }
            else
            {
                // In this branch pathA is reversed instead, so it runs from just before the
                // further vertex down to the closer one.
                pathA.AddRange(outline.GetRange(closerIndex, furtherIndex - closerIndex));
                pathB.AddRange(outline.GetRange(furtherIndex, outline.Count - furtherIndex));
                pathB.AddRange(outline.GetRange(0, closerIndex));

                pathA.Reverse();
            }

            if (pathA[pathA.Count / 2].position.z < pathB[pathB.Count / 2].position.z)
                return pathA;
            return pathB;
        }

        // Only closest vertex matching - but when there are two identical back vertex (on different triangles - it would take the closest to the point)
        private int getClosestPoint(Vector3[] vertices, Vector3 point)
        {
            // Linear scan with a strict comparison, so on equal distances the lowest index wins.
            // Returns -1 when the array is empty or every vertex is in baseZoneSkip.
            int minId = -1;
            double minVal = Double.MaxValue;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Skip vertices reserved for Gum/Base finishing
                if (baseZoneSkip != null && baseZoneSkip.Contains(i)) continue;

                var dist = Vector3.Distance(vertices[i], point);
                if (minVal > dist)
                {
                    minVal = dist;
                    minId = i;
                }
            }

            return minId;
        }

        // Outline points strictly between from and to, walking the way round
        // that reaches further along distalDir.
        private List<Vector3> distalArcPositions(List<Vrtx> outline, Vrtx from, Vrtx to, Vector3 distalDir)
        {
            List<Vector3> result = new List<Vector3>();
            if (outline == null || outline.Count < 3 || from == null || to == null)
                return result;

            int count = outline.Count;
            int fromIndex = outline.IndexOf(from);
            int toIndex = outline.IndexOf(to);
            if (fromIndex < 0 || toIndex < 0 || fromIndex == toIndex)
                return result;

            List<int> forwardArc = new List<int>();
            // Both walks include the two endpoints. Example with 8 vertices, from 1 and to 4:
            // forward is 1, 2, 3, 4 and backward is 1, 0, 7, 6, 5, 4.
            for (int idx = fromIndex; ; idx = (idx + 1) % count)
            {
                forwardArc.Add(idx);
                if (idx == toIndex)
                    break;
            }

            List<int> backwardArc = new List<int>();
            for (int idx = fromIndex; ; idx = (idx - 1 + count) % count)
            {
                backwardArc.Add(idx);
                if (idx == toIndex)
                    break;
            }

            // An arc scores by its single furthest point along distalDir, not by an average; on a
            // tie the forward arc is chosen.
            float Score(List<int> arc)
            {
                float best = float.MinValue;
                foreach (int idx in arc)
                    best = Mathf.Max(best, Vector3.Dot(outline[idx].position, distalDir));
                return best;
            }

            List<int> chosen = Score(forwardArc) >= Score(backwardArc) ? forwardArc : backwardArc;
            // Skips the first and last entries, so the forward example above yields the positions
            // of vertices 2 and 3.
            for (int k = 1; k < chosen.Count - 1; k++)
                result.Add(outline[chosen[k]].position);

            return result;
        }

        // Closest vertex on the outer (or inner) side of the point's radius around the
        // arch centre; falls back to the plain closest vertex.
        private int getClosestPointRadial(Vector3[] vertices, Vector3 point, Vector3 archCenter, bool outer)
        {
            // Example: for a point at radius 10 from the centre in XZ, outer skips vertices closer
            // than 9.5, and inner skips those beyond 10.5. Squared distances are compared, which
            // keeps the same order.
            float cx = archCenter.x;
            float cz = archCenter.z;
            float pr = Mathf.Sqrt((point.x - cx) * (point.x - cx) + (point.z - cz) * (point.z - cz));

            int minId = -1;
            float minVal = float.MaxValue;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Skip vertices reserved for Gum/Base finishing
                if (baseZoneSkip != null && baseZoneSkip.Contains(i)) continue;

                Vector3 v = vertices[i];
                float vr = Mathf.Sqrt((v.x - cx) * (v.x - cx) + (v.z - cz) * (v.z - cz));
                if (outer && vr < pr - 0.5f) continue;
                if (!outer && vr > pr + 0.5f) continue;

                float d = Vector3.SqrMagnitude(v - point);
                if (d < minVal)
                {
                    minVal = d;
                    minId = i;
                }
            }

            // Falls back to the unrestricted search when the band holds no usable vertex.
            return minId == -1 ? getClosestPoint(vertices, point) : minId;
        }

        private int getClosestPoint(DMesh3 mesh, Vector3d point)
        {
            // Iterates only valid dMesh vertex IDs; squared distance picks the same winner as
            // plain distance, and the result is -1 when every vertex is skipped.
            int minId = -1;
            double minVal = Double.MaxValue;
            foreach (var idx in mesh.VertexIndices())
            {
                // Skip vertices reserved for Gum/Base finishing
                if (baseZoneSkip != null && baseZoneSkip.Contains(idx)) continue;

                var dist = mesh.GetVertex(idx).DistanceSquared(point);
                if (minVal > dist)
                {
                    minVal = dist;
                    minId = idx;
                }
            }

            return minId;
        }

        private (Vrtx, Vrtx) findClosestVrtxes(List<Vrtx> firstList, List<Vrtx> secondList, Vrtx firstStart, Vrtx secondStart)
        {
            // The first pass finds the globally closest pair. The starting limit of 10000 means
            // that if no pair is closer, the first elements of both lists remain the answer.
            Vrtx minVrtx = firstList[0];
            Vrtx minVrtx2 = secondList[0];
            double minLength = 10000;

            for (int i = 0; i < firstList.Count; i++)
            {
                for (int j = 0; j < secondList.Count; j++)
                {
                    Vrtx first = firstList[i];
                    Vrtx second = secondList[j];
                    double len = first.position.Distance(second.position);

                    if (len < minLength)
                    {
                        minLength = len;
                        minVrtx = first;
                        minVrtx2 = second;
                    }
                }
            }

            // Any pair within 0.1 of the minimum counts. The search starts at firstStart's index,
            // walks forward and then backward, and returns the first such pair, so a near-minimum
            // pair close to firstStart in list order beats the exact minimum farther away. A
            // minimum of 0.40 gives a tolerance of 0.50.
            double maxDistance = minLength + 0.1;

            //first step
            int lastMinI = firstList.IndexOf(firstStart);

            for (int i = lastMinI; i < firstList.Count; i++)
            {
                for (int j = 0; j < secondList.Count; j++)
                {
                    Vrtx first = firstList[i];
                    Vrtx second = secondList[j];
                    var len = first.position.Distance(second.position);

                    if (len <= maxDistance)
                    {
                        return (first, second);
                    }
                }
            }

            for (int i = lastMinI; i >= 0; i--)
            {
                for (int j = 0; j < secondList.Count; j++)
                {
                    Vrtx first = firstList[i];
                    Vrtx second = secondList[j];
                    var len = first.position.Distance(second.position);

                    if (len <= maxDistance)
                    {
                        return (first, second);
                    }
                }
            }

            return (minVrtx, minVrtx2);
        }

        // outline is split by second plane into 2
        private (List<Vrtx>, List<Vrtx>) splitOutlineByPlane(List<Vrtx> outline, Plane3d plane, float removeFromSides = 0)
        {
            // The outline is treated as a ring. firstIndex is the first vertex on the other side
            // from vertex 0, and secondIndex the first vertex after it that is back on vertex 0's
            // side. Vertices in [firstIndex, secondIndex) form one side and the rest form the
            // other; firstList holds the side where WhichSide is positive.
            bool beginFront = plane.WhichSide(outline.First().position) > 0;
            int firstIndex = -1;
            // If the crossing back is never seen, secondIndex stays at the last vertex, which then
            // lands on vertex 0's side.
            int secondIndex = outline.Count - 1;

            for (int i = 0; i < outline.Count; i++)
            {
                if (firstIndex == -1)
                {
                    if (plane.WhichSide(outline[i].position) > 0 != beginFront)
                    {
                        firstIndex = i;
                    }
                }
                else if (secondIndex == outline.Count - 1)
                {
                    if (plane.WhichSide(outline[i].position) > 0 == beginFront)
                    {
                        secondIndex = i;
                        break;
                    }
                }
            }

            List<Vrtx> firstList = new List<Vrtx>();
            List<Vrtx> secondList = new List<Vrtx>();

            Debug.Log($"FI: {firstIndex} | SI: {secondIndex} | Count: {outline.Count} | BeginFront?: {beginFront}");
            for (int i = firstIndex; i < secondIndex; i++)
            {
                if (beginFront)
                    secondList.Add(outline[i]);
                else
                    firstList.Add(outline[i]);
            }

            // These two loops append from secondIndex to the end and then from 0 up to firstIndex,
            // so the wrapped side stays contiguous along the ring.
            for (int i = secondIndex; i < outline.Count; i++)
            {
                if (beginFront)
                    firstList.Add(outline[i]);
                else
                    secondList.Add(outline[i]);
            }

            for (int i = 0; i < firstIndex; i++)
            {
                if (beginFront)
                    firstList.Add(outline[i]);
                else
                    secondList.Add(outline[i]);
            }

            // Trims ceil(count * removeFromSides) from each end of each list: 10 vertices at 0.15
            // give ceil(1.5) = 2 per end, leaving 6.
            int first = Mathf.CeilToInt(firstList.Count * removeFromSides);
            int second = Mathf.CeilToInt(secondList.Count * removeFromSides);
            firstList.RemoveRange(0, first);
            firstList.RemoveRange(firstList.Count - first, first);
            secondList.RemoveRange(0, second);
            secondList.RemoveRange(secondList.Count - second, second);

            return (firstList, secondList);
        }

        private List<Vector3> traceTwoVrtxes(int firstId, int secondId, Vector3[] deformedMesh, DijkstraGraphDistance dkGraphDistance)
        {
            // Reset is needed because one graph serves every trace. Seeding secondId, computing
            // until firstId is reached and walking back to the seed gives the path ordered from
            // firstId to secondId.
            dkGraphDistance.Reset();
            dkGraphDistance.AddSeed(secondId, 0.0f);
            dkGraphDistance.ComputeToNode(firstId);

            List<int> indicies = new List<int>();
            dkGraphDistance.GetPathToSeed(firstId, indicies);

            // The IDs index deformedMesh, so that array must share the graph's vertex numbering.
            return indicies.Select(id => deformedMesh[id]).ToList();
        }

        private int getBestShiftedVertex(List<VertexInfo> positionAndNormals, Vector3 startPos, Plane3d plane,
            List<Plane3d> allowedSide, Vector3d normal, float distance, int filterY)
        {
            // Candidates must lie within 0.5 of the plane on either side.
            var points = positionAndNormals.Where((pos) =>
                Math.Abs(plane.DistanceTo(pos.position)) < 0.5d);

            var filteredByPlaneNormalAndMove = points.Where(pos =>
            {
                // filterY above 0 keeps vertices at or below startPos in y, below 0 keeps those at
                // or above, and 0 keeps both. The normal must have a positive dot with the given
                // direction, and every allowedSide plane must report side 1.
                bool moveFilter = !(filterY > 0 && startPos.y < pos.position.y) &&
                                  !(filterY < 0 && startPos.y > pos.position.y);
                bool normalFilter =
                    Vector3.Dot((Vector3)normal, pos.normal) > 0f;
                return allowedSide.All((l) => l.WhichSide(pos.position) == 1) &&
                       moveFilter && normalFilter;
            }).ToArray();


            // Picks the vertex whose distance from startPos is closest to the requested distance:
            // with distance 2, candidates at 1.5 and 2.8 score 0.5 and 0.8, so the first wins. The
            // result is VertexInfo.i and stays 0 when no candidate is scored.
            float min = 1000000f;
            int minId = 0;
            for (int i = 0; i < filteredByPlaneNormalAndMove.Length; i++)
            {
                float tmpDistance =
                    Mathf.Abs(Vector3.Distance(startPos, filteredByPlaneNormalAndMove[i].position) - distance);

                if (tmpDistance < min)
                {
                    min = tmpDistance;
                    minId = filteredByPlaneNormalAndMove[i].i;
                }

                crazyList.Add(filteredByPlaneNormalAndMove[i].position);
            }

            // Fallback: keep only the plane and height filters and redo the search.
            if (filteredByPlaneNormalAndMove.Length == 0)
            {
                // The fallback starts from min still at 1000000, because this branch only runs
                // when no strict candidate existed.
                var yOnly = points.Where(pos =>
                    !(filterY > 0 && startPos.y < pos.position.y) &&
                    !(filterY < 0 && startPos.y > pos.position.y)).ToArray();
                for (int i = 0; i < yOnly.Length; i++)
                {
                    float tmpDistance = Mathf.Abs(Vector3.Distance(startPos, yOnly[i].position) - distance);
                    if (tmpDistance < min)
                    {
                        min = tmpDistance;
                        minId = yOnly[i].i;
                    }
                }
                UnityEngine.Debug.Log($"[MillingOutline] Fallback used: {yOnly.Length} candidates (plane+Y only)");
            }

            return minId;
        }

        /// <summary>
        /// Mutable per-tooth record. findExtremes fills the geometry, extremes and planes;
        /// findCountours fills the middle vectors, the middle IDs and the traced paths;
        /// generateFullPath reads the paths.
        /// </summary>
        private class ToothOutlineInfo
        {
            /// <summary>
            /// The four path properties return the live lists, and findExtremes adds to them
            /// directly.
            /// </summary>
            public List<Vrtx> SideLeftPath
            {
                get { return sideLeftPath; }
            }

            public List<Vrtx> SideRightPath
            {
                get { return sideRightPath; }
            }

            public List<Vrtx> FrontPath
            {
                get { return frontPath; }
            }

            public List<Vrtx> RearPath
            {
                get { return rearPath; }
            }


            public Vector3 frontExtremeVector;
            public Vector3 backExtremeVector;
            public Vrtx frontExtremeVrtx;
            public Vrtx backExtremeVrtx;
            /// <summary>
            /// Jaw-mesh vertex IDs nearest the extremes, found through dMesh.
            /// </summary>
            public int frontShiftedExtremeId;
            public int backShiftedExtremeId;

            /// <summary>
            /// Increase holds the point where this tooth comes closest to the next tooth, and
            /// Decrease the point nearest the previous tooth; findCountours sets both.
            /// </summary>
            public Vector3 frontIncreaseMiddleVector;
            public Vector3 frontDecreaseMiddleVector;
            public Vector3 backIncreaseMiddleVector;
            public Vector3 backDecreaseMiddleVector;

            public Vector3 centroid;
            public Vector3 centroidAvg;

            public Vector3 leftNormal;
            public Vector3 frontNormal;
            public Vector3 longAxisVector;
            public Plane3d frontVectorIntersectionPlane;
            public Plane3d backVectorIntersectionPlane;
            public Plane3d frontVectorFacePlane;
            public Plane3d backVectorFacePlane;

            private List<Vrtx> sideLeftPath = new List<Vrtx>();
            private List<Vrtx> sideRightPath = new List<Vrtx>();
            private List<Vrtx> frontPath = new List<Vrtx>();
            private List<Vrtx> rearPath = new List<Vrtx>();

            /// <summary>
            /// Translates by -centroid, then applies the tooth's local rotation and position.
            /// </summary>
            public Matrix4x4 transform = Matrix4x4.identity;
            /// <summary>
            /// Traced positions from this tooth's extreme to the midpoint shared with the next
            /// tooth, and from the midpoint shared with the previous tooth to this extreme.
            /// </summary>
            public List<Vector3> pathToNextFront = new List<Vector3>();
            public List<Vector3> pathToNextBack = new List<Vector3>();

            public List<Vector3> pathToPreviousFront = new List<Vector3>();
            public List<Vector3> pathToPreviousBack = new List<Vector3>();

            /// <summary>
            /// Vertex IDs of the midpoints shared with the neighbouring teeth, written to both
            /// teeth of each pair.
            /// </summary>
            public int frontPreviousMiddleShiftedId, frontNextMiddleShiftedId, backPreviousMiddleShiftedId;
            public int backNextMiddleShiftedId;
        }

        /// <summary>
        /// Immutable vertex record; getBestShiftedVertex returns i, so i must match the indexing of
        /// the mesh arrays it is used with.
        /// </summary>
        private class VertexInfo
        {
            public readonly int i;
            public readonly Vector3 normal;
            public readonly Vector3 position;

            public VertexInfo(int i, Vector3 normal, Vector3 position)
            {
                this.i = i;
                this.normal = normal;
                this.position = position;
            }
        }
    }
}
