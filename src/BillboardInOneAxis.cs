/*
 * Each frame, rotates the object about its own up axis so that it faces away from where the main
 * camera projects onto the plane through the object.
 */
using UnityEngine;

public class BillboardInOneAxis : MonoBehaviour
{
    public Camera cameraToLookAt;

    public Vector3 up = new Vector3(0,1,0);
    public Vector3 up2 = new Vector3(0,1,0);

    void Start()
    {
        // Replaces any camera assigned in the Inspector with the main camera.
        cameraToLookAt = Camera.main;
    }

    void Update()
    {
        Plane plane = new Plane(transform.rotation * up, transform.position);

        Vector3 closestPointOnPlane = plane.ClosestPointOnPlane(cameraToLookAt.transform.position);

        // The projected camera point and the object's position both lie in the plane, so the
        // forward direction stays in that plane and the object turns only about its local up axis.
        Quaternion rotation = Quaternion.LookRotation(transform.position - closestPointOnPlane, transform.rotation * up2);

        transform.rotation = rotation;

        if (transform.localRotation.eulerAngles.y != transform.localRotation.eulerAngles.z)
        {
            transform.localRotation = Quaternion.Euler(transform.localRotation.eulerAngles.x, transform.localRotation.eulerAngles.y, transform.localRotation.eulerAngles.y);
        }
    }
}
