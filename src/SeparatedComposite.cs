/*
 * Assembles one jaw from a list of tooth models and one gum model, builds their GameObjects over
 * several frames, saves and restores them, and exports the whole jaw as a single mesh. Teeth
 * arrive in one of two ways. addNewToothToBuild queues an outline, and Update drains the queue as
 * each tooth's mesh becomes ready. Alternatively, loadStructureFromStream is followed by
 * loadDataFromStream, which raises a flag so that Update applies every tooth mesh at once. When
 * the last queued tooth is applied, Update starts gum generation, later applies the gum, deforms
 * it by the teeth and raises OnBuildingDoneCallBack. Save and load must visit the jaw type, tooth
 * count, teeth and gum in the same order, structure before data. prepareExportToStl must precede
 * exportToStlBackground because they share dMeshForExport.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using System.Linq;
using g3;
using gs;

/// <summary>
/// This class holds a bunch of necessary GameObjects as prefabs.
/// Basic structure consists of a list of ToothModels and a JawGumModel
/// specified by type set on start - jawType = upper/lower.
/// Basic operations are instantiating according GameObject to the structure,
/// saving structure along with data of inner ToothModels and vice versa.
/// This is a composite of gameObjects making the whole structure itself a GameObject able to
/// self-manage, to remove an empty Transform parent and to be all together as one.
/// </summary>
public class SeparatedComposite : MonoBehaviour, IWorkspaceLoadable
{
    /// <summary>
    /// The highlight methods put toothMaterial or toothHighlightedMaterial into the first material
    /// slot of every tooth renderer, and replace the gum renderer's material with gumMaterial or
    /// gumHighlightedMaterial.
    /// </summary>
    public Material toothMaterial;
    public Material gumMaterial;
    public Material gumSolidMaterial;
    public Material toothHighlightedMaterial;
    public Material gumHighlightedMaterial;
    public Material gumSolidHighlightedMaterial;
    /// <summary>
    /// Cloned under this transform for every tooth, both when loading and in addNewToothToBuild.
    /// </summary>
    public GameObject emptyToothModelTemplateGO;
    /// <summary>
    /// Cloned once in Start as the gum's GameObject; it needs a ModelPreciseClickDetector, and
    /// later code also reads its MeshRenderer and JawGumDeformer.
    /// </summary>
    public GameObject emptyJawGumTemplateGO;
    /// <summary>
    /// A tooth's position in this list becomes its toothIndex, which drives its name, its save
    /// keys, highlighting by index and the neighbour window used in deformation.
    /// </summary>
    public List<ToothModel> models = new List<ToothModel>();

    public JawGumModel jawGumModel;

    /// <summary>
    /// Selects the UPPER or LOWER tooth names and the direction of the gum peak search in Update;
    /// it is read back from the stream on load.
    /// </summary>
    public ModelHandler.ModelJawType jawType = ModelHandler.ModelJawType.UNDEFINED;
    /// <summary>
    /// addNewToothToBuild enqueues one outline per tooth, and Update dequeues one each time it
    /// applies a tooth mesh; when the queue empties, gum generation starts.
    /// </summary>
    Queue<ToothOutline> outlineToBeBuild = new Queue<ToothOutline>();

    /// <summary>
    /// Set by loadDataFromStream; the next Update clears it and applies every tooth's mesh.
    /// </summary>
    public bool buildTeethGameObjects;
    /// <summary>
    /// Filled by prepareExportToStl, then written out and set back to null by
    /// exportToStlBackground.
    /// </summary>
    DMesh3 dMeshForExport;
    public UnityEvent OnBuildingDoneCallBack = new UnityEvent();

    /// <summary>
    /// Raised with the jaw index and hit for every tooth click, and for gum clicks that report a
    /// hit.
    /// </summary>
    internal ModelWithIndexSelectedEvent onJawClick = new ModelWithIndexSelectedEvent();
    /// <summary>
    /// Raised with jaw index, tooth index and hit, for tooth clicks only.
    /// </summary>
    internal ToothWithIndexSelectedEvent onToothClick = new ToothWithIndexSelectedEvent();

    /// <summary>
    /// Creates the gum model with a reference back to this composite; its GameObject is attached
    /// later, in Start.
    /// </summary>
    private SeparatedComposite()
    {
        jawGumModel = new JawGumModel(this);
    }

    /// <summary>
    /// Starts at -1; it goes into every key this jaw reads or writes, is copied onto the models
    /// before they save or load, and accompanies every click event.
    /// </summary>
    internal int jawIndex = -1;


    /// <summary>
    /// For example, jawIndex 0 and "JawType" give "SeparatedComposite:0/JawType"; the reader asks
    /// for these exact names, so jawIndex must match between save and load.
    /// </summary>
    private string getVisDataName(string append)
    {
        return "SeparatedComposite:" + jawIndex + "/" + append;
    }

    /// <summary>
    /// The tooth count is written first because loadStructureFromStream needs it to know how many
    /// teeth to recreate before reading their structure.
    /// </summary>
    public void saveStructureToStream(VisFileWriter vfw)
    {
        vfw.write((int)jawType, getVisDataName("JawType"));
        vfw.write(models.Count, getVisDataName("ModelsCount"));
        for (int i = 0; i < models.Count; i++)
        {
            var m = models[i];
            // Indices are refreshed from the current list position just before each tooth saves,
            // so its keys follow the list order.
            m.jawIndex = jawIndex;
            m.toothIndex = i;
            m.saveStructureToStream(vfw);
        }

        jawGumModel.jawIndex = jawIndex;
        jawGumModel.saveStructureToStream(vfw);
    }

    /// <summary>
    /// Writes tooth data and then gum data in the order loadDataFromStream reads them; it belongs
    /// after saveStructureToStream.
    /// </summary>
    public void saveDataToStream(VisFileWriter vfw)
    {
        foreach (var m in models)
        {
            m.saveDataToStream(vfw);
        }

        jawGumModel.saveDataToStream(vfw);
    }

    /// <summary>
    /// Teeth are appended to models rather than replacing it; each tooth's toothIndex comes from
    /// the list length, while its name uses the loop counter.
    /// </summary>
    public void loadStructureFromStream(VisFileReader vfr)
    {
        jawType = (ModelHandler.ModelJawType)vfr.readInt(getVisDataName("JawType"));

        int count = vfr.readInt(getVisDataName("ModelsCount"));
        for (int i = 0; i < count; i++)
        {
            // Each tooth gets its GameObject, indices, init call and click listener before reading
            // its own structure; for example, a count of 3 on an upper jaw yields UPPER TOOTH #0
            // to #2.
            ToothModel model = new ToothModel();
            GameObject go = Instantiate(emptyToothModelTemplateGO, Vector3.zero, Quaternion.identity,
                base.transform);
            go.name = jawType == ModelHandler.ModelJawType.UPPER
                ? "UPPER TOOTH #" + i
                : "LOWER TOOTH #" + i;

            models.Add(model);
            model.boundModelGO = go;
            model.jawIndex = jawIndex;
            model.toothIndex = models.Count - 1;
            model.init();
            model.onToothClick.AddListener(_onToothClick);

            model.loadStructureFromStream(vfr);
        }

        jawGumModel.jawIndex = jawIndex;
        jawGumModel.loadStructureFromStream(vfr);
    }

    /// <summary>
    /// Reads in the same tooth-then-gum order it was written, then sets the flag so the next Update
    /// applies every tooth mesh.
    /// </summary>
    public void loadDataFromStream(VisFileReader vfr)
    {
        foreach (var m in models)
        {
            m.loadDataFromStream(vfr);
        }

        jawGumModel.loadDataFromStream(vfr);
        buildTeethGameObjects = true;
    }

    /// <summary>
    /// After preparing each tooth and the gum, deactivates this GameObject; while it is inactive,
    /// Unity calls neither Start nor Update here, so builds and gum application wait.
    /// </summary>
    public void prepareSync()
    {
        foreach (var m in models)
        {
            m.prepareSync();
        }

        jawGumModel.prepareSync();

        gameObject.SetActive(false);
    }

    public void finishLoadingAsync()
    {
        return;
    }

    // Start is called before the first frame update
    private void Start()
    {
        // The gum's GameObject is created here under this transform, and taps from its click
        // detector are routed to onGumClick.
        jawGumModel.boundGO = Instantiate(emptyJawGumTemplateGO, Vector3.zero, Quaternion.identity,
            base.transform);
        var jawGumCD = jawGumModel.boundGO.GetComponent<ModelPreciseClickDetector>();
        jawGumCD.clickEventTap.AddListener(onGumClick);
    }

    // Update is called once per frame
    void Update()
    {
        // Walks the teeth in list order and acts on at most one per frame. It stops at the first
        // tooth whose thread is running or whose unbuilt mesh is not ready yet. The first unbuilt
        // tooth with a mesh is applied and its outline dequeued. Already-built teeth are passed
        // over.
        if (outlineToBeBuild.Count > 0)
        {
            foreach (var m in models)
                if (m.isThreadRunning)
                {
                    break;
                }
                else if (!m.isBuilt && m.dMesh == null)
                {
                    // deformable mesh converted from outline
                    var o = outlineToBeBuild.Peek(); // outline to be build
                    break;
                }
                else if (!m.isBuilt && m.dMesh != null)
                {
                    // dmesh generated, store it and build it as non-threading
                    m.applyDmeshToGO();
                    outlineToBeBuild.Dequeue(); // remove old outline

                    if (outlineToBeBuild.Count != 0)
                    {
                        break;
                    }

                    // calculate max height, where the ToothModel is the most shallow
                    var maxHeight = models[0].peakYPoint;
                    for (var i = 1; i < models.Count; i++)
                    {
                        if (jawType == ModelHandler.ModelJawType.UPPER && maxHeight < models[i].peakYPoint)
                        {
                            maxHeight = models[i].peakYPoint;
                        }
                        else if (jawType == ModelHandler.ModelJawType.LOWER && maxHeight > models[i].peakYPoint)
                        {
                            maxHeight = models[i].peakYPoint;
                        }
                    }


                    jawGumModel.shallowestYPoint = maxHeight; // set peaking point
                    jawGumModel.generateGumAsync();
                    break;
                }
        }


        // Load path: meshes read from the stream are applied to their GameObjects here rather than
        // as they are read.
        if (buildTeethGameObjects)
        {
            buildTeethGameObjects = false;
            foreach (var m in models)
            {
                m.applyDmeshToGO();
            }
        }

        // Runs once gum generation has stopped with a result that is not yet applied. It draws the
        // queued debug lines, applies the gum mesh, deforms by every tooth and raises
        // OnBuildingDoneCallBack.
        if (!jawGumModel.isRunning && jawGumModel.isGenerated && !jawGumModel.isApplied)
        {
            while (jawGumModel.debugLines.Count > 0)
            {
                var values = jawGumModel.debugLines.Dequeue();
                debugDrawPoint(values.fromPoint, values.toPoint, values.color);
            }

            jawGumModel.applyGumDmeshToGameObject();
            deformByAllTeeth();

            OnBuildingDoneCallBack.Invoke();
        }

        // Redrawn every frame after the gum is applied; triangles without a colour get a new
        // random colour each time.
        if (jawGumModel.isApplied && jawGumModel.debugTriangles.Count > 0)
        {
            jawGumModel.debugTriangles.ForEach(tri =>
            {
                var gumDeformer = jawGumModel.boundGO.GetComponent<JawGumDeformer>();
                gumDeformer.debugDrawTriangle(tri.triangleIndex, tri.a, tri.b, tri.color.HasValue ? tri.color.Value: Random.ColorHSV());
            });
        }
    }


    /// <summary>
    /// Lines persist for 10000 seconds; a null colour is replaced with a random HSV colour.
    /// </summary>
    void debugDrawPoint(Vector3 from, Vector3 to, Color? color)
    {
        if (color is null)
        {
            Debug.DrawLine(from, to, Random.ColorHSV(), 10000);
            return;
        }

        Debug.DrawLine(from, to, (Color)color, 10000);
    }


    /// <summary>
    /// The GameObject exists at once, but its mesh appears only when Update reaches this tooth. The
    /// name uses models.Count before the add, so it matches the new toothIndex. Unlike loading,
    /// this does not set the tooth's jawIndex.
    /// </summary>
    public void addNewToothToBuild(ToothOutline outline)
    {
        var model = new ToothModel();
        GameObject go = Instantiate(emptyToothModelTemplateGO, Vector3.zero, Quaternion.identity,
            base.transform);
        go.name = jawType == ModelHandler.ModelJawType.UPPER
            ? "UPPER TOOTH #" + models.Count
            : "LOWER TOOTH #" + models.Count;

        models.Add(model);
        model.boundModelGO = go;
        model.toothIndex = models.Count - 1;
        model.init();
        model.onToothClick.AddListener(_onToothClick);
        outlineToBeBuild.Enqueue(outline);
    }

    /// <summary>
    /// Renderer.materials returns a copy, so the array is edited and assigned back; only slot 0 of
    /// each tooth changes, while the gum's single material is replaced.
    /// </summary>
    public void highlight()
    {
        jawGumModel.boundGO.GetComponent<MeshRenderer>().material = gumHighlightedMaterial;
        Debug.Log("Highlight complete Tooth: ");
        foreach (ToothModel model in models)
        {
            var mats = model.boundModelGO.GetComponent<MeshRenderer>().materials;
            mats[0] = toothHighlightedMaterial;
            model.boundModelGO.GetComponent<MeshRenderer>().materials = mats;
        }
    }

    public void cancelHighlight()
    {
        Debug.Log("CANCEL Highlight complete Tooth: ");
        jawGumModel.boundGO.GetComponent<MeshRenderer>().material = gumMaterial;
        foreach (ToothModel model in models)
        {
            var mats = model.boundModelGO.GetComponent<MeshRenderer>().materials;
            mats[0] = toothMaterial;
            model.boundModelGO.GetComponent<MeshRenderer>().materials = mats;
        }
    }

    /// <summary>
    /// toothIndex must be a valid index into models; only this tooth's first material slot changes.
    /// </summary>
    public void highlightTooth(int toothIndex)
    {
        Debug.Log("Highlight Tooth: " + toothIndex);
        var mats = models[toothIndex].boundModelGO.GetComponent<MeshRenderer>().materials;
        mats[0] = toothHighlightedMaterial;
        models[toothIndex].boundModelGO.GetComponent<MeshRenderer>().materials = mats;
    }

    public void cancelHighlightTooth(int toothIndex)
    {
        Debug.Log("cancelHighlight Tooth: " + toothIndex);
        var mats = models[toothIndex].boundModelGO.GetComponent<MeshRenderer>().materials;
        mats[0] = toothMaterial;
        models[toothIndex].boundModelGO.GetComponent<MeshRenderer>().materials = mats;
    }


    /// <summary>
    /// The jaw-level event is raised before the tooth-level one for the same click.
    /// </summary>
    internal void _onToothClick(int index, RayHitInfo rayHitInfo)
    {
        Debug.Log("SC TOOTH: " + index + ". WAS CLICKED");
        onJawClick.Invoke(jawIndex, rayHitInfo);
        onToothClick.Invoke(jawIndex, index, rayHitInfo);
    }

    /// <summary>
    /// Gum taps that did not hit the mesh are dropped.
    /// </summary>
    internal void onGumClick(RayHitInfo rayHitInfo)
    {
        if (rayHitInfo.wasHit)
        {
            onJawClick.Invoke(jawIndex, rayHitInfo);
        }
    }

    internal void deformDmeshByAllTeeth(DMesh3 dmesh)
    {
        for (int i = 0; i < models.Count; i++)
        {
            List<Dictionary<int, JawGumModel.ToothDeformationBond>> upperToothMap =
                new List<Dictionary<int, JawGumModel.ToothDeformationBond>>();
            List<UnityEngine.Vector3> offsetPositionsToCentroid = new List<UnityEngine.Vector3>();
            List<UnityEngine.Vector3> rootPositions = new List<UnityEngine.Vector3>();
            List<UnityEngine.Quaternion> rotations = new List<UnityEngine.Quaternion>();

            for (int k = 0; k < 3; k++)
            {
                // Gathers the tooth and its immediate neighbours, clipped to the list; with 4
                // teeth, i = 3 yields indices 2 and 3. Each index must also exist in
                // jawGumModel.deformationMap.
                int tIndex = i - 1 + k;
                if ((tIndex >= 0) && (tIndex < models.Count))
                {
                    var model = models[tIndex];

                    // The offset is the GameObject's world position minus the tooth centroid,
                    // narrowed from double to float.
                    var offset = (Vector3d)model.boundModelGO.transform.position - model.centroid;

                    upperToothMap.Add(jawGumModel.deformationMap[tIndex]);
                    offsetPositionsToCentroid.Add(new UnityEngine.Vector3((float)offset.x, (float)offset.y,
                        (float)offset.z));
                    rotations.Add(model.boundModelGO.transform.rotation);
                    rootPositions.Add((UnityEngine.Vector3)model.centroid);
                }
            }
        }
    }

    /// <summary>
    /// Uses the same three-tooth window as deformDmeshByAllTeeth; for toothIndex 0 it collects
    /// teeth 0 and 1. For each it gathers the bond map, the centroid offset, the centroid and the
    /// rotation.
    /// </summary>
    internal void deformByTooth(int toothIndex)
    {
        List<Dictionary<int, JawGumModel.ToothDeformationBond>> upperToothMap =
            new List<Dictionary<int, JawGumModel.ToothDeformationBond>>();
        List<UnityEngine.Vector3> offsetPositionsToCentroid = new List<UnityEngine.Vector3>();
        List<UnityEngine.Vector3> rootPositions = new List<UnityEngine.Vector3>();
        List<UnityEngine.Quaternion> rotations = new List<UnityEngine.Quaternion>();

        for (int k = 0; k < 3; k++)
        {
            int tIndex = toothIndex - 1 + k;
            if ((tIndex >= 0) && (tIndex < models.Count))
            {
                var model = models[tIndex];

                var offset = (Vector3d)model.boundModelGO.transform.position - model.centroid;

                upperToothMap.Add(jawGumModel.deformationMap[tIndex]);
                offsetPositionsToCentroid.Add(new UnityEngine.Vector3((float)offset.x, (float)offset.y, (float)offset.z));
                rootPositions.Add((UnityEngine.Vector3)model.centroid);
                rotations.Add(model.boundModelGO.transform.rotation);
            }
        }
    }

    /// <summary>
    /// Visits the teeth in index order, one deformByTooth call each.
    /// </summary>
    internal void deformByAllTeeth()
    {
        for (int i = 0; i < models.Count; i++)
        {
            deformByTooth(i);
        }
    }

    /// <summary>
    /// Merges gum and teeth into one dmesh, setAsJawFloor deformation and coincident edges
    /// and gets ready for export into a STL
    /// </summary>
    public void prepareExportToStl()
    {
        //apply jaw floor
        dMeshForExport = new DMesh3(jawGumModel.gumDmesh);
        // The gum mesh is copied, so the export edits leave jawGumModel.gumDmesh unchanged. The
        // floor height is set on the copy, and then each tooth's rootless mesh is copied, placed
        // and collected into dTeethMesh, which is appended last.
        DMesh3 dTeethMesh = new DMesh3(true);

        // apply deformations
        deformDmeshByAllTeeth(dMeshForExport);
        jawGumModel.boundGO.GetComponent<JawGumDeformer>().setJawFloorHeightOfDmesh(dMeshForExport,
            jawGumModel.jawFloorVerticles,
            jawGumModel.floorY);

        // create teeth dmesh
        for (int i = 0; i < models.Count; i++)
        {
            // apply translation to teeth
            var tmpMesh = new DMesh3(models[i].toothDMeshWithoutRoot);
            // Rotating about the origin before translating places the tooth as its GameObject's
            // rotation and position do; in the reverse order the tooth would swing around the
            // world origin.
            MeshTransforms.Rotate(tmpMesh, Vector3d.Zero, (Quaternionf)models[i].boundModelGO.transform.rotation);
            MeshTransforms.Translate(tmpMesh,
                (Vector3d)models[i].boundModelGO.transform.position);
            MeshEditor.Append(dTeethMesh, tmpMesh);
        }

        MeshEditor.Append(dMeshForExport, dTeethMesh);
    }

    /// <summary>
    /// Merges coincident edges of the prepared DMesh, repairs it and exports it to an STL file of given file name.
    /// </summary>
    /// <param name="controller"> controller passed by the caller </param>
    /// <param name="fileName"> any filename to where the result is exported </param>
    public void exportToStlBackground(TimelineController controller, string fileName)
    {
        {
            // Requires prepareExportToStl since the last export, because dMeshForExport is set to
            // null after writing. Edges closer than 0.05 mesh units are merged before the repair
            // pass and the write.
            var ce = new MergeCoincidentEdges(dMeshForExport);
            ce.MergeDistance = 0.05;
            ce.Apply();

            var mr = new MeshAutoRepair(ce.Mesh);
            mr.Apply();

            StandardMeshWriter.WriteMesh(fileName, dMeshForExport, WriteOptions.Defaults);
            dMeshForExport = null;
        }
    }

    /// <summary>
    /// Keeps each colour's RGB and sets alpha to 0.5 on the gum material and on every tooth's first
    /// material; the materials array is assigned back after the edit.
    /// </summary>
    public void setAsTransparent()
    {
        var gumMat = jawGumModel.boundGO.GetComponent<MeshRenderer>().material;
        var col = gumMat.color;
        gumMat.color = new Color(col.r, col.g, col.b, 0.5f);

        foreach (ToothModel model in models)
        {
            var toothMats = model.boundModelGO.GetComponent<MeshRenderer>().materials;
            var toothCol = toothMats[0].color;
            toothMats[0].color = new Color(toothCol.r, toothCol.g, toothCol.b, 0.5f);
            model.boundModelGO.GetComponent<MeshRenderer>().materials = toothMats;
        }
    }

    /// <summary>
    /// Restores alpha to 1 on the same materials that setAsTransparent changes, leaving RGB as it
    /// is.
    /// </summary>
    public void setAsOpaque()
    {
        var gumMat = jawGumModel.boundGO.GetComponent<MeshRenderer>().material;
        var col = gumMat.color;
        gumMat.color = new Color(col.r, col.g, col.b, 1);

        foreach (ToothModel model in models)
        {
            var toothMats = model.boundModelGO.GetComponent<MeshRenderer>().materials;
            var toothCol = toothMats[0].color;
            toothMats[0].color = new Color(toothCol.r, toothCol.g, toothCol.b, 1f);
            model.boundModelGO.GetComponent<MeshRenderer>().materials = toothMats;
        }
    }
}
