/*
 * Picks a mesh point with a ray, using a g3 AABB tree that other code supplies through
 * assignMeshes. Each query finds the nearest hit triangle in mesh space, then intersects the Unity
 * ray with the plane through that triangle's centroid. The result is the hit point, triangle id,
 * nearest vertex and distance. The variants differ only in how the ray reaches mesh space: by
 * position and x scale, unchanged, or by subtracting a given offset. The three events at the end
 * are raised by ModelPreciseClickDetectorManager.
 */
using g3;
using Lean.Touch;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ModelPreciseClickDetector : MonoBehaviour
{
    public DMeshAABBTree3 assignedTreeMesh;
    public DMesh3 assignedMesh;

    public void assignMeshes(DMesh3 mesh, DMeshAABBTree3 treeMesh)
    {
        assignedMesh = mesh;
        assignedTreeMesh = treeMesh;
    }

    public RayHitInfo getPositionByRay(Ray _ray)
    {
        // A disabled component, or one without an assigned tree, reports a miss.
        if (assignedTreeMesh == null || !this.enabled)
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);

        // An invalid tree is rebuilt from the assigned mesh; the true argument builds it at once.
        if (!assignedTreeMesh.IsValid && assignedMesh != null)
        {
            assignedTreeMesh = new DMeshAABBTree3(assignedMesh, true);
        }

        // Only the ray origin is converted: the position is subtracted and the result divided by
        // the x scale. The direction is left as it is, so this assumes uniform scale and no
        // rotation. With position (10,0,0) and scale 2, origin (14,0,0) becomes (2,0,0).
        g3.Ray3f ray = new g3.Ray3f( ((_ray.origin - this.transform.position) / this.transform.localScale.x).ToVector3f(), _ray.direction.ToVector3f(), true);
        int tTestedIndex = assignedTreeMesh.FindNearestHitTriangle(ray);

        if (tTestedIndex == -1)
        {
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);
        }

        // The centroid is rescaled and shifted back to world space, so the plane passes through
        // the struck triangle.
        g3.Vector3d triCentroid = assignedMesh.GetTriCentroid(tTestedIndex) * this.transform.localScale.x + ((g3.Vector3d)this.transform.position);

        g3.Vector3d triNormal = assignedMesh.GetTriNormal(tTestedIndex);

        Plane plane = new Plane(triNormal.ToVector3(), triCentroid);

        float distance = 0f;

        // A ray parallel to or pointing away from the plane counts as a miss even though the tree
        // hit a triangle.
        if (plane.Raycast(_ray, out distance))
        {
            Vector3 newPos = _ray.GetPoint(distance);

            // The nearest vertex is looked up with the hit point moved back into mesh space.
            int nearestVId = assignedTreeMesh.FindNearestVertex((newPos - this.transform.position) / this.transform.localScale.x);

            return new RayHitInfo(true, newPos, tTestedIndex, nearestVId,distance);
        }
        else
        {
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);
        }
    }

    /// <summary>
    /// forced skips the enabled check and fMaxDist limits the tree search. The ray and centroid are
    /// used in mesh space as they are, so the returned position is in that space.
    /// </summary>
    public RayHitInfo getPositionByRayUntransformed(Ray _ray, bool forced = false, double fMaxDist = double.MaxValue)
    {
        if (assignedTreeMesh == null || (!this.enabled && !forced))
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);

        if (!assignedTreeMesh.IsValid && assignedMesh != null)
        {
            assignedTreeMesh = new DMeshAABBTree3(assignedMesh, true);
        }

        g3.Ray3f ray = new g3.Ray3f(_ray.origin.ToVector3f(), _ray.direction.ToVector3f(), true);

        int tTestedIndex = assignedTreeMesh.FindNearestHitTriangle(ray, fMaxDist);

        if (tTestedIndex == -1)
        {
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);
        }

        g3.Vector3d triCentroid = assignedMesh.GetTriCentroid(tTestedIndex); 

        g3.Vector3d triNormal = assignedMesh.GetTriNormal(tTestedIndex);

        Plane plane = new Plane(triNormal.ToVector3(), triCentroid);

        float distance = 0f;

        if (plane.Raycast(_ray, out distance))
        {
            Vector3 newPos = _ray.GetPoint(distance);

            int nearestVId = assignedTreeMesh.FindNearestVertex(newPos);

            return new RayHitInfo(true, newPos, tTestedIndex, nearestVId, distance);
        }
        else
        {
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);
        }
    }

    /// <summary>
    /// The offset is only subtracted, with no scaling. Unlike the methods above, this does not
    /// check enabled or rebuild an invalid tree.
    /// </summary>
    public RayHitInfo getPositionByRayBG(Ray _ray, g3.Vector3d pos)
    {
        if (assignedTreeMesh == null)
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);


        g3.Ray3f ray = new g3.Ray3f((_ray.origin.ToVector3d()-pos).ToVector3f(), _ray.direction.ToVector3f(), true);
        int tTestedIndex = assignedTreeMesh.FindNearestHitTriangle(ray);

        if (tTestedIndex == -1)
        {
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);
        }

        g3.Vector3d triCentroid = assignedMesh.GetTriCentroid(tTestedIndex) + ( pos );

        g3.Vector3d triNormal = assignedMesh.GetTriNormal(tTestedIndex);

        Plane plane = new Plane(triNormal.ToVector3(), triCentroid);

        float distance = 0f;

        if (plane.Raycast(_ray, out distance))
        {
            Vector3 newPos = _ray.GetPoint(distance);

            int nearestVId = assignedTreeMesh.FindNearestVertex((g3.Vector3d)newPos - pos);

            return new RayHitInfo(true, newPos, tTestedIndex, nearestVId, distance);
        }
        else
        {
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);
        }
    }

    public RayHitInfo getPositionByRayFast(Ray _ray, g3.Vector3d pos)
    {
        if (assignedTreeMesh == null)
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);


        g3.Ray3f ray = new g3.Ray3f((_ray.origin.ToVector3d() - pos).ToVector3f(), _ray.direction.ToVector3f(), true);
        // The search stops at the distance from the shifted origin to the mesh origin, so
        // triangles farther than that are ignored.
        int tTestedIndex = assignedTreeMesh.FindNearestHitTriangle(ray, ray.Origin.Distance(g3.Vector3f.Zero));

        if (tTestedIndex == -1)
        {
            return new RayHitInfo(false, g3.Vector3d.Zero, -1, -1, -1);
        }

        // The exact triangle intersection replaces the plane step. The g3 ray's direction is
        // normalized, so its parameter is a distance along the Unity ray. The vertex id and
        // distance are returned as 0.
        double fRayIntersectionDist = MeshQueries.TriangleIntersection(assignedMesh, tTestedIndex, ray).RayParameter;

        return new RayHitInfo(true, _ray.origin + _ray.direction* (float)fRayIntersectionDist, tTestedIndex, 0,0);
    }


    /// <summary>
    /// down fires on press, up on a short release, and tap on a short release during an
    /// uninterrupted single touch.
    /// </summary>
    public ClickDetailedEvent clickEventDown = new ClickDetailedEvent();
    public ClickDetailedEvent clickEventUp = new ClickDetailedEvent();
    public ClickDetailedEvent clickEventTap = new ClickDetailedEvent();

    public class ClickDetailedEvent : UnityEvent<RayHitInfo>
    {
    }
}

/// <summary>
/// A miss carries wasHit false, a zero position and -1 for both ids.
/// </summary>
public class RayHitInfo
{
    public bool wasHit;
    public g3.Vector3d pos; //The hit position
    public int tId;         //The triangle ID
    public int vId;         //The nearest vertex ID
    public float dist;      //The distance of the ray origin to the hit position

    public RayHitInfo(bool wasHit, g3.Vector3d pos, int tId, int vId, float dist)
    {
        this.wasHit = wasHit;
        this.pos = pos;
        this.tId = tId;
        this.vId = vId;
        this.dist = dist;
    }

    public override string ToString()
    {
        return "RayHitInfo - wasHit: " + wasHit.ToString() + "pos: "+ pos + "tId: " + tId.ToString() + "vId: " + vId.ToString() + "dist: " + dist.ToString();
    }
}
