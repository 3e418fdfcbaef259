using System.Collections.Generic;
using g3;
using UnityEngine;

public class JawNamePositionSetter : MonoBehaviour
{
    //zvysi vysku boxu kam se budou promitat jmeno
    private readonly float BASE_HEIGHT_MARGIN = 2;
    private readonly float BASE_HEIGHT_MARGIN_LOWER = 5;

    private readonly float INSERTION_DISTANCE = 2;
    private readonly float POINTS_SPREAD = 10;

    private readonly float BASE_BACK_MARGIN;

    private DMesh3 jawMesh;
    private DMesh3 baseMesh;
    private DMeshAABBTree3 jawTreeMesh;
    private DMeshAABBTree3 baseTreeMesh;
    private ModelPreciseClickDetector detectorJaw;
    private ModelPreciseClickDetector detectorBase;

    public ModelHandler mh;
    public NamePositionGizmoController gizmoController;

    /// <summary>
    /// Projects each letter of the name onto the jaw or base surface along a ray toward a hook
    /// point behind the height setter, and writes the results to the projected-name children.
    /// </summary>
    public void refreshPosition(Vector3f jawHeightSetterPosition, Quaternion jawHeightSetterRotation)
    {
        this.jawMesh = this.mh.dMesh;
        this.jawTreeMesh = this.mh.treeMesh;
        // Closed gum traces onto its own conforming surface; the jawBase box is a separate
        // (shared) object and would block the snap. Open keeps the jawBase — bit-identical.
        bool closed = this.mh.usesClosedDeformableGum;
        this.baseMesh = closed ? this.mh.dMesh : this.mh.jawBase.jawBaseMesh;
        this.baseTreeMesh = closed ? this.mh.treeMesh : this.mh.jawBase.jawBaseTreeMesh;
        this.detectorBase = closed ? this.mh.clickDetector : this.mh.jawBase.GetComponent<ModelPreciseClickDetector>();
        this.detectorJaw = closed ? this.mh.clickDetector : this.mh.jawBase.baseModelHolderGO.GetComponent<ModelPreciseClickDetector>();


        // On the closed-gum path only the click detectors are required, because the mesh trees are
        // not checked there.
        if (TeldezoFeatureFlags.NameRespectsPrintSetting && closed)
        {
            // Closed gum projects its letters onto the FIXED gum via a mesh-independent closest
            // point on the conforming detector (identical for upper & lower). The open-mesh
            // trees are never built for a closed gum, so they must not gate this path.
            if (this.detectorBase == null || this.detectorJaw == null)
            {
                Debug.LogWarning("[name-proj] closed gum: chybí click detektor → jméno se nepromítne.");
                return;
            }
        }
        else if (this.jawTreeMesh == null || this.jawMesh == null
            || this.baseMesh == null || this.baseTreeMesh == null)
        {
            Debug.LogWarning("[name-proj] chybí mesh/strom pro projekci (jawMesh=" + (this.jawMesh == null ? "null" : "ok")
                            + ", jawTree=" + (this.jawTreeMesh == null ? "null" : "ok")
                            + ", baseMesh=" + (this.baseMesh == null ? "null" : "ok")
                            + ", baseTree=" + (this.baseTreeMesh == null ? "null" : "ok") + ") → jméno se nepromítne.");
            return;
        }

        // The lower jaw shifts the box up by 5, the upper one down by 2.
        float height = (this.mh.jawType == ModelHandler.ModelJawType.LOWER) ? BASE_HEIGHT_MARGIN_LOWER : -BASE_HEIGHT_MARGIN;

        var nameProjectedOnJawGO = gizmoController.getnameProjectedOnJaw();

        if (nameProjectedOnJawGO == null)
        {
            return;
        }

        var originNamesPositions = nameProjectedOnJawGO.GetAllChilds();

        var nameGO = gizmoController.getNameGo();



        var nameLetterGOs = nameGO.GetAllChilds();


        nameGO.SetActive(false);


        // Hook point 20 units back along -z at the shifted height, rotated about the setter
        // position by the setter rotation.
        Vector3 rotationalHook = (jawHeightSetterRotation * (new Vector3(0, jawHeightSetterPosition.y + height, -20) - (Vector3)jawHeightSetterPosition)) + (Vector3)jawHeightSetterPosition;

        Vector3 normalizedHook = (rotationalHook - (Vector3)jawHeightSetterPosition).normalized;

        // The name origin sits 10 units from the setter, on the side away from the hook, and is
        // raised by height along the rotated up axis.
        Vector3 rotationFromPosition = ((Vector3)jawHeightSetterPosition - (normalizedHook * 10) + (jawHeightSetterRotation * (Vector3.up * height)));



        // Letter i is paired with projected child i, so both lists must have the same count and
        // order.
        for (int i = 0; i < nameLetterGOs.Count; i++)
        {
            var oneLetter = nameLetterGOs[i].transform;

            var originLetter = originNamesPositions[i].transform;

            // nameGO is placed and aimed at the hook before each letter's world position is read.
            nameGO.transform.position = rotationFromPosition;

            nameGO.transform.LookAt(rotationalHook, Vector3.up);


            Vector3 posOfLetter = jawHeightSetterRotation * (oneLetter.position - rotationFromPosition) + rotationFromPosition;

            List<ModelPreciseClickDetector> detectors = new List<ModelPreciseClickDetector>();
            detectors.Add(detectorBase);
            detectors.Add(detectorJaw);

            Debug.DrawRay(posOfLetter, rotationalHook - posOfLetter, Color.red, 1); //ray to rotational point


            // A letter is ray-cast toward the hook and snapped onto the nearest surface hit.
            snapToModel(posOfLetter, rotationalHook - posOfLetter, detectors, originLetter.gameObject, jawHeightSetterRotation * Vector3.up);
            

        }

        return;

    }

    /// <summary>
    /// Keeps the closest hit across all detectors; a miss leaves boundGO where it was.
    /// </summary>
    public void snapToModel(Vector3 from, Vector3 direction, List<ModelPreciseClickDetector> mpcds, GameObject boundGO, Vector3 rotationUpVector)
    {
        Ray ray = new Ray(from, direction);

        RayHitInfo hitInfo = null;
        ModelPreciseClickDetector detInScene = null;

        foreach (var mpcd in mpcds)
        {
            RayHitInfo hitInfoLocal = mpcd.getPositionByRayUntransformed(ray, TeldezoFeatureFlags.NameRespectsPrintSetting, double.MaxValue);

            if (hitInfoLocal.wasHit)
            {
                if (hitInfoLocal.dist < (hitInfo?.dist ?? float.MaxValue))
                {
                    hitInfo = hitInfoLocal;
                    detInScene = mpcd;
                }
            }
        }


        if (hitInfo == null)
        {
            // Kterákoliv vrstva, které se nepodařilo
            // paprsek chytit (typicky jméno hozené na tenký okraj čelisti mimo trojúhelníky
            // meshe), zůstane nepromítnutá magenta gizmo (NamePositionGizmoController.setNameGo)
            // → i by se vyexportovala kamkoli do vzduchu. Hard fail nahrazen warningem;
            // visualy se projektují na meshe všude.
            Debug.LogWarning($"[name-proj] písmeno \"{boundGO.name}\" se nepodařilo promítnout (paprsek minul mesh) — zůstane mimo model a takto by se i vyexportovalo.");
            return;
        }

        // The normal is taken from the mesh of whichever detector gave the closest hit.
        Vector3 normal = (Vector3)detInScene.assignedMesh.GetTriNormal(hitInfo.tId);

        // Closed gum only: project OUTWARD. Force the surface normal to point away from the
        // casting ray so the letters stick out from the gum exterior in ONE direction for both
        // arches (the raw normal can face either way across the arch). Gated; open unchanged.
        if (TeldezoFeatureFlags.NameNormalFaceOutward && Vector3.Dot(normal, direction) > 0f)
        {
            normal = -normal;
        }

        boundGO.transform.position = (Vector3)hitInfo.pos;
        // The letter faces along the surface normal, and the setter's up vector sets its roll.
        boundGO.transform.rotation = Quaternion.LookRotation(normal, rotationUpVector);
    }

    /// <summary>
    /// Returns the nearer of the base and jaw hits, or the fallback point when both miss.
    /// </summary>
    private Vector3d getPosByRay(Ray3f ray, Vector3d fallbackPoint)
    {

        RayHitInfo hitInfoBase = getRayHit(ray, this.baseTreeMesh, this.baseMesh);

        RayHitInfo hitInfoJaw = getRayHit(ray, this.jawTreeMesh, this.jawMesh);

        if (hitInfoBase.wasHit && hitInfoJaw.wasHit)
        {
            if (hitInfoBase.dist < hitInfoJaw.dist)
            {
                return hitInfoBase.pos;
            }
            else
            {
                return hitInfoJaw.pos;
            }
        }
        else if (hitInfoBase.wasHit && !hitInfoJaw.wasHit)
        {
            return hitInfoBase.pos;
        }
        else if (!hitInfoBase.wasHit && hitInfoJaw.wasHit)
        {
            return hitInfoJaw.pos;
        }

        return fallbackPoint;
    }

    private RayHitInfo getRayHit(Ray3f ray, DMeshAABBTree3 tree, DMesh3 mesh)
    {
        int triIdHit = tree.FindNearestHitTriangle(ray);

        if (triIdHit == DMesh3.InvalidID)
        {
            return new RayHitInfo(false, Vector3d.Zero, -1, -1, -1);
        }

        // The hit is computed on the infinite plane of the hit triangle through its centroid,
        // offset by this transform's position, so it is only an approximation of the surface
        // point.
        Vector3d triPos = mesh.GetTriCentroid(triIdHit) + (Vector3d)this.transform.position;
        Vector3d triNormal = mesh.GetTriNormal(triIdHit);

        Ray unityRay = new Ray(ray.Origin, ray.Direction);
        Plane unityPlane = new Plane((Vector3)triNormal, (Vector3)triPos);

        float distance = 0;

        if (unityPlane.Raycast(unityRay, out distance))
        {
            Vector3 hit = unityRay.GetPoint(distance);
            int vertexId = tree.FindNearestVertex(hit);
            return new RayHitInfo(true, hit, triIdHit, vertexId, distance);
        }
        else
        {
            return new RayHitInfo(false, Vector3d.Zero, -1, -1, -1);
        }

    }


}

public static class ClassExtension
{
    /// <summary>
    /// Returns direct children only, in sibling order.
    /// </summary>
    public static List<GameObject> GetAllChilds(this GameObject Go)
    {
        List<GameObject> lstGameObjectChild = new List<GameObject>();
        for (int index = 0; index < Go.transform.childCount; ++index)
        {
            lstGameObjectChild.Add(Go.transform.GetChild(index).gameObject);
        }
        return lstGameObjectChild;
    }
}
