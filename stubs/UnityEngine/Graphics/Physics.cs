// Stand-in for Unity's UnityEngine.Physics raycasts, RaycastHit and the Collider types (engine not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point, normal, barycentricCoordinate;
        public float distance;
        /// <summary>
        /// Left at 0 for every collider type except MeshCollider, whereas Unity reports -1 when the
        /// hit collider is not a MeshCollider.
        /// </summary>
        public int triangleIndex;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
            return RaycastWorld(ray, maxDistance, out hitInfo);
        }

        // Mesh bounds of a MeshFilter on the same object, used to size a collider when nothing was set (as Unity does on add).
        internal Bounds MeshLocalBounds()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.one);
        }
        internal float MaxScale() { Vector3 s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        internal bool Finish(Ray ray, float t, Vector3 normal, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (t < 0f || t > maxDistance) return false;
            hit.distance = t; hit.point = ray.GetPoint(t); hit.normal = normal.normalized; hit.collider = this;
            return true;
        }
    }

    public sealed class MeshCollider : Collider
    {
        Mesh m_Mesh; bool m_MeshSet;
        public Mesh sharedMesh { get => m_MeshSet ? m_Mesh : GetComponent<MeshFilter>()?.sharedMesh; set { m_Mesh = value; m_MeshSet = true; } }
        // Rays are tested against the mesh triangles themselves, also when convex (no hull is built).
        public bool convex { get; set; }

        internal override Bounds WorldBounds() => sharedMesh != null ? Renderer.TransformBounds(transform.localToWorldMatrix, sharedMesh.bounds) : base.WorldBounds();

        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            Matrix4x4 l2w = transform.localToWorldMatrix, w2l = l2w.inverse;
            Vector3 lo = w2l.MultiplyPoint3x4(ray.origin), ld = w2l.MultiplyVector(ray.direction);
            Bounds lb = mesh.bounds; lb.Expand(1e-4f);
            if (!lb.IntersectRay(new Ray(lo, ld), out _)) return false;
            Vector3[] v = mesh.VerticesRef; int[] tri = mesh.TrianglesRef;
            float bestT = float.PositiveInfinity; int best = -1; float bu = 0f, bv = 0f;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a;
                if (Vector3.Dot(Vector3.Cross(e1, e2), ld) >= 0f) continue; // back face
                Vector3 p = Vector3.Cross(ld, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-20f) continue;
                float inv = 1f / det;
                Vector3 s = lo - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ld, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t >= 0f && t < bestT) { bestT = t; best = i / 3; bu = u; bv = w; }
            }
            if (best < 0) return false;
            Vector3 lp = lo + ld * bestT, wp = l2w.MultiplyPoint3x4(lp);
            float dist = Vector3.Dot(wp - ray.origin, ray.direction);
            Vector3 a0 = v[tri[best * 3]], a1 = v[tri[best * 3 + 1]], a2 = v[tri[best * 3 + 2]];
            Vector3 n = w2l.transpose.MultiplyVector(Vector3.Cross(a1 - a0, a2 - a0));
            if (!Finish(ray, dist, n, maxDistance, out hit)) return false;
            hit.point = wp;
            hit.triangleIndex = best;
            hit.barycentricCoordinate = new Vector3(1f - bu - bv, bu, bv);
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        Vector3? m_Center, m_Size;
        public Vector3 center { get => m_Center ?? MeshLocalBounds().center; set => m_Center = value; }
        public Vector3 size { get => m_Size ?? MeshLocalBounds().size; set => m_Size = value; }
        internal override Bounds WorldBounds() => Renderer.TransformBounds(transform.localToWorldMatrix, new Bounds(center, size));
        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 l2w = transform.localToWorldMatrix, w2l = l2w.inverse;
            Vector3 lo = w2l.MultiplyPoint3x4(ray.origin), ld = w2l.MultiplyVector(ray.direction);
            Vector3 mn = center - size * 0.5f, mx = center + size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f) { if (lo[i] < mn[i] || lo[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - lo[i]) / ld[i], t2 = (mx[i] - lo[i]) / ld[i], sg = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; sg = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                tmax = Math.Min(tmax, t2);
            }
            if (tmax < tmin || tmin < 0f || axis < 0) return false; // origin inside: no hit, as in Unity
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            Vector3 wp = l2w.MultiplyPoint3x4(lo + ld * tmin);
            if (!Finish(ray, Vector3.Dot(wp - ray.origin, ray.direction), w2l.transpose.MultiplyVector(ln), maxDistance, out hit)) return false;
            hit.point = wp;
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        Vector3? m_Center; float? m_Radius;
        public Vector3 center { get => m_Center ?? MeshLocalBounds().center; set => m_Center = value; }
        public float radius { get { if (m_Radius.HasValue) return m_Radius.Value; Vector3 e = MeshLocalBounds().extents; return Math.Max(e.x, Math.Max(e.y, e.z)); } set => m_Radius = value; }
        internal override Bounds WorldBounds() { float r = radius * MaxScale(); return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r)); }
        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            Vector3 c = transform.TransformPoint(center);
            float t = Physics.RaySphere(ray, c, radius * MaxScale());
            hit = default;
            return t >= 0f && Finish(ray, t, ray.GetPoint(t) - c, maxDistance, out hit);
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        Vector3? m_Center; float? m_Radius, m_Height;
        public int direction { get; set; } = 1;
        public Vector3 center { get => m_Center ?? MeshLocalBounds().center; set => m_Center = value; }
        public float radius
        {
            get { if (m_Radius.HasValue) return m_Radius.Value; Vector3 e = MeshLocalBounds().extents; return Math.Max(e[(direction + 1) % 3], e[(direction + 2) % 3]); }
            set => m_Radius = value;
        }
        public float height { get => m_Height ?? MeshLocalBounds().size[direction]; set => m_Height = value; }
        void Segment(out Vector3 p0, out Vector3 p1, out float r)
        {
            Vector3 s = transform.lossyScale, ax = Vector3.zero; ax[direction] = 1f;
            float sa = Math.Abs(s[direction]), so = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            r = radius * so;
            float half = Math.Max(0f, height * sa * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), d = transform.TransformDirection(ax).normalized;
            p0 = c - d * half; p1 = c + d * half;
        }
        internal override Bounds WorldBounds() { Segment(out Vector3 a, out Vector3 b, out float r); var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(2f * r); return bb; }
        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Segment(out Vector3 p0, out Vector3 p1, out float r);
            Vector3 axis = p1 - p0; float len = axis.magnitude;
            float best = float.PositiveInfinity; Vector3 bestN = Vector3.zero;
            foreach (Vector3 c in new[] { p0, p1 })
            {
                float t = Physics.RaySphere(ray, c, r);
                if (t >= 0f && t < best) { best = t; bestN = ray.GetPoint(t) - c; }
            }
            if (len > 1e-7f)
            {
                Vector3 d = axis / len, o = ray.origin - p0;
                Vector3 rd = ray.direction - d * Vector3.Dot(ray.direction, d), ro = o - d * Vector3.Dot(o, d);
                float A = rd.sqrMagnitude, B = 2f * Vector3.Dot(rd, ro), C = ro.sqrMagnitude - r * r, disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f && C > 0f)
                {
                    float t = (-B - (float)Math.Sqrt(disc)) / (2f * A), h = Vector3.Dot(o + ray.direction * t, d);
                    if (t >= 0f && h >= 0f && h <= len && t < best) { best = t; Vector3 p = ray.GetPoint(t); bestN = p - (p0 + d * h); }
                }
            }
            return !float.IsInfinity(best) && Finish(ray, best, bestN, maxDistance, out hit);
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        // Distance to the first entry point of a ray into a sphere; -1 when missed or when the origin is inside.
        internal static float RaySphere(Ray ray, Vector3 c, float r)
        {
            Vector3 o = ray.origin - c;
            float b = Vector3.Dot(o, ray.direction), cc = o.sqrMagnitude - r * r;
            if (cc <= 0f) return -1f;
            float disc = b * b - cc;
            if (disc < 0f) return -1f;
            float t = -b - (float)Math.Sqrt(disc);
            return t >= 0f ? t : -1f;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit>();
            // Each collider is tested against its transform as it is at call time, while Unity
            // queries its physics scene, which may not yet reflect transforms moved since the last
            // simulation step or transform sync.
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (((1 << c.gameObject.layer) & layerMask) == 0) continue;
                if (c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
            }
            // Results come back sorted nearest first, while Unity's RaycastAll gives them in no
            // guaranteed order, so code that relies on this order holds only in this stub.
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(ray, out _, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);
    }
}
