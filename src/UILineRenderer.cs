/*
 * setPoints copies the points and rebuilds lineMesh. rebuildMesh writes four vertices and two
 * triangles per segment, each quad spanning lineThickness across its segment.
 */
using UnityEngine;

/// <summary>
/// Draws a polyline in the local space of its RectTransform (the free-hand trim path while the
/// user draws): each segment becomes a quad of lineThickness width in lineMesh.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class UILineRenderer : MonoBehaviour
{
    public float lineThickness = 3f;
    public Color color = Color.white;

    private Vector2[] points = new Vector2[0];
    private Mesh lineMesh;

    public void setPoints(Vector2[] newPoints)
    {
        // A private copy keeps later edits to the caller's array out of the line. Null becomes an
        // empty line.
        points = newPoints != null ? (Vector2[])newPoints.Clone() : new Vector2[0];
        rebuildMesh();
    }

    private void rebuildMesh()
    {
        if (lineMesh == null) lineMesh = new Mesh();
        lineMesh.Clear();
        // Zero or one point gives zero segments, so the mesh is empty.
        int segments = Mathf.Max(0, points.Length - 1);
        var vertices = new Vector3[segments * 4];
        var colors = new Color[segments * 4];
        var triangles = new int[segments * 6];
        float half = lineThickness * 0.5f;
        for (int i = 0; i < segments; i++)
        {
            Vector2 a = points[i];
            Vector2 b = points[i + 1];
            // Two equal consecutive points give a zero direction, so that quad has no area.
            Vector2 dir = (b - a).normalized;
            // The perpendicular scaled by half the thickness. For a=(0,0), b=(10,0) and thickness
            // 3, normal=(0,1.5), and the corners are (0,-1.5), (0,1.5), (10,1.5) and (10,-1.5).
            Vector2 normal = new Vector2(-dir.y, dir.x) * half;
            int v = i * 4;
            vertices[v] = a - normal;
            vertices[v + 1] = a + normal;
            vertices[v + 2] = b + normal;
            vertices[v + 3] = b - normal;
            for (int k = 0; k < 4; k++) colors[v + k] = color;
            int t = i * 6;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
            triangles[t + 3] = v + 2; triangles[t + 4] = v + 3; triangles[t + 5] = v;
        }
        // Clear above lets the arrays shrink. Vertices are set before triangles, so every index is
        // in range when triangles are assigned.
        lineMesh.vertices = vertices;
        lineMesh.colors = colors;
        lineMesh.triangles = triangles;
    }
}
