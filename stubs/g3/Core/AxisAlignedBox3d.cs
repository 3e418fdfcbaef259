// Stand-in for the geometry library's axis-aligned boxes (library not available here).
using System;

namespace g3
{
    public struct AxisAlignedBox3d
    {
        public Vector3d Min, Max;
        public static readonly AxisAlignedBox3d Empty = new AxisAlignedBox3d(false);
        AxisAlignedBox3d(bool _) { Min = new Vector3d(double.MaxValue); Max = new Vector3d(-double.MaxValue); }
        public AxisAlignedBox3d(double cubeSize) { Min = Vector3d.Zero; Max = new Vector3d(cubeSize); }
        public AxisAlignedBox3d(Vector3d vMin, Vector3d vMax) { Min = Vector3d.Min(vMin, vMax); Max = Vector3d.Max(vMin, vMax); }
        public AxisAlignedBox3d(Vector3d vCenter, double fHalfWidth) { Min = vCenter - fHalfWidth; Max = vCenter + fHalfWidth; }
        public AxisAlignedBox3d(Vector3d vCenter, double fHalfWidth, double fHalfHeight, double fHalfDepth)
        { Min = vCenter - new Vector3d(fHalfWidth, fHalfHeight, fHalfDepth); Max = vCenter + new Vector3d(fHalfWidth, fHalfHeight, fHalfDepth); }
        public AxisAlignedBox3d(Vector3d vCenter) { Min = Max = vCenter; }
        public bool IsEmpty { get { return Min.x > Max.x || Min.y > Max.y || Min.z > Max.z; } }
        public double Width { get { return Math.Max(Max.x - Min.x, 0); } }
        public double Height { get { return Math.Max(Max.y - Min.y, 0); } }
        public double Depth { get { return Math.Max(Max.z - Min.z, 0); } }
        public Vector3d Extents { get { return (Max - Min) * 0.5; } }
        public Vector3d Center { get { return 0.5 * (Min + Max); } }
        public void Contain(Vector3d v) { Min = Vector3d.Min(Min, v); Max = Vector3d.Max(Max, v); }
        public void Contain(AxisAlignedBox3d b) { if (b.IsEmpty) return; Contain(b.Min); Contain(b.Max); }
        public bool Contains(Vector3d v) { return v.x >= Min.x && v.x <= Max.x && v.y >= Min.y && v.y <= Max.y && v.z >= Min.z && v.z <= Max.z; }
        public bool Contains(AxisAlignedBox3d b) { return Contains(b.Min) && Contains(b.Max); }
        public bool Intersects(AxisAlignedBox3d b)
        {
            return !(b.Max.x < Min.x || b.Min.x > Max.x || b.Max.y < Min.y || b.Min.y > Max.y || b.Max.z < Min.z || b.Min.z > Max.z);
        }
        public void Expand(double f) { Min -= f; Max += f; }
        public AxisAlignedBox3d Expanded(double f) { AxisAlignedBox3d r = this; r.Expand(f); return r; }
        public void Translate(Vector3d d) { Min += d; Max += d; }
        public double DistanceSquared(Vector3d v)
        {
            double dx = v.x < Min.x ? Min.x - v.x : (v.x > Max.x ? v.x - Max.x : 0);
            double dy = v.y < Min.y ? Min.y - v.y : (v.y > Max.y ? v.y - Max.y : 0);
            double dz = v.z < Min.z ? Min.z - v.z : (v.z > Max.z ? v.z - Max.z : 0);
            return dx * dx + dy * dy + dz * dz;
        }
        public double Distance(Vector3d v) { return Math.Sqrt(DistanceSquared(v)); }
        /// <summary>
        /// This stub prints the two corners; the library's box prints a range for each axis.
        /// </summary>
        public override string ToString() { return string.Format("[{0}] - [{1}]", Min, Max); }
    }
}
