// Stand-in for Triangle.NET's TriangleNet.RobustPredicates: orientation and in-circle tests, exact when the
// floating-point result is too close to zero to trust.
using System;
using System.Numerics;
using TriangleNet.Geometry;

namespace TriangleNet
{
    public class RobustPredicates : IPredicates
    {
        public static IPredicates Default { get; } = new RobustPredicates();

        public double CounterClockwise(Point a, Point b, Point c)
        {
            double l = (a.x - c.x) * (b.y - c.y), r = (a.y - c.y) * (b.x - c.x), det = l - r;
            if (Math.Abs(det) > 1e-14 * (Math.Abs(l) + Math.Abs(r))) return det;
            int e = MinExponent(a.x, a.y, b.x, b.y, c.x, c.y);
            BigInteger ax = Exact(a.x, e), ay = Exact(a.y, e), bx = Exact(b.x, e), by = Exact(b.y, e), cx = Exact(c.x, e), cy = Exact(c.y, e);
            return ((ax - cx) * (by - cy) - (ay - cy) * (bx - cx)).Sign * Math.Max(Math.Abs(det), double.Epsilon);
        }

        // Negative when p lies inside the circle through a, b and c, positive outside, zero on it, whatever the
        // order of a, b and c.
        public double InCircle(Point a, Point b, Point c, Point p) => -Math.Sign(CounterClockwise(a, b, c)) * LiftDeterminant(a, b, c, p);

        // Positive when p is inside the circle through the counter-clockwise a, b, c.
        static double LiftDeterminant(Point a, Point b, Point c, Point p)
        {
            double adx = a.x - p.x, ady = a.y - p.y, bdx = b.x - p.x, bdy = b.y - p.y, cdx = c.x - p.x, cdy = c.y - p.y;
            double alift = adx * adx + ady * ady, blift = bdx * bdx + bdy * bdy, clift = cdx * cdx + cdy * cdy;
            double t1 = alift * (bdx * cdy - cdx * bdy), t2 = blift * (cdx * ady - adx * cdy), t3 = clift * (adx * bdy - bdx * ady);
            double det = t1 + t2 + t3;
            double perm = Math.Abs(alift) * (Math.Abs(bdx * cdy) + Math.Abs(cdx * bdy)) + Math.Abs(blift) * (Math.Abs(cdx * ady) + Math.Abs(adx * cdy))
                        + Math.Abs(clift) * (Math.Abs(adx * bdy) + Math.Abs(bdx * ady));
            if (Math.Abs(det) > 1e-12 * perm) return det;
            int e = MinExponent(a.x, a.y, b.x, b.y, c.x, c.y, p.x, p.y);
            BigInteger px = Exact(p.x, e), py = Exact(p.y, e);
            BigInteger ex = Exact(a.x, e) - px, ey = Exact(a.y, e) - py, fx = Exact(b.x, e) - px, fy = Exact(b.y, e) - py, gx = Exact(c.x, e) - px, gy = Exact(c.y, e) - py;
            BigInteger exact = (ex * ex + ey * ey) * (fx * gy - gx * fy) + (fx * fx + fy * fy) * (gx * ey - ex * gy) + (gx * gx + gy * gy) * (ex * fy - fx * ey);
            return exact.Sign * Math.Max(Math.Abs(det), double.Epsilon);
        }

        public Point FindCircumcenter(Point org, Point dest, Point apex, ref double xi, ref double eta)
            => FindCircumcenter(org, dest, apex, ref xi, ref eta, 0.0);

        // The centre of the circle through the three points, and its coordinates along org->dest (xi) and
        // org->apex (eta). With offconstant > 0 an off-centre on the bisector of the shortest edge is taken
        // when it lies closer to that edge than the circumcentre.
        public Point FindCircumcenter(Point org, Point dest, Point apex, ref double xi, ref double eta, double offconstant)
        {
            double xdo = dest.x - org.x, ydo = dest.y - org.y, xao = apex.x - org.x, yao = apex.y - org.y;
            double dodist = xdo * xdo + ydo * ydo, aodist = xao * xao + yao * yao;
            double dadist = (dest.x - apex.x) * (dest.x - apex.x) + (dest.y - apex.y) * (dest.y - apex.y);
            double denominator = 0.5 / CounterClockwise(dest, apex, org);
            double dx = (yao * dodist - ydo * aodist) * denominator;
            double dy = (xdo * aodist - xao * dodist) * denominator;
            if (offconstant > 0.0)
            {
                double ox, oy;
                if (dodist < aodist && dodist < dadist) { ox = 0.5 * xdo - offconstant * ydo; oy = 0.5 * ydo + offconstant * xdo; }
                else if (aodist < dadist) { ox = 0.5 * xao + offconstant * yao; oy = 0.5 * yao - offconstant * xao; }
                else { ox = 0.5 * (xao + xdo) - offconstant * (yao - ydo); oy = 0.5 * (yao + ydo) + offconstant * (xao - xdo); }
                if (ox * ox + oy * oy < dx * dx + dy * dy) { dx = ox; dy = oy; }
            }
            xi = (yao * dx - xao * dy) * (2.0 * denominator);
            eta = (xdo * dy - ydo * dx) * (2.0 * denominator);
            return new Point(org.x + dx, org.y + dy);
        }

        // Every finite double is an integer multiple of 2^e for e at most its own exponent; scaling all inputs
        // to the smallest exponent makes the determinant an exact integer computation.
        static int MinExponent(params double[] v)
        {
            int e = int.MaxValue;
            foreach (double d in v) if (d != 0) e = Math.Min(e, Math.ILogB(d) - 52);
            return e == int.MaxValue ? 0 : e;
        }

        static BigInteger Exact(double d, int e)
        {
            if (d == 0) return BigInteger.Zero;
            int k = Math.ILogB(d) - 52;
            var m = new BigInteger(Math.ScaleB(d, -k));
            return m << (k - e);
        }
    }
}
