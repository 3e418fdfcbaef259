/*
 * Records the camera's and this pivot's local transforms and the camera's orthographic size in
 * Start. resetView puts all of them back, and centerOnPoint moves only the pivot's world position.
 */
using UnityEngine;

public class CameraController : MonoBehaviour
{
    Vector3 initialCenterPos;
    Vector3 initialCameraPos;
    Vector3 initialCameraScale;
    Vector3 initialCenterScale;
    Quaternion initialCameraRot;
    Quaternion initialCenterRot;
    float initialCameraOrthoSize;

    public GameObject cameraObject;
    // Start is called before the first frame update
    void Start()
    {
        initialCameraPos = cameraObject.transform.localPosition;
        initialCameraRot = cameraObject.transform.localRotation;
        initialCameraScale = cameraObject.transform.localScale;

        initialCenterPos = transform.localPosition;
        initialCenterRot = transform.localRotation;
        initialCenterScale = transform.localScale;

        // The cameraObject must carry a Camera component; both Start and resetView read it.
        initialCameraOrthoSize = cameraObject.GetComponent<Camera>().orthographicSize;
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// Depends on Start having captured the initial values; called earlier, it would apply default
    /// zero values.
    /// </summary>
    public void resetView()
    {
        cameraObject.transform.localPosition = initialCameraPos;
        cameraObject.transform.localRotation = initialCameraRot;
        cameraObject.transform.localScale = initialCameraScale;

        transform.localPosition = initialCenterPos;
        transform.localRotation = initialCenterRot;
        transform.localScale = initialCenterScale;

        cameraObject.GetComponent<Camera>().orthographicSize = initialCameraOrthoSize;
    }

    /// <summary>
    /// Changes only this object's world position; rotation, scale and zoom are left as they are,
    /// and resetView restores the position.
    /// </summary>
    public void centerOnPoint(Vector3 centerPoint)
    {
        transform.position = centerPoint;
    }
}
