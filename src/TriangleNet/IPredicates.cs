namespace TriangleNet
{
    using TriangleNet.Geometry;

    /// <summary>
    /// Abstract interface for triangle in-circle and orientation predicates.
    /// </summary>
    public interface IPredicates
    {
        /// <summary>
        /// Check if a triangle is oriented counter clockwise.
        /// </summary>
        /// <param name="a">The first vertex of the triangle.</param>
        /// <param name="b">The second vertex of the triangle.</param>
        /// <param name="c">The third vertex of the triangle.</param>
        /// <returns>A positive value if the points are in counter clockwise order,
        /// a negative value for clockwise order, and zero if the points are collinear.</returns>
        double CounterClockwise(Point a, Point b, Point c);

        /// <summary>
        /// Check if a point is properly contained inside the circle defined by a,
        /// b, and c.
        /// </summary>
        /// <param name="a">The first vertex of the triangle.</param>
        /// <param name="b">The second vertex of the triangle.</param>
        /// <param name="c">The third vertex of the triangle.</param>
        /// <param name="p">The point to test.</param>
        /// <remarks>
        /// Return a negative value if the point p lies inside the circle
        /// passing through a, b, and c; a positive value if it lies outside the
        /// circle; and zero if the four points are cocircular.
        /// </remarks>
        double InCircle(Point a, Point b, Point c, Point p);
        
        /// <summary>
        /// Find the circumcenter of a triangle.
        /// </summary>
        /// <param name="org">The triangle origin.</param>
        /// <param name="dest">The triangle destination.</param>
        /// <param name="apex">The triangle apex.</param>
        /// <remarks>
        /// The result is returned both in terms of x-y coordinates and xi-eta
        /// coordinates.  The xi-eta coordinate system is defined in terms of the
        /// triangle.  The xi axis starts at the triangle's org vertex and goes
        /// toward its dest vertex.  Along this axis, xi ranges from 0 to 1.  The
        /// eta axis starts at the triangle's org vertex and goes toward its apex
        /// vertex.  Along this axis, eta ranges from 0 to 1.  The coordinate
        /// system ranges between (0,0) at the org vertex and (1,1) at a notional 
        /// apex vertex, (1,0) at the dest vertex.  The returned xi and eta may
        /// be used to determine both the circumcenter and the diameter of the
        /// triangle.
        /// </remarks>
        Point FindCircumcenter(Point org, Point dest, Point apex,
            ref double xi, ref double eta);

        /// <summary>
        /// Find the circumcenter of a triangle.
        /// </summary>
        /// <param name="org">The triangle origin.</param>
        /// <param name="dest">The triangle destination.</param>
        /// <param name="apex">The triangle apex.</param>
        /// <remarks>
        /// The result is returned both in terms of x-y coordinates and xi-eta
        /// coordinates.  The xi-eta coordinate system is defined in terms of the
        /// triangle.  The xi axis starts at the triangle's org vertex and goes
        /// toward its dest vertex.  Along this axis, xi ranges from 0 to 1.  The
        /// eta axis starts at the triangle's org vertex and goes toward its apex
        /// vertex.  Along this axis, eta ranges from 0 to 1.  The coordinate
        /// system ranges between (0,0) at the org vertex and (1,1) at a notional 
        /// apex vertex, (1,0) at the dest vertex.  The returned xi and eta may
        /// be used to determine both the circumcenter and the diameter of the
        /// triangle.
        /// 
        /// The third parameter allows to specify the admissable offcenter distance.
        /// </remarks>
        Point FindCircumcenter(Point org, Point dest, Point apex,
            ref double xi, ref double eta, double offconstant);
    }
}
