// Stand-in for the TubeRenderer script: builds a tube mesh of the set radius around a polyline, into this
// object's MeshFilter, drawn with its MeshRenderer's material.
using UnityEngine;

[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class TubeRenderer : MonoBehaviour
{
    const int sides = 8;
    float radius = 0.1f;
    Vector3[] positions = new Vector3[0];

    public Material material
    {
        get => GetComponent<MeshRenderer>().material;
        set => GetComponent<MeshRenderer>().material = value;
    }

    public void SetPositions(Vector3[] newPositions) { positions = (Vector3[])newPositions.Clone(); Rebuild(); }

    public void SetRadius(float newRadius) { radius = newRadius; Rebuild(); }

    // A ring of `sides` vertices around each point, perpendicular to the path there, with a frame carried along the
    // path so the rings do not twist; consecutive rings are joined by quads.
    void Rebuild()
    {
        var mesh = GetComponent<MeshFilter>().mesh;
        mesh.Clear();
        int n = positions.Length;
        if (n < 2) return;
        var vertices = new Vector3[n * sides];
        var normals = new Vector3[n * sides];
        Vector3 normal = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            Vector3 tangent = (positions[Mathf.Min(i + 1, n - 1)] - positions[Mathf.Max(i - 1, 0)]).normalized;
            if (tangent == Vector3.zero) tangent = Vector3.forward;
            normal = Vector3.ProjectOnPlane(i == 0 ? Vector3.up : normal, tangent);
            if (normal.sqrMagnitude < 1e-8f) normal = Vector3.ProjectOnPlane(Vector3.right, tangent);
            normal.Normalize();
            Vector3 binormal = Vector3.Cross(tangent, normal);
            for (int s = 0; s < sides; s++)
            {
                float a = 2f * Mathf.PI * s / sides;
                Vector3 dir = normal * Mathf.Cos(a) + binormal * Mathf.Sin(a);
                vertices[i * sides + s] = positions[i] + dir * radius;
                normals[i * sides + s] = dir;
            }
        }
        var triangles = new int[(n - 1) * sides * 6];
        int k = 0;
        for (int i = 0; i < n - 1; i++)
            for (int s = 0; s < sides; s++)
            {
                int a = i * sides + s, b = i * sides + (s + 1) % sides, c = a + sides, d = b + sides;
                triangles[k++] = a; triangles[k++] = b; triangles[k++] = c;
                triangles[k++] = b; triangles[k++] = d; triangles[k++] = c;
            }
        if (vertices.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
    }
}
