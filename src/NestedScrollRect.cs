using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Lets vertical drags escape a child ScrollRect and scroll the parent.
// Horizontal drags stay routed to a child (the jaws scrollview scrolls left-right).
// Attach to any ScrollRect that needs to forward vertical scrolling upward.
public class NestedScrollRect : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// <summary>
    /// Null when no ancestor has a ScrollRect; every forwarding branch checks for that and then
    /// does nothing.
    /// </summary>
    private ScrollRect parentScroll;
    private ScrollRect myScroll;
    private bool routeToParent;

    void Awake()
    {
        myScroll = GetComponent<ScrollRect>();
        parentScroll = FindParentScrollRect();
    }

    // Starting at our *parent* (skipping our own transform), walk upward to find
    // the first ScrollRect. That ScrollRect is the one we forward drags to.
    private ScrollRect FindParentScrollRect()
    {
        Transform t = transform.parent;
        while (t != null)
        {
            ScrollRect sr = t.GetComponent<ScrollRect>();
            if (sr != null && sr != myScroll)
                return sr;
            t = t.parent;
        }
        return null;
    }

    // Decide which axis the gesture starts on. Vertical-dominant drags are
    // forwarded to the parent after temporarily disabling our own ScrollRect,
    // so our ScrollRect does not fight the parent over the same drag.
    // Horizontal-dominant drags are left alone for the jaws carousel.
    public void OnBeginDrag(PointerEventData data)
    {
        Vector2 delta = data.position - data.pressPosition;
        // The 0.01 squared threshold (0.1 px) treats a drag with no measurable movement as not
        // vertical, so it stays with this ScrollRect.
        routeToParent = delta.sqrMagnitude > 0.01f
                        && Mathf.Abs(delta.y) > Mathf.Abs(delta.x);
        if (routeToParent && parentScroll != null)
        {
            // Disabled only for the length of the gesture; OnEndDrag is the sole place that
            // re-enables it, so a begin without a matching end leaves this ScrollRect off.
            myScroll.enabled = false;
            parentScroll.OnBeginDrag(data);
        }
    }

    public void OnDrag(PointerEventData data)
    {
        if (routeToParent && parentScroll != null)
            parentScroll.OnDrag(data);
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (routeToParent && parentScroll != null)
        {
            parentScroll.OnEndDrag(data);
            myScroll.enabled = true;
            // Reset here so the next gesture decides its axis afresh in OnBeginDrag.
            routeToParent = false;
        }
    }
}
