/*
 * A per-collision control that sends its stored jaw and tooth indices to the assigned
 * CollisionDetector, either to force that collision shown or to cancel it. Its creator sets the
 * indices, detector and edit flag; the two set methods then leave exactly one button active.
 */
using UnityEngine;

public class CollisionVisibilityOverrideController : MonoBehaviour
{
    public Canvas canvas;
    public GameObject addButton;
    public GameObject hideButton;

    [HideInInspector]
    public int jawIndex;
    [HideInInspector]
    public int toothIndex = 0;
    [HideInInspector]
    public int toothIndex2 = 0;

    public CollisionDetector assignedCollisionDetector;
    public bool shouldShowEditButtons = false;

    public void setAddAvailable()
    {
        // With the flag false, neither button is touched and both keep the template's state.
        if (shouldShowEditButtons)
        {
            addButton.SetActive(true);
            hideButton.SetActive(false);
        }
    }

    public void setHideAvailable()
    {
        if (shouldShowEditButtons)
        {
            addButton.SetActive(false);
            hideButton.SetActive(true);
        }
    }

    public void odAddClick()
    {
        assignedCollisionDetector.markTeethCollisionAsForcedShown(jawIndex, toothIndex, toothIndex2);
    }

    public void onHideClick()
    {
        assignedCollisionDetector.autoCancelCollision(jawIndex, toothIndex, toothIndex2);
    }

    public void setVisibility(bool visible)
    {
        canvas.enabled = visible;
    }
}
