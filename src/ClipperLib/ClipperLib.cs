using System;
using System.Runtime.CompilerServices;

#if USE_INT32
using cInt = System.Int32;
#else
using cInt = System.Int64;
#endif

namespace ClipperLib
{
    public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor };
    public enum PolyType { ptSubject, ptClip };
    public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative };
    public enum JoinType { jtSquare, jtRound, jtMiter };
    public enum EndType { etClosedPolygon, etClosedLine, etOpenButt, etOpenSquare, etOpenRound };

    internal enum EdgeSide { esLeft, esRight };
    internal enum Direction { dRightToLeft, dLeftToRight };

    internal class ClipperException : System.Exception {
        public ClipperException(string description): base(description){}
    }

} //end ClipperLib namespace
