// Stand-in for MIConvexHull's TriangulationCell<TVertex, TCell>, the cell base that src/MIConvexHull/IConvexHull.cs names.
namespace MIConvexHull
{
    public abstract class TriangulationCell<TVertex, TCell>
        where TVertex : IVertex
        where TCell : TriangulationCell<TVertex, TCell>
    {
    }
}
