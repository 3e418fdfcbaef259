/*
 * Outcomes of hull creation: Success, or one of six failure reasons.
 */
namespace MIConvexHull
{
    public enum ConvexHullCreationResultOutcome { Success, DimensionSmallerTwo, DimensionTwoWrongMethod, NotEnoughVerticesForDimension, NonUniformDimension, DegenerateData, UnknownError };
}
