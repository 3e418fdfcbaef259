// Stand-in for the geometry library's point/ray/triangle queries (library not available here).
using System;
using System.Collections.Generic;

namespace g3
{
    public class DistPoint3Triangle3
    {
        public Vector3d Point;
        public Triangle3d Triangle;
        public double DistanceSquared = double.MaxValue;
        public Vector3d TriangleClosest;
        public Vector3d TriangleBaryCoords;
        public DistPoint3Triangle3(Vector3d point, Triangle3d tri) { Point = point; Triangle = tri; }

        public DistPoint3Triangle3 Compute()
        {
            Vector3d bary;
            TriangleClosest = ClosestOnTriangle(Point, Triangle.V0, Triangle.V1, Triangle.V2, out bary);
            TriangleBaryCoords = bary;
            DistanceSquared = Point.DistanceSquared(TriangleClosest);
            return this;
        }

        // Closest point by Voronoi regions of the triangle's vertices, edges and face.
        public static Vector3d ClosestOnTriangle(Vector3d p, Vector3d a, Vector3d b, Vector3d c, out Vector3d bary)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0) { bary = new Vector3d(1, 0, 0); return a; }
            Vector3d bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) { bary = new Vector3d(0, 1, 0); return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                double t = d1 / (d1 - d3);
                bary = new Vector3d(1 - t, t, 0); return a + t * ab;
            }
            Vector3d cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) { bary = new Vector3d(0, 0, 1); return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                double t = d2 / (d2 - d6);
                bary = new Vector3d(1 - t, 0, t); return a + t * ac;
            }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                double t = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                bary = new Vector3d(0, 1 - t, t); return b + t * (c - b);
            }
            double den = va + vb + vc;
            if (Math.Abs(den) < 1e-300) { bary = new Vector3d(1, 0, 0); return a; }
            double v = vb / den, w = vc / den;
            bary = new Vector3d(1 - v - w, v, w);
            return a + ab * v + ac * w;
        }
    }

    public class IntrRay3Triangle3
    {
        public Ray3d Ray;
        public Triangle3d Triangle;
        /// <summary>
        /// This stub records whether there was a hit only in Found; the library's class reports the
        /// outcome through its Result, Type and Quantity fields.
        /// </summary>
        public bool Found;
        public double RayParameter = double.MaxValue;
        public Vector3d TriangleBaryCoords;
        public IntrRay3Triangle3(Ray3d r, Triangle3d t) { Ray = r; Triangle = t; }

        public bool Find()
        {
            double t; Vector3d bary;
            Found = RayTriangle(Ray.Origin, Ray.Direction, Triangle.V0, Triangle.V1, Triangle.V2, out t, out bary);
            if (Found) { RayParameter = t; TriangleBaryCoords = bary; }
            return Found;
        }

        // Two-sided ray/triangle test (Moller-Trumbore style); hits with t >= 0 only.
        public static bool RayTriangle(Vector3d o, Vector3d d, Vector3d a, Vector3d b, Vector3d c, out double t, out Vector3d bary)
        {
            t = double.MaxValue; bary = Vector3d.Zero;
            Vector3d e1 = b - a, e2 = c - a;
            Vector3d p = d.Cross(e2);
            double det = e1.Dot(p);
            double scale = e1.Length * e2.Length * d.Length;
            if (Math.Abs(det) <= 1e-14 * Math.Max(scale, 1e-300)) return false;
            double inv = 1.0 / det;
            Vector3d s = o - a;
            double u = s.Dot(p) * inv;
            if (u < -1e-10 || u > 1 + 1e-10) return false;
            Vector3d q = s.Cross(e1);
            double v = d.Dot(q) * inv;
            if (v < -1e-10 || u + v > 1 + 1e-10) return false;
            double tt = e2.Dot(q) * inv;
            if (tt < 0) return false;
            t = tt; bary = new Vector3d(1 - u - v, u, v);
            return true;
        }
    }

    public struct LinearIntersection
    {
        public bool intersects;
        public int numIntersections;
        public Interval1d parameter;
    }

    public struct Interval1d
    {
        public double a, b;
        public Interval1d(double a, double b) { this.a = a; this.b = b; }
    }

    public static class IntersectionUtil
    {
        // Line p + t*d against a sphere; the parameters are sorted, d need not be unit length.
        public static bool LineSphere(ref Vector3d lineOrigin, ref Vector3d lineDirection, ref Vector3d sphereCenter, double sphereRadius, ref LinearIntersection result)
        {
            Vector3d m = lineOrigin - sphereCenter;
            double a = lineDirection.LengthSquared, b = m.Dot(lineDirection), c = m.LengthSquared - sphereRadius * sphereRadius;
            double disc = b * b - a * c;
            result.intersects = false; result.numIntersections = 0;
            if (a < 1e-300 || disc < 0) return false;
            double sq = Math.Sqrt(disc);
            result.intersects = true;
            result.numIntersections = disc > 0 ? 2 : 1;
            result.parameter = new Interval1d((-b - sq) / a, (-b + sq) / a);
            return true;
        }
    }

    public static class MeshQueries
    {
        public static DistPoint3Triangle3 TriangleDistance(DMesh3 mesh, int tid, Vector3d point)
        {
            if (!mesh.IsTriangle(tid)) return null;
            Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero;
            mesh.GetTriVertices(tid, ref a, ref b, ref c);
            return new DistPoint3Triangle3(point, new Triangle3d(a, b, c)).Compute();
        }

        public static IntrRay3Triangle3 TriangleIntersection(DMesh3 mesh, int tid, Ray3d ray)
        {
            if (!mesh.IsTriangle(tid)) return null;
            Vector3d a = Vector3d.Zero, b = Vector3d.Zero, c = Vector3d.Zero;
            mesh.GetTriVertices(tid, ref a, ref b, ref c);
            var q = new IntrRay3Triangle3(ray, new Triangle3d(a, b, c));
            q.Find();
            return q;
        }
    }
}
