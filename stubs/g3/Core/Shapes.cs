// Stand-in for the geometry library's simple shapes, colours and math helpers (library not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    public struct Colorf : IEquatable<Colorf>
    {
        public float r, g, b, a;
        public Colorf(float greylevel, float a = 1) { r = g = b = greylevel; this.a = a; }
        public Colorf(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Colorf(int r, int g, int b, int a = 255) { this.r = r / 255f; this.g = g / 255f; this.b = b / 255f; this.a = a / 255f; }
        public Colorf(Colorf c, float a) { r = c.r; g = c.g; b = c.b; this.a = a; }
        public static readonly Colorf TransparentWhite = new Colorf(1f, 1f, 1f, 0f);
        public static readonly Colorf TransparentBlack = new Colorf(0f, 0f, 0f, 0f);
        public static readonly Colorf White = new Colorf(1f, 1f, 1f, 1f);
        public static readonly Colorf Black = new Colorf(0f, 0f, 0f, 1f);
        public static readonly Colorf Red = new Colorf(1f, 0f, 0f, 1f);
        public static readonly Colorf Green = new Colorf(0f, 1f, 0f, 1f);
        public static readonly Colorf Blue = new Colorf(0f, 0f, 1f, 1f);
        public static readonly Colorf Yellow = new Colorf(1f, 1f, 0f, 1f);
        public static readonly Colorf Grey = new Colorf(0.5f, 0.5f, 0.5f, 1f);
        public static readonly Colorf LightGrey = new Colorf(0.75f, 0.75f, 0.75f, 1f);
        public static readonly Colorf DimGrey = new Colorf(0.25f, 0.25f, 0.25f, 1f);
        public float this[int i]
        {
            get { return i == 0 ? r : (i == 1 ? g : (i == 2 ? b : a)); }
            set { if (i == 0) r = value; else if (i == 1) g = value; else if (i == 2) b = value; else a = value; }
        }
        public Vector3f ToRGB() { return new Vector3f(r, g, b); }
        public static Colorf Lerp(Colorf a, Colorf b, float t)
        { float s = 1 - t; return new Colorf(s * a.r + t * b.r, s * a.g + t * b.g, s * a.b + t * b.b, s * a.a + t * b.a); }
        public static Colorf operator *(Colorf c, float f) { return new Colorf(c.r * f, c.g * f, c.b * f, c.a * f); }
        public static Colorf operator +(Colorf x, Colorf y) { return new Colorf(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a); }
        public static bool operator ==(Colorf x, Colorf y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Colorf x, Colorf y) { return !(x == y); }
        public override bool Equals(object o) { return o is Colorf && this == (Colorf)o; }
        public bool Equals(Colorf o) { return this == o; }
        public override int GetHashCode() { return HashCode.Combine(r, g, b, a); }
        public override string ToString() { return string.Format("{0} {1} {2} {3}", r, g, b, a); }
        public static implicit operator Vector3f(Colorf c) { return new Vector3f(c.r, c.g, c.b); }
        public static implicit operator Colorf(Vector3f c) { return new Colorf(c.x, c.y, c.z, 1); }
        public static implicit operator Colorf(UnityEngine.Color c) { return new Colorf(c.r, c.g, c.b, c.a); }
        public static implicit operator UnityEngine.Color(Colorf c) { return new UnityEngine.Color(c.r, c.g, c.b, c.a); }
    }

    public struct Ray3d
    {
        public Vector3d Origin, Direction;
        public Ray3d(Vector3d origin, Vector3d direction, bool bIsNormalized = false)
        { Origin = origin; Direction = direction; if (!bIsNormalized) Direction.Normalize(); }
        public Ray3d(Vector3f origin, Vector3f direction) { Origin = origin; Direction = direction; Direction.Normalize(); }
        public Vector3d PointAt(double d) { return Origin + d * Direction; }
        public double DistanceSquared(Vector3d p)
        {
            double t = Math.Max(0, (p - Origin).Dot(Direction));
            return (Origin + t * Direction).DistanceSquared(p);
        }
        public Vector3d ClosestPoint(Vector3d p) { double t = Math.Max(0, (p - Origin).Dot(Direction)); return Origin + t * Direction; }
        public static implicit operator Ray3d(Ray3f r) { return new Ray3d(r.Origin, r.Direction, true); }
        public static explicit operator Ray3f(Ray3d r) { return new Ray3f((Vector3f)r.Origin, (Vector3f)r.Direction, true); }
    }

    public struct Ray3f
    {
        public Vector3f Origin, Direction;
        public Ray3f(Vector3f origin, Vector3f direction, bool bIsNormalized = false)
        { Origin = origin; Direction = direction; if (!bIsNormalized) Direction.Normalize(); }
        public Vector3f PointAt(float d) { return Origin + d * Direction; }
        public float DistanceSquared(Vector3f p)
        {
            float t = Math.Max(0, (p - Origin).Dot(Direction));
            return (Origin + t * Direction).DistanceSquared(p);
        }
    }

    public struct Plane3d
    {
        public Vector3d Normal;
        public double Constant;
        public Plane3d(Vector3d normal, double constant) { Normal = normal; Constant = constant; }
        public Plane3d(Vector3d normal, Vector3d point) { Normal = normal; Constant = Normal.Dot(point); }
        public Plane3d(Vector3d p0, Vector3d p1, Vector3d p2)
        {
            Normal = (p1 - p0).Cross(p2 - p0).Normalized; Constant = Normal.Dot(p0);
        }
        public double DistanceTo(Vector3d p) { return Normal.Dot(p) - Constant; }
        public int WhichSide(Vector3d p) { double d = DistanceTo(p); return d < 0 ? -1 : (d > 0 ? 1 : 0); }
    }

    public struct Triangle3d
    {
        public Vector3d V0, V1, V2;
        public Triangle3d(Vector3d v0, Vector3d v1, Vector3d v2) { V0 = v0; V1 = v1; V2 = v2; }
        public Vector3d this[int key]
        {
            get { return key == 0 ? V0 : (key == 1 ? V1 : V2); }
            set { if (key == 0) V0 = value; else if (key == 1) V1 = value; else V2 = value; }
        }
        public Vector3d Normal { get { return (V1 - V0).Cross(V2 - V0).Normalized; } }
        public double Area { get { return 0.5 * (V1 - V0).Cross(V2 - V0).Length; } }
        public Vector3d Centroid { get { return (V0 + V1 + V2) / 3.0; } }
        public Vector3d PointAt(double b0, double b1, double b2) { return b0 * V0 + b1 * V1 + b2 * V2; }
        public Vector3d PointAt(Vector3d bary) { return bary.x * V0 + bary.y * V1 + bary.z * V2; }
        public Vector3d BarycentricCoords(Vector3d p) { return MathUtil.BarycentricCoords(p, V0, V1, V2); }
    }

    public class Circle2d
    {
        public Vector2d Center;
        public double Radius;
        public Circle2d(double radius) { Center = Vector2d.Zero; Radius = radius; }
        public Circle2d(Vector2d center, double radius) { Center = center; Radius = radius; }
        public double Area { get { return Math.PI * Radius * Radius; } }
        public bool Contains(Vector2d p) { return p.DistanceSquared(Center) <= Radius * Radius; }
        public double Distance(Vector2d p) { return Math.Abs(p.Distance(Center) - Radius); }
        public double SignedDistance(Vector2d p) { return p.Distance(Center) - Radius; }
    }

    public class Polygon2d
    {
        List<Vector2d> vertices;
        public Polygon2d() { vertices = new List<Vector2d>(); }
        public Polygon2d(Polygon2d copy) { vertices = new List<Vector2d>(copy.vertices); }
        public Polygon2d(IList<Vector2d> v) { vertices = new List<Vector2d>(v); }
        public Polygon2d(IEnumerable<Vector2d> v) { vertices = new List<Vector2d>(v); }
        public Polygon2d(Vector2d[] v) { vertices = new List<Vector2d>(v); }
        public Polygon2d(double[] values)
        {
            vertices = new List<Vector2d>();
            for (int i = 0; i + 1 < values.Length; i += 2) vertices.Add(new Vector2d(values[i], values[i + 1]));
        }
        public Vector2d this[int i] { get { return vertices[i]; } set { vertices[i] = value; } }
        public ReadOnlyListWrapper Vertices { get { return new ReadOnlyListWrapper(vertices); } }
        public int VertexCount { get { return vertices.Count; } }
        public void AppendVertex(Vector2d v) { vertices.Add(v); }
        public IEnumerable<Vector2d> VerticesItr(bool bRepeatFirstAtEnd)
        {
            foreach (Vector2d v in vertices) yield return v;
            if (bRepeatFirstAtEnd && vertices.Count > 0) yield return vertices[0];
        }
        public double SignedArea
        {
            get
            {
                double s = 0; int n = vertices.Count;
                for (int i = 0; i < n; i++) { Vector2d a = vertices[i], b = vertices[(i + 1) % n]; s += a.x * b.y - b.x * a.y; }
                return 0.5 * s;
            }
        }
        public double Area { get { return Math.Abs(SignedArea); } }
        public bool IsClockwise { get { return SignedArea < 0; } }
        public void Reverse() { vertices.Reverse(); }
        // even-odd rule
        public bool Contains(Vector2d p)
        {
            bool inside = false; int n = vertices.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2d a = vertices[i], b = vertices[j];
                // Each crossing of the rightward ray from p toggles the result. The library's
                // Polygon2d.Contains counts a winding number instead. The two agree on simple
                // polygons but differ where a polygon overlaps itself: a region wound twice is
                // outside here and inside there.
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }
        public double DistanceSquared(Vector2d p)
        {
            double best = double.MaxValue; int n = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2d a = vertices[i], b = vertices[(i + 1) % n], d = b - a;
                double l = d.LengthSquared, t = l > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(d) / l)) : 0;
                best = Math.Min(best, (a + t * d).DistanceSquared(p));
            }
            return best;
        }

        public class ReadOnlyListWrapper : IReadOnlyList<Vector2d>
        {
            List<Vector2d> l;
            public ReadOnlyListWrapper(List<Vector2d> l) { this.l = l; }
            public Vector2d this[int i] { get { return l[i]; } }
            public int Count { get { return l.Count; } }
            public IEnumerator<Vector2d> GetEnumerator() { return l.GetEnumerator(); }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return l.GetEnumerator(); }
        }
    }

    // 2-D convex hull (monotone chain). Points closer than the epsilon to a hull edge line are treated as collinear and dropped.
    public class ConvexHull2
    {
        public int[] HullIndices { get; private set; }
        public int Dimension { get; private set; }
        public int NumSimplices { get { return HullIndices == null ? 0 : HullIndices.Length; } }
        public ConvexHull2(IList<Vector2d> vertices, double epsilon)
        {
            int n = vertices.Count;
            int[] idx = Enumerable.Range(0, n).ToArray();
            Array.Sort(idx, (i, j) => { int c = vertices[i].x.CompareTo(vertices[j].x); return c != 0 ? c : vertices[i].y.CompareTo(vertices[j].y); });
            // Two points get Dimension 1 here even when they coincide. Three or more coincident
            // points also end below with two hull indices and Dimension 1. The library's
            // ConvexHull2 reports Dimension 0 when all points lie within epsilon of one another.
            if (n < 3) { HullIndices = idx; Dimension = n <= 1 ? 0 : 1; return; }
            Func<int, int, int, double> cross = (o, a, b) => (vertices[a] - vertices[o]).Cross(vertices[b] - vertices[o]);
            Func<int, int, int, bool> keepTurn = (o, a, b) => cross(o, a, b) > epsilon * Math.Max((vertices[b] - vertices[o]).Length, 1e-300);
            List<int> hull = new List<int>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                for (int k = 0; k < n; k++)
                {
                    int i = pass == 0 ? idx[k] : idx[n - 1 - k];
                    while (hull.Count >= start + 2 && !keepTurn(hull[hull.Count - 2], hull[hull.Count - 1], i)) hull.RemoveAt(hull.Count - 1);
                    hull.Add(i);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            HullIndices = hull.ToArray();
            Dimension = hull.Count >= 3 ? 2 : 1;
        }
    }

    public static class MathUtil
    {
        public const double Deg2Rad = Math.PI / 180.0;
        public const double Rad2Deg = 180.0 / Math.PI;
        public const float Deg2Radf = (float)(Math.PI / 180.0);
        public const float Rad2Degf = (float)(180.0 / Math.PI);
        public const double TwoPI = 2 * Math.PI;
        public const double HalfPI = 0.5 * Math.PI;
        public const double Epsilon = 2.2204460492503131e-016;
        public const double ZeroTolerance = 1e-08;
        public const float ZeroTolerancef = 1e-06f;
        public const float Epsilonf = 1.192092896e-07f;
        public static double Clamp(double f, double low, double high) { return f < low ? low : (f > high ? high : f); }
        public static float Clamp(float f, float low, float high) { return f < low ? low : (f > high ? high : f); }
        public static int Clamp(int f, int low, int high) { return f < low ? low : (f > high ? high : f); }
        public static bool EpsilonEqual(double a, double b, double eps = Epsilon) { return Math.Abs(a - b) <= eps; }
        public static double Lerp(double a, double b, double t) { return (1 - t) * a + t * b; }
        public static double SignedClamp(double f, double fMax) { return Clamp(f, -fMax, fMax); }
        public static double Area(Vector3d v1, Vector3d v2, Vector3d v3) { return 0.5 * (v2 - v1).Cross(v3 - v1).Length; }
        public static Vector3d Normal(Vector3d v1, Vector3d v2, Vector3d v3) { return (v2 - v1).Cross(v3 - v1).Normalized; }
        public static Vector3d BarycentricCoords(Vector3d p, Vector3d v0, Vector3d v1, Vector3d v2)
        {
            Vector3d e0 = v1 - v0, e1 = v2 - v0, d = p - v0;
            double d00 = e0.Dot(e0), d01 = e0.Dot(e1), d11 = e1.Dot(e1), d20 = d.Dot(e0), d21 = d.Dot(e1);
            double den = d00 * d11 - d01 * d01;
            // A degenerate triangle, with a determinant under 1e-300, returns (1,0,0) and puts all
            // weight on v0. The library's BarycentricCoords divides by the determinant without
            // this check, so it gives infinite or NaN weights instead.
            if (Math.Abs(den) < 1e-300) return new Vector3d(1, 0, 0);
            double b1 = (d11 * d20 - d01 * d21) / den, b2 = (d00 * d21 - d01 * d20) / den;
            return new Vector3d(1 - b1 - b2, b1, b2);
        }
    }
}
