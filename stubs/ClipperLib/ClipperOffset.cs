// Stand-in for the ClipperLib (Clipper 6) offset API; the offsetting itself is done by the Clipper2 package.
using System.Collections.Generic;
using C2 = Clipper2Lib;

namespace ClipperLib
{
    public struct IntPoint
    {
        public long X;
        public long Y;
        public IntPoint(long x, long y) { X = x; Y = y; }
        /// <summary>
        /// This stub rounds to the nearest integer, whereas ClipperLib's IntPoint(double, double)
        /// casts and so truncates toward zero: 2.7 gives 3 here and 2 there.
        /// </summary>
        public IntPoint(double x, double y) { X = (long)System.Math.Round(x); Y = (long)System.Math.Round(y); }
    }

    public class ClipperOffset
    {
        readonly C2.ClipperOffset offset;

        public ClipperOffset(double miterLimit = 2.0, double arcTolerance = 0.25)
        {
            offset = new C2.ClipperOffset(miterLimit, arcTolerance, false, false);
        }

        public void AddPath(List<IntPoint> path, JoinType joinType, EndType endType)
        {
            var p = new C2.Path64(path.Count);
            foreach (var pt in path) p.Add(new C2.Point64(pt.X, pt.Y));
            offset.AddPath(p, ToClipper2(joinType), ToClipper2(endType));
        }

        public void Execute(ref List<List<IntPoint>> solution, double delta)
        {
            var result = new C2.Paths64();
            offset.Execute(delta, result);
            solution = new List<List<IntPoint>>(result.Count);
            foreach (var path in result)
            {
                var outPath = new List<IntPoint>(path.Count);
                foreach (var pt in path) outPath.Add(new IntPoint(pt.X, pt.Y));
                solution.Add(outPath);
            }
        }

        static C2.JoinType ToClipper2(JoinType j)
        {
            switch (j)
            {
                case JoinType.jtSquare: return C2.JoinType.Square;
                case JoinType.jtRound: return C2.JoinType.Round;
                default: return C2.JoinType.Miter;
            }
        }

        static C2.EndType ToClipper2(EndType e)
        {
            switch (e)
            {
                case EndType.etClosedLine: return C2.EndType.Joined;
                case EndType.etOpenButt: return C2.EndType.Butt;
                case EndType.etOpenSquare: return C2.EndType.Square;
                case EndType.etOpenRound: return C2.EndType.Round;
                default: return C2.EndType.Polygon;
            }
        }
    }
}
