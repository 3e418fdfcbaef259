/*
 * Draws three lines across a tooth surface along the directions of an axis gizmo object.
 * initialize must run first: it creates three child LineRenderers, hidden until setVisible(true).
 * Each LateUpdate casts rays both ways from the tooth's bound model origin along each gizmo
 * direction against the tooth's mesh tree, pushes the hits off the surface along the triangle
 * normals and draws a polyline hit, center, hit in world space. OnDestroy removes the line
 * objects.
 */
using System.Collections.Generic;
using UnityEngine;
using g3;

/// <summary>
/// Zobrazí osy gizma jako čáry přes povrch zubu, sleduje zub každý frame.
/// </summary>
public class ToothSurfaceAxisVisualizer : MonoBehaviour
{
    public ToothModel tooth;
    public GameObject axisVisualGO;
    /// <summary>
    /// LateUpdate does nothing until initialize sets this.
    /// </summary>
    private bool isInitialized = false;

    // Barvy os: X = modrá, Y = modrá, Z = červená.
    private static readonly Color axisBlue = new Color(0.2f, 0.2f, 0.85f, 1f);
    private static readonly Color axisRed = new Color(0.9f, 0.15f, 0.15f, 1f);

    static Material _overlayMat;

    static Material getOverlayMat(Color color)
    {
        // Creates a new material per call, so initialize makes one per line.
        Material mat = new Material(Shader.Find("Custom/AlwaysVisible"));
        mat.SetColor("_Color", color);
        return mat;
    }

    /// <summary>
    /// Read only in initialize; changing it later does not widen existing lines.
    /// </summary>
    public float lineWidth = 0.12f;
    /// <summary>
    /// Distance along the hit triangle's normal, in mesh local units before the transform's scale
    /// is applied.
    /// </summary>
    public float surfaceOffset = 0.15f;
    private LineRenderer[] axisLineRenderers = new LineRenderer[3]; // 0=x, 1=y, 2=z

    /// <summary>
    /// Inicializuje komponentu s daným zubem a gizmem.
    /// </summary>
    public void initialize(ToothModel toothModel, GameObject axisGO)
    {
        tooth = toothModel;
        axisVisualGO = axisGO;

        // Vytvoření 3 čar pro každou osu (modrá pro x/y, červená pro z)
        Color[] axisColors = { axisBlue, axisBlue, axisRed };

        for (int i = 0; i < 3; i++)
        {
            GameObject lineGO = new GameObject("SurfaceAxisLine_" + i);
            // The lines use world-space positions, so this parent transform does not move the
            // drawn points.
            lineGO.transform.SetParent(this.transform, false);

            LineRenderer lr = lineGO.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.startWidth = lineWidth;
            lr.endWidth = lineWidth;
            lr.material = getOverlayMat(axisColors[i]);
            lr.positionCount = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;

            axisLineRenderers[i] = lr;
        }

        isInitialized = true;
        // Lines start hidden; a caller must call setVisible(true) to show them.
        setVisible(false);
    }

    /// <summary>
    /// Aktualizuje povrchové body každý frame a vykresluje je v aktuální pozici zubu.
    /// </summary>
    void LateUpdate()
    {
        if (!isInitialized || tooth == null || axisVisualGO == null)
            return;

        // Both the mesh and its spatial tree are needed for the ray queries below.
        if (tooth.dMesh == null || tooth.dTreeMesh == null)
            return;

        // Aktuální pozice a rotace zubu
        Vector3 current3Dpos = tooth.boundModelGO.transform.position;
        // Position comes from the tooth's bound model, orientation from the gizmo object.
        Quaternion currentRotation = axisVisualGO.transform.rotation;

        Vector3[] axisDirs = new Vector3[]
        {
            currentRotation * Vector3.up,      // x osa → LOCAL Y
            currentRotation * Vector3.right,   // y osa → LOCAL X
            currentRotation * Vector3.forward  // z osa → LOCAL Z
        };

        // Local → svět přes boundModelGO.transform.localToWorldMatrix
        Transform localTransform = tooth.boundModelGO.transform;

        for (int i = 0; i < 3; i++)
        {
            Vector3 axisWorldDir = axisDirs[i];

            // world → mesh local
            Vector3 origin3f = localTransform.InverseTransformPoint(current3Dpos);
            // Rays are cast in the bound model's local space, where dMesh vertices live; the
            // origin transforms to that space's zero point.
            Vector3 rayDir3f = localTransform.InverseTransformDirection(axisWorldDir).normalized;

            Vector3d origin3d = new Vector3d(origin3f.x, origin3f.y, origin3f.z);
            Vector3d rayDir3d = new Vector3d(rayDir3f.x, rayDir3f.y, rayDir3f.z);
            rayDir3d.Normalize(2.220446049250313e-16);

            Ray3d rayPlus  = new Ray3d(origin3d, rayDir3d,  false);
            // A negative triangle index is treated as no hit.
            int hitTriDist = tooth.dTreeMesh.FindNearestHitTriangle(rayPlus, double.MaxValue);

            Ray3d rayMinus = new Ray3d(origin3d, -rayDir3d, false);
            int hitTri     = tooth.dTreeMesh.FindNearestHitTriangle(rayMinus, double.MaxValue);

            var intersections = new List<Vector3>();

            if (hitTri >= 0)
            {
                // Re-intersects the ray with the found triangle to get the exact ray parameter of
                // the hit.
                var intersector = MeshQueries.TriangleIntersection(tooth.dMesh, hitTri, rayMinus);
                if (intersector.Find())
                {
                    Vector3d pt = rayMinus.PointAt(intersector.RayParameter);
                    Vector3d surfaceNormal = tooth.dMesh.GetTriNormal(hitTri);
                    Vector3d offsetPoint = pt + surfaceNormal * surfaceOffset;
                    Vector3 localHitPoint = new Vector3((float)offsetPoint.x, (float)offsetPoint.y, (float)offsetPoint.z);
                    Vector3 worldHitPoint = localTransform.TransformPoint(localHitPoint);
                    intersections.Add(worldHitPoint);
                }
            }

            // Order minus-hit, center, plus-hit makes the polyline run through the tooth origin;
            // with only a plus hit the line has two points, center and plus hit.
            intersections.Add(current3Dpos);

            if (hitTriDist >= 0)
            {
                var intersector = MeshQueries.TriangleIntersection(tooth.dMesh, hitTriDist, rayPlus);
                if (intersector.Find())
                {
                    Vector3d pt = rayPlus.PointAt(intersector.RayParameter);
                    Vector3d surfaceNormal = tooth.dMesh.GetTriNormal(hitTriDist);
                    Vector3d offsetPoint = pt + surfaceNormal * surfaceOffset;
                    Vector3 localHitPoint = new Vector3((float)offsetPoint.x, (float)offsetPoint.y, (float)offsetPoint.z);
                    Vector3 worldHitPoint = localTransform.TransformPoint(localHitPoint);
                    intersections.Add(worldHitPoint);
                }
            }

            // Render
            if (intersections.Count >= 2)
            {
                axisLineRenderers[i].positionCount = intersections.Count;
                axisLineRenderers[i].SetPositions(intersections.ToArray());
            }
            else
            {
                axisLineRenderers[i].positionCount = 0;
            }
        }
    }

    /// <summary>
    /// Nastaví viditelnost všech čar.
    /// </summary>
    public void setVisible(bool visible)
    {
        // Entries stay null before initialize, so calling this early is a no-op.
        foreach (var lr in axisLineRenderers)
        {
            if (lr != null)
                lr.gameObject.SetActive(visible);
        }
    }

    void OnDestroy()
    {
        // Cleanup
        foreach (var lr in axisLineRenderers)
        {
            if (lr != null && lr.gameObject != null)
                Destroy(lr.gameObject);
        }
    }
}
