/*
 * Internal numeric constants: a plane distance tolerance, a starting dot-product delta for the
 * simplex, and a connector table size.
 */
namespace MIConvexHull
{
	static class Constants
	{
		internal const double DefaultPlaneDistanceTolerance = 1E-10;
		internal const double StartingDeltaDotProductInSimplex = 0.5;
		internal const int ConnectorTableSize = 2017;
	}
}
