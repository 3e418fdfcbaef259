/*
 * Presents a list of Vrtx entries to g3 as an IPointSet, so g3 point algorithms can read positions
 * and normals by list index. It always reports normals present, no colors and a timestamp of zero.
 */
using System.Collections.Generic;
using g3;
using UnityEngine;
using Vector3d = g3.Vector3d;
using Vector3f = g3.Vector3f;

class BunchOfPoints : IPointSet
{
    List<Vrtx> vrtxes = new List<Vrtx>();
    public BunchOfPoints(List<Vrtx> vrtxes)
    {
        this.vrtxes = vrtxes;
    }
    
    public int VertexCount
    {
        get { return vrtxes.Count; }
    }

    /// <summary>
    /// Equals Count because IDs are the dense indices 0 to Count-1, with no gaps.
    /// </summary>
    public int MaxVertexID
    {
        get { return vrtxes.Count; }
    }

    public bool HasVertexNormals
    {
        get { return true; }
    }

    public bool HasVertexColors
    {
        get { return false; }
    }

    public int Timestamp
    { 
        get {return 0;}
    }

    public Vector3d GetVertex(int i)
    {
        return vrtxes[i].position;
    }

    public Vector3f GetVertexColor(int i)
    {
        return Vector3f.Zero;
    }

    public Vector3f GetVertexNormal(int i)
    {
        return vrtxes[i].normal;
    }

    public bool IsVertex(int vID)
    {
        // Accepts exactly the current indices, so with 3 entries 0 to 2 pass and 3 fails.
        return vID > -1 && vID < vrtxes.Count;
    }

    public IEnumerable<int> VertexIndices()
    {
        for (int i = 0; i < vrtxes.Count; i++)
        {
            yield return i;
        }
    }
}
