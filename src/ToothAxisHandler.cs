/*
 * Every frame, copies this object's world position into the ToothRotateHelper on the same object
 * as its rotation point. It also offers methods that show or hide the handles object.
 */
using UnityEngine;

public class ToothAxisHandler : MonoBehaviour
{
    public GameObject handlersGO;

    void Update()
    {
        GetComponent<ToothRotateHelper>().rotatePoint = transform.position;
    }

    public void setHandlersActive()
    {
        handlersGO.SetActive(true);
    }

    public void setHandlersInactive()
    {
        handlersGO.SetActive(false);
    }
}
