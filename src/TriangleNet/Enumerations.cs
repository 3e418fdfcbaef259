namespace TriangleNet
{
    /// <summary>
    /// Identifies a vertex as an input, Steiner, or segment vertex.
    /// </summary>
    public enum VertexType
    {
        /// <summary>
        /// Values are fixed explicitly from 0 to 4, so they do not change if members are reordered
        /// and can be stored or compared as integers.
        /// </summary>
        InputVertex = 0,
        SegmentVertex = 1,
        /// <summary>
        /// FreeVertex is a separate kind from both InputVertex and SegmentVertex.
        /// </summary>
        FreeVertex = 2,
        /// <summary>
        /// DeadVertex and UndeadVertex go beyond the three kinds named in the summary; their values
        /// are 3 and 4.
        /// </summary>
        DeadVertex = 3,
        UndeadVertex = 4
    }

    /// <summary>
    /// Triangulation node order.
    /// </summary>
    public enum NodeNumbering
    {
        /// <summary>
        /// No node order defined.
        /// </summary>
        None,
        /// <summary>
        /// Linear order of nodes.
        /// </summary>
        Linear,
        /// <summary>
        /// Order nodes with Cuthill McKee.
        /// </summary>
        CuthillMcKee
    }

    /// <summary>
    /// Locate point result.
    /// </summary>
    /// <remarks>
    /// The returned value indicates:
    ///  Outside:       The point lies outside the mesh.
    ///  InTriangle:    If the point lies in the strict interior of a triangle.
    ///  OnEdge:        If the point lies on a mesh edge.
    ///  OnVertex:      If the point lies exactly on a mesh vertex.
    /// </remarks>
    public enum LocateResult
    {
        /// <summary>
        /// The point lies inside a triangle.
        /// </summary>
        InTriangle,
        /// <summary>
        /// The point lies on an edge.
        /// </summary>
        OnEdge,
        /// <summary>
        /// The point lies exactly on a vertex.
        /// </summary>
        OnVertex,
        /// <summary>
        /// The point lies outside the mesh.
        /// </summary>
        Outside
    }

    /// <summary>
    /// Info message type.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Info message.
        /// </summary>
        Info,
        /// <summary>
        /// Potentional error or debug message.
        /// </summary>
        Warning,
        /// <summary>
        /// Error message.
        /// </summary>
        Error
    }
}
