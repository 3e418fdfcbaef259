/*
 * Drives the segmentation of one tooth from a jaw mesh. User clicks place green dorsal and red
 * medial markers on the current tooth, and a yellow middle point is derived between them. Outline
 * detection and separation then run on background threads that share mg, activeOutline and
 * modelHandler.dMesh with the main thread. Update polls each thread and, once it has stopped,
 * hides the progress bar and does the Unity-side work on the main thread. The current tooth is the
 * last entry of teeth, so nextTooth must be called before any point is placed.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using System.Linq;
using g3;

public class SegmentationController : MonoBehaviour
{
    private const int OUTLINE_POINTS = 10;
    private const int HEIGHT_DISTANCE_COUNT = 6;

    [SerializeField]
    public GameObject progressBarGO;
    [SerializeField]
    public GameObject pointTemplateGO;

    private GameObject selectedGameObjectToSeparation;
    private ModelPreciseClickDetector modelPreciseClickDetector;
    private ModelHandler modelHandler;
    private List<ControlPoints> teeth = new List<ControlPoints>();

    private ModelGraph mg = new ModelGraph();

    /// <summary>
    /// Each flag is set when its thread starts and is cleared by Update, which reads ThreadState
    /// only while the flag is set.
    /// </summary>
    private bool outlineDetectionInProgress = false;
    private Thread outlineDetectionThread;

    private bool separationInProgress = false;
    private Thread separationThread;

    /// <summary>
    /// Written by the separation thread, then read and cleared by Update on the main thread.
    /// </summary>
    private DSubmesh3 separatedToothSubmesh3;

    private List<Vrtx> activeOutline;

    public enum SegmentationState
    {
        NONE,
        DORSAL,
        MEDIAL,
        DONE
    }

    public SegmentationState state = SegmentationState.NONE;

    void Update()
    {
        // Unity objects may only be created on the main thread, so the outline markers are built
        // here once the worker has stopped.
        if (outlineDetectionInProgress && outlineDetectionThread.ThreadState == ThreadState.Stopped)
        {
            outlineDetectionInProgress = false;
            outlineDetectionThread = null;
            progressBarGO.SetActive(false);
            buildOutlineObjects();
        }

        if (separationInProgress && separationThread.ThreadState == ThreadState.Stopped)
        {
            separationInProgress = false;
            separationThread = null;
            progressBarGO.SetActive(false);
            // The separated submesh goes to the TeethManager on the selected object, and
            // updateMeshFromDmesh then runs on the dMesh that the worker cut and capped.
            selectedGameObjectToSeparation.GetComponent<TeethManager>().insertTooth(separatedToothSubmesh3.SubMesh);
            separatedToothSubmesh3 = null;
            modelHandler.updateMeshFromDmesh();
        }
    }

    void onClick(GameObject go, int triangleId)
    {
        Vector3d pos = modelHandler.dMesh.GetTriCentroid(triangleId);
        setPointPosition(pos);
    }

    public void setPointPosition(Vector3d pos)
    {
        switch (state)
        {
            // Each state creates its marker the first time it is used and only moves it
            // afterwards, and the positions are local to this transform.
            case SegmentationState.DORSAL:
                if (currentTooth().dorsalGO == null)
                {
                    currentTooth().dorsalGO = Instantiate(pointTemplateGO, Vector3.zero, Quaternion.identity, this.transform);
                    currentTooth().dorsalGO.GetComponent<MeshRenderer>().material.color = Color.green;
                }
                currentTooth().dorsalGO.transform.localPosition = (Vector3)pos;
                calculateMiddlePoint();
                break;
            case SegmentationState.MEDIAL:
                if (currentTooth().medialGO == null)
                {
                    currentTooth().medialGO = Instantiate(pointTemplateGO, Vector3.zero, Quaternion.identity, this.transform);
                    currentTooth().medialGO.GetComponent<MeshRenderer>().material.color = Color.red;
                }
                currentTooth().medialGO.transform.localPosition = (Vector3)pos;
                calculateMiddlePoint();
                break;
        }
    }

    private void calculateMiddlePoint()
    {
        if (currentTooth().dorsalGO != null && currentTooth().medialGO != null)
        {
            // The middle point is derived only after both the dorsal and medial markers exist.
            if (currentTooth().middlePointGO == null)
            {
                currentTooth().middlePointGO = Instantiate(pointTemplateGO, Vector3.zero, Quaternion.identity, this.transform);
                currentTooth().middlePointGO.GetComponent<MeshRenderer>().material.color = Color.yellow;
            }

            // rayOrig is the midpoint of the two markers, dorsal - (dorsal - medial) / 2, e.g.
            // dorsal (0,0,0) and medial (4,0,2) give (2,0,1).
            Vector3 middlePointVector = (currentTooth().dorsalGO.transform.localPosition - currentTooth().medialGO.transform.localPosition);
            Vector3 rayOrig = currentTooth().dorsalGO.transform.localPosition - (middlePointVector / 2f);

            // A ray cast straight up from the midpoint snaps the middle point to the centroid of
            // the nearest hit triangle, and with no hit (-1) the raw midpoint is kept.
            Ray3d ray = new Ray3d((Vector3f)rayOrig, (Vector3f)Vector3.up);
            int triId = modelHandler.treeMesh.FindNearestHitTriangle(ray);
            if (triId != -1)
            {
                currentTooth().middlePointGO.transform.localPosition = (Vector3)modelHandler.dMesh.GetTriCentroid(triId);
            }
            else
            {
                currentTooth().middlePointGO.transform.localPosition = rayOrig;
            }
        }
    }

    public void setState(SegmentationState state)
    {
        this.state = state;
    }

    public void setDorsalState()
    {
        state = SegmentationState.DORSAL;
    }

    public void setMedialState()
    {
        state = SegmentationState.MEDIAL;
    }

    public void clearState()
    {
        state = SegmentationState.NONE;
    }

    public void beginSegmentation()
    {
    }

    /// <summary>
    /// The marker positions are read into locals on the main thread, and the lambda captures those
    /// values so the worker never touches a Transform.
    /// </summary>
    public void detectOutlineAsync()
    {
        currentTooth().clearOutline();
        Vector3 middlePoint = currentTooth().middlePointGO.transform.localPosition;
        Vector3 dorsialPoint = currentTooth().dorsalGO.transform.localPosition;
        Vector3 medialPoint = currentTooth().medialGO.transform.localPosition;

        outlineDetectionThread = new Thread(() => _detectOutline(middlePoint, dorsialPoint, medialPoint));
        outlineDetectionInProgress = true;
        outlineDetectionThread.Start();
        progressBarGO.SetActive(true);
    }

    private void _detectOutline(Vector3 middlePoint, Vector3 dorsialPoint, Vector3 medialPoint)
    {
        // Graph preparation runs in this order on the worker: init with the mesh and its tree,
        // heights relative to the middle point using HEIGHT_DISTANCE_COUNT, then spreads, then
        // Dijkstra.
        mg.init(modelHandler.dMesh, modelHandler.treeMesh);
        mg.computeHeight(middlePoint, HEIGHT_DISTANCE_COUNT);
        mg.computeSpreads();
        mg.computeDijkstra();

        List<Vrtx> tmp = new List<Vrtx>();
        tmp.Add(mg.getNearestToPoint(dorsialPoint));
        tmp.Add(mg.getNearestToPoint(medialPoint));
    }

    /// <summary>
    /// Walks around the tooth starting near startingPoint. At each step the search direction is the
    /// vertex normal crossed with the offset from centerPoint, which is tangential around the
    /// centre, and the chosen path is appended to the outline. The first step searches 8 rounds
    /// deep and later steps search 3, and the loop runs 500 iterations before it stops.
    /// </summary>
    private List<Vrtx> selectOutline(ModelGraph mg, Vector3d startingPoint, Vector3 centerPoint)
    {
        var startingVrtx = mg.getNearestToPoint(startingPoint);
        Vector3f radialDirectionVector = startingVrtx.normal.Cross(new Vector3f(startingVrtx.position - centerPoint));
        var currentVrtx = getBestPathStepVrtxDC(startingVrtx, radialDirectionVector, 8);
        List<Vrtx> outline = new List<Vrtx>();
        outline.Add(currentVrtx.path.Last());
        int iterationsleft = 500;
        while (true)
        {
            if (iterationsleft-- <= 0)
            {
                break;
            }

            Vrtx from = outline[outline.Count - 1];
            radialDirectionVector = from.normal.Cross(new Vector3f(from.position - centerPoint));
            VrtxPath bestPathElement = getBestPathStepVrtxDC(from, radialDirectionVector, 3);
            if (bestPathElement != null)
            {
                for (int i = 0; i < outline.Count / 2; i++)
                {
                    if (bestPathElement.vrtx == outline[i])
                    {
                        break;
                    }
                }
                outline.AddRange(bestPathElement.path);
            }
        }

        return outline;
    }

    /// <summary>
    /// Expands paths outward from from for maxIterations rounds, then scores every collected
    /// candidate and returns the highest. Candidates other than from must score above -1000,
    /// otherwise the result is null.
    /// </summary>
    private VrtxPath getBestPathStepVrtxDC(Vrtx from, Vector3d bestDirection, int maxIterations = 1)
    {
        HashSet<VrtxPath> pathVrtx = new HashSet<VrtxPath>();
        VrtxPath bestPathVrtx = null;
        double bestCost = -1000;
        VrtxPath wrapper = new VrtxPath(from);
        wrapper.appendPath(new List<Vrtx>());
        pathVrtx.Add(wrapper);

        for (int i = 0; i < maxIterations; i++)
        {
            List<VrtxPath> newPaths = new List<VrtxPath>();
            foreach (var vrtx in pathVrtx)
            {
                foreach (var nextVrtx in vrtx.vrtx.next)
                {
                    // Only neighbours on or ahead of the plane through the current vertex, with
                    // normal bestDirection, are kept, so paths never step back against the
                    // direction.
                    Plane3d plane = new Plane3d(bestDirection, vrtx.vrtx.position);
                    if (plane.DistanceTo(nextVrtx.position) >= 0)
                    {
                        VrtxPath vrtxPath = new VrtxPath(nextVrtx);
                        vrtxPath.appendPath(vrtx.path);
                        newPaths.Add(vrtxPath);
                    }
                }
            }

            // New paths are collected first and added afterwards, because a HashSet cannot be
            // changed while it is being enumerated.
            foreach (var newPath in newPaths)
            {
                pathVrtx.Add(newPath);
            }
        }

        foreach (var vrtxPath in pathVrtx)
        {
            double angle = bestDirection.AngleR(vrtxPath.vrtx.position - from.position);
            double height = vrtxPath.vrtx.normalHeight;
            // The score is normalHeight times (1 - angle / 2π), e.g. an angle of π/2 gives a
            // factor of 0.75, so higher vertices closer to the direction win.
            double radians = (1 - (angle / Mathf.PI) / 2);
            double candidatCost = height * radians;

            if (candidatCost > bestCost && vrtxPath.vrtx != from)
            {
                bestCost = candidatCost;
                bestPathVrtx = vrtxPath;
            }
        }

        if (bestPathVrtx != null)
            Debug.Log("BEST! " + bestPathVrtx.vrtx.id);
        else
            Debug.Log("Best is null");
        return bestPathVrtx;
    }

    /// <summary>
    /// Creates one marker per outline vertex and adds each to the current tooth, so clearOutline
    /// can destroy them later.
    /// </summary>
    private void buildOutlineObjects()
    {
        Debug.Log("Path points: " + activeOutline.Count);
        for (int i = 0; i < activeOutline.Count; i++)
        {
            // These markers have no parent, so localPosition below is a world position, and the
            // hue runs from 0 toward 1 along the outline order.
            GameObject tmpGO = Instantiate(pointTemplateGO, Vector3.zero, Quaternion.identity);
            tmpGO.GetComponent<MeshRenderer>().material.color = Color.HSVToRGB((float)i / (float)activeOutline.Count, 1, 1);
            tmpGO.transform.localPosition = (Vector3)activeOutline[i].position;
            currentTooth().outlineObjects.Add(tmpGO);
        }
    }

    public void separate()
    {
        Vector3 origin = currentTooth().middlePointGO.transform.localPosition;

        separationThread = new Thread(() => _doSeparation(origin));
        progressBarGO.SetActive(true);
        separationThread.Start();
        separationInProgress = true;
    }

    /// <summary>
    /// flowSelect picks the tooth vertices from the outline and the middle point. Every triangle
    /// touching them is copied into a DSubmesh3 and removed from dMesh. Both meshes then get an
    /// apex vertex 15 units below the middle point, plus a fan of triangles from consecutive
    /// outline vertices to that apex, which closes the opening left by the cut.
    /// </summary>
    private void _doSeparation(Vector3 middlePoint)
    {
        List<Vrtx> toothVrtxSimple = mg.flowSelect(activeOutline, middlePoint);
        SortedSet<int> toothVrtx = new SortedSet<int>();
        HashSet<int> toothTriangle = new HashSet<int>();

        foreach (var vrtx in toothVrtxSimple)
        {
            toothVrtx.Add(vrtx.id);
        }

        foreach (var indice in modelHandler.dMesh.TriangleIndices())
        {
            Index3i indices = modelHandler.dMesh.GetTriangle(indice);
            // A triangle belongs to the tooth when any one of its three vertices does.
            if (toothVrtx.Contains(indices.a) || toothVrtx.Contains(indices.b) || toothVrtx.Contains(indices.c))
            {
                toothTriangle.Add(indice);
            }
        }

        int[] triangleList = toothTriangle.ToArray();

        // The submesh is built before the removal, while the triangles still exist in dMesh.
        separatedToothSubmesh3 = new DSubmesh3(modelHandler.dMesh, triangleList);
        foreach (var tri in triangleList)
        {
            modelHandler.dMesh.RemoveTriangle(tri, true, false);
        }

        // The apex is the middle point with y lowered by 15, e.g. (3,10,2) gives (3,-5,2).
        int actualTooth = modelHandler.dMesh.AppendVertex(middlePoint - new Vector3d(0, 15, 0));
        int separatedTooth = separatedToothSubmesh3.SubMesh.AppendVertex(middlePoint - new Vector3d(0, 15, 0));

        for (int i = 0; i < activeOutline.Count - 1; i++)
        {
            modelHandler.dMesh.AppendTriangle(activeOutline[i].id, activeOutline[i + 1].id, actualTooth);
            // The submesh fan lists each pair in reverse order, so its faces wind opposite to
            // those in dMesh, and outline ids are mapped to submesh vertex ids.
            separatedToothSubmesh3.SubMesh.AppendTriangle(separatedToothSubmesh3.MapVertexToSubmesh(activeOutline[i + 1].id),
            separatedToothSubmesh3.MapVertexToSubmesh(activeOutline[i].id), separatedTooth);
        }
    }

    /// <summary>
    /// Appends a fresh entry, which becomes currentTooth.
    /// </summary>
    public void nextTooth()
    {
        teeth.Add(new ControlPoints());
    }

    public ControlPoints currentTooth()
    {
        return teeth[teeth.Count - 1];
    }

    /// <summary>
    /// Shows all models again and re-enables selection on the separated object. It then drops the
    /// detector, handler and selection references, so they must be assigned again before further
    /// point placement.
    /// </summary>
    public void endSegmentation()
    {
        this.GetComponent<JawModelInitializer>().showAll();
        selectedGameObjectToSeparation.GetComponent<ModelSelector>().enabled = true;
        modelPreciseClickDetector = null;
        modelHandler = null;
        selectedGameObjectToSeparation = null;
    }


    /// <summary>
    /// Holds the marker objects and outline flags for one tooth, and clearOutline destroys its
    /// outline markers and empties the list before a new outline is built.
    /// </summary>
    public class ControlPoints
    {
        public GameObject medialGO;
        public GameObject dorsalGO;
        public GameObject middlePointGO;
        public bool readyToOutline;
        public bool outlineDone;
        public bool outlineInProgress;
        public List<GameObject> outlineObjects = new List<GameObject>();

        public void clearOutline()
        {
            outlineObjects.ForEach(go => Destroy(go));
            outlineObjects.Clear();
        }

        public void setMedial()
        {
        }
    }


}
