using System.Collections.Generic;

namespace MIConvexHull
{
	/// <summary>
	/// Represents a triangle.
	/// </summary>
	/// <typeparam name="TVertex">The type of the vertex.</typeparam>
	/// <typeparam name="TCell">The type of the t cell.</typeparam>
	public interface ITriangulation<TVertex, TCell> where TVertex : IVertex
												   where TCell : TriangulationCell<TVertex, TCell>, new()
	{
		IEnumerable<TCell> Cells { get; }
	}

	/// <summary>
	/// Represents a vertex.
	/// </summary>
	public interface IVertex
	{
		/// <summary>
		/// Coordinates as an array whose length gives the vertex dimension.
		/// </summary>
		double[] Position { get; }
	}

    /// <summary>
	/// Represents a vertex.
	/// </summary>
	public interface IVertex2D
    {
        /// <summary>
        /// A two-dimensional counterpart of IVertex, exposing X and Y directly instead of an array.
        /// </summary>
        double X { get; }

        double Y { get; }
    }
}
