using UnityEngine;
using UnityEngine.EventSystems;

// Invisible raycast target that swallows click events on action buttons
// so the parent cell's onClick listener doesn't fire when the child is tapped.
public class PointerClickBlocker : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// Empty handlers are enough: having a handler here stops the event from bubbling to the cell's
    /// handlers.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData) { }
    public void OnPointerDown(PointerEventData eventData) { }
    public void OnPointerUp(PointerEventData eventData) { }
}
