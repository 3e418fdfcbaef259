using System.Collections.Generic;
using System.Linq;
using g3;
using UnityEngine;

/// <summary>
/// One separated tooth of a jaw: its meshes in local coordinates around the centroid (crown with
/// generated root, crown alone, a reduced copy for collision queries), the long axis, the timeline
/// movements, attachments, removal step and the GameObject that shows it.
/// The GameObject's local position is the tooth position in jaw space; at rest it equals the
/// centroid and the rotation is identity (loadedPos / loadedRot).
/// </summary>
public class ToothModel : IWorkspaceLoadable
{
    public const int ATTACHEMENT_SLOTS = 8;
    private const float ROOT_LENGTH_MM = 10f;
    private const float ROOT_APEX_SCALE = 0.35f;
    private const int LITE_TRIANGLE_COUNT = 1500;

    public int toothIndex = -1;
    public int jawIndex = -1;
    public string medicalIndex = "";
    public GameObject boundModelGO;
    public GameObject axisVisualGO;

    // Crown + root; crown vertex and triangle ids are the same as in toothDMeshWithoutRoot.
    public DMesh3 dMesh;
    public DMesh3 toothDMeshWithoutRoot;
    public DMesh3 crownDMesh => toothDMeshWithoutRoot;
    public DMesh3 liteDMesh;
    public DMeshAABBTree3 dTreeMesh;
    public DMeshAABBTree3 liteDTreeMesh;
    // Vertices of dMesh that do not belong to the scanned crown (the generated root).
    public HashSet<int> crownDummyVids;
    // Cervical margin of the crown, relative to the centroid, in loop order.
    public List<Vector3d> outlinePositions = new List<Vector3d>();

    public Vector3d centroid;
    public Vector3 longAxis = Vector3.up;
    // Maps up onto the long axis and forward onto the buccal direction.
    public Quaternion longAxisRotation = Quaternion.identity;
    public Quaternion longAxisDerotation => Quaternion.Inverse(longAxisRotation);
    public float peakYPoint;

    public Vector3 loadedPos;
    public Quaternion loadedRot = Quaternion.identity;
    public List<ToothTimelineMovement> movements = new List<ToothTimelineMovement>();
    public ToothAttachment[] attachements = new ToothAttachment[ATTACHEMENT_SLOTS];

    // -1: never removed; otherwise the tooth is absent from this timeline step on.
    public int removedAtStep = -1;
    private int currentStep = -1;
    public bool isRemovedNow => removedAtStep >= 0 && currentStep >= removedAtStep;
    public bool isRemovedForExport => isRemovedNow;

    public volatile bool isThreadRunning;
    public bool isBuilt;

    public ModelWithIndexSelectedEvent onToothClick = new ModelWithIndexSelectedEvent();
    public AttachementRelocationEvent onAttachementRelocation = new AttachementRelocationEvent();

    private DMeshAABBTree3 crownTree;
    private DMesh3 crownTreeMesh;
    private DMeshAABBTree3 fullTree;
    private DMesh3 fullTreeMesh;
    private int fullTreeStamp = -1;
    private int crownTriangleCount = -1;
    private bool clickHooked;

    public void init()
    {
        if (boundModelGO == null || clickHooked)
            return;
        clickHooked = true;
        var detector = boundModelGO.GetComponent<ModelPreciseClickDetector>();
        // The click reports this tooth's current index, so renumbering before a save keeps clicks
        // right.
        if (detector != null)
            detector.clickEventTap.AddListener((hit) => onToothClick.Invoke(toothIndex, hit));
        var rotateHelper = boundModelGO.GetComponent<ToothRotateHelper>();
        if (rotateHelper != null)
            rotateHelper.targetTooth = this;
    }

    /// <summary>
    /// Sets the scanned crown (jaw coordinates, open at the cervical margin): both meshes are
    /// moved to local coordinates around its centroid, and the GameObject gets the rest pose.
    /// dMesh stays open until closeRoot.
    /// </summary>
    public void setCrown(DMesh3 crownInJaw, List<Vector3d> marginInJaw)
    {
        centroid = MeshMeasurements.Centroid(crownInJaw, false);
        toothDMeshWithoutRoot = new DMesh3(crownInJaw);
        MeshTransforms.Translate(toothDMeshWithoutRoot, -centroid);
        dMesh = new DMesh3(toothDMeshWithoutRoot);
        crownTriangleCount = toothDMeshWithoutRoot.MaxTriangleID;
        outlinePositions = marginInJaw.Select(p => p - centroid).ToList();
        dTreeMesh = new DMeshAABBTree3(dMesh, true);
        liteDMesh = null;
        liteDTreeMesh = null;
        crownTree = null;
        loadedPos = (Vector3)centroid;
        loadedRot = Quaternion.identity;
        if (movements.Count == 0)
            movements.Add(new ToothTimelineMovement(loadedPos, loadedPos, loadedRot, loadedRot));
        if (boundModelGO != null)
        {
            boundModelGO.transform.localPosition = loadedPos;
            boundModelGO.transform.localRotation = loadedRot;
        }
        updatePeak();
    }

    /// <summary>
    /// After the cervical reconstruction grew the root skirt: a margin still open is extruded
    /// ROOT_LENGTH_MM against the long axis, narrowing towards it, and closed by a fan. The
    /// vertices that are not the scanned crown's become crownDummyVids.
    /// </summary>
    public void closeRoot()
    {
        EdgeLoop open = new MeshBoundaryLoops(dMesh, true).Loops.OrderByDescending(l => l.VertexCount).FirstOrDefault();
        if (open != null && open.VertexCount >= 3)
        {
            Vector3d axis = new Vector3d(longAxis.x, longAxis.y, longAxis.z).Normalized;
            Vector3d center = Vector3d.Zero;
            foreach (int v in open.Vertices)
                center += dMesh.GetVertex(v);
            center /= open.VertexCount;
            var extrude = new MeshExtrudeLoop(dMesh, open);
            extrude.PositionF = (pos, normal, i) =>
            {
                Vector3d rel = pos - center;
                return center - axis * ROOT_LENGTH_MM + (rel - axis * rel.Dot(axis)) * ROOT_APEX_SCALE;
            };
            if (extrude.Extrude())
                new SimpleHoleFiller(dMesh, extrude.NewLoop).Fill();
        }
        int crownMaxV = toothDMeshWithoutRoot.MaxVertexID;
        crownDummyVids = new HashSet<int>(dMesh.VertexIndices().Where(v => v >= crownMaxV));
        dTreeMesh = new DMeshAABBTree3(dMesh, true);
        getLiteDTreeMesh();
        updatePeak();
    }

    private void updatePeak()
    {
        // The crown extreme towards the root side along y: the gum line's height for this tooth.
        if (outlinePositions == null || outlinePositions.Count == 0)
        {
            peakYPoint = (float)centroid.y;
            return;
        }
        peakYPoint = (float)(centroid.y + (longAxis.y >= 0 ? outlinePositions.Min(p => p.y) : outlinePositions.Max(p => p.y)));
    }

    /// <summary>
    /// Long axis from the separation point, and a buccal direction used as the forward of the
    /// axis frame.
    /// </summary>
    public void setLongAxis(Vector3 axis, Vector3 buccalHint)
    {
        longAxis = axis.sqrMagnitude > 1e-8f ? axis.normalized : Vector3.up;
        Vector3 buccal = buccalHint - Vector3.Dot(buccalHint, longAxis) * longAxis;
        if (buccal.sqrMagnitude < 1e-8f)
            buccal = Vector3.Cross(longAxis, Vector3.right);
        longAxisRotation = Quaternion.LookRotation(buccal.normalized, longAxis);
        if (axisVisualGO != null)
            axisVisualGO.transform.localRotation = Quaternion.LookRotation(longAxis, buccal.normalized);
        updatePeak();
    }

    /// <summary>
    /// Reads the axis back from the axis gizmo: its forward is the long axis, its up the buccal
    /// direction.
    /// </summary>
    public void updateAxisVectors()
    {
        if (axisVisualGO == null)
            return;
        Quaternion r = axisVisualGO.transform.localRotation;
        longAxis = (r * Vector3.forward).normalized;
        longAxisRotation = Quaternion.LookRotation(r * Vector3.up, longAxis);
    }

    public void applyDmeshToGO()
    {
        if (boundModelGO == null || dMesh == null)
            return;
        if (!dMesh.IsCompact)
        {
            dMesh = new DMesh3(dMesh, true);
            dTreeMesh = new DMeshAABBTree3(dMesh, true);
        }
        g3UnityUtils.SetGOMesh(boundModelGO, dMesh);
        Mesh mesh = boundModelGO.GetComponent<MeshFilter>().mesh;
        // Crown triangles come first in dMesh (the root is appended after them): submesh 0 is the
        // crown, submesh 1 the root, matching the two tooth materials.
        int crownTris = crownTriangleCount >= 0 ? crownTriangleCount : dMesh.TriangleCount;
        var crown = new List<int>();
        var root = new List<int>();
        foreach (int tid in dMesh.TriangleIndices())
        {
            Index3i t = dMesh.GetTriangle(tid);
            var list = tid < crownTris ? crown : root;
            list.Add(t.a); list.Add(t.b); list.Add(t.c);
        }
        mesh.subMeshCount = 2;
        mesh.SetTriangles(crown, 0);
        mesh.SetTriangles(root, 1);
        mesh.RecalculateNormals();
        var detector = boundModelGO.GetComponent<ModelPreciseClickDetector>();
        if (detector != null)
            detector.assignMeshes(dMesh, dTreeMesh);
        isBuilt = true;
    }

    public DMeshAABBTree3 getCrownCollisionTree()
    {
        if (toothDMeshWithoutRoot == null)
            return null;
        if (crownTree == null || crownTreeMesh != toothDMeshWithoutRoot)
        {
            crownTreeMesh = toothDMeshWithoutRoot;
            crownTree = new DMeshAABBTree3(crownTreeMesh, true);
        }
        return crownTree;
    }

    /// <summary>
    /// A tree valid for the current dMesh: rebuilt whenever the mesh or its shape changed.
    /// </summary>
    public DMeshAABBTree3 getFreshFullTree()
    {
        if (dMesh == null)
            return null;
        if (fullTree == null || fullTreeMesh != dMesh || fullTreeStamp != dMesh.ShapeTimestamp)
        {
            fullTreeMesh = dMesh;
            fullTreeStamp = dMesh.ShapeTimestamp;
            fullTree = new DMeshAABBTree3(dMesh, true);
        }
        return fullTree;
    }

    public DMeshAABBTree3 getLiteDTreeMesh()
    {
        if (liteDTreeMesh != null)
            return liteDTreeMesh;
        DMesh3 source = toothDMeshWithoutRoot ?? dMesh;
        if (source == null)
            return null;
        var lite = new DMesh3(source, true);
        if (lite.TriangleCount > LITE_TRIANGLE_COUNT)
        {
            var reducer = new Reducer(lite);
            reducer.ReduceToTriangleCount(LITE_TRIANGLE_COUNT);
            lite = new DMesh3(reducer.Mesh, true);
        }
        liteDMesh = lite;
        liteDTreeMesh = new DMeshAABBTree3(lite, true);
        return liteDTreeMesh;
    }

    public void hideAllAttachementsGizmos()
    {
        foreach (var a in attachements)
            a?.setGizmoInvisible();
    }

    /// <summary>
    /// Inserts a keystep at index: the new movement runs from the previous keystep to the tooth's
    /// current pose, and the movement after it now starts there.
    /// </summary>
    public void addMovementPoint(int index)
    {
        index = Mathf.Clamp(index, 0, movements.Count);
        Vector3 fromPos = index > 0 ? movements[index - 1].toPos : loadedPos;
        Quaternion fromRot = index > 0 ? movements[index - 1].toRot : loadedRot;
        Vector3 curPos = boundModelGO != null ? boundModelGO.transform.localPosition : fromPos;
        Quaternion curRot = boundModelGO != null ? boundModelGO.transform.localRotation : fromRot;
        movements.Insert(index, new ToothTimelineMovement(fromPos, curPos, fromRot, curRot));
        if (index + 1 < movements.Count)
        {
            movements[index + 1].fromPos = curPos;
            movements[index + 1].fromRot = curRot;
        }
    }

    /// <summary>
    /// Removes the keystep at index; the following movement takes over its start, so the path
    /// stays continuous.
    /// </summary>
    public void removeMovementPoint(int index)
    {
        if (index < 0 || index >= movements.Count)
            return;
        var removed = movements[index];
        movements.RemoveAt(index);
        if (index < movements.Count)
        {
            movements[index].fromPos = removed.fromPos;
            movements[index].fromRot = removed.fromRot;
        }
    }

    /// <summary>
    /// Pose of the tooth at a timeline step: keysteps are cumulative step counts, movement j runs
    /// from keystep j-1 (0 for the first) to keystep j and is interpolated linearly in between.
    /// </summary>
    public void computeLocalPoseForStep(TimelineController tc, ModelHandler.ModelJawType jawType, int step, out Vector3 pos, out Quaternion rot)
    {
        if (movements.Count == 0)
        {
            pos = loadedPos;
            rot = loadedRot;
            return;
        }
        List<int> keysteps = jawType == ModelHandler.ModelJawType.UPPER ? tc.getUpperKeysteps() : tc.getLowerKeysteps();
        if (step <= 0 || keysteps.Count == 0)
        {
            pos = movements[0].fromPos;
            rot = movements[0].fromRot;
            return;
        }
        int count = Mathf.Min(keysteps.Count, movements.Count);
        int prev = 0;
        for (int j = 0; j < count; j++)
        {
            if (step <= keysteps[j])
            {
                int len = keysteps[j] - prev;
                float t = len <= 0 ? 1f : Mathf.Clamp01((step - prev) / (float)len);
                pos = Vector3.Lerp(movements[j].fromPos, movements[j].toPos, t);
                rot = Quaternion.Slerp(movements[j].fromRot, movements[j].toRot, t);
                return;
            }
            prev = keysteps[j];
        }
        pos = movements[count - 1].toPos;
        rot = movements[count - 1].toRot;
    }

    public void setPositionByTimelineStep(TimelineController tc, ModelHandler.ModelJawType jawType)
    {
        currentStep = tc.currentPlayingStep;
        computeLocalPoseForStep(tc, jawType, currentStep, out Vector3 pos, out Quaternion rot);
        boundModelGO.transform.localPosition = pos;
        boundModelGO.transform.localRotation = rot;
    }

    public void setDefaultEndPosition()
    {
        if (movements.Count == 0)
        {
            boundModelGO.transform.localPosition = loadedPos;
            boundModelGO.transform.localRotation = loadedRot;
            return;
        }
        var last = movements[movements.Count - 1];
        boundModelGO.transform.localPosition = last.toPos;
        boundModelGO.transform.localRotation = last.toRot;
    }

    /*
     * Saving and loading
     */

    public string getVisDataName(string append)
    {
        return "ToothModel:" + jawIndex + "," + toothIndex + "/" + append;
    }

    public void saveStructureToStream(VisFileWriter vfw)
    {
        vfw.write(medicalIndex ?? "", getVisDataName("MedicalIndex"));
        vfw.write(attachements.Length, getVisDataName("AttachementsCount"));
        for (int i = 0; i < attachements.Length; i++)
        {
            vfw.write(attachements[i] != null, getVisDataName("AttachementExists:" + i));
            attachements[i]?.saveStructureToStream(vfw);
        }
    }

    public void saveDataToStream(VisFileWriter vfw)
    {
        vfw.write(dMesh, getVisDataName("DMesh"));
        vfw.write(toothDMeshWithoutRoot, getVisDataName("CrownDMesh"));
        vfw.write(crownTriangleCount, getVisDataName("CrownTriangleCount"));
        vfw.write(crownDummyVids != null ? crownDummyVids.ToArray() : new int[0], getVisDataName("CrownDummyVids"));
        vfw.write(outlinePositions ?? new List<Vector3d>(), getVisDataName("OutlinePositions"));
        vfw.write(centroid, getVisDataName("Centroid"));
        vfw.write(longAxis, getVisDataName("LongAxis"));
        vfw.write(longAxisRotation, getVisDataName("LongAxisRotation"));
        vfw.write(loadedPos, getVisDataName("LoadedPos"));
        vfw.write(loadedRot, getVisDataName("LoadedRot"));
        vfw.write(movements, getVisDataName("Movements"));
        vfw.write(removedAtStep, getVisDataName("RemovedAtStep"));
        vfw.write(boundModelGO.transform.localPosition, getVisDataName("Position"));
        vfw.write(boundModelGO.transform.localRotation, getVisDataName("Rotation"));
    }

    public void loadStructureFromStream(VisFileReader vfr)
    {
        medicalIndex = vfr.readString(getVisDataName("MedicalIndex"));
        int count = vfr.readInt(getVisDataName("AttachementsCount"));
        attachements = new ToothAttachment[Mathf.Max(count, ATTACHEMENT_SLOTS)];
        for (int i = 0; i < count; i++)
        {
            if (!vfr.readBoolean(getVisDataName("AttachementExists:" + i)))
                continue;
            var attachment = new ToothAttachment();
            attachment.createAsEmpty(i, boundModelGO, GameObjectTemplates.instance.attachementTemplateGO, this);
            attachment.loadStructureFromStream(vfr);
            attachements[i] = attachment;
        }
    }

    public void loadDataFromStream(VisFileReader vfr)
    {
        dMesh = vfr.readDMesh3(getVisDataName("DMesh"));
        toothDMeshWithoutRoot = vfr.readDMesh3(getVisDataName("CrownDMesh"));
        crownTriangleCount = vfr.readInt(getVisDataName("CrownTriangleCount"));
        crownDummyVids = new HashSet<int>(vfr.readIntArray(getVisDataName("CrownDummyVids")));
        outlinePositions = vfr.readListVector3d(getVisDataName("OutlinePositions"));
        centroid = vfr.readVector3d(getVisDataName("Centroid"));
        longAxis = vfr.readVector3(getVisDataName("LongAxis"));
        longAxisRotation = vfr.readQuaternion(getVisDataName("LongAxisRotation"));
        loadedPos = vfr.readVector3(getVisDataName("LoadedPos"));
        loadedRot = vfr.readQuaternion(getVisDataName("LoadedRot"));
        movements = vfr.readToothTimelineMovements(getVisDataName("Movements"));
        removedAtStep = vfr.readInt(getVisDataName("RemovedAtStep"));
        loadedPose = (vfr.readVector3(getVisDataName("Position")), vfr.readQuaternion(getVisDataName("Rotation")));
        // The trees are not stored; they are rebuilt from the loaded meshes.
        dTreeMesh = dMesh != null ? new DMeshAABBTree3(dMesh, true) : null;
        liteDMesh = null;
        liteDTreeMesh = null;
        crownTree = null;
        getLiteDTreeMesh();
        updatePeak();
    }

    private (Vector3 pos, Quaternion rot)? loadedPose;

    /// <summary>
    /// Main thread: puts the loaded meshes and pose on the GameObject and the attachment meshes on
    /// theirs.
    /// </summary>
    public void prepareSync()
    {
        applyDmeshToGO();
        if (loadedPose.HasValue)
        {
            boundModelGO.transform.localPosition = loadedPose.Value.pos;
            boundModelGO.transform.localRotation = loadedPose.Value.rot;
            loadedPose = null;
        }
        foreach (var attachment in attachements)
        {
            if (attachment == null || attachment.attachementModel != null || string.IsNullOrEmpty(attachment.attachementId))
                continue;
            var definitions = ToothAttachementsDefinitions.instance;
            Mesh mesh = definitions.getDefinitionMeshByIndex(definitions.getIndexById(attachment.attachementId));
            if (mesh == null)
                continue;
            attachment.attachementModel = g3UnityUtils.UnityMeshToDMesh(mesh);
            g3UnityUtils.SetGOMesh(attachment.boundGO, attachment.attachementModel);
            attachment.boundGO.GetComponent<MeshFilter>().mesh.RecalculateNormals();
        }
    }

    public void finishLoadingAsync() { }

    /*
     * Static helpers of the outline interior flood (OutlineInteriorMap) and of tooth building.
     */

    /// <summary>
    /// Mesh edges between consecutive outline vertices (the loop is closed). Vertex pairs that
    /// are not mesh neighbours are joined along the shortest edge path, so the wall has no gaps.
    /// </summary>
    public static void collectBoundaryEdges(ToothOutline outline, DMesh3 mesh, HashSet<int> boundaryEdges)
    {
        var loop = outline.outline;
        int n = loop.Count;
        for (int i = 0; i < n; i++)
        {
            int a = loop[i].id;
            int b = loop[(i + 1) % n].id;
            if (a == b || !mesh.IsVertex(a) || !mesh.IsVertex(b))
                continue;
            int eid = mesh.FindEdge(a, b);
            if (eid != DMesh3.InvalidID)
            {
                boundaryEdges.Add(eid);
                continue;
            }
            List<int> path = shortestVertexPath(mesh, a, b, 4000);
            if (path == null)
                continue;
            for (int k = 0; k + 1 < path.Count; k++)
            {
                int e = mesh.FindEdge(path[k], path[k + 1]);
                if (e != DMesh3.InvalidID)
                    boundaryEdges.Add(e);
            }
        }
    }

    private static List<int> shortestVertexPath(DMesh3 mesh, int from, int to, int maxVisited)
    {
        var prev = new Dictionary<int, int> { { from, -1 } };
        var dist = new Dictionary<int, double> { { from, 0 } };
        var queue = new SortedSet<(double, int)> { (0, from) };
        Vector3d target = mesh.GetVertex(to);
        while (queue.Count > 0 && prev.Count < maxVisited)
        {
            var cur = queue.Min;
            queue.Remove(cur);
            int v = cur.Item2;
            if (v == to)
            {
                var path = new List<int>();
                for (int x = to; x != -1; x = prev[x])
                    path.Add(x);
                path.Reverse();
                return path;
            }
            Vector3d pv = mesh.GetVertex(v);
            foreach (int nb in mesh.VtxVerticesItr(v))
            {
                double d = dist[v] + pv.Distance(mesh.GetVertex(nb));
                if (dist.TryGetValue(nb, out double old) && old <= d)
                    continue;
                if (dist.ContainsKey(nb))
                    queue.Remove((old, nb));
                dist[nb] = d;
                prev[nb] = v;
                queue.Add((d, nb));
            }
        }
        return null;
    }

    public static bool triIsCloserToNeighbour(DMesh3 mesh, int tid, Vector3d selfCenter, List<Vector3d> neighbourCenters)
    {
        Vector3d c = mesh.GetTriCentroid(tid);
        double self = c.DistanceSquared(selfCenter);
        foreach (var n in neighbourCenters)
            if (c.DistanceSquared(n) < self)
                return true;
        return false;
    }

    public static bool triExceedsRadius(DMesh3 mesh, int tid, Vector3d center, Vector3d axis, double maxRadialSq)
    {
        Vector3d offset = mesh.GetTriCentroid(tid) - center;
        Vector3d radial = offset - axis * offset.Dot(axis);
        return radial.LengthSquared > maxRadialSq;
    }
}
