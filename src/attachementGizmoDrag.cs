using UnityEngine;
using Lean.Touch;
using DentObjModel;
using DentObjView;
using g3;

public class AttachementGizmoDrag : MonoBehaviour
{


    public Vector3 beginRayOrigin = Vector3.zero;
    public Vector3 rayDirection = Vector3.zero;

    public Transform targetTransform;
    public Vector3 startPosition = Vector3.zero;
    public Quaternion startRotation = Quaternion.identity;

    public float minValue = -10.0f;

    public float maxValue = 10.0f;

    public Axis targetAxis = Axis.AXIS_Y;

    public ToothAttachment targetAttachment;

    /// <summary>This stores the finger(s) used with the Use setting.</summary>
    public LeanFingerFilter Use = new LeanFingerFilter(true);
    public Vector3? beginVector;

    bool rayWasDegenerate = false;
    /// <summary>The camera the translation will be calculated using.
    /// None = MainCamera.</summary>
    [Tooltip("The camera the translation will be calculated using.\n\nNone = MainCamera.")]
    public Camera Camera;
    /// <summary>If you want this component to change smoothly over time, then this allows you to control how quick the changes reach their target value.
    /// -1 = Instantly change.
    /// 1 = Slowly change.
    /// 10 = Quickly change.</summary>
    [Tooltip("If you want this component to change smoothly over time, then this allows you to control how quick the changes reach their target value.\n\n-1 = Instantly change.\n\n1 = Slowly change.\n\n10 = Quickly change.")]
    public float Dampening = -1.0f;

    [HideInInspector]
    [SerializeField]
    private Vector3 remainingTranslation;

    /// This method adds the specified finger to the Use list
    public void AddFinger(LeanFinger finger)
    {
        Use.AddFinger(finger);
    }

    /// This method removes the specified finger from the Use list
    public void RemoveFinger(LeanFinger finger)
    {
        Use.RemoveFinger(finger);
    }

    /// This method removes all fingers from the Use list
    public void RemoveAllFingers()
    {
        Use.RemoveAllFingers();
    }

    protected virtual void Awake()
    {
        Use.UpdateRequiredSelectable(gameObject);
    }

    protected virtual void Update()
    {

        var fingers = Use.GetFingers(false);

        // Calculate the screen delta of these fingers
        var screenDelta = LeanGesture.GetScreenDelta(fingers);

        if (fingers.Count > 0)
        {


            // Make sure we have a begin value
            if (beginVector.HasValue == false)
            {
                var tempRay1 = fingers[0].GetRay(null);
                // The pose is captured once per touch, so the axis stays fixed while the
                // attachment moves during the drag.
                startPosition = targetTransform.transform.position;
                startRotation = targetTransform.transform.rotation;
                Ray tempRay2 = new Ray(startPosition, startRotation * AxisVector.getAxisVector(targetAxis));
                var pos = getClosestPointFromTwoRays(tempRay2, tempRay1);
               
                // beginVector stays null after a degenerate fit, so the next frame tries again to
                // capture it. Translate still runs in that frame.
                if (!rayWasDegenerate)
                {
                    beginVector = pos;
                    // The attachment's -forward direction, used as the direction in which
                    // snapToTooth casts toward the tooth.
                    rayDirection = targetAttachment.tm.boundModelGO.transform.InverseTransformDirection(targetTransform.rotation * -Vector3.forward);
                    beginRayOrigin = targetAttachment.tm.boundModelGO.transform.InverseTransformPoint(targetTransform.position) - 100f * rayDirection;
                }
            }

            if (screenDelta != Vector2.zero)
            {
                Translate(screenDelta,fingers[0]);

            }
        }
        else
        {
            // Clear the begin value when no fingers are set
            beginVector = null;

        }
    }

    private void Translate(Vector2 screenDelta, LeanFinger finger)
    {

        var tempRay1 = finger.GetRay(null);
        Ray tempRay2 = new Ray(startPosition, startRotation * AxisVector.getAxisVector(targetAxis));
        var pos = getClosestPointFromTwoRays(tempRay2, tempRay1);

        // If the last ray fit came back degenerate, skip the frame rather than
        // emit a jump. See TeldezoFeatureFlags.GizmoDragJumpGuard.
        if (TeldezoFeatureFlags.GizmoDragJumpGuard && rayWasDegenerate)
        {
            return;
        }

        // The drag offset in world space is turned into the bound model's frame and then added to
        // a point set 100 units back from the attachment along rayDirection.
        var translation = beginRayOrigin + Quaternion.Inverse(targetAttachment.tm.boundModelGO.transform.rotation) * (pos-beginVector.Value);
        
        targetAttachment.snapToTooth(translation, rayDirection);

    }

    /// <summary>
    /// Returns the point on targetRay closest to controlRay, as s = dot(pb - pa, db x (da x db)) /
    /// dot(da, db x (da x db)). For example, with targetRay along +Y from the origin and a control
    /// ray from (0,5,-10) along +Z, s = 5, giving (0,5,0).
    /// </summary>
    private Vector3 getClosestPointFromTwoRays(Ray targetRay, Ray controlRay)
    {
        var pa = targetRay.origin;
        var pb = controlRay.origin;

        var da = targetRay.direction;
        var db = controlRay.direction;
        var dc = Vector3.Cross(da, db);
        var dd = Vector3.Cross(db, dc);

        var denominator = Vector3.Dot(da, dd);

        // The denominator equals |da x db|^2 for unit directions, so it nears zero as the rays
        // turn parallel. Only a strictly positive value passes; NaN also fails this test.
        if (TeldezoFeatureFlags.GizmoDragJumpGuard && !(denominator > 0.0001f))
        {
            // Rays (near-)degenerate: targetRay.direction and controlRay.direction
            // are (near-)parallel so denominator -> 0 and pa + s*a blows off to
            // infinity.
            rayWasDegenerate = true;
            return targetRay.origin;
        }

        // Cleared on every successful fit so that one degenerate frame does not keep Translate
        // skipping afterwards.
        rayWasDegenerate = false;
        var alongTarget = Vector3.Dot(pb - pa, dd) / denominator;

        return pa + alongTarget * da;
    }

}
