/*
 * Places one attachment shape on a tooth and keeps its pose, mesh and height in step with the
 * tooth surface. Placement casts a ray from far out along a placement direction back onto the
 * tooth's mesh. It then seats the object on the hit triangle's normal at an offset from
 * AttachementHeightExtensions, and the first snap fixes an up vector that later snaps and
 * rotations reuse. Handles report a start pose on grab and the end pose on release through the
 * tooth's relocation event. Pose, height, id and both vectors are saved and loaded under
 * per-attachment keys.
 */
using g3;
using UnityEngine;
using Lean.Touch;

public class ToothAttachment : IWorkspaceLoadable
{
    public GameObject boundGO;

    public DMesh3 attachementModel;
    public string attachementId;

    /// <summary>
    /// Direction out of the tooth surface; it starts from the tooth's long-axis rotation and is
    /// replaced by the normal of each triangle a snap hits.
    /// </summary>
    private Vector3 placementVector;
    private ModelPreciseClickDetector mpcd;
    private int attachementIndex;
    public ToothModel tm;

    public AttachementHeight height = AttachementHeight.MEDIUM;

    /// <summary>
    /// Distance along placementVector at which snap rays start, so their origin lies well outside
    /// the tooth.
    /// </summary>
    private const float RAY_ORIGIN_DISTANCE = 1000f;

    private bool isBiteRampAttachment => attachementId == ToothAttachementsDefinitions.instance.getBiteRampsAttachmentId();
    private bool isLabelAttachment => attachementId == ToothAttachementsDefinitions.instance.getLabelAttachemntId();
    public bool isTorsionAttachment => attachementId == ToothAttachementsDefinitions.instance.getTorsionAttachmentId();

    /// <summary>
    /// Stays zero until the first successful snap, and while zero the long axis serves as the up
    /// hint; once set, it keeps the attachment's roll across re-snaps.
    /// </summary>
    private Vector3 upVector = Vector3.zero;
    /// <summary>
    /// Bite ramps start aimed along the back of the long-axis frame, others along its front; the
    /// object is then snapped by a ray from 1000 units out along that direction, pointing back at
    /// the tooth.
    /// </summary>
    public void createFromModel(int attachementIndex, GameObject parentTooth, GameObject prefabTemplate, DMesh3 attachementModel, string attachementId, ToothModel tm)
    {
        this.attachementIndex = attachementIndex;
        this.attachementModel = attachementModel;
        this.attachementId = attachementId;
        this.tm = tm;

        mpcd = tm.boundModelGO.GetComponent<ModelPreciseClickDetector>();
        if (isBiteRampAttachment)
        {
            placementVector = tm.longAxisRotation * Vector3.back;
        }
        else
        {
            placementVector = tm.longAxisRotation * Vector3.forward;
        }

        boundGO = GameObject.Instantiate(prefabTemplate, parentTooth.transform);
        if (attachementModel != null)
        {
            g3UnityUtils.SetGOMesh(boundGO, attachementModel);

            boundGO.GetComponent<MeshFilter>().mesh.RecalculateNormals();
        }
        boundGO.transform.localPosition = new Vector3(0f, 0f, 0f);

        snapToTooth(placementVector * RAY_ORIGIN_DISTANCE, -placementVector.normalized);

        setupGizmo();
    }

    /// <summary>
    /// Leaves the object without a mesh and unsnapped, so upVector stays zero until a later snap.
    /// </summary>
    public void createAsEmpty(int attachementIndex, GameObject parentTooth, GameObject prefabTemplate, ToothModel tm)
    {
        this.attachementIndex = attachementIndex;
        this.tm = tm;

        mpcd = tm.boundModelGO.GetComponent<ModelPreciseClickDetector>();
        placementVector = tm.longAxisRotation * Vector3.forward;

        boundGO = GameObject.Instantiate(prefabTemplate, parentTooth.transform);
        boundGO.transform.localPosition = new Vector3(0f, 0f, 0f);

        setupGizmo();
    }

    protected void setAttachmentMesh(Mesh mesh)
    {
        boundGO.GetComponent<MeshFilter>().mesh = mesh;
        boundGO.GetComponent<MeshFilter>().mesh.RecalculateNormals();
    }

    internal void clean()
    {
        GameObject.Destroy(boundGO);
    }

    /// <summary>
    /// A miss changes nothing, not even upVector. On a hit, a non-ramp at HIGH sits 0.3 out along
    /// the hit normal, while a bite ramp at LOW sinks 1.7 against it.
    /// </summary>
    public void snapToTooth(Vector3 origin, Vector3 direction)
    {
        Ray ray = new Ray(origin, direction);

        RayHitInfo hitPosInfo = mpcd.getPositionByRayUntransformed(ray);
        if (!hitPosInfo.wasHit)
            return;

        placementVector = (Vector3)mpcd.assignedMesh.GetTriNormal(hitPosInfo.tId);
        boundGO.transform.localPosition = ((Vector3)hitPosInfo.pos) + (placementVector.normalized * AttachementHeightExtensions.getAttachementHeight(height, isBiteRampAttachment));

        if (isBiteRampAttachment)
        {
            // Ramps ignore upVector: their facing comes from the long axis pointing up or down
            // plus the surface normal, with the tooth object's world rotation divided out.
            Quaternion rotationInverse = Quaternion.Inverse(tm.boundModelGO.transform.rotation);
            Quaternion rampRotation = Quaternion.LookRotation(tm.longAxis.y > 0 ? Vector3.up : Vector3.down, placementVector.normalized);
            boundGO.transform.localRotation = rotationInverse * Quaternion.LookRotation(rampRotation * Vector3.up, rampRotation * Vector3.forward);
        }
        else
        {
            boundGO.transform.localRotation = Quaternion.LookRotation(placementVector, upVector == Vector3.zero ? tm.longAxis : upVector);
        }

        if (upVector == Vector3.zero)
        {
            upVector = boundGO.transform.localRotation * Vector3.up;
        }
    }


    /// <summary>
    /// Rotates about the object's own position, then recaptures upVector so the next snap keeps
    /// this roll.
    /// </summary>
    public void rotateAttachement(Vector3 axis, float degrees)
    {
        boundGO.transform.RotateAround(boundGO.transform.position, axis, degrees);
        upVector = boundGO.transform.localRotation * Vector3.up;
    }

    /// <summary>
    /// Each rotate or drag handle stores the pose when grabbed and reports it when released.
    /// </summary>
    private void setupGizmo()
    {
        foreach (var gizmoRotater in boundGO.GetComponentsInChildren<AttachementGizmoRotate>())
        {
            gizmoRotater.targetAttachment = this;
            gizmoRotater.targetTransform = boundGO.transform;

            gizmoRotater.GetComponent<LeanSelectable>().OnSelect.AddListener((lf) => selectAction() );
            gizmoRotater.GetComponent<LeanSelectable>().OnSelectUp.AddListener((lf) => deselectAction() );
        }

        foreach(var dragMovable in boundGO.GetComponentsInChildren<DragMovableAttachment>())
        {
            dragMovable.initialize(boundGO.GetComponentInParent<ModelPreciseClickDetector>(), boundGO.transform, this);
            dragMovable.GetComponent<LeanSelectable>().OnSelect.AddListener((lf) => selectAction());
            dragMovable.GetComponent<LeanSelectable>().OnSelectUp.AddListener((lf) => deselectAction());
        }

        checkGizmoControlsAvailability();
    }

    private void selectAction()
    {
        beginMovePos = boundGO.transform.localPosition;
        beginMoveRot = boundGO.transform.localRotation;
    }
    
    /// <summary>
    /// Sends jaw, tooth and attachment index with the pose stored at selection and the current
    /// pose, so listeners get both ends of one move.
    /// </summary>
    private void deselectAction()
    {
        tm.onAttachementRelocation.Invoke((tm.jawIndex, tm.toothIndex, attachementIndex,
                                           beginMovePos, beginMoveRot,
                                           boundGO.transform.localPosition, boundGO.transform.localRotation));
    }

    private Vector3 beginMovePos;
    private Quaternion beginMoveRot;


    public void setGizmoVisible()
    {
        var acg = boundGO.GetComponentInChildren<AttachementGizmoController>(true);

        if (acg == null)
            return;

        acg.setGizmoVisible(true);
    }

    public void setGizmoInvisible()
    {
        var acg = boundGO.GetComponentInChildren<AttachementGizmoController>(true);

        if (acg == null)
            return;

        acg.setGizmoVisible(false);
    }

    /// <summary>
    /// Bite ramps get no Z-rotate handle; the search includes inactive children.
    /// </summary>
    private void checkGizmoControlsAvailability()
    {
        if (isBiteRampAttachment)
        {
            boundGO.GetComponentInChildren<AttachementGizmoController>(true).ZRotate.SetActive(false);
            return;
        }

        boundGO.GetComponentInChildren<AttachementGizmoController>(true).ZRotate.SetActive(true);
    }

    private string getVisDataName(string append)
    {
        return tm.getVisDataName("ToothAttachement:" + attachementIndex) + "/" + append;
    }

    /// <summary>
    /// Keys must match loadStructureFromStream; height is stored as its enum integer.
    /// </summary>
    public void saveStructureToStream(VisFileWriter vfw)
    {
        vfw.write(boundGO.transform.localPosition, getVisDataName("Position"));
        vfw.write(boundGO.transform.localRotation, getVisDataName("Rotation"));
        vfw.write((int) height, getVisDataName("Thickness"));
        vfw.write(attachementId, getVisDataName("ID"));
        vfw.write(placementVector, getVisDataName("PlacementVector"));
        vfw.write(upVector, getVisDataName("UpVector"));
    }

    public void saveDataToStream(VisFileWriter vfw)
    {
    }

    /// <summary>
    /// Also overwrites placementVector and upVector, so later re-snaps use the stored directions
    /// rather than those set at creation.
    /// </summary>
    public void loadStructureFromStream(VisFileReader vfr)
    {
        boundGO.transform.localPosition = vfr.readVector3(getVisDataName("Position"));
        boundGO.transform.localRotation = vfr.readQuaternion(getVisDataName("Rotation"));
        height = (AttachementHeight) vfr.readInt(getVisDataName("Thickness"));
        attachementId = vfr.readString(getVisDataName("ID"));
        placementVector = vfr.readVector3(getVisDataName("PlacementVector"));
        upVector = vfr.readVector3(getVisDataName("UpVector"));
    }

    public void loadDataFromStream(VisFileReader vfr) { }

    public void prepareSync() { }
    public void finishLoadingAsync() { }

    internal void setPosRot(Vector3 position, Quaternion rotation)
    {
        boundGO.transform.localPosition = position;
        boundGO.transform.localRotation = rotation;
    }

    /// <summary>
    /// After swapping the mesh, it re-snaps at the current height and refreshes the handles, since
    /// the new id may switch between ramp and non-ramp.
    /// </summary>
    internal void changeModel(string newAttachementId, DMesh3 newModel)
    {
        attachementId = newAttachementId;
        attachementModel = newModel;
        g3UnityUtils.SetGOMesh(boundGO, newModel);
        boundGO.GetComponent<MeshFilter>().mesh.RecalculateNormals();
        changeHeight(height);

        checkGizmoControlsAvailability();
    }

    /// <summary>
    /// Re-projects from the current spot: the ray starts 1000 units out along placementVector from
    /// the present position and points back, landing on the surface below, offset for the new
    /// height.
    /// </summary>
    internal void changeHeight(AttachementHeight height)
    {
        this.height = height;

        snapToTooth(boundGO.transform.localPosition + placementVector * RAY_ORIGIN_DISTANCE, -placementVector.normalized);
    }

    /// <summary>
    /// Label attachments get a new number mesh, bite ramps are re-snapped, and others are left
    /// unchanged.
    /// </summary>
    public void updateDynamicAttachment(StateManager sm)
    {
        if (isLabelAttachment)
        {
            setMeshAsIDLabel(sm);
            return;
        }

        if (isBiteRampAttachment)
        {
            changeHeight(height);
        }
    }

    void setMeshAsIDLabel(StateManager sm)
    {
        // Shows the timeline's current playing step; the DMesh copy keeps attachementModel
        // matching the displayed mesh.
        var label = IDLabelAttachmentMeshBuilder.generateNumberMesh(sm.alignStageController.timelineController.currentPlayingStep);
        attachementModel = g3UnityUtils.UnityMeshToDMesh(label);
        setAttachmentMesh(label);
    }
}

public static class AttachementHeightExtensions
{
    /// <summary>
    /// Offset along the surface normal for each height. Bite ramps step by 1.0 from -1.7 at LOW to
    /// 0.3 at HIGH, others by 0.3 around zero, and unknown values give 0.
    /// </summary>
    public static float getAttachementHeight(AttachementHeight height, bool isSpecialBiteRamp)
    {
        if (isSpecialBiteRamp)
        {
            switch (height)
            {
                case AttachementHeight.LOW:
                    return -1.7f;
                case AttachementHeight.MEDIUM:
                    return -0.7f;
                case AttachementHeight.HIGH:
                    return 0.3f;
                default:
                    return 0f;
            }
        }

        switch (height)
        {
            case AttachementHeight.LOW:
                return -0.3f;
            case AttachementHeight.MEDIUM:
                return 0f;
            case AttachementHeight.HIGH:
                return 0.3f;
            default:
                return 0f;
        }
    }
}
