/*
 * A Unity event whose payload is one tuple: three indices plus original and new local position and
 * rotation.
 */
using UnityEngine.Events;
using UnityEngine;

public class AttachementRelocationEvent : UnityEvent<(int overlayIndex, int rootTeethObjectIndex, int teethIndex, Vector3 originalLocalPosition, Quaternion originalLocalRotation, Vector3 newLocalPosition, Quaternion newLocalRotation)>
{

}
