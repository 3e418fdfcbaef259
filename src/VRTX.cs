/*
 * Vrtx is a mesh-graph vertex whose id keys ToothTerritory's progress and owner lookups and whose
 * `next` set is walked breadth-first by clampToOwn; VrtxPath pairs one vertex with a growing
 * vertex list.
 */
using GLTF.Schema;
using Siccity.GLTFUtility;
using System.Collections.Generic;
using UnityEngine;
using g3;
using UnityEngine.Windows;
using static PointMan;
using static g3.MeshRegionBoundaryLoops;


public class Vrtx
{

    public int id;
    public Vector3d position;
    public Vector3f normal;
    public float spread;
    public double normalHeight;
    public bool isShared;
    public bool isBoundary;
    public float dijkstraScoreDiscount;
    /// <summary>
    /// Each neighbour object is held once, compared by reference, since Vrtx does not override
    /// Equals.
    /// </summary>
    public HashSet<Vrtx> next = new HashSet<Vrtx>();


    public Vrtx(Vector3d position, Vector3f normal, int id)
    {
        this.id = id;
        this.position = position;
        this.normal = normal;
    }

    public override string ToString()
    {
        return "Id: " + id + " Nexts Count: " + next.Count + " Pos:" + position + " Nor: " + normal + " Sprd: " + spread + " Nh: " + normalHeight;
    }
}

public class VrtxPath
{
    public Vrtx vrtx;
    public List<Vrtx> path = new List<Vrtx>();


    public VrtxPath(Vrtx vrtx)
    {
        this.vrtx = vrtx;
    }

    /// <summary>
    /// The path always ends at vrtx after this call, so calling it twice leaves vrtx in the middle
    /// too.
    /// </summary>
    public void appendPath(List<Vrtx> pathPart)
    {
        path.AddRange(pathPart);
        path.Add(vrtx);
    }

    public void appendVrtx(Vrtx pvrtx)
    {
        path.Add(pvrtx);
    }
}
