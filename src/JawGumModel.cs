/*
 * Builds a gum-only mesh for one jaw from a full jaw mesh and binds its vertices to individual
 * teeth so the gum can follow tooth movement. generateMesh, started on a worker thread by
 * generateGumAsync, finds gum vertices near each tooth outline and deletes the tooth vertices. It
 * then simplifies the mesh, cuts it with a plane, raises and smooths the open edge, and closes it
 * with a planar floor. Next it fills deformationMap with weighted per-tooth bonds, keeps only the
 * nearest tooth where one lies within full range, and stitches strips of duplicate vertices where
 * neighbouring outlines overlap. The flags isRunning, isGenerated and isApplied track progress;
 * applyGumDmeshToGameObject and setFloorY use the result, and loadDataFromStream restores the
 * mesh, floor ids and shallowest height without rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using g3;
using UnityEngine;

public class JawGumModel : IWorkspaceLoadable
{
    /// <summary>
    /// Source jaw mesh whose vertex ids fill teethVertices and the close gum sets; generateMesh
    /// copies it rather than editing it.
    /// </summary>
    public DMesh3 dMesh;
    /// <summary>
    /// Keeps dMesh vertex ids until the compacting copy after smoothing renumbers it, and later
    /// grows with stitch vertices.
    /// </summary>
    public DMesh3 gumDmesh;
    /// <summary>
    /// Spatial index over gumDmesh; it is rebuilt whenever gumDmesh gains vertices, so
    /// nearest-vertex lookups can see them.
    /// </summary>
    public DMeshAABBTree3 treeMesh;
    /// <summary>
    /// Part of every save key, so saving and loading must use the same value.
    /// </summary>
    public int jawIndex = -1;
    public HashSet<int> teethVertices;
    /// <summary>
    /// One set per outline, in outline order, of dMesh vertex ids within distance 2 of some vertex
    /// of that outline; these become pinned constraints.
    /// </summary>
    private List<HashSet<int>> closeGumVerticles = new List<HashSet<int>>();
    public GameObject boundGO;
    public List<ToothOutline> outlines;
    public SeparatedComposite separatedComposite;
    public Thread buildThread;
    /// <summary>
    /// Highest boundary height for an upper jaw and lowest for a lower one, taken before the
    /// boundary is lifted by 20.
    /// </summary>
    public float shallowestYPoint;
    public bool isRunning;
    public bool isGenerated;
    public bool isApplied;

    /// <summary>
    /// One dictionary per outline index, mapping gumDmesh vertex ids to that tooth's bond.
    /// </summary>
    public Dictionary<int, ToothDeformationBond>[] deformationMap;
    /// <summary>
    /// gumDmesh ids of the hole filler's new vertices plus the boundary loop they close; passed to
    /// the deformer in setFloorY.
    /// </summary>
    public int[] jawFloorVerticles;

    public float floorY;

    public Queue<(Vector3f fromPoint, Vector3 toPoint, Color? color)> debugLines = new Queue<(Vector3f, Vector3, Color?)>();
    /// <summary>
    /// Holds each triangle added at a range end in generateSegmentsBetweenTeeth, with its corner
    /// ids and a colour.
    /// </summary>
    public volatile List<(int triangleIndex, int a, int b, Color? color)> debugTriangles = new List<(int, int, int, Color?)>();

    public JawGumModel(SeparatedComposite sc)
    {
        separatedComposite = sc;
    }

    public void generateGumAsync()
    {
        // Set before the thread starts; generateMesh clears it at the end, when it sets
        // isGenerated.
        isRunning = true;
        buildThread = new Thread(generateMesh);
        buildThread.Start();
    }

    /*
     * Saving and Loading
     */

    private string getVisDataName(string append){
        // Example: jawIndex 2 and "GumDMesh" give "JawGumModel:2/GumDMesh"; the default -1 gives
        // "JawGumModel:-1/GumDMesh".
        return "JawGumModel:"+jawIndex+"/"+append;
    }
    public void saveStructureToStream(VisFileWriter vfw){}
    public void saveDataToStream(VisFileWriter vfw){
        // loadDataFromStream reads these three values back under the same keys.
        vfw.write( shallowestYPoint    , getVisDataName("ShallowestYPoint"));
        vfw.write( gumDmesh            , getVisDataName("GumDMesh"));
        vfw.write( jawFloorVerticles   , getVisDataName("JawFloorVerticles"));
    }
    public void loadStructureFromStream(VisFileReader vfr){}
    public void loadDataFromStream(VisFileReader vfr){
        shallowestYPoint = vfr.readFloat(getVisDataName("ShallowestYPoint"));
        gumDmesh         = vfr.readDMesh3(getVisDataName("GumDMesh"));
        // The tree is not stored, so it is rebuilt from the loaded mesh; the true argument builds
        // it at once.
        treeMesh         = new DMeshAABBTree3(gumDmesh, true);
        jawFloorVerticles= vfr.readIntArray(getVisDataName("JawFloorVerticles"));
        // The flags are left as generateMesh leaves them when it finishes.
        isGenerated = true;
        isRunning = false;

    }
    /*
     * This gets called to initialize the LoadableObject in a main thread
     * For unity operations - create new GameObjects, etc.
     */
    public void prepareSync(){}
    /*
     * This gets called to finish loading it in main thread
     * Generate Meshes, etc.
     */
    public void finishLoadingAsync(){}

    /*
     * Main Logic Here
     */

    private void getCloseGumVerticles()
    {
        // For each outline vertex, floods outward over Vrtx.next neighbours ring by ring. One
        // visited set serves the whole outline, so a vertex reached from an earlier outline vertex
        // is not searched again.
        foreach (var outline in outlines)
        {
            HashSet<int> visitedwithinOutlineSearch = new HashSet<int>();

            HashSet<Vrtx> searchablevrtx = new HashSet<Vrtx>();
            foreach (var vertex in outline.outline)
            {
                var position = vertex.position;
                // The outline vertex joins the set without the teeth check.
                visitedwithinOutlineSearch.Add(vertex.id);
                searchablevrtx.UnionWith(vertex.next);
                // Each pass turns one ring of candidates into the next. The loop ends when a ring
                // adds nothing, which leaves searchablevrtx empty for the next outline vertex.
                while (searchablevrtx.Count > 0)
                {
                    var tempVrtxSet = new HashSet<Vrtx>();
                    foreach (var sV in searchablevrtx)
                    {
                        // clearOutlineFromTeethVerticles runs after this, so any outline vertex
                        // still in teethVertices blocks the search like a tooth vertex.
                        if(teethVertices.Contains(sV.id))
                            continue;
                        if(visitedwithinOutlineSearch.Contains(sV.id))
                            continue;
                        if(tempVrtxSet.Contains(sV))
                            continue;
                        // Distance is straight-line to the starting outline vertex, not along the
                        // path: a vertex 1.9 away is kept even five rings out, while one at 2.0 is
                        // dropped and its neighbours are not followed through it.
                        if (!(sV.position.Distance(position) < 2))
                            continue;
                        visitedwithinOutlineSearch.Add(sV.id);
                        tempVrtxSet.UnionWith(sV.next);
                    }
                    searchablevrtx = tempVrtxSet;
                }
            }

            closeGumVerticles.Add(visitedwithinOutlineSearch);
        }
    }

    /// <summary>
    /// Outline vertices stay in the gum mesh because they leave teethVertices before generateMesh
    /// deletes the tooth vertices.
    /// </summary>
    private void clearOutlineFromTeethVerticles()
    {
        foreach (var toothOutline in outlines)
        {
            foreach (var vrtx in toothOutline.outline)
            {
                teethVertices.Remove(vrtx.id);
            }
        }
    }

    /// <summary>
    /// A bond closer than this makes normalizeDeformationForVid keep only the closest tooth; the
    /// weight formula also reaches 1 here.
    /// </summary>
    private const float GUM_FULL_RES_RANGE = 2f;
    /// <summary>
    /// Flood radius for generateDeformation; bond weight falls to 0 at this distance.
    /// </summary>
    private const float GUM_DEFORMATION_RANGE = 4f;


    public void generateMesh()
    {
        
        // The close gum search must still see the outline vertices in teethVertices, so clearing
        // them has to come second.
        getCloseGumVerticles();
        clearOutlineFromTeethVerticles();

        // b sets the sign of the cut and fill plane normals. extremeY starts beyond any expected
        // height so the first boundary vertex replaces it: max for an upper jaw, min for a lower
        // one.
        bool u = separatedComposite.jawType == ModelHandler.ModelJawType.UPPER;
        var b = u?1f:-1f;
        var extremeY = u?-100000d:100000d;

        var gumMeshConstraints = new MeshConstraints();

        // The copy is not compacted, so it keeps dMesh vertex ids; the teeth ids and close gum ids
        // below therefore address the same vertices in gumDmesh.
        gumDmesh = new DMesh3(dMesh); 

        foreach(var tVrt in teethVertices)
        {
            gumDmesh.RemoveVertex(tVrt);
        }

        var edp = u? -100000d:100000d;
        
        // Pins every close gum vertex so the reducer leaves it alone. edp tracks their highest
        // height for an upper jaw and their lowest for a lower one.
        foreach (var cgv in closeGumVerticles)
        {
            foreach (var vId in cgv)
            {
                gumMeshConstraints.SetOrUpdateVertexConstraint(vId, VertexConstraint.Pinned);
                var vPos = dMesh.GetVertex(vId);
                if (u && edp<vPos.y ||  (!u && edp>vPos.y))
                {
                    edp = vPos.y;
                }
            }
        }

        Reducer reducer = new Reducer(gumDmesh);
        reducer.SetExternalConstraints(gumMeshConstraints);

        // Collapses short edges toward 0.5 units across the gum, while pinned vertices near the
        // teeth stay unchanged.
        reducer.ReduceToEdgeLength(.5f);

        // Do a plane cut here
        MeshPlaneCut cut = new MeshPlaneCut(reducer.Mesh, Vector3d.AxisY * edp, Vector3.up * b);
        // The plane passes through height edp, with normal +Y for an upper jaw and -Y for a lower
        // one.
        cut.Cut();

        var cutMesh = cut.Mesh;

        // Find the bounding edge of cut mesh
        MeshBoundaryLoops loops = new MeshBoundaryLoops(cutMesh);
        loops.Compute();

        // Loops[0] is only the starting choice; any longer loop replaces it, so the longest loop
        // becomes the outer edge.
        var boundaryEdge = loops.Loops[0];
        var maxLoopLength = 0.0;
        foreach (var loop in loops.Loops)
        {
            var loopLength = loop.getEdgeLoopLength();
            if(maxLoopLength<loopLength){
                maxLoopLength = loopLength;
                boundaryEdge = loop;
            }
        }


        // Example: an upper jaw with loop heights 8, 11.5 and 10 gives extremeY 11.5, and every
        // loop vertex then gets y 31.5; a lower jaw with -3 and -6 gives -6 and y -26.
        for (int i = 0; i < boundaryEdge.VertexCount; i++)
        {
            Vector3d vt = boundaryEdge.GetVertex(i);
            if(u && extremeY<vt.y || (!u && extremeY>vt.y))
            {
                extremeY = vt.y;
            }
        }
        shallowestYPoint = (float)extremeY;
        // bring it near up by 20
        foreach (var item in boundaryEdge.Vertices)
        {
            var item1Pos = cutMesh.GetVertex(item);
            item1Pos.y = extremeY + (u?20:-20);
            cutMesh.SetVertex(item, item1Pos);
        }

        // now we do a mesh smoothening before we snap the boundary.
        var meshSmoother = new MeshLoopSmooth(cutMesh, boundaryEdge);
        // Smooths around the now flat boundary. The compacting copy after it renumbers the ids
        // densely, so dMesh ids no longer apply.
        meshSmoother.Smooth();

        gumDmesh = new DMesh3(meshSmoother.Mesh, true);

        // Do Hole Filling from Existing Jaw.
        PlanarHoleFiller filler = new PlanarHoleFiller(gumDmesh);

        // Loops are found again because compaction changed the ids.
        MeshBoundaryLoops originalLoops = new MeshBoundaryLoops(gumDmesh);
        originalLoops.Compute();
        // Holds every vertex before filling, so any vertex missing from it afterwards was created
        // by the filler.
        HashSet<int> originalBoundary = new HashSet<int>();
        foreach (var vidx in gumDmesh.VertexIndices())
        {
            originalBoundary.Add(vidx);
        }
        boundaryEdge = originalLoops.Loops[0];
        maxLoopLength = 0.0;
        foreach (var loop in originalLoops.Loops)
        {
            var loopLength = loop.getEdgeLoopLength();
            if(maxLoopLength<loopLength){
                maxLoopLength = loopLength;
                boundaryEdge = loop;
            }
        }
        filler.AddFillLoop(boundaryEdge);
        // All loop vertices share the raised height, so a plane through any one of them fits; it
        // uses the same normal sign as the cut.
        filler.SetPlane(boundaryEdge.GetVertex(0), Vector3.up*b);
        filler.FillTargetEdgeLen = 3f;
        filler.Fill();

        var verticesJustAdded = new List<int>();
        foreach (var vidx in gumDmesh.VertexIndices())
        {
            if(!originalBoundary.Contains(vidx)){
                verticesJustAdded.Add(vidx);
            }
        }

        Debug.Log("Is Compact? = "+gumDmesh.IsCompact);
        // Union drops ids that appear both among the new vertices and in the loop.
        jawFloorVerticles = verticesJustAdded.Union(boundaryEdge.Vertices).ToArray();


        // Recalculate Reduced Mesh Deformation
        treeMesh = new DMeshAABBTree3(gumDmesh);
        // generateDeformation needs the tree for nearest-vertex lookups. Normalization runs before
        // stitching, so stitch bonds are kept as set. Stitching appends vertices, so the final
        // Build indexes them.
        treeMesh.Build();

        generateDeformation();
        normalizeDeformation();
        generateSegmentsBetweenTeeth();
        treeMesh.Build();

        // Set last, after the mesh, floor ids and bonds are all in place.
        isGenerated = true;
        isRunning = false;
    }

    private void generateSegmentsBetweenTeeth()
    {
        // For each overlap range between outline i and another outline, adds one triangle at each
        // end of the range, joined to the existing gum, and a strip of paired duplicate vertices
        // along the range, with one copy bound to each tooth.
        for (int i = 0; i < outlines.Count; i++)
        {
            var outL = outlines[i];
            outL.overlapRanges.ForEach(overlap =>
            {
                // Rebuilt for each range so lookups include vertices appended by earlier ranges.
                treeMesh = new DMeshAABBTree3(gumDmesh, true);
               Vector3d bVector;
               var t1c = separatedComposite.models[i].centroid;
               var t2c = separatedComposite.models[overlap.secondOutlineIndex].centroid;
               
               // return leaves only this lambda and moves on to the next overlap; ranges of 0 or 1
               // vertex add nothing.
               if (overlap.vrtxesInThisRange.Count < 2)
                   return;

               var v1 = overlap.vrtxesInThisRange[0];
               var v2 = overlap.vrtxesInThisRange[1];

               var vN1 = overlap.vrtxesInThisRange[overlap.vrtxesInThisRange.Count - 1];
               var vN2 = overlap.vrtxesInThisRange[overlap.vrtxesInThisRange.Count - 2];

               var epsilonDistance = 0.001;

               // d is the existing gum vertex nearest the range start, and e is a new vertex at
               // its exact position. If d already has a bond to tooth i, e is bound to the other
               // tooth and the start's neighbours come from the other outline; otherwise e is
               // bound to tooth i and its own outline is used.
               var d =  treeMesh.FindNearestVertex(v1.position);
               var e = gumDmesh.AppendVertex(v1.position);
               Vrtx op1;
               Vrtx op2;
               if (deformationMap[i].ContainsKey(d))
               {
                   deformationMap[overlap.secondOutlineIndex][e] =
                       new ToothDeformationBond(
                           1f,
                           0f
                       );
                   var otherOutline = outlines[overlap.secondOutlineIndex];
                   var indexOfExactPoint = otherOutline.outline.FindIndex(vrtx => vrtx.position.EpsilonEqual(v1.position, epsilonDistance));
                   // cIndex wraps, so neighbours of the first or last outline vertex come from the
                   // other end; index 0 of 12 gives 1 and 11.
                   op1 = otherOutline.outline[cIndex(indexOfExactPoint + 1, otherOutline.outline.Count)];
                   op2 = otherOutline.outline[cIndex(indexOfExactPoint - 1, otherOutline.outline.Count)];
                   Debug.Log("Compare 1 !! FI: " + v1.id + " | FI1: " + v2.id + " || OV1N: " + op2.id + " | OV1P: " + op1.id);
               }
               else
               {
                   deformationMap[i][e] =
                       new ToothDeformationBond(
                           1f,
                           0f
                       );
                   var indexOfExactPoint = outL.outline.FindIndex(vrtx => vrtx.position.EpsilonEqual(v1.position, epsilonDistance));
                   op1 = outL.outline[cIndex(indexOfExactPoint + 1, outL.outline.Count)];
                   op2 = outL.outline[cIndex(indexOfExactPoint - 1, outL.outline.Count)];
                   Debug.Log("Compare 2 !! FI: " + v1.id + " | FI1: " + v2.id + " || OV1N: " + op2.id + " | OV1P: " + op1.id);
               }

               var cId = -1;

               // If the next neighbour is the second range vertex, it lies inside the overlap, so
               // the previous neighbour is used instead. cId, the third corner, is the gum vertex
               // nearest the chosen neighbour.
               if (op1.position.EpsilonEqual(v2.position, epsilonDistance))
               {
                   cId = treeMesh.FindNearestVertex(op2.position);
                   bVector = op2.position - v1.position;
               }
               else
               {
                   cId = treeMesh.FindNearestVertex(op1.position);
                   bVector = op1.position - v1.position;
               }
                
               // cpVector is the start normal crossed with the line between the two tooth
               // centroids. When bVector lies more than 90 degrees from it the triangle is d, e,
               // cId; otherwise d and e swap.
               Vector3f vnVector = v1.normal;
               Vector3d tPVector = t2c - t1c;
               Vector3 cpVector = Vector3.Cross(vnVector, (Vector3)tPVector);

               if (Vector3.Angle(cpVector, (Vector3)bVector) > 90f)
               {
                   gumDmesh.AppendTriangle(d, e, cId);
               }
               else
               {
                   gumDmesh.AppendTriangle(e, d, cId);
               }
               
               // Repeats the same steps for the range end, with vN2 in the role of v2.
               d =  treeMesh.FindNearestVertex(vN1.position);
               e = gumDmesh.AppendVertex(vN1.position);
               if (deformationMap[i].ContainsKey(d))
               {
                   deformationMap[overlap.secondOutlineIndex][e] =
                       new ToothDeformationBond(
                           1f,
                           0f
                       );
                   var otherOutline = outlines[overlap.secondOutlineIndex];
                   var indexOfExactPoint = otherOutline.outline.FindIndex(vrtx => vrtx.position.EpsilonEqual(vN1.position, epsilonDistance));
                   op1 = otherOutline.outline[cIndex(indexOfExactPoint + 1, otherOutline.outline.Count)];
                   op2 = otherOutline.outline[cIndex(indexOfExactPoint - 1, otherOutline.outline.Count)];
                   Debug.Log("Compare 3 !! FI: " + vN1.id + " | FI1: " + vN2.id + " || OV1N: " + op2.id + " | OV1P: " + op1.id);
               }
               else
               {
                   deformationMap[i][e] =
                       new ToothDeformationBond(
                           1f,
                           0f
                       );
                   var indexOfExactPoint = outL.outline.FindIndex(vrtx => vrtx.position.EpsilonEqual(vN1.position, epsilonDistance));
                   op1 = outL.outline[cIndex(indexOfExactPoint + 1, outL.outline.Count)];
                   op2 = outL.outline[cIndex(indexOfExactPoint - 1, outL.outline.Count)];
                   Debug.Log("Compare 4 !! FI: " + vN1.id + " | FI1: " + vN2.id + " || OV1N: " + op2.id + " | OV1P: " + op1.id);
               }

               cId = -1;
               
               if (op1.position.EpsilonEqual(vN2.position, epsilonDistance))
               {
                   cId = treeMesh.FindNearestVertex(op2.position);
                   bVector = op2.position- vN1.position;
               }
               else
               {
                   cId = treeMesh.FindNearestVertex(op1.position);
                   bVector = op1.position- vN1.position;
               }

               vnVector = vN1.normal;
               tPVector = t2c - t1c;
               cpVector = Vector3.Cross(vnVector, (Vector3)tPVector);
               if (Vector3.Angle(cpVector, (Vector3)bVector) > 90f)
               {
                   gumDmesh.AppendTriangle(d, e, cId);
                   debugTriangles.Add((d, e, cId, new Color(1f,.5f,0f,1f)));
               }
               else
               {
                   gumDmesh.AppendTriangle(e, d, cId);
                   debugTriangles.Add((d, e, cId, Color.cyan));
               }
               

               Vrtx pVrtx = null;

               // Votes on the strip winding: for each consecutive pair, the step back to the
               // previous vertex is crossed with the centroid line and compared with the vertex
               // normal, and under 90 degrees counts as clockwise. The majority sets the order of
               // every strip triangle.
               var clockwiseStitches = 0;
               var counterClockwiseStitches = 0;
               
               overlap.vrtxesInThisRange.ForEach(vrtx =>
               {
                   if (pVrtx != null)
                   {
                       vnVector = vrtx.normal;
                       tPVector = t2c - t1c;
                       bVector = pVrtx.position - vrtx.position;
                       cpVector = Vector3.Cross((Vector3)bVector, (Vector3)tPVector);
                       debugLines.Enqueue(((Vector3)vrtx.position, (Vector3)vrtx.position + (Vector3) vrtx.normal*0.1f, Color.green));
                       debugLines.Enqueue(((Vector3)vrtx.position, (Vector3)vrtx.position + cpVector*0.1f, Color.cyan));
                       if (Vector3.Angle(cpVector, vnVector) < 90f)
                       {
                           clockwiseStitches++;
                           debugLines.Enqueue(((Vector3)vrtx.position, (Vector3)pVrtx.position, Color.yellow));
                       }
                       else
                       {
                           counterClockwiseStitches++;
                           debugLines.Enqueue(((Vector3)vrtx.position, (Vector3)pVrtx.position, Color.red));
                       }
                   }

                   pVrtx = vrtx;
               });

               pVrtx = null;

               int vrID1 = -1;
               int vrID2 = -1;

               overlap.vrtxesInThisRange.ForEach(vrtx =>
               {
                   // ownVid is bound to tooth i and otherVid to the second tooth, both with full
                   // weight at distance 0. Each step after the first joins the previous pair and
                   // the current pair with two triangles; paired vertices coincide, so the strip
                   // has no area as built.
                   var ownVid = gumDmesh.AppendVertex(vrtx.position);
                   var otherVid = gumDmesh.AppendVertex(vrtx.position);
                   if (vrID1 != -1)
                   {
                       vnVector = vrtx.normal;
                       tPVector = t2c - t1c;
                       bVector = pVrtx.position - vrtx.position;
                       cpVector = Vector3.Cross((Vector3)bVector, (Vector3)tPVector);
                       if (clockwiseStitches > counterClockwiseStitches)
                       {
                           gumDmesh.AppendTriangle(vrID1, vrID2, ownVid);
                           gumDmesh.AppendTriangle(ownVid, vrID2, otherVid);
                       }
                       else
                       {
                           gumDmesh.AppendTriangle(vrID2, vrID1, ownVid);
                           gumDmesh.AppendTriangle(vrID2, ownVid, otherVid);
                       }
                   }

                   deformationMap[i][ownVid] =
                       new ToothDeformationBond(
                           1f,
                           0f
                       );
                   deformationMap[overlap.secondOutlineIndex][otherVid] =
                       new ToothDeformationBond(
                           1f,
                           0f
                       );

                   vrID1 = ownVid;
                   vrID2 = otherVid;
                   
                   pVrtx = vrtx;
               });

            });
        }
        
    }

    private int cIndex(int i, int count)
    {
        // Wraps any index into 0..count-1, including negatives: cIndex(-1, 10) = (-1 + 10) % 10 =
        // 9, and cIndex(10, 10) = 0.
        return (i % count + count) % count;
    }

    internal void setFloorY(float y)
    {
        // Needs jawFloorVerticles from generateMesh or loading, and a JawGumDeformer on boundGO.
        floorY = y;
        boundGO.GetComponent<JawGumDeformer>().setJawFloorHeight(jawFloorVerticles, y);
    }

    private void generateDeformation()
    {
        // For every vertex of outline i, starts at the nearest gum vertex with weight 1 and floods
        // over ModelGraph neighbours within GUM_DEFORMATION_RANGE of that start. g.vertices is
        // indexed by the gum vertex id the tree returns.
        ModelGraph g = new ModelGraph();
        g.init(gumDmesh,treeMesh);
        deformationMap = new Dictionary<int, ToothDeformationBond>[outlines.Count];
        for (int i = 0; i < outlines.Count; i++)
        {
            var outL = outlines[i];
            deformationMap[i] = new Dictionary<int, ToothDeformationBond>();
            foreach (var vrtx in outL.outline)
            {
                // v = vertices in the range
                HashSet<int> v = new HashSet<int>();
                // prev layers candidates.
                HashSet<Vrtx> prevlayer = new HashSet<Vrtx>();
                // triIndx is a vertex id. Outline vertices are matched to gumDmesh by position
                // because compaction changed the ids.
                var triIndx = treeMesh.FindNearestVertex(vrtx.position);
                var modelVrtx = g.vertices[triIndx];
                deformationMap[i][triIndx] =
                    new ToothDeformationBond(
                        1f,
                        0f
                    );
                v.Add(triIndx);
                prevlayer.Add(modelVrtx);
                while (prevlayer.Count > 0)
                {
                    var nextLayer = new HashSet<Vrtx>();
                    foreach (var pL in prevlayer)
                    {
                        foreach (var cV in pL.next)
                        {
                            // v is reset for each outline vertex, so each start floods afresh.
                            // Distance is straight-line from the start, so a vertex over 4 away is
                            // neither kept nor expanded through.
                            if (v.Contains(cV.id))
                                continue;
                            var dist = modelVrtx.position.Distance(cV.position);
                            if (dist > GUM_DEFORMATION_RANGE)
                            {
                                continue;
                            }

                            // Example: dist 1 gives (4-1)/2 = 1.5, clamped to 1; dist 3 gives 0.5;
                            // dist 4 gives 0. Weight is full up to GUM_FULL_RES_RANGE and falls
                            // linearly after that.
                            var d = Mathf.Max(0f, Mathf.Min(1f,
                                (float) (GUM_DEFORMATION_RANGE - dist) / 2
                            ));

                            // Among starts of the same tooth, the bond with the smallest distance
                            // wins; an equal distance keeps the earlier bond.
                            if (!deformationMap[i].ContainsKey(cV.id) || deformationMap[i][cV.id].distance > dist)
                            {
                                deformationMap[i][cV.id] = new ToothDeformationBond(
                                    d,
                                    (float) dist
                                );
                            }

                            v.Add(cV.id);
                            nextLayer.Add(cV);
                        }
                    }

                    prevlayer = nextLayer;
                }
            }
            

        }
    }

    private void normalizeDeformation()
    {
        /*
         *  This Function makes sure no one vertex is deformed again by multiple tooth.
         *  closest tooth get's to deform, that's the assumption
         */
        HashSet<int> allVertices = new HashSet<int>();
        // Make sure I have the re-distributed information about deformation.
        foreach (var dF in deformationMap)
        {
            // Keys are copied out first so normalizeDeformationForVid can remove dictionary
            // entries without changing a collection being enumerated.
            allVertices.UnionWith(dF.Keys);
        }

        foreach (var vId in allVertices)
        {
            normalizeDeformationForVid(vId);
        }        
    }

    private void normalizeDeformationForVid(int vid)
    {
        // Example: a vertex 1.2 from tooth 0 and 3.0 from tooth 1 keeps only tooth 0's bond; at
        // 2.5 and 3.0 both bonds stay, since neither is under GUM_FULL_RES_RANGE.
        var stillHasTooth = false;
        var vertexShared = new List<Dictionary<int, ToothDeformationBond>>();
        foreach (var d in deformationMap)
        {
            if (!d.ContainsKey(vid))
                continue;
            vertexShared.Add(d);
            if (d[vid].distance < GUM_FULL_RES_RANGE)
            {
                stillHasTooth = true;
            }
        }

        // Without any bond under GUM_FULL_RES_RANGE, the overlapping falloffs from several teeth
        // all remain.
        if (!stillHasTooth)
            return;
            // no tooth claimed the vertex.
            
        //getting closest tooth
        int minIndx = 0;
        var minD = double.MaxValue;
        for (int i = 0; i < vertexShared.Count; i++)
        {
            // Only a strictly smaller distance replaces the minimum, so ties go to the lowest
            // outline index.
            if (minD > vertexShared[i][vid].distance)
            {
                minD = vertexShared[i][vid].distance;
                minIndx = i;
            }
        }

        for (int i = 0; i < vertexShared.Count; i++)
        {
            if (minIndx == i)
                continue;
            vertexShared[i].Remove(vid);
        }
    }

    /// <summary>
    /// weight lies in 0..1, and distance is measured from the start gum vertex; start vertices and
    /// stitch vertices use (1, 0).
    /// </summary>
    public class ToothDeformationBond
    {
        public float weight;
        public float distance;

        public ToothDeformationBond(float weight, float distance)
        {
            this.weight = weight;
            this.distance = distance;
        }
    }

    /// <summary>
    /// Uses Unity components on boundGO, so it belongs on the main thread once isGenerated is set.
    /// </summary>
    public void applyGumDmeshToGameObject(){
        g3UnityUtils.SetGOMesh(boundGO, gumDmesh);
        boundGO.GetComponent<ModelPreciseClickDetector>().assignMeshes(gumDmesh, treeMesh);
        boundGO.GetComponent<GumHeightSetter>().setControlPointPos(this);
        isApplied = true;
    }
}
