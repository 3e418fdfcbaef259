// Stand-in for the geometry library's integer index tuples (library not available here).
using System;

namespace g3
{
    public struct Index2i : IEquatable<Index2i>
    {
        public int a, b;
        public Index2i(int a, int b) { this.a = a; this.b = b; }
        public static readonly Index2i Zero = new Index2i(0, 0);
        public int this[int i] { get { return i == 0 ? a : b; } set { if (i == 0) a = value; else b = value; } }
        public static bool operator ==(Index2i x, Index2i y) { return x.a == y.a && x.b == y.b; }
        public static bool operator !=(Index2i x, Index2i y) { return !(x == y); }
        public override bool Equals(object o) { return o is Index2i && this == (Index2i)o; }
        public bool Equals(Index2i o) { return this == o; }
        public override int GetHashCode() { return HashCode.Combine(a, b); }
        public override string ToString() { return string.Format("[{0},{1}]", a, b); }
    }

    public struct Index3i : IEquatable<Index3i>
    {
        public int a, b, c;
        public Index3i(int z) { a = b = c = z; }
        public Index3i(int a, int b, int c) { this.a = a; this.b = b; this.c = c; }
        public Index3i(int[] v) { a = v[0]; b = v[1]; c = v[2]; }
        public static readonly Index3i Zero = new Index3i(0, 0, 0);
        public static readonly Index3i One = new Index3i(1, 1, 1);
        public int[] array { get { return new int[] { a, b, c }; } }
        public int this[int i]
        {
            get { return i == 0 ? a : (i == 1 ? b : c); }
            set { if (i == 0) a = value; else if (i == 1) b = value; else c = value; }
        }
        public static bool operator ==(Index3i x, Index3i y) { return x.a == y.a && x.b == y.b && x.c == y.c; }
        public static bool operator !=(Index3i x, Index3i y) { return !(x == y); }
        public override bool Equals(object o) { return o is Index3i && this == (Index3i)o; }
        public bool Equals(Index3i o) { return this == o; }
        public override int GetHashCode() { return HashCode.Combine(a, b, c); }
        public override string ToString() { return string.Format("[{0},{1},{2}]", a, b, c); }
    }

    public struct Index4i : IEquatable<Index4i>
    {
        public int a, b, c, d;
        public Index4i(int a, int b, int c, int d) { this.a = a; this.b = b; this.c = c; this.d = d; }
        public int this[int i]
        {
            get { return i == 0 ? a : (i == 1 ? b : (i == 2 ? c : d)); }
            set { if (i == 0) a = value; else if (i == 1) b = value; else if (i == 2) c = value; else d = value; }
        }
        public static bool operator ==(Index4i x, Index4i y) { return x.a == y.a && x.b == y.b && x.c == y.c && x.d == y.d; }
        public static bool operator !=(Index4i x, Index4i y) { return !(x == y); }
        public override bool Equals(object o) { return o is Index4i && this == (Index4i)o; }
        public bool Equals(Index4i o) { return this == o; }
        public override int GetHashCode() { return HashCode.Combine(a, b, c, d); }
        public override string ToString() { return string.Format("[{0},{1},{2},{3}]", a, b, c, d); }
    }
}
