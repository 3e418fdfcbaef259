/*
 * Finds where a circle meets a triangle in 3D. The circle's plane and the triangle's plane are
 * intersected into a line, and the line is cut against a sphere with the circle's centre and
 * radius. Each hit is tested with barycentric coordinates, and the first hit inside the triangle
 * is returned, else null.
 */
using g3;

namespace Utils.Intersection
{
    public static class Intersection
    {
        public static Vector3d? triangleCircleIntersection(Plane3d cPlane, Vector3d cOrigin, float cRadius, Triangle3d t)
        {
            if (intersectPlanePlaneToNormalRay(cPlane, new Plane3d(t.Normal, t.V0), out Vector3d linearOrigin, out Vector3d linearDirection))
            {
                LinearIntersection linearIntersection = new();
                
                linearDirection.Normalize();
                IntersectionUtil.LineSphere(
                    ref linearOrigin,
                    ref linearDirection,
                    ref cOrigin,
                    cRadius,
                    ref linearIntersection
                    );
                if (!linearIntersection.intersects) return null;


                Vector3d p1 = linearOrigin + linearDirection * linearIntersection.parameter.a;
                Vector3d p2 = linearOrigin + linearDirection * linearIntersection.parameter.b;
                Vector3d bary1 = t.BarycentricCoords(p1);
                Vector3d bary2 = t.BarycentricCoords(p2);
                // A point is inside the triangle or on its edge when all three barycentric
                // coordinates are at least zero. If both hits qualify, p1 is returned.
                if (bary1.x >= 0 && bary1.y >= 0 && bary1.z >= 0) return p1;
                else if (bary2.x >= 0 && bary2.y >= 0 && bary2.z >= 0) return p2;
            }

            return null;
        }

        static private bool intersectPlanePlaneToNormalRay(Plane3d p1, Plane3d p2, out Vector3d rPoint, out Vector3d rNormal)
        {
            Vector3d cross = p1.Normal.Cross(p2.Normal);
            double crossSqLength = cross.LengthSquared;
            if (crossSqLength != 0)
            {
                // n1·P = d1 and n2·P = d2 both hold here. Example: planes z=0 and x=1 give cross
                // (0,1,0) and point (1,0,0), so the line runs along y through x=1. An exactly zero
                // cross product means parallel planes and no line.
                rPoint = (p2.Normal.Cross(cross) * p1.Constant + cross.Cross(p1.Normal) * p2.Constant) / crossSqLength;
                rNormal = cross;

                return true;
            }
            else
            {
                rPoint = new Vector3d();
                rNormal = new Vector3d();

                return false;
            }
        }
    }
}
