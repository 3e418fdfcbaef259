/*
 * Turns the object every frame to face the main camera, sharing the camera's up direction.
 */
using UnityEngine;

public class BillboardClassic : MonoBehaviour
{
    void Update()
    {
        transform.LookAt(Camera.main.transform, Camera.main.transform.up);
    }
}
