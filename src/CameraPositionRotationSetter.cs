/*
 * Highlights a preset view button while its target transform still sits at the preset pose this
 * button applied, and applies that pose when setPosRot is called.
 */
using UnityEngine;
using UnityEngine.UI;

public class CameraPositionRotationSetter : MonoBehaviour
{
    public Color inactiveColor = new Color32(115, 128, 140, 255);
    public Color activeBlueColor = new Color32(91, 154, 248, 255);
    public Color activeWhiteColor = new Color32(255, 255, 255, 255);
    public Vector3 targetPosition;
    public Vector3 targetRotation;
    public Transform targetTransform;
    public Image iconImage;
    public Sprite solidSprite;
    public Sprite outlineSprite;
    public int defaultOrthoCameraSize = 50;

    private bool isSet;

    void Update()
    {
        // Vector3 and Quaternion equality in Unity are approximate, so tiny float drift still
        // counts as a match, and isSet keeps the highlight off until setPosRot has run.
        if (targetTransform.position == targetPosition && Quaternion.Euler(targetRotation) == targetTransform.rotation && isSet)
        {
            GetComponent<Image>().color = activeBlueColor;
            GetComponent<Image>().sprite = solidSprite;
            iconImage.color = activeWhiteColor;
        }
        else
        {
            GetComponent<Image>().color = inactiveColor;
            GetComponent<Image>().sprite = outlineSprite;
            iconImage.color = inactiveColor;
            // Any move away from the preset clears isSet, so returning to the same pose by other
            // means does not highlight the button again.
            isSet = false;
        }
    }

    public void setPosRot()
    {
        targetTransform.SetPositionAndRotation(targetPosition, Quaternion.Euler(targetRotation));

        // Resets the main camera's orthographic zoom along with the pose.
        Camera.main.orthographicSize = defaultOrthoCameraSize;
        isSet = true;
    }
}
