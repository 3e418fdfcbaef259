// Stand-in for the meshes of Unity's GameObject.CreatePrimitive (engine not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        internal static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward })
                        Face(v, uv, tri, n * 0.5f, n, 1f);
                    break;
                case PrimitiveType.Plane: Face(v, uv, tri, Vector3.zero, Vector3.up, 10f); break;
                case PrimitiveType.Quad: Face(v, uv, tri, Vector3.zero, -Vector3.forward, 1f); break;
                case PrimitiveType.Sphere: Lathe(v, uv, tri, Arc(0.5f, 0f, 16, 0f, 180f)); break;
                case PrimitiveType.Capsule:
                    var prof = Arc(0.5f, -0.5f, 8, 0f, 90f);
                    prof.AddRange(Arc(0.5f, 0.5f, 8, 90f, 180f));
                    Lathe(v, uv, tri, prof);
                    break;
                case PrimitiveType.Cylinder:
                    // The caps come from the same lathe as the side, so rim vertices are shared
                    // and RecalculateNormals smooths across the cap edge, unlike Unity's built-in
                    // cylinder, whose caps meet the side at a hard edge.
                    Lathe(v, uv, tri, new List<Vector2> { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    break;
            }
            var mesh = new Mesh();
            mesh.vertices = v.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = tri.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static void Face(List<Vector3> v, List<Vector2> uv, List<int> tri, Vector3 center, Vector3 n, float size)
        {
            Vector3 up = Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
            Vector3 u = Vector3.Cross(n, up) * (size * 0.5f), w = up * (size * 0.5f);
            int b = v.Count;
            v.Add(center - u - w); v.Add(center - u + w); v.Add(center + u + w); v.Add(center + u - w);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
            tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }

        static List<Vector2> Arc(float r, float yOffset, int steps, float fromDeg, float toDeg)
        {
            var p = new List<Vector2>();
            for (int i = 0; i <= steps; i++)
            {
                double a = (fromDeg + (toDeg - fromDeg) * i / steps) * Math.PI / 180.0;
                p.Add(new Vector2((float)(r * Math.Sin(a)), yOffset - (float)(r * Math.Cos(a))));
            }
            return p;
        }

        static void Lathe(List<Vector3> v, List<Vector2> uv, List<int> tri, List<Vector2> profile, int segments = 24)
        {
            int cols = segments + 1;
            for (int i = 0; i < profile.Count; i++)
                for (int j = 0; j <= segments; j++)
                {
                    double a = 2 * Math.PI * j / segments;
                    v.Add(new Vector3((float)(profile[i].x * Math.Cos(a)), profile[i].y, (float)(profile[i].x * Math.Sin(a))));
                    uv.Add(new Vector2((float)j / segments, (float)i / (profile.Count - 1)));
                }
            for (int i = 0; i < profile.Count - 1; i++)
                for (int j = 0; j < segments; j++)
                {
                    int a = i * cols + j, b = a + 1, c = a + cols, d = c + 1;
                    tri.AddRange(new[] { a, c, b, b, c, d });
                }
        }
    }
}
