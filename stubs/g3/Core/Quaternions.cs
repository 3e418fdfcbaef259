// Stand-in for the geometry library's quaternion types (library not available here).
using System;
using System.Globalization;

namespace g3
{
    public struct Quaterniond : IEquatable<Quaterniond>
    {
        public double x, y, z, w;
        public Quaterniond(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public Quaterniond(double[] v) { x = v[0]; y = v[1]; z = v[2]; w = v[3]; }
        public Quaterniond(Quaterniond q) { x = q.x; y = q.y; z = q.z; w = q.w; }
        public Quaterniond(Quaternionf q) { x = (double)q.x; y = (double)q.y; z = (double)q.z; w = (double)q.w; }
        public Quaterniond(Vector3d axis, double AngleDeg) { this = AxisAngleD(axis, AngleDeg); }
        public Quaterniond(Vector3d vFrom, Vector3d vTo) { this = FromTo(vFrom, vTo); }
        public static readonly Quaterniond Zero = new Quaterniond((double)0, (double)0, (double)0, (double)0);
        public static readonly Quaterniond Identity = new Quaterniond((double)0, (double)0, (double)0, (double)1);
        public double this[int i]
        {
            get { return i == 0 ? x : (i == 1 ? y : (i == 2 ? z : w)); }
            set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else w = value; }
        }
        public double LengthSquared { get { return x * x + y * y + z * z + w * w; } }
        public double Length { get { return (double)Math.Sqrt(LengthSquared); } }
        /// <summary>
        /// Unlike the g3 Quaterniond.Normalize, this stub takes no epsilon argument and uses a
        /// fixed 1e-12 threshold. When the length is at or below that, it resets the quaternion to
        /// Identity and returns 0. The g3 version takes an epsilon (default 0) and zeroes all four
        /// components in that case.
        /// </summary>
        public double Normalize()
        {
            double l = Length;
            if (l > (double)1e-12) { x /= l; y /= l; z /= l; w /= l; } else { x = y = z = 0; w = 1; l = 0; }
            return l;
        }
        public Quaterniond Normalized { get { Quaterniond q = this; q.Normalize(); return q; } }
        public double Dot(Quaterniond q) { return x * q.x + y * q.y + z * q.z + w * q.w; }
        /// <summary>
        /// For a quaternion with LengthSquared of zero this stub returns Identity, whereas the g3
        /// Inverse returns Zero.
        /// </summary>
        public Quaterniond Inverse()
        {
            double n = LengthSquared;
            if (n <= 0) return Identity;
            return new Quaterniond(-x / n, -y / n, -z / n, w / n);
        }
        public static Quaterniond Inverse(Quaterniond q) { return q.Inverse(); }
        public Vector3d AxisX { get { return this * Vector3d.AxisX; } }
        public Vector3d AxisY { get { return this * Vector3d.AxisY; } }
        public Vector3d AxisZ { get { return this * Vector3d.AxisZ; } }
        public static Quaterniond operator *(Quaterniond a, Quaterniond b)
        {
            return new Quaterniond(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                         a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                         a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                         a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
        public static Quaterniond operator *(double s, Quaterniond q) { return new Quaterniond(s * q.x, s * q.y, s * q.z, s * q.w); }
        public static Quaterniond operator *(Quaterniond q, double s) { return new Quaterniond(s * q.x, s * q.y, s * q.z, s * q.w); }
        public static Quaterniond operator +(Quaterniond a, Quaterniond b) { return new Quaterniond(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w); }
        public static Quaterniond operator -(Quaterniond a, Quaterniond b) { return new Quaterniond(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w); }
        public static Quaterniond operator -(Quaterniond a) { return new Quaterniond(-a.x, -a.y, -a.z, -a.w); }
        public static Vector3d operator *(Quaterniond q, Vector3d v)
        {
            // v' = v + 2w (u x v) + 2 u x (u x v), u = (x,y,z)
            Vector3d u = new Vector3d(q.x, q.y, q.z);
            Vector3d t = 2 * u.Cross(v);
            return v + q.w * t + u.Cross(t);
        }
        public static Quaterniond AxisAngleD(Vector3d axis, double angleDeg) { return AxisAngleR(axis, angleDeg * (double)(Math.PI / 180.0)); }
        public static Quaterniond AxisAngleR(Vector3d axis, double angleRad)
        {
            Vector3d a = axis.Normalized;
            double h = angleRad / 2, s = (double)Math.Sin(h);
            return new Quaterniond(a.x * s, a.y * s, a.z * s, (double)Math.Cos(h));
        }
        public static Quaterniond FromTo(Vector3d vFrom, Vector3d vTo)
        {
            Vector3d a = vFrom.Normalized, b = vTo.Normalized;
            double d = a.Dot(b);
            if (d > (double)(1 - 1e-7)) return Identity;
            if (d < (double)(-1 + 1e-7))
            {
                Vector3d p = Math.Abs(a.x) < (double)0.9 ? Vector3d.AxisX.Cross(a) : Vector3d.AxisY.Cross(a);
                return AxisAngleR(p, (double)Math.PI);
            }
            Vector3d c = a.Cross(b);
            Quaterniond q = new Quaterniond(c.x, c.y, c.z, 1 + d);
            q.Normalize();
            return q;
        }
        public static Quaterniond Slerp(Quaterniond p, Quaterniond q, double t)
        {
            double cs = p.Dot(q);
            if (cs < 0) { q = -q; cs = -cs; }
            if (cs > (double)0.9995) return (p * (1 - t) + q * t).Normalized;
            double ang = (double)Math.Acos(cs), sn = (double)Math.Sin(ang);
            return (p * ((double)Math.Sin((1 - t) * ang) / sn) + q * ((double)Math.Sin(t * ang) / sn)).Normalized;
        }
        public static bool operator ==(Quaterniond a, Quaterniond b) { return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w; }
        public static bool operator !=(Quaterniond a, Quaterniond b) { return !(a == b); }
        public override bool Equals(object o) { return o is Quaterniond && this == (Quaterniond)o; }
        public bool Equals(Quaterniond o) { return this == o; }
        public bool EpsilonEqual(Quaterniond q, double eps) { return Math.Abs(x - q.x) <= eps && Math.Abs(y - q.y) <= eps && Math.Abs(z - q.z) <= eps && Math.Abs(w - q.w) <= eps; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z, w); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0:F8} {1:F8} {2:F8} {3:F8}", x, y, z, w); }
        public static implicit operator Quaterniond(UnityEngine.Quaternion q) { return new Quaterniond((double)q.x, (double)q.y, (double)q.z, (double)q.w); }
        public static implicit operator UnityEngine.Quaternion(Quaterniond q) { return new UnityEngine.Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w); }
        public static implicit operator Quaterniond(Quaternionf q) { return new Quaterniond(q.x, q.y, q.z, q.w); }
        public static explicit operator Quaternionf(Quaterniond q) { return new Quaternionf((float)q.x, (float)q.y, (float)q.z, (float)q.w); }
    }

    public struct Quaternionf : IEquatable<Quaternionf>
    {
        public float x, y, z, w;
        public Quaternionf(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public Quaternionf(float[] v) { x = v[0]; y = v[1]; z = v[2]; w = v[3]; }
        public Quaternionf(Quaternionf q) { x = q.x; y = q.y; z = q.z; w = q.w; }
        public Quaternionf(Quaterniond q) { x = (float)q.x; y = (float)q.y; z = (float)q.z; w = (float)q.w; }
        public Quaternionf(Vector3f axis, float AngleDeg) { this = AxisAngleD(axis, AngleDeg); }
        public Quaternionf(Vector3f vFrom, Vector3f vTo) { this = FromTo(vFrom, vTo); }
        public static readonly Quaternionf Zero = new Quaternionf((float)0, (float)0, (float)0, (float)0);
        public static readonly Quaternionf Identity = new Quaternionf((float)0, (float)0, (float)0, (float)1);
        public float this[int i]
        {
            get { return i == 0 ? x : (i == 1 ? y : (i == 2 ? z : w)); }
            set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else w = value; }
        }
        public float LengthSquared { get { return x * x + y * y + z * z + w * w; } }
        public float Length { get { return (float)Math.Sqrt(LengthSquared); } }
        /// <summary>
        /// As with Quaterniond.Normalize above, this stub has a fixed 1e-12 threshold in place of
        /// the g3 epsilon argument, and falls back to Identity where g3 zeroes the components.
        /// </summary>
        public float Normalize()
        {
            float l = Length;
            if (l > (float)1e-12) { x /= l; y /= l; z /= l; w /= l; } else { x = y = z = 0; w = 1; l = 0; }
            return l;
        }
        public Quaternionf Normalized { get { Quaternionf q = this; q.Normalize(); return q; } }
        public float Dot(Quaternionf q) { return x * q.x + y * q.y + z * q.z + w * q.w; }
        /// <summary>
        /// A zero-length quaternion gives Identity here, where the g3 Inverse gives Zero.
        /// </summary>
        public Quaternionf Inverse()
        {
            float n = LengthSquared;
            if (n <= 0) return Identity;
            return new Quaternionf(-x / n, -y / n, -z / n, w / n);
        }
        public static Quaternionf Inverse(Quaternionf q) { return q.Inverse(); }
        public Vector3f AxisX { get { return this * Vector3f.AxisX; } }
        public Vector3f AxisY { get { return this * Vector3f.AxisY; } }
        public Vector3f AxisZ { get { return this * Vector3f.AxisZ; } }
        public static Quaternionf operator *(Quaternionf a, Quaternionf b)
        {
            return new Quaternionf(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                         a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                         a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                         a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
        public static Quaternionf operator *(float s, Quaternionf q) { return new Quaternionf(s * q.x, s * q.y, s * q.z, s * q.w); }
        public static Quaternionf operator *(Quaternionf q, float s) { return new Quaternionf(s * q.x, s * q.y, s * q.z, s * q.w); }
        public static Quaternionf operator +(Quaternionf a, Quaternionf b) { return new Quaternionf(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w); }
        public static Quaternionf operator -(Quaternionf a, Quaternionf b) { return new Quaternionf(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w); }
        public static Quaternionf operator -(Quaternionf a) { return new Quaternionf(-a.x, -a.y, -a.z, -a.w); }
        public static Vector3f operator *(Quaternionf q, Vector3f v)
        {
            // v' = v + 2w (u x v) + 2 u x (u x v), u = (x,y,z)
            Vector3f u = new Vector3f(q.x, q.y, q.z);
            Vector3f t = 2 * u.Cross(v);
            return v + q.w * t + u.Cross(t);
        }
        public static Quaternionf AxisAngleD(Vector3f axis, float angleDeg) { return AxisAngleR(axis, angleDeg * (float)(Math.PI / 180.0)); }
        public static Quaternionf AxisAngleR(Vector3f axis, float angleRad)
        {
            Vector3f a = axis.Normalized;
            float h = angleRad / 2, s = (float)Math.Sin(h);
            return new Quaternionf(a.x * s, a.y * s, a.z * s, (float)Math.Cos(h));
        }
        public static Quaternionf FromTo(Vector3f vFrom, Vector3f vTo)
        {
            Vector3f a = vFrom.Normalized, b = vTo.Normalized;
            float d = a.Dot(b);
            if (d > (float)(1 - 1e-7)) return Identity;
            if (d < (float)(-1 + 1e-7))
            {
                Vector3f p = Math.Abs(a.x) < (float)0.9 ? Vector3f.AxisX.Cross(a) : Vector3f.AxisY.Cross(a);
                return AxisAngleR(p, (float)Math.PI);
            }
            Vector3f c = a.Cross(b);
            Quaternionf q = new Quaternionf(c.x, c.y, c.z, 1 + d);
            q.Normalize();
            return q;
        }
        public static Quaternionf Slerp(Quaternionf p, Quaternionf q, float t)
        {
            float cs = p.Dot(q);
            if (cs < 0) { q = -q; cs = -cs; }
            if (cs > (float)0.9995) return (p * (1 - t) + q * t).Normalized;
            float ang = (float)Math.Acos(cs), sn = (float)Math.Sin(ang);
            return (p * ((float)Math.Sin((1 - t) * ang) / sn) + q * ((float)Math.Sin(t * ang) / sn)).Normalized;
        }
        public static bool operator ==(Quaternionf a, Quaternionf b) { return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w; }
        public static bool operator !=(Quaternionf a, Quaternionf b) { return !(a == b); }
        public override bool Equals(object o) { return o is Quaternionf && this == (Quaternionf)o; }
        public bool Equals(Quaternionf o) { return this == o; }
        public bool EpsilonEqual(Quaternionf q, float eps) { return Math.Abs(x - q.x) <= eps && Math.Abs(y - q.y) <= eps && Math.Abs(z - q.z) <= eps && Math.Abs(w - q.w) <= eps; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z, w); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0:F8} {1:F8} {2:F8} {3:F8}", x, y, z, w); }
        public static implicit operator Quaternionf(UnityEngine.Quaternion q) { return new Quaternionf((float)q.x, (float)q.y, (float)q.z, (float)q.w); }
        public static implicit operator UnityEngine.Quaternion(Quaternionf q) { return new UnityEngine.Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w); }
    }
}
