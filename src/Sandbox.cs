/*
 * Holds experiments on the lower jaw model, triggered from the Inspector or by calling its public
 * methods. The zoom flag moves worldCenter to a typed position or to a lower-jaw vertex. The dMesh
 * and sMesh fields support memory tests: createDMesh must run before fillDMesh, and convertToSMesh
 * and printSMeshMemSize need those fields set. stitchTooth appends each tooth into a combined jaw
 * mesh and joins its outline to gum points with triangle strips. It then tidies the seam by
 * collapsing edges, and stitchTeethToJawAndExport writes the result as STL. makeHollow cuts,
 * extrudes and caps the jaw base mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g3;
using gs;
using UnityEngine;
using static ModelHandler;

public class Sandbox : MonoBehaviour
{
   
    /// <summary>
    /// Supplies the lower-jaw ModelHandler and JawComposite that every jaw method here reads and
    /// writes.
    /// </summary>
    public JawModelInitializer jawModelInitializer;
    DMesh3 dMesh = null;
    SMesh sMesh = null;
    /// <summary>
    /// fillDMesh appends three fresh vertices per triangle, so the default 100000 triangles means
    /// 300000 vertices with none shared.
    /// </summary>
    public int triangleCount = 100000;
    /// <summary>
    /// A value of 0 selects positionToZoom instead, so vertex 0 itself cannot be zoomed to.
    /// </summary>
    public int vertexIdToZoom = 0;
    public bool performZoom = false;
    public Vector3 positionToZoom;
    public GameObject worldCenter;
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        if (performZoom) {
            performZoom = false;
            if (vertexIdToZoom == 0) {
                worldCenter.transform.position = positionToZoom;
            }
            else {
                // The vertex's coordinates go straight to a world position, without passing
                // through the jaw object's transform.
                Vector3d p =  jawModelInitializer.getMHByJawType(ModelJawType.LOWER).dMesh.GetVertex(vertexIdToZoom);
                worldCenter.transform.position = (Vector3)p;
            }
        }
    }


    public void createDMesh()
    {
        dMesh = new DMesh3();
    }

    public void fillDMesh()
    {
        // Random.value lies in 0..1 inclusive, so every vertex falls inside the unit cube.
        for (int i = 0; i < triangleCount; i++)
        {
            int a = dMesh.AppendVertex(new Vector3d(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value));
            int b = dMesh.AppendVertex(new Vector3d(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value));
            int c = dMesh.AppendVertex(new Vector3d(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value));
            dMesh.AppendTriangle(a, b, c);

        }
        
    }

    public void eraseDMesh()
    {
        dMesh = null;
    }

    public void invokeGC()
    {
        System.GC.Collect();
    }

    public void convertToSMesh()
    {
        sMesh = new SMesh(dMesh);
    }

    public void eraseSMesh()
    {
        sMesh = null;
    }

    public void printSMeshMemSize()
    {
        // Needs sMesh set by convertToSMesh or loadSMeshFromJawModel beforehand.
        Debug.Log("SMesh size: " + (sMesh.getMemoryUsage()/1024).ToString() + " kB");
    }

    public void loadSMeshFromJawModel()
    {
        
        sMesh = new SMesh(jawModelInitializer.modelHandlers[0].dMesh);
    }

    /// <summary>
    /// Builds, fills and drops a mesh in one call, so repeating it alongside invokeGC shows whether
    /// the memory is returned.
    /// </summary>
    public void loop()
    {
        createDMesh();
        fillDMesh();
        eraseDMesh();
    }

    /// <summary>
    /// Static, so one value is shared by every Sandbox instance and can be read without a
    /// reference.
    /// </summary>
    public static bool isBaseRebuildEnabled = true;
    public void changeBaseRebuildState(bool isEnabled) {
        isBaseRebuildEnabled = isEnabled;
    }
    public void rebuildBottomJawModelGraph() {
        // Sends the lower-jaw mesh through SMesh and back, replaces mh.dMesh with the result, then
        // rebuilds the dependent objects from it.
        ModelHandler mh = jawModelInitializer.getMHByJawType(ModelJawType.LOWER);
        SMesh sMesh = new SMesh(mh.dMesh);
        mh.dMesh = sMesh.toDMesh3();
        mh.rebuildFoundationObjectsFromDmesh(true);
    }
    public void printBottomJawInfo() {
        DMesh3 dMesh3 = jawModelInitializer.getJCByJawType(ModelJawType.LOWER).mh.dMesh;
        Vector3d average = new Vector3d();
        foreach(Vector3d point in dMesh3.Vertices()) {
            average += point;
        }
        // The average covers all three coordinates; a mesh with no vertices gives 0/0, so every
        // component becomes NaN.
        average /= dMesh3.VertexCount;
        Debug.LogWarning("ModelGraph average height: " + average.ToString());
    }
    public void stitchTeethToJawAndExport() {
        JawComposite jawComposite = jawModelInitializer.getJCByJawType(ModelJawType.LOWER);
        // Starts from the composite's rendered mesh plus the jaw base, so every tooth gets
        // stitched into one combined mesh.
        DMesh3 mehs = g3UnityUtils.UnityMeshToDMesh(jawComposite.GetComponent<MeshFilter>().mesh);
        g3.MeshEditor.Append(mehs, jawComposite.mh.jawBase.jawBaseMesh);
        for (int i = 0; i < jawComposite.teethModels.Count; i++) {
            ToothModel toothModel = jawComposite.teethModels[i];
            stitchTooth(jawComposite, toothModel, mehs, i);
        }

        MeshAutoRepair repair = new MeshAutoRepair(mehs);
        repair.Apply();

        // An existing file is deleted because OpenWrite does not truncate, and a shorter new STL
        // would otherwise keep trailing bytes.
        string base_path = "D:/mergetest.stl";
        if (File.Exists(base_path))
            File.Delete(base_path);
        FileStream fs = File.OpenWrite(base_path);
        BinaryWriter w = new BinaryWriter(fs);
        List<g3.WriteMesh> meshes = new List<g3.WriteMesh>();
        meshes.Add(new g3.WriteMesh(mehs));
        new STLWriter().Write(w, meshes, g3.WriteOptions.Defaults);
        w.Flush();
        w.Close();
        fs.Close();
    }

    /// <summary>
    /// This method stiches the tooth to the jaw mesh.
    /// </summary>
    private void stitchTooth(JawComposite jawComposite, ToothModel tooth, DMesh3 dmesh, int selectedToothIndex) {
        DMesh3 teethMeshCopy = new DMesh3(tooth.toothDMeshWithoutRoot, false);
        g3.MeshTransforms.Rotate(teethMeshCopy, tooth.boundModelGO.transform.rotation);
        // The copy is raised 2 units on Y; the loop at the end of this method lowers the surviving
        // appended vertices by 2 again.
        g3.MeshTransforms.Translate(teethMeshCopy, tooth.boundModelGO.transform.position + Vector3.up * 2);
        Dictionary<int, int> smartAppendDictionary = smartAppend(dmesh, teethMeshCopy);
        // now let's stitch the teeth
        List<int> pureStitch = jawComposite.gumProcessor.closestTeethPoints[selectedToothIndex];
        List<Vector3d> outline = tooth.outlinePositions;
        // Outline positions are matched against offsets from tooth.centroid, so the gum vertex is
        // made centroid-relative before the search.
        Vector3d closestVertex = dmesh.GetVertex(pureStitch[0]) - tooth.centroid;
        int stitchPointIndex = findClosestIndex(closestVertex, outline);
        int currentPointIndex = 0;
        List<(int, int)> endPairs = new List<(int, int)>();
        // Runs once per gum point; i % Count wraps the last step back to 0 and closes the ring.
        // With 4 points, closestIndex goes 1, 2, 3, 0.
        for (int i = 1; i < pureStitch.Count + 1; i++) {
            int closestIndex = i % pureStitch.Count;
            int newStitchPointIndex = findClosestIndex(dmesh.GetVertex(pureStitch[closestIndex]) - tooth.centroid, outline);
            List<int> toStitch = getNewIndexes(stitchPointIndex, newStitchPointIndex, outline.Count);
            Debug.Log($"Stitching [{i}]: {toStitch.Count}");
            foreach (int stitchRegionId in toStitch) {
                // Each outline step adds a triangle between two consecutive tooth outline vertices
                // and the current gum vertex. The tooth vertices are found through dTreeMesh and
                // mapped into dmesh ids.
                int oldIndex = tooth.dTreeMesh.FindNearestVertex(outline[stitchPointIndex]);
                int newIndex = tooth.dTreeMesh.FindNearestVertex(outline[stitchRegionId]);
                int appendOldIndex = pureStitch[currentPointIndex];
                dmesh.AppendTriangle(smartAppendDictionary[oldIndex], smartAppendDictionary[newIndex], appendOldIndex);
                endPairs.Add((smartAppendDictionary[oldIndex], appendOldIndex));
                stitchPointIndex = stitchRegionId;
            }
            int lastOldIndex = tooth.dTreeMesh.FindNearestVertex(outline[stitchPointIndex]);
            // This triangle spans the two gum points and the last tooth vertex reached, which
            // joins this strip to the next.
            dmesh.AppendTriangle(pureStitch[closestIndex], pureStitch[currentPointIndex], smartAppendDictionary[lastOldIndex]);
            // endPairs stores, in ring order, the tooth and gum vertex of each triangle's leading
            // edge; the collapse passes below work on it.
            endPairs.Add((smartAppendDictionary[lastOldIndex], pureStitch[currentPointIndex]));
            currentPointIndex = closestIndex;
        }

        // Collapse left
        for (int i = 0; i < endPairs.Count +1; i++) {
            // A count of 1 means this tooth vertex appears in one pair only. That vertex is
            // collapsed into the previous pair's tooth vertex and its pair is removed, and i--
            // then revisits the same slot. Otherwise i jumps past the whole run.
            int count = countLeft(endPairs, i);
            if (count == 1) {
                int index1 = endPairs[cIndex(i-1, endPairs.Count)].Item1;
                int index2 = endPairs[cIndex(i, endPairs.Count)].Item1;
                DMesh3.EdgeCollapseInfo edgeCollapseInfo = new DMesh3.EdgeCollapseInfo();
                g3.MeshResult meshResult = dmesh.CollapseEdge(index1, index2, out edgeCollapseInfo);
                endPairs.RemoveAt(cIndex(i, endPairs.Count));
                Debug.Log("Collapsed L: " + i);
                i--;
            }
            i += (count-1);
        }

        // collapse right
        for (int i = 0; i < endPairs.Count + 1; i++) {
            // This pass mirrors the tooth-side pass above, working on the gum vertices in Item2.
            int count = countRight(endPairs, i);
            if (count == 1) {
                int index1 = endPairs[cIndex(i - 1, endPairs.Count)].Item2;
                int index2 = endPairs[cIndex(i, endPairs.Count)].Item2;
                DMesh3.EdgeCollapseInfo edgeCollapseInfo = new DMesh3.EdgeCollapseInfo();
                g3.MeshResult meshResult = dmesh.CollapseEdge(index1, index2, out edgeCollapseInfo);
                endPairs.RemoveAt(cIndex(i, endPairs.Count));
                Debug.Log("Collapsed R: " + i);
                i--;
            }
            i += (count - 1);
        }

        Debug.Log("EndPairs count: " + endPairs.Count);
        // Collapses the gum–tooth edge of every second pair left after the two passes.
        for (int i = 0; i < endPairs.Count; i += 2) {
            DMesh3.EdgeCollapseInfo edgeCollapseInfo = new DMesh3.EdgeCollapseInfo();
            g3.MeshResult meshResult = dmesh.CollapseEdge(endPairs[i].Item2, endPairs[i].Item1, out edgeCollapseInfo);
        }

        // Only vertices still present are moved, since the collapses above may have removed some
        // appended ones.
        foreach (KeyValuePair<int, int> item in smartAppendDictionary) {
            int vId = item.Value;
            if (dmesh.IsVertex(vId)) {
                Vector3d pose = dmesh.GetVertex(vId);
                dmesh.SetVertex(vId, pose + Vector3d.AxisY * -2);

            }
        }
    }


    /// <summary>
    /// Counts how many consecutive entries, starting at startIndex, share its Item1. With Item1
    /// values [5,5,7,9], start 0 gives 2 and start 2 gives 1.
    /// </summary>
    public int countLeft(List<(int, int)> list, int startIndex) {
        int ans = 1;
        int staticValue = list[cIndex(startIndex, list.Count)].Item1;
        int head = startIndex+1;
        // Wraps circularly; the count stops at list.Count when every entry holds the same value.
        while (list[cIndex(head, list.Count)].Item1 == staticValue && list.Count > 1 && ans < list.Count) {
            head++;
            ans++;
        }

        return ans;
    }

    public int countRight(List<(int, int)> list, int startIndex) {
        int ans = 1;
        int staticValue = list[cIndex(startIndex, list.Count)].Item2;
        int head = startIndex + 1;
        while (list[cIndex(head, list.Count)].Item2 == staticValue && list.Count > 1 && ans < list.Count) {
            head++;
            ans++;
        }

        return ans;
    }


    /// <summary>
    /// Finds the shortest path from one circular array index to another and returns the indexes in between in a list.
    /// </summary>
    private List<int> getNewIndexes(int oldIndex, int newIndex, int count) {
        // Steps forward and backward at the same time, so the first hit is the shorter way; a tie
        // goes forward. The list excludes oldIndex and ends with newIndex. Example: count 10, old
        // 2, new 8 returns [1,0,9,8].
        if (oldIndex == newIndex)
            return new List<int>();
        List<int> left = new List<int>();
        List<int> right = new List<int>();
        int plusIndex = oldIndex;
        int minusIndex = oldIndex;
        for (int _ = 0; _ < count; _++) {
            plusIndex = cIndex(plusIndex + 1, count);
            minusIndex = cIndex(minusIndex - 1, count);
            left.Add(plusIndex);
            right.Add(minusIndex);
            if (plusIndex == newIndex)
                return left;
            if (minusIndex == newIndex)
                return right;
        }
        // Reached only when newIndex lies outside 0..count-1.
        return new List<int>();
    }

    private int cIndex(int i, int count) {
        // Wraps negatives as well, e.g. cIndex(-1, 5) = ((-1 % 5) + 5) % 5 = 4; a count of 0
        // throws DivideByZeroException.
        return ((i % count) + count) % count;
    }

    /// <summary>
    /// Linear scan where ties keep the earlier index; an empty list throws at where[0].
    /// </summary>
    private int findClosestIndex(Vector3d point, List<Vector3d> where) {
        int ans = 0;
        double distance = where[0].Distance(point);
        for (int i = 1; i < where.Count; i++) {
            double dist = where[i].Distance(point);
            if (dist < distance) {
                distance = dist;
                ans = i;
            }
        }

        return ans;
    }

    private Dictionary<int, int> smartAppend(DMesh3 to, DMesh3 what) {
        Dictionary<int, int> ans = new Dictionary<int, int>();
        // Treats 0..VertexCount-1 as the source's vertex ids, so it expects no gaps. The returned
        // map takes source ids to new ids in `to`.
        for (int i = 0; i < what.VertexCount; i++) {
            Vector3d pos = what.GetVertex(i);
            int appended = to.AppendVertex(pos);
            ans.Add(i, appended);
        }
        foreach (var tri in what.Triangles()) {
            to.AppendTriangle(ans[tri.a], ans[tri.b], ans[tri.c]);
        }
        return ans;
    }

    public void makeHollow() {

        JawComposite jawComposite = jawModelInitializer.getJCByJawType(ModelJawType.LOWER);
        DMesh3 mesh = jawComposite.mh.jawBase.jawBaseMesh;
        Vector3 normal = jawComposite.mh.jawBase.planeNormal;
        // The cut plane sits 0.1 opposite the normal from the base plane position.
        Vector3 position = jawComposite.mh.jawBase.planePosition - normal*0.1f;
        ModelPreciseClickDetector modelPreciseClickDetector = jawComposite.GetComponent<ModelPreciseClickDetector>();
        // Lowest tooth point minus 1. With centroid y 5 and 6 and outline minima -3 and -2, this
        // gives min(2, 4) - 1 = 1.
        double shallowestPoint = jawComposite.teethModels.Min(it => it.centroid.y + it.outlinePositions.Min(op => op.y)) - 1;

        MeshPlaneCut cut = new MeshPlaneCut(mesh, position, normal);
        cut.Cut();
        List<EdgeLoop> loops = cut.CutLoops;
        Debug.Log("Loops: " + loops.Count);
        // Only the first cut loop is used; a cut producing no loops throws here.
        MeshExtrudeLoop extrude = new MeshExtrudeLoop(mesh, loops[0]);
        extrude.PositionF = (pos, norm, index) => {
            return pos + getAverageNormalFromEdgeLoop(loops[0], index, 100) * 2;
        };
        extrude.Extrude();
        // Making the new boundary the current loop lets the next extrusion continue from it.
        extrude.Loop = extrude.NewLoop;

        extrude.PositionF = (pos, norm, index) => {
            Vector3d ray = getAverageNormalFromEdgeLoop(loops[0], index, 100);
            // The smoothed normal is flattened onto XZ and the vertex dropped to shallowestPoint,
            // then pushed out 1. The Ray only feeds the debug lines, which stay visible for 10000
            // seconds.
            ray = new Vector3d(ray.x, 0, ray.z);
            Vector3d p = new Vector3d(pos.x, shallowestPoint, pos.z);
            Ray ra = new Ray((Vector3)(p - ray * 10), (Vector3)ray);
            Debug.DrawLine(ra.origin, ra.origin + ra.direction * 10, Color.yellow, 10000);
            Debug.DrawLine(ra.origin + ra.direction * 10, ra.origin + ra.direction * 12.5f, Color.green, 10000);
            p += ray * 1;
            return p;
        };
        extrude.Extrude();
        extrude.Loop = extrude.NewLoop;

        PlanarHoleFiller hole = new PlanarHoleFiller(extrude.Mesh);
        hole.AddFillLoop(extrude.Loop);
        hole.FillTargetEdgeLen = 3.0;
        // The cap is filled on a plane at shallowestPoint height, using the base plane's normal.
        hole.SetPlane(new Vector3d(0, shallowestPoint, 0), normal);
        hole.Fill();
        jawComposite.mh.jawBase.jawBaseMesh = hole.Mesh;
        jawComposite.mh.jawBase.setGOMesh();
    }

    private Vector3d getNormalForEdgeLoop(EdgeLoop loop, int index) {
        // Crossing down with the edge vector gives a horizontal direction perpendicular to that
        // edge; indices wrap through cIndex.
        return Vector3d.Cross(Vector3.down, loop.GetVertex(cIndex(index, loop.VertexCount)) - loop.GetVertex(cIndex(index + 1, loop.VertexCount)));
    }

    private Vector3d getAverageNormalFromEdgeLoop(EdgeLoop loop, int index, int spread) {
        Vector3d average = getNormalForEdgeLoop(loop, index);
        for (int i = 1; i <= spread; i++) {
            Vector3d normalMinus = getNormalForEdgeLoop(loop, index - i);
            Vector3d normalPlus = getNormalForEdgeLoop(loop, index + i);
            average += normalMinus;
            average += normalPlus;
        }
        // Divides by the 2*spread+1 normals summed, 201 for spread 100; on loops shorter than
        // that, the wrapping counts some edges more than once.
        average = (average / (spread * 2 + 1)).Normalized;
        return average;
    }
}
