// Stand-in for Triangle.NET's mesh types (Meshing.IMesh, Mesh, Topology.Triangle, TrianglePool).
using System.Collections.Generic;
using TriangleNet.Geometry;

namespace TriangleNet.Meshing
{
    public interface IMesh
    {
        ICollection<Vertex> Vertices { get; }
        ICollection<Topology.Triangle> Triangles { get; }
    }
}

namespace TriangleNet.Topology
{
    public class Triangle
    {
        internal readonly Vertex[] vertices = new Vertex[3];
        public Vertex GetVertex(int index) => vertices[index];
    }
}

namespace TriangleNet
{
    public class Mesh : Meshing.IMesh
    {
        internal Mesh(List<Vertex> vertices, List<Topology.Triangle> triangles) { Vertices = vertices; Triangles = triangles; }
        public ICollection<Vertex> Vertices { get; }
        public ICollection<Topology.Triangle> Triangles { get; }
    }

    // Hands out the triangle objects of a mesh.
    public class TrianglePool
    {
        /// <summary>
        /// Always allocates a fresh triangle; Triangle.NET's TrianglePool reuses freed triangles,
        /// and its Get takes no vertices.
        /// </summary>
        internal Topology.Triangle Get(Vertex a, Vertex b, Vertex c)
        {
            var t = new Topology.Triangle();
            t.vertices[0] = a; t.vertices[1] = b; t.vertices[2] = c;
            return t;
        }
    }
}
