using UnityEngine;
using Lean.Touch;
using DentObjModel;
using DentObjView;
using g3;

public class AttachementGizmoRotate : MonoBehaviour
{
    public ToothAttachment targetAttachment;
    public Transform targetTransform;


    public float minValue = -10.0f;
    public float pAngle;
    public float maxValue = 10.0f;

    public Axis targetAxis = Axis.AXIS_Y;

    public LeanFingerFilter Use = new LeanFingerFilter(true);
    public Vector3? beginVector;

  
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

        // Make sure we have at least one finger
        if (fingers.Count > 0)
        {

            // Make sure we have a begin value
            if (beginVector.HasValue == false)
            {
                Vector3 planeOrigin = targetTransform.position;
                // The axis comes from this gizmo's rotation, while the origin comes from
                // targetTransform.
                Vector3 planeNormal = this.transform.rotation * AxisVector.getAxisVector(targetAxis);

                Plane plane = new Plane(planeNormal, planeOrigin);

                var tempray = fingers[0].GetRay(null);

                float entrance = 0f;
                // The result of Raycast is ignored. Unity sets entrance to 0 when the ray is
                // parallel to the plane and to a negative distance when the plane lies behind the
                // ray, so the point may end up at the ray origin or behind it.
                plane.Raycast(tempray, out entrance);
                beginVector = tempray.GetPoint(entrance);
            }

            if (screenDelta != Vector2.zero)
            {
                // Perform the rotation
                Rotate(screenDelta,fingers[0]);
            }
        }
        else
        {
            // Clear the begin value when no fingers are set
            beginVector = null;
            // 1000 acts as a flag meaning no previous angle, since SignedAngle only returns values
            // in [-180, 180].
            pAngle = 1000;

        }
    }

    private void Rotate(Vector2 screenDelta, LeanFinger finger)
    {
        Vector3 planeOrigin = targetTransform.position;

        Vector3 planeNormal = this.transform.rotation * AxisVector.getAxisVector(targetAxis);

        Plane plane = new Plane(planeNormal, planeOrigin);

        var tempray = finger.GetRay(null);

        float entrance = 0f;
        plane.Raycast(tempray, out entrance);
        Vector3 newpos = tempray.GetPoint(entrance);

        // The angle about the axis between the begin hit and the current hit, measured around the
        // gizmo's centre. Only the change since the last frame is applied, so the rotations add up
        // as the finger moves.
        var angle = Vector3.SignedAngle((beginVector.Value - planeOrigin).normalized, ( newpos - planeOrigin).normalized, planeNormal);

        // On the first rotate of a touch the delta is zero, so the attachment does not jump by the
        // full angle measured from the begin point.
        if(pAngle == 1000)
        {
            pAngle = angle;
        }


        targetAttachment.rotateAttachement(planeNormal,angle-pAngle);

        pAngle = angle;
    }

}
