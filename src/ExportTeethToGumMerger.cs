/*
 * Stitches a tooth crown into a gum mesh. stitchTooth copies the rootless tooth mesh, places it by
 * the tooth's local rotation and position, and appends it to the gum mesh through smartAppend. It
 * then walks the ring of gum boundary vertices kept for the selected tooth, matches each one to
 * the nearest point of the tooth's outline ring, and fills the gap with triangles. The
 * outline-to-gum edges made along the way are recorded, then thinned by edge collapses, and
 * finally the appended vertices are moved back down. The helpers supply ring index arithmetic,
 * nearest-point searches and the crown-aware vertex mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using g3;
using UnityEngine;

public class ExportTeethToGumMerger
{
    
    public void stitchTooth(List<int>[] closestTeethPoints, ToothModel tooth, DMesh3 dmesh, int selectedToothIndex)
    {
	    DMesh3 whatsAppended = new DMesh3(tooth.toothDMeshWithoutRoot);
	    // hack to see outliner
	    MeshTransforms.Rotate(whatsAppended, tooth.boundModelGO.transform.localRotation);
	    // The extra 2 units on Y is taken off again by the loop over mapping at the end of the
	    // method.
	    MeshTransforms.Translate(whatsAppended, tooth.boundModelGO.transform.localPosition+Vector3.up*2);
	    // mapping turns a vertex id of the copied tooth mesh into the id it received inside dmesh,
	    // and every tooth vertex used below goes through it.
	    Dictionary<int, int> mapping = smartAppend(dmesh, whatsAppended);
	    List<int> closestToothPoints = closestTeethPoints[selectedToothIndex];
	    var outlinePositions = tooth.outlinePositions;
	    // Gum vertices are compared with outlinePositions after subtracting the tooth centroid, so
	    // both sets are measured in the same frame.
	    Vector3d first = dmesh.GetVertex(closestToothPoints[0]) - tooth.centroid;
	    int prevToothPointOulineIndex = findClosestIndex(first, outlinePositions);
	    int prevToothPointIndex =0;
	    List<ValueTuple<int, int>> newLines = new List<ValueTuple<int, int>>();
	    // The loop runs Count times, and i % Count makes the last step come back to gum point 0,
	    // closing the ring; the list must not be empty.
	    for (int i = 1; i < closestToothPoints.Count + 1; i++)
	    {
		    int ktpIndex = i % closestToothPoints.Count;
		    Vector3d ktpPos = dmesh.GetVertex(closestToothPoints[ktpIndex]) - tooth.centroid;
		    int currToothPointOutlineIndex = findClosestIndex(ktpPos, outlinePositions);
		    List<int> outlineIndexes = getNewIndexes(prevToothPointOulineIndex, currToothPointOutlineIndex, outlinePositions.Count);
		    //outlind idnes
		    foreach (int outIndex in outlineIndexes)
		    {
			    // Each outline step adds one fan triangle (previous outline vertex, next outline
			    // vertex, current gum point). If the outline moves 3→4→5 while the gum point stays
			    // put, two triangles share that gum vertex.
			    int outLineVid = safeMapToExport(tooth.dTreeMesh.FindNearestVertex(outlinePositions[prevToothPointOulineIndex]), mapping, tooth); 
			    int body1Vid = safeMapToExport(tooth.dTreeMesh.FindNearestVertex(outlinePositions[outIndex]), mapping, tooth); 
			    int body2Vid = closestToothPoints[prevToothPointIndex];
			    dmesh.AppendTriangle(outLineVid, body1Vid, body2Vid);
			    newLines.Add((outLineVid, body2Vid));
			    
			    prevToothPointOulineIndex = outIndex;
		    }

		    // After the outline has caught up, one triangle joins the new gum point, the previous
		    // gum point and the outline vertex just reached.
		    var newLastBodyVid = safeMapToExport(tooth.dTreeMesh.FindNearestVertex(outlinePositions[prevToothPointOulineIndex]), mapping, tooth);
		    dmesh.AppendTriangle(closestToothPoints[ktpIndex],closestToothPoints[prevToothPointIndex], newLastBodyVid);
		    newLines.Add((newLastBodyVid, closestToothPoints[prevToothPointIndex]));
		    prevToothPointIndex = ktpIndex;
	    }
	    
	    // collapse rog
	    for (int i = 0; i < newLines.Count + 1; i++)
	    {
		    // A run of 1 means this outline vertex touches only one recorded line. It is collapsed
		    // into the previous entry's outline vertex (CollapseEdge keeps its first argument),
		    // the entry is removed and i drops by one so the same slot is checked again. Longer
		    // runs are skipped whole by the step below. The bound of Count + 1 lets the check wrap
		    // to entry 0.
		    int counted = countLeft(newLines,i);
		    if (counted == 1)
		    {
			    var v1 = newLines[cIndex(i-1, newLines.Count)].Item1;
			    var v2 = newLines[cIndex(i,newLines.Count)].Item1;
			    DMesh3.EdgeCollapseInfo ts = new DMesh3.EdgeCollapseInfo();
			    dmesh.CollapseEdge(v1, v2, out ts); 
			    
			    newLines.RemoveAt(cIndex(i,newLines.Count));
			    i--;
		    }
		    i += counted - 1;
	    }
	    for (int i = 0; i < newLines.Count + 1; i++)
	    {
		    // This mirrors the pass above on the gum side (Item2), merging gum vertices that are
		    // touched by only one recorded line.
		    int counted = countRight(newLines,i);
		    if (counted == 1)
		    {
			    var v1 = newLines[cIndex(i-1, newLines.Count)].Item2;
			    var v2 = newLines[cIndex(i,newLines.Count)].Item2;
			    DMesh3.EdgeCollapseInfo ts = new DMesh3.EdgeCollapseInfo();
			    dmesh.CollapseEdge(v1, v2, out ts); 
			    
			    newLines.RemoveAt(cIndex(i,newLines.Count));
			    i--;
		    }
		    i += counted - 1;
	    }
	    
	    // /collapse rog
	    
	    // collapse čáary
	    for (int i = 0; i < newLines.Count ; i+=2)
	    {
		    DMesh3.EdgeCollapseInfo ts = new DMesh3.EdgeCollapseInfo();
		    // Every other remaining line is collapsed, keeping the gum vertex and removing the
		    // outline vertex.
		    dmesh.CollapseEdge(newLines[i].Item2, newLines[i].Item1, out ts);
	    }
	    foreach (var m in mapping)
	    {
		    var val = m.Value;
		    // Vertices that the collapses removed are skipped. The rest are lowered by the 2 units
		    // added when the tooth was placed.
		    if (dmesh.IsVertex(val))
		    {
			    var pos = dmesh.GetVertex(val);
			    dmesh.SetVertex(val,pos + Vector3d.AxisY * -2);
		    }
	    }
    }

    
    //pokud by byl daný vrchol vrchol korunky tak ho nepoužíváme, ale hledáme nejbližší vrchol korunky proto abychom se vyhnuli hodně komplexní logice s korunkami
    int safeMapToExport(int dTreeVid,Dictionary<int, int> mappingDict, ToothModel tooth)
    {
	    // A vid is used directly only if it is in the mapping and is not a crown dummy. Otherwise
	    // the search below runs.
	    if ((tooth.crownDummyVids == null || !tooth.crownDummyVids.Contains(dTreeVid)) && mappingDict.ContainsKey(dTreeVid))
	    {
		    return mappingDict[dTreeVid];
	    }
	    // The target position is read from tooth.dMesh. Candidates are mapping keys that are not
	    // dummies and are valid in toothDMeshWithoutRoot, compared by squared distance.
	    Vector3d origPos = tooth.dMesh.GetVertex(dTreeVid);
	    double minimalis = double.MaxValue;
	    int vidOfMin = -1;
	    foreach (KeyValuePair<int, int> kv in mappingDict)
	    {
		    
		    if (tooth.crownDummyVids != null && tooth.crownDummyVids.Contains(kv.Key))
		    {
			    continue;
		    }
		    if (!tooth.toothDMeshWithoutRoot.IsVertex(kv.Key)) continue;
		    Vector3d vertex = tooth.toothDMeshWithoutRoot.GetVertex(kv.Key);
		    double dstSq = origPos.DistanceSquared(vertex);
		    if (dstSq < minimalis)
		    {
			    minimalis = dstSq;
			    vidOfMin = kv.Key;
		    }
	    }
	    // If no candidate qualifies, for example when every key is a dummy, the warning is logged
	    // and vertex 0 is returned.
	    if (vidOfMin < 0)
	    {
		    Debug.LogWarning($"[export] safeMapToExport: žádný crown vrchol pro vid {dTreeVid} → fallback 0");
		    return 0;
	    }
	    
	    return mappingDict[vidOfMin];
    }
    /// <summary>
    /// Counts how many entries, starting at startIndex and wrapping around the ring, share its
    /// Item1. For Item1s [5,5,7], start 0 gives 2 and start 2 gives 1 (the wrap reaches 5). cIndex
    /// divides by Count, so the list must not be empty.
    /// </summary>
    int countLeft(List<ValueTuple<int,int>> list, int startIndex)
    {
	    int counted = 1;
	    int left = list[cIndex(startIndex,list.Count)].Item1;
	    int next = startIndex + 1;
	    // The counted < Count check stops the loop once the run covers the whole ring, which also
	    // covers a list with one element.
	    while (list[cIndex(next,list.Count)].Item1 == left && list.Count > 1 && counted < list.Count)
	    {
		    next++;
		    counted++;
	    }

	    return counted;
    }
    /// <summary>
    /// Same run count as countLeft, but on Item2.
    /// </summary>
    int countRight(List<ValueTuple<int,int>> list, int startIndex)
    {
	    int counted = 1;
	    int right = list[cIndex(startIndex,list.Count)].Item2;
	    int next = startIndex + 1;
	    while (list[cIndex(next,list.Count)].Item2 == right && list.Count > 1 && counted < list.Count)
	    {
		    next++;
		    counted++;
	    }

	    return counted;
    }
    /// <summary>
    /// Returns the ring positions from oldIndex to newIndex, excluding oldIndex and including
    /// newIndex, in whichever direction is shorter, with forward winning ties. With count 10: 2→5
    /// gives [3,4,5], and 2→9 gives [1,0,9].
    /// </summary>
    List<int> getNewIndexes(int oldIndex, int newIndex, int count)
    {
	    if (oldIndex == newIndex)
	    {
		    return new List<int>();
	    }

	    List<int> leftList = new List<int>();
	    List<int> rightList = new List<int>();
	    int leftDif = oldIndex;
	    int rightDif = oldIndex;
	    
	    for (int i = 0; i < count; i++)
	    {
		    leftDif = cIndex(leftDif + 1,count);
		    rightDif = cIndex(rightDif - 1,count);
		    
		    leftList.Add(leftDif);
		    rightList.Add(rightDif);

		    if (leftDif == newIndex)
		    {
			    return leftList;
		    }

		    if (rightDif == newIndex)
		    {
			    return rightList;
		    }
	    }
	    // chyba, nejsme tam
	    return new List<int>();
    }

    /// <summary>
    /// A modulo that is never negative: (-1, 5) gives 4 and (7, 5) gives 2.
    /// </summary>
    int cIndex(int i, int count)
    {
	    return (i % count + count) % count;
    }

    /// <summary>
    /// Linear scan. The first of several equal minima wins, and where must not be empty.
    /// </summary>
    int findClosestIndex(Vector3d point, List<Vector3d> where)
    {
	    int minimaIndex = 0;
	    double minimalis = where[0].Distance(point);

	    for (int i = 1; i < where.Count; i++)
	    {
		    double dst = where[i].Distance(point);
		    if (dst < minimalis)
		    {
			    minimalis = dst;
			    minimaIndex = i;
		    }
	    }
	    return minimaIndex;
    }

    /// <summary>
    /// Appends every vertex id from 0 to VertexCount-1 of what, then rebuilds each triangle through
    /// the resulting id map, which is returned to the caller.
    /// </summary>
    Dictionary<int,int> smartAppend(DMesh3 to, DMesh3 what)
    {
	    Dictionary<int, int> mapping = new Dictionary<int, int>();
	
	    for (int vid = 0; vid < what.VertexCount; vid++)
	    {
		    Vector3d vertex = what.GetVertex(vid);
		    var index = to.AppendVertex(vertex);
		    mapping.Add(vid,index);
	    }

	    foreach (Index3i triangle in what.Triangles())
	    {
		    to.AppendTriangle(mapping[triangle.a],mapping[triangle.b],mapping[triangle.c]);
	    }

	    return mapping;
    }
}
