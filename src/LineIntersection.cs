/*
 * Tests whether two 2D segments intersect by solving their parametric equations with cross
 * products. It returns the hit flag and the parameter along the first segment.
 */
using UnityEngine;

public class LineIntersection
{
    public static (bool intersecting, float intersectionLengthFactor) AreLinesIntersecting(Vector2 l1_p1, Vector2 l1_p2, Vector2 l2_p1, Vector2 l2_p2, bool shouldIncludeEndPoints)
    {
        float epsilon = 0.00001f;

        bool isIntersecting = false;
        float intersectionLengthFactor = 0;
        // This is the cross product of the two direction vectors; it is zero for parallel,
        // collinear or zero-length segments, which then return (false, 0).
        float nonParalellCheckVal = (l2_p2.y - l2_p1.y) * (l1_p2.x - l1_p1.x) - (l2_p2.x - l2_p1.x) * (l1_p2.y - l1_p1.y);
        if (nonParalellCheckVal != 0)
        {
            // The factor t places the hit at l1_p1 + t·(l1_p2 − l1_p1), and u places it along the
            // second segment; for (0,0)–(2,0) against (1,−1)–(1,1) the denominator is 4 and t = u
            // = 0.5.
            intersectionLengthFactor = ((l2_p2.x - l2_p1.x) * (l1_p1.y - l2_p1.y) - (l2_p2.y - l2_p1.y) * (l1_p1.x - l2_p1.x)) / nonParalellCheckVal;
            float u = ((l1_p2.x - l1_p1.x) * (l1_p1.y - l2_p1.y) - (l1_p2.y - l1_p1.y) * (l1_p1.x - l2_p1.x)) / nonParalellCheckVal;

            if (shouldIncludeEndPoints)
            {
                // Epsilon widens the [0, 1] range, so touching endpoints and near misses within
                // 0.00001 count as intersecting.
                if (intersectionLengthFactor >= 0-epsilon && intersectionLengthFactor <= 1+ epsilon && u >= 0 - epsilon && u <= 1 + epsilon)
                {
                    isIntersecting = true;
                }
            }
            else
            {
                // Epsilon narrows the range, so hits at or within 0.00001 of either segment's
                // endpoints are rejected.
                if (intersectionLengthFactor > 0 + epsilon && intersectionLengthFactor < 1 - epsilon && u > 0 + epsilon && u < 1 - epsilon)
                {
                    isIntersecting = true;
                }
            }
        }

        // The factor is returned even when the segments do not intersect, as long as the lines are
        // not parallel.
        return (isIntersecting, intersectionLengthFactor);
    }
}
