/*
 * Builds four clickable spheres under a tooth's bound model, one per pivot mode, and stores a
 * tooth-local pivot for each mode. Each pivot is derived from the mesh bounds, the long axis and,
 * for the mesial and distal modes, the neighbouring teeth. A click reaches OnPivotClicked through
 * GizmoPivotSphereClick, which recolours the spheres and moves both the rotate helper's pivot and
 * the gizmo to the chosen point. Each frame, Update shows the two side spheres only while the
 * camera looks roughly along the long axis. Init must run first, because Update does nothing until
 * the tooth and camera are set. The occlusal or center choice lives in a static field shared by
 * every instance and is reapplied on the next Init.
 */
using UnityEngine;

public class GizmoPivotSelector : MonoBehaviour
{
    public enum PivotMode
    {
        OCCLUSAL = 0,
        CENTER = 1,
        MESIAL = 2,
        DISTAL = 3,
    }

    /// <summary>
    /// Static, so the choice outlives this component and Init applies it to the next tooth.
    /// </summary>
    public static PivotMode persistedMainMode = PivotMode.CENTER;

    private const int SPHERE_COUNT = 4;
    private GameObject[] spheres = new GameObject[SPHERE_COUNT];
    private Vector3[] spherePositions = new Vector3[SPHERE_COUNT];
    /// <summary>
    /// Index equals (int)PivotMode, and the values are in the same mesh-bounds space as
    /// spherePositions.
    /// </summary>
    private Vector3[] pivotPositions = new Vector3[SPHERE_COUNT]; // tooth-local pivot per mode
    private Material selectedMat;
    private Material unselectedMat;
    private ToothRotateHelper targetRotateHelper;
    private ToothModel targetTooth;
    private GameObject gizmoGO;
    private const float SPHERE_RADIUS = 0.825f;
    /// <summary>
    /// Largest angle, in degrees, between the view direction and the long axis at which the side
    /// spheres still show.
    /// </summary>
    private const float ROTATION_BALL_VIEW_ANGLE = 40f;
    private Transform cameraTransform;
    private Vector3 boundsCenterLocal;

    public void Init(ToothModel tooth, ToothRotateHelper trh, GameObject gizmo,
        ToothModel neighborA, ToothModel neighborB)
    {
        targetTooth = tooth;
        targetRotateHelper = trh;
        gizmoGO = gizmo;
        
        // Without a camera tagged MainCamera, cameraTransform stays null, and Update never shows
        // the side spheres.
        GameObject camGO = GameObject.FindGameObjectWithTag("MainCamera");
        if (camGO != null)
            cameraTransform = camGO.transform;

        var shader = Shader.Find("Custom/AlwaysVisibleWithShading") ?? Shader.Find("Sprites/Default");
        selectedMat = new Material(shader);
        selectedMat.color = new Color(0.2f, 0.85f, 1f, 1f);
        selectedMat.SetFloat("_Glossiness", 0.8f);
        selectedMat.SetFloat("_Metallic", 0.2f);
        unselectedMat = new Material(shader);
        unselectedMat.color = new Color(0.45f, 0.45f, 0.55f, 0.9f);
        unselectedMat.SetFloat("_Glossiness", 0.5f);
        unselectedMat.SetFloat("_Metallic", 0.1f);

        // Bounds come from the shared mesh, so they are in mesh-local space and ignore the
        // object's scale and rotation.
        Bounds b = tooth.boundModelGO.GetComponent<MeshFilter>().sharedMesh.bounds;
        Vector3 center = b.center;
        Vector3 ext = b.extents;
        // Clearance, in mesh units, between the bounds face and a ball centre.
        float gap = 0.495f;
        boundsCenterLocal = center;

        // Pick the local axis the tooth's longAxis is most aligned with, and the sign
        // of longAxis along it; the cross axis carries the side balls.
        Vector3 ctr = tooth.longAxis.normalized;
        // Absolute dot products measure alignment with each axis. For example, longAxis (0.1,
        // -0.9, 0.2) gives ya 0.9, so Y is chosen, upDir is down and the extents come from y and
        // x. Ties favour Y, then X.
        float xa = Mathf.Abs(Vector3.Dot(ctr, Vector3.right));
        float ya = Mathf.Abs(Vector3.Dot(ctr, Vector3.up));
        float za = Mathf.Abs(Vector3.Dot(ctr, Vector3.forward));

        Vector3 upDir, sidesDir;          // along-axis, and the cross axis
        float extUp, extCross;
        if (ya >= xa && ya >= za) {        // main axis is Y
            upDir = Vector3.Dot(ctr, Vector3.up) > 0 ? Vector3.up : Vector3.down;
            sidesDir = Vector3.right;
            extUp = ext.y; extCross = ext.x;
        } else if (xa >= ya && xa >= za) { // main axis is X
            upDir = Vector3.Dot(ctr, Vector3.right) > 0 ? Vector3.right : Vector3.left;
            sidesDir = Vector3.forward;
            extUp = ext.x; extCross = ext.z;
        } else {                           // main axis is Z
            upDir = Vector3.Dot(ctr, Vector3.forward) > 0 ? Vector3.forward : Vector3.back;
            sidesDir = Vector3.right;
            extUp = ext.z; extCross = ext.x;
        }

        // Ball centers and matching pivot positions; mode index = array index.
        spherePositions[0] = center + upDir   * (extUp   + gap);
        // The occlusal ball sits one gap beyond the bounds face, but its pivot is on the face
        // itself.
        pivotPositions [0] = center + upDir   *  extUp;      // occlusal edge of the model
        spherePositions[1] = center;
        pivotPositions [1] = center;                      // centroid (CENTER)

        // Side balls are offset by the cross-axis half-size plus the gap.
        float sideOffset = extCross + gap;
        // MESIAL/DISTAL: toward the neighbour when it has a mesh, else along the cross axis.
        if (neighborA != null && HasMesh(neighborA)) {
            // With a neighbour, ball and pivot share one point, the midpoint toward the neighbour
            // clamped to sideOffset. Without one, the ball sits outside the bounds and the pivot
            // on the face.
            Vector3 local = ContactLocal(neighborA, sideOffset);
            spherePositions[2] = local;
            pivotPositions [2] = local;
        } else {
            spherePositions[2] = center + sidesDir * sideOffset;
            pivotPositions [2] = center + sidesDir * extCross;
        }
        if (neighborB != null && HasMesh(neighborB)) {
            Vector3 local = ContactLocal(neighborB, sideOffset);
            spherePositions[3] = local;
            pivotPositions [3] = local;
        } else {
            spherePositions[3] = center - sidesDir * sideOffset;
            pivotPositions [3] = center - sidesDir * extCross;
        }

        string[] names = { "PivotSphere_Occlusal", "PivotSphere_Center", "PivotSphere_Mesial", "PivotSphere_Distal" };
        for (int i = 0; i < SPHERE_COUNT; i++)
        {
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = names[i];
            sphere.transform.SetParent(tooth.boundModelGO.transform, false);
            sphere.transform.localPosition = spherePositions[i];
            sphere.transform.localScale = Vector3.one * SPHERE_RADIUS;
            // Copying the tooth's layer keeps the spheres under the same camera culling masks as
            // the tooth.
            sphere.layer = tooth.boundModelGO.layer;

            // OnMouseDown only fires on objects with a collider, and CreatePrimitive supplies a
            // SphereCollider.
            GizmoPivotSphereClick click = sphere.AddComponent<GizmoPivotSphereClick>();
            click.pivotMode = (PivotMode)i;
            click.selector = this;

            spheres[i] = sphere;
        }
        // Rotation balls start hidden; Update() shows them when the view allows.
        spheres[(int)PivotMode.MESIAL].SetActive(false);
        spheres[(int)PivotMode.DISTAL].SetActive(false);

        // Only OCCLUSAL or CENTER can be persisted, so a new tooth never starts on a side pivot.
        ApplyPivotMode(persistedMainMode);
    }

    private void Update()
    {
        if (cameraTransform == null || targetTooth == null) return;

        // Both rotation balls show/hide together.
        bool arcClear = ShouldShowRotationSpheres();
        ToggleRotationSphere(PivotMode.MESIAL, arcClear);
        ToggleRotationSphere(PivotMode.DISTAL, arcClear);
    }

    private void ToggleRotationSphere(PivotMode mode, bool show)
    {
        GameObject sphere = spheres[(int)mode];
        // SetActive is called only when the state differs, so steady frames do no work.
        if (sphere != null && sphere.activeSelf != show)
            sphere.SetActive(show);
    }

    // Shown only when the camera looks roughly along the tooth's long axis (either direction).
    private bool ShouldShowRotationSpheres()
    {
        // The long axis and the stored bounds centre are both taken as local to this component's
        // transform.
        Vector3 toothSideWorld = transform.rotation * targetTooth.longAxis;
        Vector3 boundsCenterWorld = transform.TransformPoint(boundsCenterLocal);
        float angle = Vector3.Angle((cameraTransform.position - boundsCenterWorld).normalized, toothSideWorld);
        // Folding with 180-angle treats both ends of the axis alike: 150 degrees becomes 30, which
        // is under 40, so the spheres show.
        angle = Mathf.Min(angle, 180f - angle);
        return angle < ROTATION_BALL_VIEW_ANGLE;
    }

    // Midpoint between this tooth's and the neighbour's mesh-bounds centers, in local
    // space, clamped to `maxDist` from our own bounds center.
    private Vector3 ContactLocal(ToothModel neighbor, float maxDist)
    {
        Vector3 selfCenter = transform.TransformPoint(boundsCenterLocal);
        Vector3 midpointWorld = (selfCenter + WorldBoundsCenter(neighbor)) * 0.5f;
        // Example: a midpoint 3 units from our centre with maxDist 2 is pulled back to length 2 in
        // the same direction.
        Vector3 d = transform.InverseTransformPoint(midpointWorld) - boundsCenterLocal;
        if (d.sqrMagnitude > maxDist * maxDist) d = d.normalized * maxDist;
        return boundsCenterLocal + d;
    }

    private static bool HasMesh(ToothModel t)
    {
        // A neighbour without a bound model or mesh makes Init fall back to the cross-axis
        // placement.
        MeshFilter mf = t.boundModelGO != null ? t.boundModelGO.GetComponent<MeshFilter>() : null;
        return mf != null && mf.sharedMesh != null;
    }

    private static Vector3 WorldBoundsCenter(ToothModel t)
    {
        MeshFilter mf = t.boundModelGO.GetComponent<MeshFilter>();
        return t.boundModelGO.transform.TransformPoint(mf.sharedMesh.bounds.center);
    }

    public void OnPivotClicked(PivotMode mode)
    {
        // Only the occlusal and center choices are remembered for the next selection.
        if (mode == PivotMode.OCCLUSAL || mode == PivotMode.CENTER) persistedMainMode = mode;
        ApplyPivotMode(mode);
    }

    private void ApplyPivotMode(PivotMode mode)
    {
        int selIdx = (int)mode;
        for (int i = 0; i < SPHERE_COUNT; i++)
        {
            if (spheres[i] != null)
            {
                // The selected sphere gets the highlight and every other one the grey material,
                // including a currently hidden side sphere.
                spheres[i].GetComponent<Renderer>().material = (i == selIdx) ? selectedMat : unselectedMat;
            }
        }

        // CENTER ignores pivotPositions[1]: it calls resetPivot and returns the gizmo to its local
        // origin.
        if (mode == PivotMode.CENTER)
        {
            if (targetRotateHelper != null) targetRotateHelper.resetPivot();
            if (gizmoGO != null) gizmoGO.transform.localPosition = Vector3.zero;
            return;
        }

        int v = (int)mode;
        if (targetRotateHelper != null)
            targetRotateHelper.customPivotLocal = pivotPositions[v];
        if (gizmoGO != null)
            gizmoGO.transform.localPosition = pivotPositions[v];
    }

    private void OnDestroy()
    {
        // Resets the helper's pivot, then destroys the spheres and both materials created in Init.
        if (targetRotateHelper != null) targetRotateHelper.resetPivot();
        for (int i = 0; i < SPHERE_COUNT; i++)
        {
            if (spheres[i] != null) Destroy(spheres[i]);
        }
        if (selectedMat != null) Destroy(selectedMat);
        if (unselectedMat != null) Destroy(unselectedMat);
    }
}
