/*
 * Sets an object's rotation from three sliders read as Euler angles.
 */
using UnityEngine.UI;
using UnityEngine;

public class RotationController : MonoBehaviour
{

    public Slider XRot, YRot, ZRot;

    public void UpdateObjectPosition(Transform ControlledObject) {


        Vector3 rotation = new Vector3(
        XRot.value,
        YRot.value,
        ZRot.value);

        // Angles are in degrees and set the world rotation, not the local one. All three sliders
        // must be assigned.
        ControlledObject.rotation = Quaternion.Euler(rotation);
    }
}
