using Lean.Touch;
using UnityEngine;

/// <summary>
/// Drag handle of an attachment: while its finger moves, the attachment slides over the tooth
/// surface under the finger. The ray is taken into the tooth's own space and handed to
/// ToothAttachment.snapToTooth, which seats the attachment on the hit triangle at its height.
/// The grab offset from the first frame is kept, so the attachment does not jump to the finger.
/// </summary>
public class DragMovableAttachment : MonoBehaviour
{
    public LeanFingerFilter Use = new LeanFingerFilter(true);

    public ModelPreciseClickDetector toothClickDetector;
    public Transform targetTransform;
    public ToothAttachment targetAttachment;

    /// <summary>Attachment position minus the surface point under the finger when the drag began (tooth space, across the ray).</summary>
    private Vector3? grabOffset;

    public void initialize(ModelPreciseClickDetector clickDetector, Transform target, ToothAttachment attachment)
    {
        toothClickDetector = clickDetector;
        targetTransform = target;
        targetAttachment = attachment;
    }

    protected virtual void Awake()
    {
        Use.UpdateRequiredSelectable(gameObject);
    }

    protected virtual void Start()
    {
        Use.UpdateRequiredSelectable(gameObject);
    }

    protected virtual void Update()
    {
        var fingers = Use.GetFingers();
        if (fingers.Count == 0 || targetAttachment == null || toothClickDetector == null)
        {
            grabOffset = null;
            return;
        }

        Ray localRay = toToothSpace(fingers[0].GetRay());
        if (grabOffset == null)
        {
            RayHitInfo grab = toothClickDetector.getPositionByRayUntransformed(localRay, true);
            // Offset from the grabbed surface point to the attachment, across the ray; without a
            // hit the attachment follows the finger directly.
            Vector3 offset = grab.wasHit ? targetTransform.localPosition - (Vector3)grab.pos : Vector3.zero;
            grabOffset = offset - Vector3.Dot(offset, localRay.direction.normalized) * localRay.direction.normalized;
        }

        if (LeanGesture.GetScreenDelta(fingers) == Vector2.zero)
            return;

        targetAttachment.snapToTooth(localRay.origin + grabOffset.Value, localRay.direction);
    }

    /// <summary>The attachment sits in its tooth's local space, which is also the space of the tooth mesh.</summary>
    private Ray toToothSpace(Ray worldRay)
    {
        Transform tooth = targetTransform.parent;
        if (tooth == null)
            return worldRay;
        return new Ray(tooth.InverseTransformPoint(worldRay.origin), tooth.InverseTransformDirection(worldRay.direction));
    }
}
