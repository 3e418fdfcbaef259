/*
 * Builds the printable base under a jaw model from the model's open rim. regenerate takes the
 * longest boundary loop of the model mesh, drops a wall from it to a floor, smooths and caps that
 * floor, and derives a hollow variant from the same uncapped wall. It also builds a vertical-print
 * variant in which parts of the loop are pulled to a common z. The results live in shared fields
 * (jawBaseMesh, usedJawBaseMesh, the outline set and the AABB tree), which setGOMesh pushes into
 * the holder GameObject and its click detector before placing the height gizmo. Update copies the
 * gizmo's position into planePosition every frame; getFloorPosition and generateHollowBase read
 * that plane, and rotateVerticalPrintBase tilts the vertical base by moving cached vertices along
 * z.
 */
using Lean.Touch;
using UnityEngine.Events;
using g3;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using ClipperLib;
using TriangleNet.Meshing;


public class JawBase : MonoBehaviour
{
    public const float BASE_SAFE_MARGIN = 0.5f;
    public const float BASE_MIN_DISTANCE_FROM_TEETH = 5f;
    [HideInInspector]
    public ModelHandler mh;

    /// <summary>
    /// Ids of jawBaseMesh vertices that are not copies of the rim, meaning the floor ring plus the
    /// vertices added by the hole filler; regenerate rebuilds it on each run.
    /// </summary>
    int[] jawFloorVids = new int[] { };
    public DMesh3 jawBaseMesh;
    public DMesh3 hollowJawBaseMesh;
    public DMesh3 verticalPrintJawBaseMesh;
    public DMesh3 hollowVerticalPrintJawBaseMesh;
    /// <summary>
    /// The mesh that is displayed and tilted. regenerate points it at jawBaseMesh, and
    /// rotateVerticalPrintBase and setGOMesh act on whatever it references.
    /// </summary>
    public DMesh3 usedJawBaseMesh;
    public DMeshAABBTree3 jawBaseTreeMesh;
    public GameObject baseModelHolderGO;
    /// <summary>
    /// Extreme y of the input loop: the maximum for an upper jaw and the minimum for a lower one
    /// (see getLowestPointOfEdgeLoop).
    /// </summary>
    public float shallowestYPoint;
    /// <summary>
    /// Zero selects a fixed floor 100 units beyond shallowestYPoint; any other value makes floor
    /// points come from the plane given by planeNormal and planePosition.
    /// </summary>
    public float floorY;

    public GameObject lettersWithBase;

    public GameObject jawHeightSetterGO;
    public GameObject jawRotationSetterGO;


    /// <summary>
    /// Vertex ids of the model mesh (mh.dMesh) that lie on the loop the base was built from, not
    /// ids in the base mesh.
    /// </summary>
    public System.Collections.Generic.HashSet<int> baseOutlineVrtxes = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// planeNormal and planePosition define the floor plane. Start sets a default normal when none
    /// was set, and Update overwrites planePosition from the height gizmo every frame.
    /// </summary>
    public Vector3 planeNormal = Vector3.zero;
    public Vector3 planePosition = Vector3.zero;

    /// <summary>
    /// Highest tooth points, used to limit how far the height gizmo may be dragged; both being zero
    /// is read as "not computed yet".
    /// </summary>
    public Vector3 frontToothHighestPosition;
    public Vector3 backToothHighestPosition;
    JawComposite jawComposite;

    public ModelPreciseClickDetector mpcd;
    /// <summary>
    /// Tilt in degrees applied by rotateVerticalPrintBase; verticalBaseZ is the z to which
    /// generateVerticalPrintBase pulled the flattened loop parts.
    /// </summary>
    public float verticalBaseAngle = 0f;
    public float verticalBaseZ;
    public bool usesVerticalBase;

    /// <summary>
    /// Two parallel cache pairs, one per vertical-print variant: vertex ids at verticalBaseZ and,
    /// at the same index, each vertex's y distance from the extreme.
    /// </summary>
    List<int> verticalPrintRotatedVertexesNormal = new List<int>();
    List<int> verticalPrintRotatedVertexesHollow = new List<int>();

    List<float> verticalPrintYDistsNormal = new List<float>();
    List<float> verticalPrintYDistsHollow = new List<float>();

    /// <summary>
    /// Mesh each cache was built from; a different usedJawBaseMesh reference forces the matching
    /// cache to be rebuilt.
    /// </summary>
    DMesh3 lastCachedMeshNormal = null;
    DMesh3 lastCachedMeshHollow = null;

    /// <summary>
    /// Chooses which cache pair rotateVerticalPrintBase reads and fills.
    /// </summary>
    internal bool verticalPrintUsesHollow = false;

    /// <summary>
    /// Pairs a position inside an EdgeLoop with the model-mesh vertex id stored there, so that slot
    /// can later be replaced by a new vertex.
    /// </summary>
    private class EdgeLoopPoint
    {
        public int loopIndex;
        public int vertexId;

        public EdgeLoopPoint(int loopIndex, int vertexId)
        {
            this.loopIndex = loopIndex;
            this.vertexId = vertexId;
        }
    }

    void Awake()
    {
        // Every dependency is taken from the same GameObject, so these components must sit next to
        // JawBase and exist before Start runs.
        mh = this.GetComponent<ModelHandler>();
        jawComposite = this.GetComponent<JawComposite>();
        mpcd = this.GetComponent<ModelPreciseClickDetector>();
    }

    // Use this for initialization
    void Start()
    {
        // Registers the tap listener; each extra call adds another listener, so the jaw click
        // would then fire once more per call.
        setupBaseOnClick();
        // A zero normal means no other code set the plane. Upper jaws default to +y and lower jaws
        // to -y, and any other jaw type keeps zero.
        if (this.planeNormal == Vector3.zero)
        {
            switch (this.mh.jawType)
            {
                case ModelHandler.ModelJawType.UPPER:
                    this.planeNormal = new Vector3(0, 1, 0);
                    break;
                case ModelHandler.ModelJawType.LOWER:
                    this.planeNormal = new Vector3(0, -1, 0);
                    break;
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        // The name block follows the base only while one of the two gizmos is held; planePosition
        // below is refreshed every frame either way.
        if (this.jawHeightSetterGO.GetComponent<LeanSelectable>().IsSelected || this.jawRotationSetterGO.GetComponent<LeanSelectable>().IsSelected)
        {
            refreshNameBlockPosition();
        }
        planePosition = this.jawHeightSetterGO.transform.localPosition;
    }
    public Vector3 getBaseCutNormal()
    {
        // Rotates the jaw-side axis by the height gizmo's local rotation, falling back to no
        // rotation without a gizmo. For example, a lower jaw with the gizmo tilted 10° about x
        // returns down tilted by 10° about x.
        Vector3 newBaseNormal = ((mh.jawType == ModelHandler.ModelJawType.LOWER) ? Vector3.down : Vector3.up);
        Quaternion baseRotation = this.jawHeightSetterGO != null ? this.jawHeightSetterGO.transform.localRotation : Quaternion.identity;
        return (baseRotation * newBaseNormal).normalized;
    }

    public void refreshNameBlockPosition()
    {
        // An inactive gizmo leaves the name block where it is.
        if (jawHeightSetterGO.activeInHierarchy)
        {
            baseModelHolderGO.GetComponent<JawNamePositionSetter>().refreshPosition((Vector3f)jawHeightSetterGO.transform.localPosition, jawHeightSetterGO.transform.localRotation);
        }
    }

    // Po deformaci gumy se znovu sestavi mesh a strom pro klikani a jmeno se promitne na aktualni tvar.
    public void reprojectNameAfterDeform()
    {
        // Each guard returns without change: no deformable gum, hidden letters, missing name
        // setter, mesh or click detector, or an empty converted mesh. Otherwise the current Unity
        // mesh is turned into a DMesh3 with a freshly built tree and handed to the click detector
        // before the name position is refreshed against the deformed surface.
        if (mh == null || !mh.usesClosedDeformableGum) return;
        if (lettersWithBase == null || !lettersWithBase.activeInHierarchy) return;

        JawNamePositionSetter nameSetter = baseModelHolderGO.GetComponent<JawNamePositionSetter>();
        if (nameSetter == null) return;

        MeshFilter mf = mh.GetComponent<MeshFilter>();
        if (mf == null || mf.mesh == null || mh.clickDetector == null) return;

        DMesh3 meshForBase = g3UnityUtils.UnityMeshToDMesh(mf.mesh);
        if (meshForBase == null || meshForBase.VertexCount == 0) return;

        DMeshAABBTree3 treeForBase = new DMeshAABBTree3(meshForBase);
        treeForBase.Build();

        mh.clickDetector.assignMeshes(meshForBase, treeForBase);

        nameSetter.refreshPosition((Vector3f)jawHeightSetterGO.transform.localPosition, jawHeightSetterGO.transform.localRotation);
    }

    /// <summary>
    /// Hands the text object, jaw type and text to the gizmo controller on lettersWithBase.
    /// </summary>
    public void addText(GameObject textGO, string nameText)
    {
        lettersWithBase.GetComponent<NamePositionGizmoController>().setNameGo(textGO, mh.jawType, nameText);
    }


    public void regenerate()
    {
        // With wide gum deformation the base is left as an empty mesh and the outline set is
        // emptied. The vertical-print and hollow meshes are not rebuilt on this path and keep
        // their earlier values.
        if (jawComposite != null && jawComposite.useWideGumDeform)
        {
            jawBaseMesh = new DMesh3(true, mh.dMesh.HasVertexColors, false, false);
            usedJawBaseMesh = jawBaseMesh;
            baseOutlineVrtxes.Clear();
            Debug.LogWarning("[gum] JawBase.regenerate skipped — gum is closed deformably (base → export)");
            return;
        }

        // Fresh mesh with vertex normals, with vertex colours only when the model has them, and no
        // UVs or groups.
        this.jawBaseMesh = new DMesh3(true, mh.dMesh.HasVertexColors, false, false);

        MeshBoundaryLoops meshBoundaryLoops = new MeshBoundaryLoops(mh.dMesh);
        bool isUpperJaw = mh.jawType == ModelHandler.ModelJawType.UPPER;
        // The longest boundary loop by total edge length is taken as the gum rim;
        // getLongestEdgeLoop reads loops[0], so the model must have at least one open boundary.
        EdgeLoop inputLoop = getLongestEdgeLoop(meshBoundaryLoops.Loops);
        double lowestPoint = getLowestPointOfEdgeLoop(inputLoop, isUpperJaw);
        this.shallowestYPoint = (float)lowestPoint;

        // The vertical-print variant is built from the same loop into its own mesh, so it does not
        // depend on the steps below.
        generateVerticalPrintBase(inputLoop, isUpperJaw, lowestPoint);

        // --- zakladna z obrysu gumy ---
        {
            List<int> newVrtxes = new List<int>();

            HashSet<int> fixedVrtxes = new HashSet<int>();

            // Fills fixedVrtxes with the ids of the rim copies and newVrtxes with the floor ring,
            // in loop order.
            buildBaseOutlineMesh(inputLoop, ref fixedVrtxes, ref newVrtxes, isUpperJaw, lowestPoint);

            // The floor ring becomes a loop and is smoothed. The hollow variant is derived from
            // the wall while it is still uncapped, because generateHollowBase copies this mesh and
            // adds its own ceiling; capping first would close the opening it works from.
            EdgeLoop l = EdgeLoop.FromVertices(jawBaseMesh, newVrtxes);
            new MeshLoopSmooth(jawBaseMesh, l).Smooth();
            this.hollowJawBaseMesh = generateHollowBase(jawBaseMesh, l);

            // Caps the floor ring with a flat fill on the plane through its first vertex with
            // normal planeNormal, aiming for edges of about 3 units.
            PlanarHoleFiller filler = new PlanarHoleFiller(jawBaseMesh);
            filler.AddFillLoop(l);
            filler.SetPlane(l.GetVertex(0), (Vector3d)this.planeNormal);
            filler.FillTargetEdgeLen = 3;
            filler.Fill();

            // Every vertex id that is not a rim copy counts as floor, which includes the vertices
            // the filler just added.
            List<int> floorVids = new List<int>();
            for (int v = 0; v < jawBaseMesh.VertexCount; v++)
            {
                if (!fixedVrtxes.Contains(v)) floorVids.Add(v);
            }
            jawFloorVids = floorVids.ToArray();

            // Compacting copy that keeps normals, colours and UVs.
            jawBaseMesh = new DMesh3(jawBaseMesh, true, true, true, true);

            usedJawBaseMesh = jawBaseMesh;
            baseOutlineVrtxes.Clear();
            // The outline set stores the model-mesh ids of the rim loop.
            foreach (int item in inputLoop.Vertices)
            {
                baseOutlineVrtxes.Add(item);
            }
            // The tree is built on the final mesh; setGOMesh passes it to the holder's click
            // detector.
            jawBaseTreeMesh = new DMeshAABBTree3(jawBaseMesh);
            jawBaseTreeMesh.Build();
        }
    }
    /// <summary>
    /// Despite the "lowest" name this returns the maximum y for an upper jaw and the minimum for a
    /// lower one. For loop ys 2, 5 and 3, an upper jaw gives 5 and a lower jaw gives 2.
    /// </summary>
    private double getLowestPointOfEdgeLoop(EdgeLoop l, bool isUpperJaw)
    {
        double y = isUpperJaw ? double.MinValue : double.MaxValue;
        for (int i = 0; i < l.VertexCount; i++)
        {
            Vector3d v = l.GetVertex(i);
            if (isUpperJaw)
            {
                if (y < v.y)
                    y = v.y;
            }
            else
            {
                if (y > v.y)
                    y = v.y;
            }
        }
        return y;
    }

    private Vector3d getFloorPosition(Vector3d inputPosition, bool isUpperJaw, double lowestPoint)
    {
        // Fixed floor: x and z are kept and y is set 100 units past the extreme. A lower jaw with
        // an extreme of -12 gets a floor at -112.
        if (this.floorY == 0)
            return inputPosition * new Vector3d(1, 0, 1) + new Vector3d(0, 1, 0) * (isUpperJaw ? (lowestPoint + 100f) : (lowestPoint - 100f));
        else
        {
            // Solves n·p = n·p0 for y at the given x and z, which needs planeNormal.y to be
            // nonzero. With normal (0,1,0) and position (0,-20,0), every point lands at y = -20.
            double npy = (Vector3.Dot(this.planeNormal, this.planePosition) - inputPosition.x * this.planeNormal.x - inputPosition.z * this.planeNormal.z) / this.planeNormal.y;
            return new Vector3d(inputPosition.x, npy, inputPosition.z);
        }
    }

    // Orientaci obrysu porovname se smerem hran v trojuhelnicich puvodniho meshe;
    // pokud prevazuji opacne orientovane hrany, stena zakladny se emituje zrcadlove.
    private bool baseWallNeedsFlip(EdgeLoop l)
    {
        // Walks consecutive loop edges, sampling about 16 of them, and looks up the first adjacent
        // triangle of each in the model mesh. It counts whether that triangle's winding runs a→b
        // (same) or b→a. For 200 vertices the step is 12, so i = 1, 13, 25, …, which is 17
        // samples. The method returns false when the feature flag is off, for a null loop or for
        // fewer than 3 vertices, and ties give no flip.
        if (!TeldezoFeatureFlags.BaseWallWindingFix || l == null || l.VertexCount < 3) return false;
        int same = 0, diff = 0;
        int step = Mathf.Max(1, l.VertexCount / 16);
        for (int i = 1; i < l.VertexCount; i += step)
        {
            int a = l.Vertices[i - 1];
            int b = l.Vertices[i];
            int eid = mh.dMesh.FindEdge(a, b);
            if (eid == DMesh3.InvalidID) continue;
            Index2i et = mh.dMesh.GetEdgeT(eid);
            int tid = et.a != DMesh3.InvalidID ? et.a : et.b;
            if (tid == DMesh3.InvalidID || !mh.dMesh.IsTriangle(tid)) continue;
            Index3i tri = mh.dMesh.GetTriangle(tid);
            bool sameDir = (tri.a == a && tri.b == b) || (tri.b == a && tri.c == b) || (tri.c == a && tri.a == b);
            if (sameDir) same++; else diff++;
        }
        bool flip = diff > same;
        Debug.Log("[base-winding] " + (mh.jawType == ModelHandler.ModelJawType.UPPER ? "HORNÍ" : "DOLNÍ")
            + ": shodně " + same + " / obráceně " + diff + (flip ? " → stěna báze se emituje ZRCADLOVĚ" : " → beze změny"));
        return flip;
    }

    /// <summary>
    /// For each loop vertex but the last it appends a copy of the model vertex (keeping its colour)
    /// and a floor vertex below it, then joins each new pair to the previous pair with a
    /// two-triangle quad. The last loop vertex is not copied; the final iteration reuses the first
    /// pair, so the strip closes back to the start. For a 4-vertex loop, pairs 0, 1 and 2 are made
    /// and the quads are 0–1, 1–2 and 2–0.
    /// </summary>
    void buildBaseOutlineMesh(EdgeLoop l, ref HashSet<int> fixedVrtxs, ref List<int> newVrtxs, bool isUpperJaw, double lowestPoint)
    {
        // The quad winding follows the model's own winding so the wall faces outward.
        bool flip = baseWallNeedsFlip(l);
        int tempOrigen = -1;
        int tempToFloor = -1;
        int prevOrigen = -1;
        int prevToFloor = -1;
        List<int> smoothV = new List<int>();
        for (int i = 0; i < l.VertexCount; i++)
        {
            Vector3d vertexPosition = Vector3d.Zero;
            int newVertexOrigen = -1;
            int newVertexToFloor = -1;
            if (i != l.VertexCount - 1)
            {
                vertexPosition = mh.dMesh.GetVertex(l.Vertices[i]);
                newVertexOrigen = this.jawBaseMesh.AppendVertex(mh.dMesh, l.Vertices[i]);
                Vector3d tempVectorPosition = getFloorPosition(vertexPosition, isUpperJaw, lowestPoint);
                newVertexToFloor = this.jawBaseMesh.AppendVertex(new NewVertexInfo(tempVectorPosition, Vector3f.Zero, mh.dMesh.GetVertexColor(l.Vertices[i])));
                fixedVrtxs.Add(newVertexOrigen);
                newVrtxs.Add(newVertexToFloor);
                smoothV.Add(newVertexOrigen);
            }
            else
            {
                newVertexOrigen = tempOrigen;
                newVertexToFloor = tempToFloor;
            }

            // The first pair is remembered so the final iteration can close the strip onto it.
            if (tempOrigen == -1)
            {
                tempOrigen = newVertexOrigen;
                tempToFloor = newVertexToFloor;
            }

            // No quad on the first iteration, since there is no previous pair yet.
            if (prevOrigen != -1)
            {
                // poradi trojuhelniku zrcadlove odpovida opacne orientovanemu obrysu (viz baseWallNeedsFlip),
                // jinak by se stena obalila dovnitr
                if (flip)
                {
                    jawBaseMesh.AppendTriangle(prevOrigen, newVertexOrigen, prevToFloor, -1); // prev - origin - floor-of-prev
                    jawBaseMesh.AppendTriangle(prevToFloor, newVertexOrigen, newVertexToFloor, -1); // prev-of-floor - origin - floor
                }
                else
                {
                    jawBaseMesh.AppendTriangle(prevToFloor, newVertexOrigen, prevOrigen, -1); // prev - origin - floor-of-prev
                    jawBaseMesh.AppendTriangle(newVertexToFloor, newVertexOrigen, prevToFloor, -1);
                }
            }
            prevOrigen = newVertexOrigen;
            prevToFloor = newVertexToFloor;
        }
        // vzorkovani obrysu muze stenu zubatet
        smoothLoopVertices(newVrtxs, 3, 0.5f);
    }

    // Pozvolne vyhlazeni bodu obrysu. Kazdy pruchod posune bod k prumeru jeho sousedu.
    void smoothLoopVertices(List<int> vids, int passes, float alpha)
    {
        // Each pass computes every new position from the old positions before writing any of them
        // back, and treats the list as closed, wrapping at both ends. With alpha 0.5, a point at y
        // 4 between neighbours at y 0 moves to y 2 in one pass.
        for (int p = 0; p < passes; p++)
        {
            Vector3d[] newPos = new Vector3d[vids.Count];
            for (int i = 0; i < vids.Count; i++)
            {
                Vector3d prev = jawBaseMesh.GetVertex(vids[(i - 1 + vids.Count) % vids.Count]);
                Vector3d cur = jawBaseMesh.GetVertex(vids[i]);
                Vector3d next = jawBaseMesh.GetVertex(vids[(i + 1) % vids.Count]);
                newPos[i] = cur * (1 - alpha) + (prev + next) * 0.5f * alpha;
            }
            for (int i = 0; i < vids.Count; i++)
            {
                jawBaseMesh.SetVertex(vids[i], newPos[i]);
            }
        }
    }

    /// <summary>
    /// The longest loop wins, with ties keeping the earlier one; loops[0] needs the list to be
    /// non-empty.
    /// </summary>
    EdgeLoop getLongestEdgeLoop(List<EdgeLoop> loops)
    {
        EdgeLoop meshLoop = loops[0];
        double maxEdgeLoopLength = 0.0;
        foreach (EdgeLoop el in loops)
        {
            double el_length = el.getEdgeLoopLength();
            if (maxEdgeLoopLength < el_length)
            {
                maxEdgeLoopLength = el_length;
                meshLoop = el;
            }
        }
        return meshLoop;
    }

    /// <summary>
    /// Nothing happens until both the holder and a mesh exist. The click detector always receives
    /// jawBaseMesh and its tree, whatever usedJawBaseMesh points to, and the height gizmo is
    /// repositioned afterwards.
    /// </summary>
    public void setGOMesh()
    {
        if (baseModelHolderGO != null && usedJawBaseMesh != null)
        {
            g3UnityUtils.SetGOMesh(baseModelHolderGO, usedJawBaseMesh);
            baseModelHolderGO.GetComponent<MeshFilter>().mesh.RecalculateNormals();
            baseModelHolderGO.GetComponent<ModelPreciseClickDetector>().assignMeshes(jawBaseMesh, jawBaseTreeMesh);
            setHeightSetterPosition();
        }
    }

    public bool compareWithEpsilon(float f1, float f2, float epsilon)
    {
        // The test is strict, so a difference equal to epsilon does not count as equal.
        return Mathf.Abs(f1 - f2) < epsilon;
    }

    /// <summary>
    /// Empties both caches so the next rotateVerticalPrintBase rescans usedJawBaseMesh.
    /// </summary>
    public void clearVerticalBaseCache()
    {
        verticalPrintRotatedVertexesNormal.Clear();
        verticalPrintRotatedVertexesHollow.Clear();
        verticalPrintYDistsNormal.Clear();
        verticalPrintYDistsHollow.Clear();
        lastCachedMeshNormal = null;
        lastCachedMeshHollow = null;
    }

    public void rotateVerticalPrintBase()
    {
        // The hollow and solid variants each keep their own cache, picked by
        // verticalPrintUsesHollow.
        List<int> cache = verticalPrintUsesHollow ? verticalPrintRotatedVertexesHollow : verticalPrintRotatedVertexesNormal;
        List<float> dists = verticalPrintUsesHollow ? verticalPrintYDistsHollow : verticalPrintYDistsNormal;
        DMesh3 lastCached = verticalPrintUsesHollow ? lastCachedMeshHollow : lastCachedMeshNormal;

        bool meshChanged = usedJawBaseMesh != lastCached;

        // Ids are cached because, once tilted, most of these vertices no longer sit at
        // verticalBaseZ and a new scan would miss them. A rescan therefore happens only when the
        // cache is empty or the mesh reference has changed; an empty scan result leads to a rescan
        // on every call.
        if (cache.Count == 0 || meshChanged)
        {
            // Recalculate the vertex indices to rotate and cache distances
            cache.Clear();
            dists.Clear();

            if (usedJawBaseMesh != null)
            {
                List<Vector3d> tempRotatedVertexes = new List<Vector3d>();
                foreach (int vrtxId in usedJawBaseMesh.VertexIndices())
                {
                    Vector3d vertexPos = usedJawBaseMesh.GetVertex(vrtxId);

                    // Only vertices within 0.001 of verticalBaseZ belong to the flattened face.
                    if (this.compareWithEpsilon((float)vertexPos.z, this.verticalBaseZ, 0.001f))
                    {
                        cache.Add(vrtxId);
                        tempRotatedVertexes.Add(vertexPos);
                    }
                }

                // Distance is measured from the lowest flat vertex for a lower jaw and from the
                // highest for an upper jaw, so the vertex nearest the floor edge has distance 0.
                if (mh.jawType == ModelHandler.ModelJawType.LOWER)
                {
                    double lowestY = tempRotatedVertexes.Count > 0 ? tempRotatedVertexes.Min(p => p.y) : 0;
                    foreach (var pos in tempRotatedVertexes)
                    {
                        dists.Add((float)Math.Abs(lowestY - pos.y));
                    }
                }
                else
                {
                    double highestY = tempRotatedVertexes.Count > 0 ? tempRotatedVertexes.Max(p => p.y) : 0;
                    foreach (var pos in tempRotatedVertexes)
                    {
                        dists.Add((float)Math.Abs(highestY - pos.y));
                    }
                }
            }

            if (verticalPrintUsesHollow)
                lastCachedMeshHollow = usedJawBaseMesh;
            else
                lastCachedMeshNormal = usedJawBaseMesh;
        }

        // Calculate Z offsets using cache (no edge scanning needed)
        if (cache.Count > 0)
        {
            // The extra run per unit of height is 1/cos(angle) - 1. At 15°, cos is about 0.9659
            // and n is about 0.0353, so a vertex 20 units up moves back about 0.71 in z. At 0° n
            // is 0 and nothing moves.
            float n = -1f + (1f / Mathf.Cos(Mathf.PI / 180f * this.verticalBaseAngle));

            for (int j = 0; j < cache.Count; j++)
            {
                int vrtxId = cache[j];
                // Cached ids that have since been removed from the mesh are skipped.
                if (usedJawBaseMesh.IsVertex(vrtxId))
                {
                    Vector3d vertexPos = usedJawBaseMesh.GetVertex(vrtxId);
                    // z is always computed from verticalBaseZ rather than the current z, so
                    // repeated calls set the tilt instead of adding to it.
                    float zOffset = this.verticalBaseZ - n * dists[j];

                    usedJawBaseMesh.SetVertex(vrtxId, new Vector3d(vertexPos.x, vertexPos.y, zOffset));
                }
            }
        }

        setGOMesh();
    }

    // Public wrapper - volat po deformaci gumy, aby gizmo a jmeno sedely na nove plose
    public void positionHeightSetterForClosedGum()
    {
        setHeightSetterPosition();
    }

    /// <summary>
    /// Among vertices whose atan2(x, z) lies within 0.1 rad of -1.5 rad (toward -x, with z slightly
    /// positive), it picks the one farthest from the origin. If none qualifies, bestVec stays zero
    /// and the gizmo goes to x = z = 0.
    /// </summary>
    void setHeightSetterPosition()
    {
        // ridici kouli umisti do nejvzdalenejsiho bodu zakladny (nebo modelu) ve smeru uhlu targetHeight
        float farestY = 0;
        float targetHeight = -1.5f;
        Vector3d bestVec = Vector3d.Zero;

        // The base mesh is preferred; the model mesh stands in while the base is still empty.
        DMesh3 sourceMesh_hs = (jawBaseMesh != null && jawBaseMesh.VertexCount > 0) ? jawBaseMesh : (mh != null ? mh.dMesh : null);
        if (sourceMesh_hs == null || sourceMesh_hs.VertexCount == 0)
        {
            Debug.LogWarning("[closedGum] setHeightSetterPosition: no source mesh yet → skip");
            return;
        }

        foreach (Vector3d item in sourceMesh_hs.Vertices())
        {
            float angle = Mathf.Atan2((float)item.x, (float)item.z);
            if (angle > targetHeight - 0.1f && angle < targetHeight + 0.1f)
            {
                // farestY holds a 3D distance from the local origin, not a y value.
                double d = item.Distance(Vector3.zero);
                if (farestY < d)
                {
                    farestY = (float)d;
                    bestVec = item;
                }
            }
        }

        setMaxMinHeightForBaseHeightSetter(bestVec);
        refreshNameBlockPosition();
    }

    void setMaxMinHeightForBaseHeightSetter(Vector3d bestVec)
    {
        // Pokud jeste nejsou spocitane nejvyssi body zubu, prepocitaji se pred nastavenim limitu.
        if (frontToothHighestPosition == Vector3.zero && backToothHighestPosition == Vector3.zero
            && this.mh != null && this.jawComposite != null && this.jawComposite.teethModels.Count > 0)
        {
            Debug.LogWarning("[base-limit] extrémy zubů nulové → přepočet před nastavením limitu.");
            this.mh.refreshEndingPointsOfTeethForJawBase();
        }

        // Y (vyska) se zachova; na limit se skoci jen kdyz je mimo povoleny rozsah
        float keepY = this.jawHeightSetterGO.transform.localPosition.y;
        // The gizmo moves in x and z to the chosen vertex; its height is kept unless it lies
        // outside the new range.
        this.jawHeightSetterGO.transform.localPosition = new Vector3((float)bestVec.x, keepY, (float)bestVec.z);

        if (mh.jawType == ModelHandler.ModelJawType.LOWER)
        {
            LeanDragTranslateAlongY setter = this.jawHeightSetterGO.GetComponent<LeanDragTranslateAlongY>();
            // The lower-jaw floor must stay at least 5 below the lower of the two tooth points and
            // at or below -8. Front -8 and back -10 give min(-3, -10) - 5 = -15.
            setter.maxY = Mathf.Min(-3, Mathf.Min(frontToothHighestPosition.y, backToothHighestPosition.y)) - 5;
            setter.minY = -70;
            Debug.Log($"[base-limit] LOWER frontY={frontToothHighestPosition.y:F1} backY={backToothHighestPosition.y:F1} → maxY={setter.maxY:F1}");
            // An out-of-range height snaps to the limit nearest the teeth: maxY for a lower jaw,
            // minY for an upper one.
            if (keepY < setter.minY || keepY > setter.maxY)
            {
                this.jawHeightSetterGO.transform.localPosition = new Vector3((float)bestVec.x, setter.maxY, (float)bestVec.z);
            }
        }
        else
        {
            LeanDragTranslateAlongY setter = this.jawHeightSetterGO.GetComponent<LeanDragTranslateAlongY>();
            setter.maxY = 70;
            // Mirror of the lower case: front 8 and back 10 give max(3, 10) + 5 = 15 as the lowest
            // allowed height.
            setter.minY = Mathf.Max(3, Mathf.Max(frontToothHighestPosition.y, backToothHighestPosition.y)) + 5;
            Debug.Log($"[base-limit] UPPER frontY={frontToothHighestPosition.y:F1} backY={backToothHighestPosition.y:F1} → minY={setter.minY:F1}");
            if (keepY < setter.minY || keepY > setter.maxY)
            {
                this.jawHeightSetterGO.transform.localPosition = new Vector3((float)bestVec.x, setter.minY, (float)bestVec.z);
            }
        }
    }

    public void setupBaseOnClick()
    {
        // Taps on the base holder's click detector are routed to onBaseClick.
        this.baseModelHolderGO.GetComponent<ModelPreciseClickDetector>().clickEventTap.AddListener(new UnityAction<RayHitInfo>(onBaseClick));
    }

    private void onBaseClick(RayHitInfo rayHitInfo)
    {
        if (!rayHitInfo.wasHit) return;
        // Forwards the hit to the jaw selector together with this model's index, so a tap on the
        // base counts as a tap on the jaw.
        this.GetComponent<ModelSelector>().onJawClicked.Invoke(this.mh.modelIndex, rayHitInfo);
    }

    private DMesh3 generateHollowBase(DMesh3 solidUncappedBase, EdgeLoop loop)
    {
        // Works on a copy, and with no teeth the copy is returned as it is, still uncapped.
        DMesh3 outDMesh = new DMesh3(solidUncappedBase);
        if (this.jawComposite.teethModels == null || this.jawComposite.teethModels.Count == 0) return outDMesh;
        double shallowestPoint;
        // The ceiling sits 1 unit beyond the deepest tooth outline point: for a lower jaw the
        // lowest centroid.y plus outline y, minus 1; for an upper jaw the highest, plus 1.
        if (this.jawComposite.mh.jawType == ModelHandler.ModelJawType.LOWER)
        {
            shallowestPoint = this.jawComposite.teethModels.Min(it => it.centroid.y + it.outlinePositions.Min(op => op.y)) - 1;
        }
        else
        {
            shallowestPoint = this.jawComposite.teethModels.Max(it => it.centroid.y + it.outlinePositions.Max(op => op.y)) + 1;
        }

        Polygon2d inputPolygon2d = new Polygon2d(loop.Vertices.Select(vID => solidUncappedBase.GetVertex(vID).xz));
        Polygon2d inputPolygon2d2 = new Polygon2d(loop.Vertices.Select(vID => solidUncappedBase.GetVertex(vID).xz));
        // Clipper works on integers, so xz coordinates are scaled by 100000. A delta of -2000 *
        // 100 = -200000 therefore shrinks the rim by 2 units, using mitred joins with a miter
        // limit of 2. Only the first resulting path is kept.
        ClipperOffset clipperOffset = new ClipperOffset(2, 0.25d);
        clipperOffset.AddPath(inputPolygon2d.Vertices.Select(vrt => new ClipperLib.IntPoint(vrt.x * 100000, vrt.y * 100000)).ToList(), JoinType.jtMiter, EndType.etClosedPolygon);
        List<List<ClipperLib.IntPoint>> outPoints = new List<List<ClipperLib.IntPoint>>();
        clipperOffset.Execute(ref outPoints, -2000 * 100d);
        Polygon2d hollowPolygon2d = new Polygon2d(outPoints.First().Select(vrt => new Vector2d(vrt.X / 100000d, vrt.Y / 100000d)));
        // The inner ring must wind opposite to the outer one so it acts as a hole.
        if (inputPolygon2d2.IsClockwise == hollowPolygon2d.IsClockwise)
        {
            hollowPolygon2d.Reverse();
        }

        // Triangulates the 2 unit wide band between the rim and the inner ring; the second contour
        // is flagged as a hole.
        TriangleNet.Geometry.Polygon polygon = new TriangleNet.Geometry.Polygon();
        polygon.Add(new TriangleNet.Geometry.Contour(inputPolygon2d2.Vertices.Select(vrt => new TriangleNet.Geometry.Vertex(vrt.x, vrt.y))));
        polygon.Add(new TriangleNet.Geometry.Contour(hollowPolygon2d.Vertices.Select(vrt => new TriangleNet.Geometry.Vertex(vrt.x, vrt.y))), true);

        TriangleNet.Meshing.IMesh newTriangulation = TriangleNet.Geometry.ExtensionMethods.Triangulate(polygon);
        DMesh3 triangleDmesh = new DMesh3(true);
        Plane originalPlane = new Plane(this.planeNormal, this.planePosition);

        // Triangles below use TriangleNet vertex ids directly, so this relies on those ids
        // matching the order in which vertices are appended here.
        foreach (var vertex in newTriangulation.Vertices)
        {
            Vector3f newVertex = new Vector3f(vertex.x, vertex.y, 0);
            triangleDmesh.AppendVertex(newVertex);
        }

        foreach (var tri in newTriangulation.Triangles)
        {
            triangleDmesh.AppendTriangle(tri.GetVertex(0).id, tri.GetVertex(1).id, tri.GetVertex(2).id);
        }


        // The public Polygon1 and Polygon2 lists collect the outer and inner rings projected onto
        // the floor plane; each call adds to them.
        foreach (Vector2d vrt in inputPolygon2d2.Vertices)
        {
            Polygon1.Add(getPlaneCorrectedVector(originalPlane, new Vector3((float)vrt.x, 0, (float)vrt.y)));
        }
        foreach (Vector2d vrt in hollowPolygon2d.Vertices)
        {
            Polygon2.Add(getPlaneCorrectedVector(originalPlane, new Vector3((float)vrt.x, 0, (float)vrt.y)));
        }

        // The inner ring's ids in the triangulation are found by matching 2D positions within
        // 0.001. This must happen before the projection below changes those positions, and First
        // throws if a ring point has no match.
        List<int> outlineIndexesToApply = hollowPolygon2d.VerticesItr(false).Select(vpos2D => triangleDmesh.VertexIndices().First(vid => triangleDmesh.GetVertex(vid).EpsilonEqual(new Vector3d(vpos2D.x, vpos2D.y, 0), 0.001f))).ToList();

        // Each flat vertex (x, y) is placed at (x, 0, y) and moved vertically onto the floor
        // plane.
        foreach (int vid in triangleDmesh.VertexIndices())
        {
            Vector3d vpos = triangleDmesh.GetVertex(vid);
            Vector3d newVec = getPlaneCorrectedVector(originalPlane, new Vector3((float)vpos.x, 0, (float)vpos.y));
            triangleDmesh.SetVertex(vid, newVec);
        }

        // jen u horni zakladny se orientace stropu obraci
        if (this.jawComposite.mh.jawType == ModelHandler.ModelJawType.UPPER)
        {
            triangleDmesh.ReverseOrientation();
        }
        // mapV turns triangulation ids into ids in outDMesh.
        new MeshEditor(outDMesh).AppendMesh(triangleDmesh, out int[] mapV);

        List<int> triangleLoopIndexes = outlineIndexesToApply.Select(id => mapV[id]).ToList();

        MeshBoundaryLoops mbl = new MeshBoundaryLoops(outDMesh);
        // The open loop holding the inner ring is the edge that gets extruded up to the ceiling.
        int loopID = mbl.FindLoopContainingVertex(triangleLoopIndexes[0]);
        loop = mbl[loopID];
        MeshExtrudeLoop extruder = new MeshExtrudeLoop(outDMesh, loop);
        // Every new loop vertex keeps its x and z and takes the ceiling y, giving a flat top.
        extruder.PositionF = delegate (Vector3d pos, Vector3f norm, int index)
        {
            return new Vector3d(pos.x, shallowestPoint, pos.z);
        };
        extruder.Extrude();
        // Switches to the extruded loop so the cap closes the new top edge instead of the original
        // ring.
        extruder.Loop = extruder.NewLoop;
        Vector3 holeFillerPlane = this.jawComposite.mh.jawType == ModelHandler.ModelJawType.LOWER ? Vector3.down : Vector3.up;
        PlanarHoleFiller holeFiller = new PlanarHoleFiller(extruder.Mesh);
        holeFiller.AddFillLoop(extruder.Loop);
        holeFiller.FillTargetEdgeLen = 3;
        holeFiller.SetPlane(new Vector3d(0, shallowestPoint, 0), holeFillerPlane);
        holeFiller.Fill();

        // Cuts the whole shell with a plane 0.01 past the floor along planeNormal, then caps each
        // opening on that plane.
        MeshPlaneCut pc = new MeshPlaneCut(holeFiller.Mesh, this.planePosition + this.planeNormal * 0.01f, this.planeNormal);
        pc.Cut();

        outDMesh = pc.Mesh;
        foreach (var cut in pc.CutLoops)
        {
            PlanarHoleFiller holeFiller2 = new PlanarHoleFiller(outDMesh);
            holeFiller2.AddFillLoop(cut);
            holeFiller2.FillTargetEdgeLen = 3;
            holeFiller2.SetPlane(this.planePosition + this.planeNormal * 0.01f, this.planeNormal);
            holeFiller2.Fill();

            outDMesh = holeFiller2.Mesh;
        }
        return outDMesh;
    }

    public List<Vector3> Polygon1 = new List<Vector3>();
    public List<Vector3> Polygon2 = new List<Vector3>();

    /// <summary>
    /// Moves a point vertically onto the plane. Unity's Plane.Raycast returns a negative distance
    /// when the plane lies below the point and 0 for a parallel ray, and its bool result is
    /// ignored, so both directions work and a vertical plane leaves the point unchanged. For a
    /// plane at y = -20, a point at y 0 ends at y -20.
    /// </summary>
    private Vector3 getPlaneCorrectedVector(Plane basePlane, Vector3 vec)
    {
        Vector3 dir = new Vector3(0, 1, 0);
        Ray ray = new Ray(vec, dir);

        basePlane.Raycast(ray, out float xV);

        return vec + xV * dir;
    }

    /// <summary>
    /// For each side it takes the lowest-z tooth and sets a z threshold 5 units back along that
    /// tooth's long axis. The longest run of rim vertices on that side below the threshold is
    /// pulled to the rim's minimum z. A wall to the floor is then built as in buildBaseOutlineMesh,
    /// and the hollow and capped variants are derived. verticalBaseZ records that minimum z for
    /// rotateVerticalPrintBase.
    /// </summary>
    private void generateVerticalPrintBase(EdgeLoop inputLoop, bool isUpperJaw, double lowestPoint)
    {// Teeth on the right and left side ordered by descending Z
        // Teeth are split by the sign of centroid x; a tooth with x exactly 0 belongs to neither
        // side.
        IOrderedEnumerable<ToothModel> teethRight = jawComposite.teethModels.Where(tooth => tooth.centroid.x > 0).OrderByDescending(tooth => tooth.centroid.z);
        IOrderedEnumerable<ToothModel> teethLeft = jawComposite.teethModels.Where(tooth => tooth.centroid.x < 0).OrderByDescending(tooth => tooth.centroid.z);

        if (this.mh == null || this.mh.jawBase == null) return;

        // Find the minimum Z value from the input loop vertices
        double minzValue = inputLoop.Vertices.Min(vecId => mh.dMesh.GetVertex(vecId).z);

        // Define the z-coordinate for the floor of the vertical print
        Vector3d floorPosZ = new Vector3d(0, 0, minzValue);

        // Get the teeth with the lowest Z coordinates on both sides

        ToothModel tooth1 = teethRight.LastOrDefault();
        // The lowest-Z tooth on each side; a side with no teeth gets no vertical print base.
        ToothModel tooth2 = teethLeft.LastOrDefault();

        // Calculate the offset position for the vertical print base
        Vector3d floorToothPos1 = tooth1 == null ? Vector3d.Zero : tooth1.centroid + (Vector3d)(tooth1.longAxis * -5);
        // The threshold point lies 5 units against the tooth's long axis from its centroid; only
        // its z is used.
        Vector3d floorToothPos2 = tooth2 == null ? Vector3d.Zero : tooth2.centroid + (Vector3d)(tooth2.longAxis * -5);

        // Find the longest run of connected loop vertices on both sides
        List<EdgeLoopPoint> longestEdgesRight = tooth1 == null ? new List<EdgeLoopPoint>() : findLongestConnectedEdges(inputLoop, true, (float)floorToothPos1.z);
        // A side with qualifying teeth must also have at least one rim vertex that meets the rule
        // in findLongestConnectedEdges.
        List<EdgeLoopPoint> longestEdgesLeft = tooth2 == null ? new List<EdgeLoopPoint>() : findLongestConnectedEdges(inputLoop, false, (float)floorToothPos2.z);

        // Pulled vertices end at exactly this z, which is what rotateVerticalPrintBase later
        // matches against.
        this.verticalBaseZ = (float)minzValue;

        // Create a new DMesh3 object to store the vertical print
        DMesh3 verticalPrint = new DMesh3(true);
        // The winding check runs on the model mesh, so it uses the original loop's ids.
        bool flip = baseWallNeedsFlip(inputLoop);

        // Append the vertices of the input loop to the vertical print
        List<int> allInputLoopVertexIds = new List<int>();
        foreach (int inputVertexId in inputLoop.Vertices)
        {
            // The loop is copied into a new mesh; allInputLoopVertexIds holds, per loop position,
            // the id currently at that position in verticalPrint.
            int newVertexIdFromInput = verticalPrint.AppendVertex(mh.dMesh.GetVertex(inputVertexId));
            allInputLoopVertexIds.Add(newVertexIdFromInput);
        }

        // Replace the vertices of the longest edges on both sides with new vertices with their respective z-coordinates
        foreach (EdgeLoopPoint loopPoint in longestEdgesRight)
        {
            // A new vertex at the same x and y but the minimum z is added. Two triangles join it
            // to the vertex it replaces and to both loop neighbours, and it then takes over the
            // slot, so the wall below starts from the pulled vertex. Within a run the previous
            // slot is already replaced, which links consecutive new vertices.
            Vector3d loopPointPosition = mh.dMesh.GetVertex(loopPoint.vertexId);
            loopPointPosition.z = floorPosZ.z;
            int newLoopPointVertexId = verticalPrint.AppendVertex(loopPointPosition);

            int oldLoopPointVertexId = allInputLoopVertexIds[loopPoint.loopIndex];
            int preOldLoopPointVertexId = allInputLoopVertexIds[cIndex(loopPoint.loopIndex - 1, allInputLoopVertexIds.Count)];
            int postOldLoopPointVertexId = allInputLoopVertexIds[cIndex(loopPoint.loopIndex + 1, allInputLoopVertexIds.Count)];

            verticalPrint.AppendTriangle(newLoopPointVertexId, oldLoopPointVertexId, preOldLoopPointVertexId);
            verticalPrint.AppendTriangle(newLoopPointVertexId, postOldLoopPointVertexId, oldLoopPointVertexId);

            allInputLoopVertexIds[loopPoint.loopIndex] = newLoopPointVertexId;
        }

        foreach (EdgeLoopPoint loopPoint in longestEdgesLeft)
        {
            // Same replacement as the right side, applied to the left-side run.
            Vector3d loopPointPosition = mh.dMesh.GetVertex(loopPoint.vertexId);
            loopPointPosition.z = floorPosZ.z;
            int newLoopPointVertexId = verticalPrint.AppendVertex(loopPointPosition);

            int oldLoopPointVertexId = allInputLoopVertexIds[loopPoint.loopIndex];
            int preOldLoopPointVertexId = allInputLoopVertexIds[cIndex(loopPoint.loopIndex - 1, allInputLoopVertexIds.Count)];
            int postOldLoopPointVertexId = allInputLoopVertexIds[cIndex(loopPoint.loopIndex + 1, allInputLoopVertexIds.Count)];

            verticalPrint.AppendTriangle(newLoopPointVertexId, oldLoopPointVertexId, preOldLoopPointVertexId);
            verticalPrint.AppendTriangle(newLoopPointVertexId, postOldLoopPointVertexId, oldLoopPointVertexId);

            allInputLoopVertexIds[loopPoint.loopIndex] = newLoopPointVertexId;
        }

        // Same closing strip as buildBaseOutlineMesh, except the top of the wall uses the loop
        // vertices already in verticalPrint instead of fresh copies.
        List<int> floorVertices = new List<int>();
        HashSet<int> fixedVrtxes = new HashSet<int>();
        int tempOrigen = -1;
        int tempToFloor = -1;
        int prevOrigen = -1;
        int prevToFloor = -1;
        for (int i = 0; i < allInputLoopVertexIds.Count; i++)
        {
            Vector3d vertexPosition = Vector3d.Zero;
            int newVertexOrigen = -1;
            int newVertexToFloor = -1;
            if (i != allInputLoopVertexIds.Count - 1)
            {
                vertexPosition = verticalPrint.GetVertex(allInputLoopVertexIds[i]);
                newVertexOrigen = allInputLoopVertexIds[i];
                Vector3d tempVectorPosition = getFloorPosition(vertexPosition, isUpperJaw, lowestPoint);
                newVertexToFloor = verticalPrint.AppendVertex(tempVectorPosition);

                fixedVrtxes.Add(newVertexOrigen);
                floorVertices.Add(newVertexToFloor);
            }
            else
            {
                newVertexOrigen = tempOrigen;
                newVertexToFloor = tempToFloor;
            }

            if (tempOrigen == -1)
            {
                tempOrigen = newVertexOrigen;
                tempToFloor = newVertexToFloor;
            }

            if (prevOrigen != -1)
            {
                // poradi trojuhelniku zrcadlove odpovida opacne orientovanemu obrysu (viz baseWallNeedsFlip),
                // jinak by se stena obalila dovnitr
                if (flip)
                {
                    verticalPrint.AppendTriangle(prevOrigen, newVertexOrigen, prevToFloor, -1); // prev - origin - floor-of-prev
                    verticalPrint.AppendTriangle(prevToFloor, newVertexOrigen, newVertexToFloor, -1); // prev-of-floor - origin - floor
                }
                else
                {
                    verticalPrint.AppendTriangle(prevToFloor, newVertexOrigen, prevOrigen, -1); // prev - origin - floor-of-prev
                    verticalPrint.AppendTriangle(newVertexToFloor, newVertexOrigen, prevToFloor, -1);
                }
            }
            prevOrigen = newVertexOrigen;
            prevToFloor = newVertexToFloor;
        }

        // The floor ring is smoothed, the hollow variant is taken from the uncapped wall, and only
        // then is the floor filled.
        EdgeLoop l = EdgeLoop.FromVertices(verticalPrint, floorVertices);
        new MeshLoopSmooth(verticalPrint, l).Smooth();
        this.hollowVerticalPrintJawBaseMesh = generateHollowBase(verticalPrint, l);

        var pf = new PlanarHoleFiller(verticalPrint);
        pf.AddFillLoop(l);
        pf.SetPlane(l.GetVertex(0), (Vector3d)this.planeNormal);
        pf.FillTargetEdgeLen = 3;
        pf.Fill();

        this.verticalPrintJawBaseMesh = verticalPrint;
    }

    /// <summary>
    /// Collects runs of consecutive loop positions on the requested x side with z below zThreshold
    /// and returns the longest, the first one on ties. The loop is walked twice so a run that wraps
    /// past index 0 is seen whole: in a 10-vertex loop where 8, 9, 0 and 1 qualify, the second pass
    /// yields the run 8, 9, 0, 1. A run is stored only when a non-qualifying vertex ends it, so if
    /// every vertex qualifies or none does, the list is empty and Max throws.
    /// </summary>
    private List<EdgeLoopPoint> findLongestConnectedEdges(EdgeLoop loop, bool positiveX, float zThreshold)
    {
        // Store here the consecutive connected edges that are on the same side as defined by 'positiveX' variable
        List<List<EdgeLoopPoint>> connectedLoopEdges = new List<List<EdgeLoopPoint>>();

        // Store here the current connected edge loop
        List<EdgeLoopPoint> currentLoopEdgeList = new List<EdgeLoopPoint>();

        // Iterate over the EdgeLoop vertices 2 times. This is to foresee any possible
        // connected edge loops that might be split in the edge of the array.
        for (int i = 0; i < loop.VertexCount * 2; i++)
        {
            int eli = i % loop.VertexCount;

            // Check if the edge loop vertex is on the correct side with the zThreshold criteria
            Vector3d vertexPos = loop.GetVertex(eli);

            if ((positiveX && vertexPos.x > 0 || !positiveX && vertexPos.x < 0) && vertexPos.z < zThreshold)
            {
                currentLoopEdgeList.Add(new EdgeLoopPoint(eli, loop.Vertices[eli]));
            }
            else
            {
                if (currentLoopEdgeList.Count > 0)
                {
                    connectedLoopEdges.Add(currentLoopEdgeList);
                    currentLoopEdgeList = new List<EdgeLoopPoint>();
                }
            }
        }

        // Find the longest list between all
        int max = connectedLoopEdges.Max(ints => ints.Count);
        return connectedLoopEdges.First(ints => ints.Count == max);
    }

    private Vector3d getNormalForEdgeLoop(EdgeLoop loop, int index)
    {
        // Crosses the jaw-side axis with the edge from vertex index+1 to vertex index, which gives
        // a horizontal vector perpendicular to that edge; indices wrap around the loop.
        return Vector3d.Cross((Vector3d)(jawComposite.mh.jawType == ModelHandler.ModelJawType.LOWER ? Vector3.down : Vector3.up), loop.GetVertex(cIndex(index, loop.VertexCount)) - loop.GetVertex(cIndex(index + 1, loop.VertexCount)));
    }

    private Vector3d getAverageNormalFromEdgeLoop(EdgeLoop loop, int index, int spread)
    {
        // Adds the edge normals from index - spread to index + spread, 2·spread + 1 of them, and
        // normalizes the mean.
        Vector3d vec = getNormalForEdgeLoop(loop, index);

        for (int i = 1; i <= spread; i++)
        {
            vec += getNormalForEdgeLoop(loop, index - i);
            vec += getNormalForEdgeLoop(loop, index + i);
        }

        return (vec / ((spread * 2) + 1)).Normalized;
    }

    private int cIndex(int i, int count)
    {
        // Wraps negative indices too: cIndex(-1, 10) is 9 and cIndex(12, 10) is 2.
        return ((i % count) + count) % count;
    }
}
