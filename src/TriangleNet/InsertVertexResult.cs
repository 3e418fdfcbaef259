/*
 * Internal outcomes of inserting a vertex: successful, encroaching, violating or duplicate.
 */
namespace TriangleNet
{
    enum InsertVertexResult
    {
        Successful,
        Encroaching,
        Violating,
        Duplicate
    }
}
