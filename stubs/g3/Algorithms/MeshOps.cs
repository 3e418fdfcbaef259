// Stand-in for the geometry library's mesh editing, transform, normal and measurement helpers (library not available here).
using System;
using System.Collections.Generic;

namespace g3
{
    public class MeshEditor
    {
        public DMesh3 Mesh;
        public MeshEditor(DMesh3 mesh) { Mesh = mesh; }

        public static void Append(DMesh3 appendTo, DMesh3 append) { new MeshEditor(appendTo).AppendMesh(append); }

        public void AppendMesh(DMesh3 append) { int[] mapV; AppendMesh(append, out mapV); }

        // Copies the other mesh's vertices and triangles in; mapV[oldVid] = new vid (-1 if none).
        public void AppendMesh(DMesh3 append, out int[] mapV)
        {
            mapV = new int[append.MaxVertexID];
            for (int i = 0; i < mapV.Length; i++) mapV[i] = -1;
            foreach (int vid in append.VertexIndices()) mapV[vid] = Mesh.AppendVertex(append, vid);
            bool groups = Mesh.HasTriangleGroups && append.HasTriangleGroups;
            foreach (int tid in append.TriangleIndices())
            {
                Index3i t = append.GetTriangle(tid);
                Index3i nt = new Index3i(mapV[t.a], mapV[t.b], mapV[t.c]);
                int gid = groups ? append.GetTriangleGroup(tid) : -1;
                int r = Mesh.AppendTriangle(nt, gid);
                if (r == DMesh3.NonManifoldID)
                {
                    // The edge is already used twice here: give this triangle its own vertex copies.
                    for (int j = 0; j < 3; j++) nt[j] = Mesh.AppendVertex(Mesh, nt[j]);
                    Mesh.AppendTriangle(nt, gid);
                }
            }
        }

        public bool RemoveTriangles(IEnumerable<int> triangles, bool bRemoveIsolatedVerts)
        {
            bool ok = true;
            foreach (int tid in triangles)
            {
                if (!Mesh.IsTriangle(tid)) continue;
                if (Mesh.RemoveTriangle(tid, bRemoveIsolatedVerts, false) != MeshResult.Ok) ok = false;
            }
            return ok;
        }

        public static bool RemoveTriangles(DMesh3 mesh, IEnumerable<int> triangles, bool bRemoveIsolatedVerts = true)
        {
            return new MeshEditor(mesh).RemoveTriangles(triangles, bRemoveIsolatedVerts);
        }
    }

    public static class MeshTransforms
    {
        public static void Translate(DMesh3 mesh, Vector3d v)
        {
            foreach (int vid in mesh.VertexIndices()) mesh.SetVertex(vid, mesh.GetVertex(vid) + v);
        }

        public static void Rotate(DMesh3 mesh, Quaterniond q) { Rotate(mesh, Vector3d.Zero, q); }
        public static void Rotate(DMesh3 mesh, Quaternionf q) { Rotate(mesh, Vector3d.Zero, new Quaterniond(q.x, q.y, q.z, q.w)); }
        public static void Rotate(DMesh3 mesh, UnityEngine.Quaternion q) { Rotate(mesh, Vector3d.Zero, new Quaterniond(q.x, q.y, q.z, q.w)); }
        public static void Rotate(DMesh3 mesh, Vector3d origin, Quaternionf q) { Rotate(mesh, origin, new Quaterniond(q.x, q.y, q.z, q.w)); }

        public static void Rotate(DMesh3 mesh, Vector3d origin, Quaterniond q)
        {
            bool normals = mesh.HasVertexNormals;
            foreach (int vid in mesh.VertexIndices())
            {
                mesh.SetVertex(vid, q * (mesh.GetVertex(vid) - origin) + origin);
                if (normals) mesh.SetVertexNormal(vid, (Vector3f)(q * (Vector3d)mesh.GetVertexNormal(vid)));
            }
        }

        public static void Scale(DMesh3 mesh, Vector3d s) { Scale(mesh, s.x, s.y, s.z); }

        public static void Scale(DMesh3 mesh, double sx, double sy, double sz)
        {
            bool normals = mesh.HasVertexNormals;
            foreach (int vid in mesh.VertexIndices())
            {
                Vector3d v = mesh.GetVertex(vid);
                mesh.SetVertex(vid, new Vector3d(v.x * sx, v.y * sy, v.z * sz));
                if (normals)
                {
                    Vector3d n = mesh.GetVertexNormal(vid);
                    n = new Vector3d(n.x / sx, n.y / sy, n.z / sz);
                    mesh.SetVertexNormal(vid, (Vector3f)n.Normalized);
                }
            }
            if (sx * sy * sz < 0) mesh.ReverseOrientation(false);
        }

        // Rotates +90 degrees about X: the old +Y axis becomes +Z.
        public static void ConvertYUpToZUp(DMesh3 mesh)
        {
            bool normals = mesh.HasVertexNormals;
            foreach (int vid in mesh.VertexIndices())
            {
                Vector3d v = mesh.GetVertex(vid);
                mesh.SetVertex(vid, new Vector3d(v.x, -v.z, v.y));
                if (normals) { Vector3f n = mesh.GetVertexNormal(vid); mesh.SetVertexNormal(vid, new Vector3f(n.x, -n.z, n.y)); }
            }
        }

        // Mirrors z (left- vs right-handed axes) and reverses the triangles so they still face out.
        public static void FlipLeftRightCoordSystems(DMesh3 mesh)
        {
            bool normals = mesh.HasVertexNormals;
            foreach (int vid in mesh.VertexIndices())
            {
                Vector3d v = mesh.GetVertex(vid);
                mesh.SetVertex(vid, new Vector3d(v.x, v.y, -v.z));
                if (normals) { Vector3f n = mesh.GetVertexNormal(vid); mesh.SetVertexNormal(vid, new Vector3f(n.x, n.y, -n.z)); }
            }
            mesh.ReverseOrientation(false);
        }
    }

    public class MeshNormals
    {
        public enum NormalsTypes { Vertex_OneRingFaceAverage_AreaWeighted }
        public DMesh3 Mesh;
        public NormalsTypes NormalType;
        public DVector<Vector3d> Normals = new DVector<Vector3d>();

        public MeshNormals(DMesh3 mesh, NormalsTypes type = NormalsTypes.Vertex_OneRingFaceAverage_AreaWeighted) { Mesh = mesh; NormalType = type; }

        // Sum of the unnormalized face normals (twice the area times the unit normal) around each vertex.
        public void Compute()
        {
            Normals.Resize(Mesh.MaxVertexID);
            for (int i = 0; i < Mesh.MaxVertexID; i++) Normals[i] = Vector3d.Zero;
            Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero;
            foreach (int tid in Mesh.TriangleIndices())
            {
                Mesh.GetTriVertices(tid, ref a, ref b, ref c);
                Vector3d n = (b - a).Cross(c - a);
                Index3i t = Mesh.GetTriangle(tid);
                Normals[t.a] = Normals[t.a] + n; Normals[t.b] = Normals[t.b] + n; Normals[t.c] = Normals[t.c] + n;
            }
            for (int i = 0; i < Mesh.MaxVertexID; i++)
            {
                Vector3d n = Normals[i];
                // A vertex whose summed normal is zero gets +Y here. That covers a vertex with no
                // triangles, or one whose face normals cancel or are all degenerate. In the
                // library, Normalize leaves such a normal as the zero vector instead.
                Normals[i] = n.LengthSquared > 0 ? n.Normalized : Vector3d.AxisY;
            }
        }

        public void CopyTo(DMesh3 mesh)
        {
            if (!mesh.HasVertexNormals) mesh.EnableVertexNormals(Vector3f.AxisY);
            foreach (int vid in mesh.VertexIndices()) if (vid < Normals.Length) mesh.SetVertexNormal(vid, (Vector3f)Normals[vid]);
        }

        public static void QuickCompute(DMesh3 mesh)
        {
            var mn = new MeshNormals(mesh);
            mn.Compute();
            mn.CopyTo(mesh);
        }
    }

    public static class MeshMeasurements
    {
        // Average of the vertex positions (only those used by triangles when bOnlyTriVertices).
        public static Vector3d Centroid(DMesh3 mesh, bool bOnlyTriVertices = true)
        {
            Vector3d sum = Vector3d.Zero; int n = 0;
            foreach (int vid in mesh.VertexIndices())
            {
                if (bOnlyTriVertices && mesh.GetVtxEdgeCount(vid) == 0) continue;
                sum += mesh.GetVertex(vid); n++;
            }
            return n > 0 ? sum / n : Vector3d.Zero;
        }

        public static Vector3d Centroid(IEnumerable<Vector3d> points)
        {
            Vector3d sum = Vector3d.Zero; int n = 0;
            foreach (var p in points) { sum += p; n++; }
            return n > 0 ? sum / n : Vector3d.Zero;
        }

        public static Vector3d Centroid(IEnumerable<UnityEngine.Vector3> points)
        {
            Vector3d sum = Vector3d.Zero; int n = 0;
            foreach (var p in points) { sum += (Vector3d)p; n++; }
            return n > 0 ? sum / n : Vector3d.Zero;
        }
    }

    // Smooths the positions of a loop's vertices along the loop (Laplacian, Rounds passes).
    public class MeshLoopSmooth
    {
        public DMesh3 Mesh;
        public EdgeLoop Loop;
        public double Alpha = 0.25;
        public int Rounds = 10;
        public MeshLoopSmooth(DMesh3 mesh, EdgeLoop loop) { Mesh = mesh; Loop = loop; }

        public bool Smooth()
        {
            int n = Loop.VertexCount;
            if (n < 3) return false;
            var pos = new Vector3d[n];
            for (int i = 0; i < n; i++) pos[i] = Mesh.GetVertex(Loop.Vertices[i]);
            var next = new Vector3d[n];
            for (int r = 0; r < Rounds; r++)
            {
                for (int i = 0; i < n; i++)
                {
                    Vector3d mid = 0.5 * (pos[(i - 1 + n) % n] + pos[(i + 1) % n]);
                    next[i] = (1 - Alpha) * pos[i] + Alpha * mid;
                }
                var t = pos; pos = next; next = t;
            }
            for (int i = 0; i < n; i++) Mesh.SetVertex(Loop.Vertices[i], pos[i]);
            return true;
        }
    }

    // Adds a ring of new vertices (placed by PositionF) along a boundary loop and a strip of
    // triangles joining it to the loop; NewLoop is the new open boundary.
    public class MeshExtrudeLoop
    {
        public DMesh3 Mesh;
        public EdgeLoop Loop;
        public EdgeLoop NewLoop;
        public List<int> NewTriangles;
        public Func<Vector3d, Vector3f, int, Vector3d> PositionF;

        public MeshExtrudeLoop(DMesh3 mesh, EdgeLoop loop)
        {
            Mesh = mesh; Loop = loop;
            PositionF = (pos, n, i) => pos + (Vector3d)n;
        }

        public bool Extrude(int group = -1)
        {
            int n = Loop.VertexCount;
            if (n < 2) return false;
            bool oriented = Loop.IsMeshOriented();
            var nv = new int[n];
            for (int i = 0; i < n; i++)
            {
                int v = Loop.Vertices[i];
                Vector3f normal = Mesh.HasVertexNormals ? Mesh.GetVertexNormal(v) : VertexNormal(v);
                nv[i] = Mesh.AppendVertex(PositionF(Mesh.GetVertex(v), normal, i));
            }
            NewTriangles = new List<int>();
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                int a = Loop.Vertices[i], b = Loop.Vertices[j], a2 = nv[i], b2 = nv[j];
                if (!oriented) { int t = a; a = b; b = t; t = a2; a2 = b2; b2 = t; }
                NewTriangles.Add(Mesh.AppendTriangle(b, a, a2, group));
                NewTriangles.Add(Mesh.AppendTriangle(b, a2, b2, group));
            }
            NewLoop = EdgeLoop.FromVertices(Mesh, nv);
            return true;
        }

        Vector3f VertexNormal(int vid)
        {
            Vector3d s = Vector3d.Zero;
            foreach (int t in Mesh.VtxTrianglesItr(vid)) s += Mesh.GetTriNormal(t) * Mesh.GetTriArea(t);
            return (Vector3f)(s.LengthSquared > 0 ? s.Normalized : Vector3d.AxisY);
        }
    }
}
