using g3;
using UnityEngine;

/// <summary>
/// Conversions between Unity and g3 vectors, and the length of a g3 edge loop. Global, because
/// the calling files import no namespace for them.
/// </summary>
public static class G3VectorExtensions
{
    public static Vector3f ToVector3f(this Vector3 v)
    {
        return new Vector3f(v.x, v.y, v.z);
    }

    public static Vector3f ToVector3f(this Vector3d v)
    {
        return new Vector3f((float)v.x, (float)v.y, (float)v.z);
    }

    public static Vector3d ToVector3d(this Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }

    public static Vector3 ToVector3(this Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }

    /// <summary>
    /// Sum of the distances between consecutive loop vertices, closing edge included.
    /// </summary>
    public static double getEdgeLoopLength(this EdgeLoop loop)
    {
        int[] vertices = loop.Vertices;
        double length = 0;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3d a = loop.Mesh.GetVertex(vertices[i]);
            Vector3d b = loop.Mesh.GetVertex(vertices[(i + 1) % vertices.Length]);
            length += a.Distance(b);
        }
        return length;
    }
}
