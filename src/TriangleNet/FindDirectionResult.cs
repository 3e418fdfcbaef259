/*
 * An internal three-way result: within, or collinear on the left or on the right.
 */
namespace TriangleNet
{
    enum FindDirectionResult
    {
        Within,
        Leftcollinear,
        Rightcollinear
    }
}
