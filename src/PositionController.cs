/*
 * Sets an object's local position from three sliders.
 */
using UnityEngine;
using UnityEngine.UI;


public class PositionController : MonoBehaviour {
    public Slider XPos, YPos, ZPos;

    public void UpdateObjectPosition(Transform ControlledObject) {
        // An unassigned slider leaves that axis at 0.
        Vector3 position = new Vector3(XPos ? XPos.value : 0, YPos ? YPos.value : 0, ZPos ? ZPos.value : 0);
        ControlledObject.localPosition = position;
    }

}
