// Stand-in for the geometry library's vector types (library not available here).
using System;
using System.Globalization;

namespace g3
{
    public struct Vector2d : IComparable<Vector2d>, IEquatable<Vector2d>
    {
        public double x, y;
        public Vector2d(double f) { x = y = f; }
        public Vector2d(double x, double y) { this.x = x; this.y = y; }
        public Vector2d(double[] v) { x = v[0]; y = v[1]; }
        public Vector2d(Vector2f v) { x = (double)v.x; y = (double)v.y; }
        public static readonly Vector2d Zero = new Vector2d((double)0, (double)0);
        public static readonly Vector2d One = new Vector2d((double)1, (double)1);
        public static readonly Vector2d AxisX = new Vector2d((double)1, (double)0);
        public static readonly Vector2d AxisY = new Vector2d((double)0, (double)1);
        public static readonly Vector2d MaxValue = new Vector2d(double.MaxValue, double.MaxValue);
        public static readonly Vector2d MinValue = new Vector2d(double.MinValue, double.MinValue);
        public double this[int i] { get { return i == 0 ? x : y; } set { if (i == 0) x = value; else y = value; } }
        public double LengthSquared { get { return x * x + y * y; } }
        public double Length { get { return (double)Math.Sqrt(x * x + y * y); } }
        public double Normalize(double epsilon = (double)2.2204460492503131e-016)
        {
            double len = Length;
            if (len > epsilon) { double inv = (double)1 / len; x *= inv; y *= inv; } else { len = 0; x = y = 0; }
            return len;
        }
        public Vector2d Normalized { get { double len = Length; if (len > (double)2.2204460492503131e-016) return new Vector2d(x / len, y / len); return Zero; } }
        public Vector2d Perp { get { return new Vector2d(y, -x); } }
        public double Dot(Vector2d v) { return x * v.x + y * v.y; }
        public static double Dot(Vector2d a, Vector2d b) { return a.Dot(b); }
        public double Cross(Vector2d v) { return x * v.y - y * v.x; }
        /// <summary>
        /// This stub divides the dot product by both lengths, so it works on vectors of any length.
        /// The g3 AngleR only clamps the dot product to [-1, 1] and so expects unit vectors. For
        /// example, (2,0) against (1,1) gives 45 degrees here but acos(1) = 0 in g3.
        /// </summary>
        public double AngleR(Vector2d v) { double d = Dot(v) / (double)Math.Max(1e-30, (double)Length * v.Length); if (d > 1) d = 1; if (d < -1) d = -1; return (double)Math.Acos(d); }
        public double AngleD(Vector2d v) { return AngleR(v) * (double)(180.0 / Math.PI); }
        public double DistanceSquared(Vector2d v) { double dx = v.x - x, dy = v.y - y; return dx * dx + dy * dy; }
        public double Distance(Vector2d v) { return (double)Math.Sqrt(DistanceSquared(v)); }
        public static double Distance(Vector2d a, Vector2d b) { return a.Distance(b); }
        public bool EpsilonEqual(Vector2d v, double epsilon) { return Math.Abs(x - v.x) <= epsilon && Math.Abs(y - v.y) <= epsilon; }
        public static Vector2d Lerp(Vector2d a, Vector2d b, double t) { double s = 1 - t; return new Vector2d(s * a.x + t * b.x, s * a.y + t * b.y); }
        public static Vector2d operator -(Vector2d v) { return new Vector2d(-v.x, -v.y); }
        public static Vector2d operator +(Vector2d a, Vector2d b) { return new Vector2d(a.x + b.x, a.y + b.y); }
        public static Vector2d operator -(Vector2d a, Vector2d b) { return new Vector2d(a.x - b.x, a.y - b.y); }
        public static Vector2d operator *(Vector2d a, double f) { return new Vector2d(a.x * f, a.y * f); }
        public static Vector2d operator *(double f, Vector2d a) { return new Vector2d(a.x * f, a.y * f); }
        public static Vector2d operator /(Vector2d a, double f) { return new Vector2d(a.x / f, a.y / f); }
        public static Vector2d operator *(Vector2d a, Vector2d b) { return new Vector2d(a.x * b.x, a.y * b.y); }
        public static Vector2d operator /(Vector2d a, Vector2d b) { return new Vector2d(a.x / b.x, a.y / b.y); }
        public static bool operator ==(Vector2d a, Vector2d b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2d a, Vector2d b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Vector2d && this == (Vector2d)obj; }
        public bool Equals(Vector2d other) { return this == other; }
        public override int GetHashCode() { return HashCode.Combine(x, y); }
        public int CompareTo(Vector2d o) { if (x != o.x) return x < o.x ? -1 : 1; if (y != o.y) return y < o.y ? -1 : 1; return 0; }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0:F8} {1:F8}", x, y); }
        public static implicit operator Vector2d(UnityEngine.Vector2 v) { return new Vector2d((double)v.x, (double)v.y); }
        public static implicit operator UnityEngine.Vector2(Vector2d v) { return new UnityEngine.Vector2((float)v.x, (float)v.y); }
        public static implicit operator Vector2d(Vector2f v) { return new Vector2d(v.x, v.y); }
        public static explicit operator Vector2f(Vector2d v) { return new Vector2f((float)v.x, (float)v.y); }
    }

    public struct Vector2f : IComparable<Vector2f>, IEquatable<Vector2f>
    {
        public float x, y;
        public Vector2f(float f) { x = y = f; }
        public Vector2f(float x, float y) { this.x = x; this.y = y; }
        public Vector2f(float[] v) { x = v[0]; y = v[1]; }
        public Vector2f(Vector2d v) { x = (float)v.x; y = (float)v.y; }
        public static readonly Vector2f Zero = new Vector2f((float)0, (float)0);
        public static readonly Vector2f One = new Vector2f((float)1, (float)1);
        public static readonly Vector2f AxisX = new Vector2f((float)1, (float)0);
        public static readonly Vector2f AxisY = new Vector2f((float)0, (float)1);
        public static readonly Vector2f MaxValue = new Vector2f(float.MaxValue, float.MaxValue);
        public static readonly Vector2f MinValue = new Vector2f(float.MinValue, float.MinValue);
        public float this[int i] { get { return i == 0 ? x : y; } set { if (i == 0) x = value; else y = value; } }
        public float LengthSquared { get { return x * x + y * y; } }
        public float Length { get { return (float)Math.Sqrt(x * x + y * y); } }
        public float Normalize(float epsilon = (float)1.192092896e-07f)
        {
            float len = Length;
            if (len > epsilon) { float inv = (float)1 / len; x *= inv; y *= inv; } else { len = 0; x = y = 0; }
            return len;
        }
        public Vector2f Normalized { get { float len = Length; if (len > (float)1.192092896e-07f) return new Vector2f(x / len, y / len); return Zero; } }
        public Vector2f Perp { get { return new Vector2f(y, -x); } }
        public float Dot(Vector2f v) { return x * v.x + y * v.y; }
        public static float Dot(Vector2f a, Vector2f b) { return a.Dot(b); }
        public float Cross(Vector2f v) { return x * v.y - y * v.x; }
        /// <summary>
        /// As in Vector2d.AngleR, this stub divides by both lengths, where g3 clamps the raw dot
        /// product and expects unit vectors.
        /// </summary>
        public float AngleR(Vector2f v) { float d = Dot(v) / (float)Math.Max(1e-30, (double)Length * v.Length); if (d > 1) d = 1; if (d < -1) d = -1; return (float)Math.Acos(d); }
        public float AngleD(Vector2f v) { return AngleR(v) * (float)(180.0 / Math.PI); }
        public float DistanceSquared(Vector2f v) { float dx = v.x - x, dy = v.y - y; return dx * dx + dy * dy; }
        public float Distance(Vector2f v) { return (float)Math.Sqrt(DistanceSquared(v)); }
        public static float Distance(Vector2f a, Vector2f b) { return a.Distance(b); }
        public bool EpsilonEqual(Vector2f v, float epsilon) { return Math.Abs(x - v.x) <= epsilon && Math.Abs(y - v.y) <= epsilon; }
        public static Vector2f Lerp(Vector2f a, Vector2f b, float t) { float s = 1 - t; return new Vector2f(s * a.x + t * b.x, s * a.y + t * b.y); }
        public static Vector2f operator -(Vector2f v) { return new Vector2f(-v.x, -v.y); }
        public static Vector2f operator +(Vector2f a, Vector2f b) { return new Vector2f(a.x + b.x, a.y + b.y); }
        public static Vector2f operator -(Vector2f a, Vector2f b) { return new Vector2f(a.x - b.x, a.y - b.y); }
        public static Vector2f operator *(Vector2f a, float f) { return new Vector2f(a.x * f, a.y * f); }
        public static Vector2f operator *(float f, Vector2f a) { return new Vector2f(a.x * f, a.y * f); }
        public static Vector2f operator /(Vector2f a, float f) { return new Vector2f(a.x / f, a.y / f); }
        public static Vector2f operator *(Vector2f a, Vector2f b) { return new Vector2f(a.x * b.x, a.y * b.y); }
        public static Vector2f operator /(Vector2f a, Vector2f b) { return new Vector2f(a.x / b.x, a.y / b.y); }
        public static bool operator ==(Vector2f a, Vector2f b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2f a, Vector2f b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Vector2f && this == (Vector2f)obj; }
        public bool Equals(Vector2f other) { return this == other; }
        public override int GetHashCode() { return HashCode.Combine(x, y); }
        public int CompareTo(Vector2f o) { if (x != o.x) return x < o.x ? -1 : 1; if (y != o.y) return y < o.y ? -1 : 1; return 0; }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0:F8} {1:F8}", x, y); }
        public static implicit operator Vector2f(UnityEngine.Vector2 v) { return new Vector2f((float)v.x, (float)v.y); }
        public static implicit operator UnityEngine.Vector2(Vector2f v) { return new UnityEngine.Vector2((float)v.x, (float)v.y); }
        public Vector2f(double x, double y) { this.x = (float)x; this.y = (float)y; }
    }

    public struct Vector3d : IComparable<Vector3d>, IEquatable<Vector3d>
    {
        public double x, y, z;
        public Vector3d(double f) { x = y = z = f; }
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public Vector3d(double[] v) { x = v[0]; y = v[1]; z = v[2]; }
        public Vector3d(Vector3f v) { x = (double)v.x; y = (double)v.y; z = (double)v.z; }
        public static readonly Vector3d Zero = new Vector3d((double)0, (double)0, (double)0);
        public static readonly Vector3d One = new Vector3d((double)1, (double)1, (double)1);
        public static readonly Vector3d AxisX = new Vector3d((double)1, (double)0, (double)0);
        public static readonly Vector3d AxisY = new Vector3d((double)0, (double)1, (double)0);
        public static readonly Vector3d AxisZ = new Vector3d((double)0, (double)0, (double)1);
        public static readonly Vector3d MaxValue = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
        public static readonly Vector3d MinValue = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
        public double this[int i]
        {
            get { return i == 0 ? x : (i == 1 ? y : z); }
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
        public Vector2d xy { get { return new Vector2d(x, y); } set { x = value.x; y = value.y; } }
        public Vector2d xz { get { return new Vector2d(x, z); } set { x = value.x; z = value.y; } }
        public double LengthSquared { get { return x * x + y * y + z * z; } }
        public double Length { get { return (double)Math.Sqrt(x * x + y * y + z * z); } }
        public double MaxAbs { get { return Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z))); } }
        public Vector3d Abs { get { return new Vector3d(Math.Abs(x), Math.Abs(y), Math.Abs(z)); } }
        public bool IsNormalized { get { return Math.Abs(x * x + y * y + z * z - 1) < 1e-6; } }
        public bool IsFinite { get { return double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z); } }
        public double Normalize(double epsilon = (double)2.2204460492503131e-016)
        {
            double len = Length;
            if (len > epsilon) { double inv = (double)1 / len; x *= inv; y *= inv; z *= inv; }
            else { len = 0; x = y = z = 0; }
            return len;
        }
        public Vector3d Normalized
        {
            get { double len = Length; if (len > (double)2.2204460492503131e-016) { double inv = (double)1 / len; return new Vector3d(x * inv, y * inv, z * inv); } return Zero; }
        }
        public double Dot(Vector3d v) { return x * v.x + y * v.y + z * v.z; }
        public static double Dot(Vector3d a, Vector3d b) { return a.Dot(b); }
        public Vector3d Cross(Vector3d v) { return new Vector3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x); }
        public static Vector3d Cross(Vector3d a, Vector3d b) { return a.Cross(b); }
        public double AngleD(Vector3d v) { return AngleR(v) * (double)(180.0 / Math.PI); }
        public static double AngleD(Vector3d a, Vector3d b) { return a.AngleD(b); }
        /// <summary>
        /// This stub divides the dot product by both lengths before clamping, so non-unit vectors
        /// still give their true angle. The g3 AngleR clamps the raw dot product to [-1, 1] and so
        /// assumes unit input. For example, (2,0,0) against (1,1,0) gives acos(2/(2*1.414)) = 45
        /// degrees here, but acos(clamp(2)) = 0 in g3. AngleD and the static overloads inherit this
        /// difference.
        /// </summary>
        public double AngleR(Vector3d v)
        {
            double d = Dot(v) / (double)Math.Max(1e-30, (double)Length * v.Length);
            if (d > 1) d = 1; if (d < -1) d = -1;
            return (double)Math.Acos(d);
        }
        public static double AngleR(Vector3d a, Vector3d b) { return a.AngleR(b); }
        public double DistanceSquared(Vector3d v) { double dx = v.x - x, dy = v.y - y, dz = v.z - z; return dx * dx + dy * dy + dz * dz; }
        public double Distance(Vector3d v) { return (double)Math.Sqrt(DistanceSquared(v)); }
        public static double Distance(Vector3d a, Vector3d b) { return a.Distance(b); }
        public static double DistanceSquared(Vector3d a, Vector3d b) { return a.DistanceSquared(b); }
        public void Set(Vector3d o) { x = o.x; y = o.y; z = o.z; }
        public void Set(double fX, double fY, double fZ) { x = fX; y = fY; z = fZ; }
        public void Add(Vector3d o) { x += o.x; y += o.y; z += o.z; }
        public void Subtract(Vector3d o) { x -= o.x; y -= o.y; z -= o.z; }
        public bool EpsilonEqual(Vector3d v, double epsilon) { return Math.Abs(x - v.x) <= epsilon && Math.Abs(y - v.y) <= epsilon && Math.Abs(z - v.z) <= epsilon; }
        public static Vector3d Lerp(Vector3d a, Vector3d b, double t) { double s = 1 - t; return new Vector3d(s * a.x + t * b.x, s * a.y + t * b.y, s * a.z + t * b.z); }
        public static Vector3d Max(Vector3d a, Vector3d b) { return new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public static Vector3d Min(Vector3d a, Vector3d b) { return new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3d operator -(Vector3d v) { return new Vector3d(-v.x, -v.y, -v.z); }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3d operator +(Vector3d a, double f) { return new Vector3d(a.x + f, a.y + f, a.z + f); }
        public static Vector3d operator -(Vector3d a, double f) { return new Vector3d(a.x - f, a.y - f, a.z - f); }
        public static Vector3d operator *(Vector3d a, double f) { return new Vector3d(a.x * f, a.y * f, a.z * f); }
        public static Vector3d operator *(double f, Vector3d a) { return new Vector3d(a.x * f, a.y * f, a.z * f); }
        public static Vector3d operator /(Vector3d a, double f) { return new Vector3d(a.x / f, a.y / f, a.z / f); }
        public static Vector3d operator /(double f, Vector3d a) { return new Vector3d(f / a.x, f / a.y, f / a.z); }
        public static Vector3d operator *(Vector3d a, Vector3d b) { return new Vector3d(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3d operator /(Vector3d a, Vector3d b) { return new Vector3d(a.x / b.x, a.y / b.y, a.z / b.z); }
        public static bool operator ==(Vector3d a, Vector3d b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3d a, Vector3d b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Vector3d && this == (Vector3d)obj; }
        public bool Equals(Vector3d other) { return this == other; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        public int CompareTo(Vector3d o)
        {
            if (x != o.x) return x < o.x ? -1 : 1;
            if (y != o.y) return y < o.y ? -1 : 1;
            if (z != o.z) return z < o.z ? -1 : 1;
            return 0;
        }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0:F8} {1:F8} {2:F8}", x, y, z); }
        public static implicit operator Vector3d(UnityEngine.Vector3 v) { return new Vector3d((double)v.x, (double)v.y, (double)v.z); }
        public static implicit operator UnityEngine.Vector3(Vector3d v) { return new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z); }
        public static Vector3d operator +(Vector3d a, Vector3f b) { return a + (Vector3d)b; }
        public static Vector3d operator +(Vector3f a, Vector3d b) { return (Vector3d)a + b; }
        public static Vector3d operator -(Vector3d a, Vector3f b) { return a - (Vector3d)b; }
        public static Vector3d operator -(Vector3f a, Vector3d b) { return (Vector3d)a - b; }
        public static Vector3d operator +(Vector3d a, UnityEngine.Vector3 b) { return a + (Vector3d)b; }
        public static Vector3d operator +(UnityEngine.Vector3 a, Vector3d b) { return (Vector3d)a + b; }
        public static Vector3d operator -(Vector3d a, UnityEngine.Vector3 b) { return a - (Vector3d)b; }
        public static Vector3d operator -(UnityEngine.Vector3 a, Vector3d b) { return (Vector3d)a - b; }
        public static implicit operator Vector3d(Vector3f v) { return new Vector3d(v.x, v.y, v.z); }
        public static explicit operator Vector3f(Vector3d v) { return new Vector3f((float)v.x, (float)v.y, (float)v.z); }
    }

    public struct Vector3f : IComparable<Vector3f>, IEquatable<Vector3f>
    {
        public float x, y, z;
        public Vector3f(float f) { x = y = z = f; }
        public Vector3f(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3f(float[] v) { x = v[0]; y = v[1]; z = v[2]; }
        public Vector3f(Vector3d v) { x = (float)v.x; y = (float)v.y; z = (float)v.z; }
        public static readonly Vector3f Zero = new Vector3f((float)0, (float)0, (float)0);
        public static readonly Vector3f One = new Vector3f((float)1, (float)1, (float)1);
        public static readonly Vector3f AxisX = new Vector3f((float)1, (float)0, (float)0);
        public static readonly Vector3f AxisY = new Vector3f((float)0, (float)1, (float)0);
        public static readonly Vector3f AxisZ = new Vector3f((float)0, (float)0, (float)1);
        public static readonly Vector3f MaxValue = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
        public static readonly Vector3f MinValue = new Vector3f(float.MinValue, float.MinValue, float.MinValue);
        public float this[int i]
        {
            get { return i == 0 ? x : (i == 1 ? y : z); }
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
        public Vector2f xy { get { return new Vector2f(x, y); } set { x = value.x; y = value.y; } }
        public Vector2f xz { get { return new Vector2f(x, z); } set { x = value.x; z = value.y; } }
        public float LengthSquared { get { return x * x + y * y + z * z; } }
        public float Length { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public float MaxAbs { get { return Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z))); } }
        public Vector3f Abs { get { return new Vector3f(Math.Abs(x), Math.Abs(y), Math.Abs(z)); } }
        public bool IsNormalized { get { return Math.Abs(x * x + y * y + z * z - 1) < 1e-6; } }
        public bool IsFinite { get { return float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z); } }
        public float Normalize(float epsilon = (float)1.192092896e-07f)
        {
            float len = Length;
            if (len > epsilon) { float inv = (float)1 / len; x *= inv; y *= inv; z *= inv; }
            else { len = 0; x = y = z = 0; }
            return len;
        }
        public Vector3f Normalized
        {
            get { float len = Length; if (len > (float)1.192092896e-07f) { float inv = (float)1 / len; return new Vector3f(x * inv, y * inv, z * inv); } return Zero; }
        }
        public float Dot(Vector3f v) { return x * v.x + y * v.y + z * v.z; }
        public static float Dot(Vector3f a, Vector3f b) { return a.Dot(b); }
        public Vector3f Cross(Vector3f v) { return new Vector3f(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x); }
        public static Vector3f Cross(Vector3f a, Vector3f b) { return a.Cross(b); }
        public float AngleD(Vector3f v) { return AngleR(v) * (float)(180.0 / Math.PI); }
        public static float AngleD(Vector3f a, Vector3f b) { return a.AngleD(b); }
        /// <summary>
        /// As in Vector3d.AngleR, this stub normalises by both lengths, while g3 clamps the raw dot
        /// product and expects unit vectors, so results differ for non-unit input.
        /// </summary>
        public float AngleR(Vector3f v)
        {
            float d = Dot(v) / (float)Math.Max(1e-30, (double)Length * v.Length);
            if (d > 1) d = 1; if (d < -1) d = -1;
            return (float)Math.Acos(d);
        }
        public static float AngleR(Vector3f a, Vector3f b) { return a.AngleR(b); }
        public float DistanceSquared(Vector3f v) { float dx = v.x - x, dy = v.y - y, dz = v.z - z; return dx * dx + dy * dy + dz * dz; }
        public float Distance(Vector3f v) { return (float)Math.Sqrt(DistanceSquared(v)); }
        public static float Distance(Vector3f a, Vector3f b) { return a.Distance(b); }
        public static float DistanceSquared(Vector3f a, Vector3f b) { return a.DistanceSquared(b); }
        public void Set(Vector3f o) { x = o.x; y = o.y; z = o.z; }
        public void Set(float fX, float fY, float fZ) { x = fX; y = fY; z = fZ; }
        public void Add(Vector3f o) { x += o.x; y += o.y; z += o.z; }
        public void Subtract(Vector3f o) { x -= o.x; y -= o.y; z -= o.z; }
        public bool EpsilonEqual(Vector3f v, float epsilon) { return Math.Abs(x - v.x) <= epsilon && Math.Abs(y - v.y) <= epsilon && Math.Abs(z - v.z) <= epsilon; }
        public static Vector3f Lerp(Vector3f a, Vector3f b, float t) { float s = 1 - t; return new Vector3f(s * a.x + t * b.x, s * a.y + t * b.y, s * a.z + t * b.z); }
        public static Vector3f Max(Vector3f a, Vector3f b) { return new Vector3f(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public static Vector3f Min(Vector3f a, Vector3f b) { return new Vector3f(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3f operator -(Vector3f v) { return new Vector3f(-v.x, -v.y, -v.z); }
        public static Vector3f operator +(Vector3f a, Vector3f b) { return new Vector3f(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3f operator -(Vector3f a, Vector3f b) { return new Vector3f(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3f operator +(Vector3f a, float f) { return new Vector3f(a.x + f, a.y + f, a.z + f); }
        public static Vector3f operator -(Vector3f a, float f) { return new Vector3f(a.x - f, a.y - f, a.z - f); }
        public static Vector3f operator *(Vector3f a, float f) { return new Vector3f(a.x * f, a.y * f, a.z * f); }
        public static Vector3f operator *(float f, Vector3f a) { return new Vector3f(a.x * f, a.y * f, a.z * f); }
        public static Vector3f operator /(Vector3f a, float f) { return new Vector3f(a.x / f, a.y / f, a.z / f); }
        public static Vector3f operator /(float f, Vector3f a) { return new Vector3f(f / a.x, f / a.y, f / a.z); }
        public static Vector3f operator *(Vector3f a, Vector3f b) { return new Vector3f(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3f operator /(Vector3f a, Vector3f b) { return new Vector3f(a.x / b.x, a.y / b.y, a.z / b.z); }
        public static bool operator ==(Vector3f a, Vector3f b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3f a, Vector3f b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Vector3f && this == (Vector3f)obj; }
        public bool Equals(Vector3f other) { return this == other; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        public int CompareTo(Vector3f o)
        {
            if (x != o.x) return x < o.x ? -1 : 1;
            if (y != o.y) return y < o.y ? -1 : 1;
            if (z != o.z) return z < o.z ? -1 : 1;
            return 0;
        }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0:F8} {1:F8} {2:F8}", x, y, z); }
        public static implicit operator Vector3f(UnityEngine.Vector3 v) { return new Vector3f((float)v.x, (float)v.y, (float)v.z); }
        public static implicit operator UnityEngine.Vector3(Vector3f v) { return new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z); }
        public static Vector3f operator +(Vector3f a, UnityEngine.Vector3 b) { return a + (Vector3f)b; }
        public static Vector3f operator +(UnityEngine.Vector3 a, Vector3f b) { return (Vector3f)a + b; }
        public static Vector3f operator -(Vector3f a, UnityEngine.Vector3 b) { return a - (Vector3f)b; }
        public static Vector3f operator -(UnityEngine.Vector3 a, Vector3f b) { return (Vector3f)a - b; }
        public Vector3f(double x, double y, double z) { this.x = (float)x; this.y = (float)y; this.z = (float)z; }
    }

    public struct Vector4d : IEquatable<Vector4d>
    {
        public double x, y, z, w;
        public Vector4d(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public Vector4d(Vector4f v) { x = (double)v.x; y = (double)v.y; z = (double)v.z; w = (double)v.w; }
        public static readonly Vector4d Zero = new Vector4d((double)0, (double)0, (double)0, (double)0);
        public static readonly Vector4d One = new Vector4d((double)1, (double)1, (double)1, (double)1);
        public double this[int i]
        {
            get { return i == 0 ? x : (i == 1 ? y : (i == 2 ? z : w)); }
            set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else w = value; }
        }
        public double LengthSquared { get { return x * x + y * y + z * z + w * w; } }
        public double Length { get { return (double)Math.Sqrt(LengthSquared); } }
        public double Dot(Vector4d v) { return x * v.x + y * v.y + z * v.z + w * v.w; }
        public Vector4d Normalized { get { double l = Length; return l > (double)2.2204460492503131e-016 ? this / l : Zero; } }
        public static Vector4d operator -(Vector4d v) { return new Vector4d(-v.x, -v.y, -v.z, -v.w); }
        public static Vector4d operator +(Vector4d a, Vector4d b) { return new Vector4d(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w); }
        public static Vector4d operator -(Vector4d a, Vector4d b) { return new Vector4d(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w); }
        public static Vector4d operator *(Vector4d a, double f) { return new Vector4d(a.x * f, a.y * f, a.z * f, a.w * f); }
        public static Vector4d operator *(double f, Vector4d a) { return a * f; }
        public static Vector4d operator /(Vector4d a, double f) { return new Vector4d(a.x / f, a.y / f, a.z / f, a.w / f); }
        public static bool operator ==(Vector4d a, Vector4d b) { return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w; }
        public static bool operator !=(Vector4d a, Vector4d b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Vector4d && this == (Vector4d)obj; }
        public bool Equals(Vector4d other) { return this == other; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z, w); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0:F8} {1:F8} {2:F8} {3:F8}", x, y, z, w); }
        public static implicit operator Vector4d(Vector4f v) { return new Vector4d(v.x, v.y, v.z, v.w); }
        public static explicit operator Vector4f(Vector4d v) { return new Vector4f((float)v.x, (float)v.y, (float)v.z, (float)v.w); }
    }

    public struct Vector4f : IEquatable<Vector4f>
    {
        public float x, y, z, w;
        public Vector4f(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public Vector4f(Vector4d v) { x = (float)v.x; y = (float)v.y; z = (float)v.z; w = (float)v.w; }
        public static readonly Vector4f Zero = new Vector4f((float)0, (float)0, (float)0, (float)0);
        public static readonly Vector4f One = new Vector4f((float)1, (float)1, (float)1, (float)1);
        public float this[int i]
        {
            get { return i == 0 ? x : (i == 1 ? y : (i == 2 ? z : w)); }
            set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else w = value; }
        }
        public float LengthSquared { get { return x * x + y * y + z * z + w * w; } }
        public float Length { get { return (float)Math.Sqrt(LengthSquared); } }
        public float Dot(Vector4f v) { return x * v.x + y * v.y + z * v.z + w * v.w; }
        public Vector4f Normalized { get { float l = Length; return l > (float)1.192092896e-07f ? this / l : Zero; } }
        public static Vector4f operator -(Vector4f v) { return new Vector4f(-v.x, -v.y, -v.z, -v.w); }
        public static Vector4f operator +(Vector4f a, Vector4f b) { return new Vector4f(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w); }
        public static Vector4f operator -(Vector4f a, Vector4f b) { return new Vector4f(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w); }
        public static Vector4f operator *(Vector4f a, float f) { return new Vector4f(a.x * f, a.y * f, a.z * f, a.w * f); }
        public static Vector4f operator *(float f, Vector4f a) { return a * f; }
        public static Vector4f operator /(Vector4f a, float f) { return new Vector4f(a.x / f, a.y / f, a.z / f, a.w / f); }
        public static bool operator ==(Vector4f a, Vector4f b) { return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w; }
        public static bool operator !=(Vector4f a, Vector4f b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Vector4f && this == (Vector4f)obj; }
        public bool Equals(Vector4f other) { return this == other; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z, w); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0:F8} {1:F8} {2:F8} {3:F8}", x, y, z, w); }
    }

}
