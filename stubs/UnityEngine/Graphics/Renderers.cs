// Stand-in for Unity's UnityEngine.MeshFilter, Renderer, MeshRenderer and LineRenderer (engine not available here; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Owned;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Owned = false; } }
        // Like Unity: the first read of .mesh replaces a shared mesh by a copy owned by this filter
        // (or, with no mesh assigned, by a new empty mesh).
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) { m_Mesh = new Mesh(); m_Owned = true; }
                else if (!m_Owned) { m_Mesh = m_Mesh.CloneMesh(); m_Owned = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = value != null; }
        }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        readonly HashSet<Material> m_Owned = new HashSet<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        Material Own(int i)
        {
            Material m = m_Materials[i];
            if (m == null || m_Owned.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_Owned.Add(copy);
            return m_Materials[i] = copy;
        }
        // Like Unity: reading .material(s) gives copies owned by this renderer.
        public Material material { get => m_Materials.Length > 0 ? Own(0) : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) Own(i); return (Material[])m_Materials.Clone(); }
            set => sharedMaterials = value;
        }

        internal virtual Bounds LocalBounds() => new Bounds();
        internal virtual bool BoundsInWorld => false;
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds();
                if (BoundsInWorld || transform == null) return lb;
                return TransformBounds(transform.localToWorldMatrix, lb);
            }
        }
        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 we = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, we * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? m.bounds : new Bounds();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(m_Positions, p, Math.Min(p.Length, m_Positions.Length)); m_Positions = p; }
        }
        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(positions, m_Positions, n);
        }
        internal override bool BoundsInWorld => useWorldSpace;
        internal override Bounds LocalBounds()
        {
            if (m_Positions.Length == 0) return new Bounds();
            var b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (Vector3 p in m_Positions) b.Encapsulate(p);
            float w = Math.Max(startWidth, endWidth) * widthMultiplier;
            b.Expand(w);
            return b;
        }
    }
}
