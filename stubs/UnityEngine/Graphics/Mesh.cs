// Stand-in for Unity's UnityEngine.Mesh, CombineInstance and UnityEngine.Rendering enums (engine not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Color[] m_Colors = new Color[0];
        Vector2[] m_UV = new Vector2[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Mesh() { name = ""; }
        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub, whereas a Unity mesh imported or uploaded without read/write
        /// access reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        // Like Unity, bad input logs an error and leaves the mesh unchanged.
        bool LengthOk(Array a, string what)
        {
            if (a == null || a.Length == 0 || a.Length == m_Vertices.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public Vector3[] vertices
        {
            get => Copy(m_Vertices);
            set
            {
                Vector3[] v = Copy(value);
                if (v.Length < m_Vertices.Length && m_SubMeshes.Any(sm => sm.Any(ix => ix >= v.Length)))
                {
                    Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                    return;
                }
                m_Vertices = v;
                if (m_Normals.Length != v.Length) m_Normals = new Vector3[0];
                if (m_Colors.Length != v.Length) m_Colors = new Color[0];
                if (m_UV.Length != v.Length) m_UV = new Vector2[0];
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get => Copy(m_Normals); set { if (LengthOk(value, "normals")) m_Normals = Copy(value); } }
        public Color[] colors { get => Copy(m_Colors); set { if (LengthOk(value, "colors")) m_Colors = Copy(value); } }
        public Color32[] colors32
        {
            get => m_Colors.Select(c => (Color32)c).ToArray();
            set { if (LengthOk(value, "colors32")) m_Colors = (value ?? new Color32[0]).Select(c => (Color)c).ToArray(); }
        }
        public Vector2[] uv { get => Copy(m_UV); set { if (LengthOk(value, "uv")) m_UV = Copy(value); } }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] sm in m_SubMeshes) all.AddRange(sm); return all.ToArray(); }
            set { if (!TrianglesOk(value)) return; subMeshCount = 1; m_SubMeshes[0] = Copy(value); RecalculateBounds(); }
        }
        bool TrianglesOk(int[] t)
        {
            if (t == null) throw new ArgumentNullException("triangles");
            string err = t.Length % 3 != 0 ? "Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."
                : t.Any(i => i < 0 || i >= m_Vertices.Length) ? "Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + m_Vertices.Length : null;
            if (err != null) Debug.LogError(err);
            return err == null;
        }
        bool SubMeshOk(int submesh)
        {
            if (submesh >= 0 && submesh < m_SubMeshes.Count) return true;
            Debug.LogError("Failed getting/setting triangles. Submesh index is out of bounds.");
            return false;
        }
        public int[] GetTriangles(int submesh) => SubMeshOk(submesh) ? Copy(m_SubMeshes[submesh]) : new int[0];
        public void SetTriangles(int[] t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds)
        {
            if (!SubMeshOk(submesh) || !TrianglesOk(t)) return;
            m_SubMeshes[submesh] = Copy(t);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh, true);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetColors(Color[] c) => colors = c;
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        public void SetColors(Color32[] c) => colors32 = c;

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here, and every array is emptied the same way either way; in
        /// Unity the flag decides whether the vertex attribute layout is kept for the next data
        /// set.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Colors = new Color[0];
            m_UV = new Vector2[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 mn = Vector3.positiveInfinity, mx = Vector3.negativeInfinity;
            bool any = false;
            foreach (int[] sm in m_SubMeshes) foreach (int i in sm) { if (i < 0 || i >= m_Vertices.Length) continue; mn = Vector3.Min(mn, m_Vertices[i]); mx = Vector3.Max(mx, m_Vertices[i]); any = true; }
            if (!any) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }

        // Area-weighted face normals summed per vertex index (no welding of split vertices), as Unity does.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] t in m_SubMeshes)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    Vector3 fn = Vector3.Cross(b - a, c - a);
                    n[t[i]] += fn; n[t[i + 1]] += fn; n[t[i + 2]] += fn;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var nrm = new List<Vector3>(); var col = new List<Color>(); var uv0 = new List<Vector2>();
            var subs = new List<int[]>();
            bool hasN = combine.Any(c => c.mesh != null) && combine.Where(c => c.mesh != null).All(c => c.mesh.m_Normals.Length > 0);
            bool hasC = combine.Any(c => c.mesh != null && c.mesh.m_Colors.Length > 0);
            bool hasUV = combine.Any(c => c.mesh != null && c.mesh.m_UV.Length > 0);
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int off = v.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 nmat = mat.inverse.transpose;
                foreach (Vector3 p in m.m_Vertices) v.Add(mat.MultiplyPoint3x4(p));
                if (hasN) foreach (Vector3 n in m.m_Normals) nrm.Add(nmat.MultiplyVector(n).normalized);
                if (hasC) { if (m.m_Colors.Length > 0) col.AddRange(m.m_Colors); else col.AddRange(Enumerable.Repeat(Color.white, m.vertexCount)); }
                if (hasUV) { if (m.m_UV.Length > 0) uv0.AddRange(m.m_UV); else uv0.AddRange(new Vector2[m.vertexCount]); }
                int[] src = ci.subMeshIndex >= 0 && ci.subMeshIndex < m.m_SubMeshes.Count ? m.m_SubMeshes[ci.subMeshIndex] : new int[0];
                subs.Add(src.Select(i => i + off).ToArray());
            }
            Clear();
            if (v.Count > 65535) indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m_Vertices = v.ToArray();
            if (hasN) m_Normals = nrm.ToArray();
            if (hasC) m_Colors = col.ToArray();
            if (hasUV) m_UV = uv0.ToArray();
            if (mergeSubMeshes) m_SubMeshes = new List<int[]> { subs.SelectMany(s => s).ToArray() };
            else m_SubMeshes = subs.Count > 0 ? subs : new List<int[]> { new int[0] };
            RecalculateBounds();
        }

        internal Vector3[] VerticesRef => m_Vertices;
        internal int[] TrianglesRef => m_SubMeshes.Count == 1 ? m_SubMeshes[0] : triangles;

        internal Mesh CloneMesh()
        {
            var m = new Mesh
            {
                name = name + " Instance", m_Vertices = Copy(m_Vertices), m_Normals = Copy(m_Normals), m_Colors = Copy(m_Colors),
                m_UV = Copy(m_UV), m_SubMeshes = m_SubMeshes.Select(Copy).ToList(),
                indexFormat = indexFormat, bounds = bounds
            };
            return m;
        }
    }
}
