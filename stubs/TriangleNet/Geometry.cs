// Stand-in for Triangle.NET's TriangleNet.Geometry types (Point, Vertex, Contour, Polygon, ExtensionMethods).
using System.Collections.Generic;
using System.Linq;

namespace TriangleNet.Geometry
{
    public class Point
    {
        public int id;
        public double x;
        public double y;
        public Point(double x, double y) { this.x = x; this.y = y; }
    }

    public class Vertex : Point
    {
        public Vertex(double x, double y) : base(x, y) { }
    }

    public class Contour
    {
        public List<Vertex> Points { get; }

        public Contour(IEnumerable<Vertex> points)
        {
            Points = points.ToList();
            int n = Points.Count;
            if (n > 1 && Points[0].x == Points[n - 1].x && Points[0].y == Points[n - 1].y) Points.RemoveAt(n - 1);
        }
    }

    /// <summary>
    /// Only stores the contour and its hole flag; Triangle.NET's Polygon.Add also adds its points
    /// and segments, and for a hole an interior point.
    /// </summary>
    public class Polygon
    {
        internal readonly List<(Contour contour, bool hole)> Contours = new List<(Contour, bool)>();

        public void Add(Contour contour, bool hole = false) => Contours.Add((contour, hole));
    }

    public static class ExtensionMethods
    {
        public static Meshing.IMesh Triangulate(this Polygon polygon) => PolygonTriangulator.Triangulate(polygon, new Configuration());
    }
}
