/*
 * Zooms an orthographic camera with the scroll wheel unless the pointer is over UI. The static UI
 * hit test is public for use elsewhere.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Linq;

public class MouseZoomCamera : MonoBehaviour {
    [Header("Public properties")]
    public float scrollSpeed = 60.0f;

    [Header("Public UI properties")]
    public Camera ortoCamera;

    // Update is called once per frame
    void Update() {
        if (!isPointerOverUIObject()) {
            float scrollData;
            scrollData = Input.mouseScrollDelta.y;
            if (scrollData > 0) {
                // The size scales by 1 + delta/scrollSpeed: a delta of 1 at speed 60 multiplies it
                // by about 1.0167, so scrolling up enlarges the view area. A negative delta
                // shrinks it by the same ratio.
                ortoCamera.orthographicSize *= 1 + (scrollData / scrollSpeed);
            } else if (scrollData < 0)  {
                ortoCamera.orthographicSize *= 1 - (Mathf.Abs(scrollData) / scrollSpeed);
            }
        }
    }

    public static bool isPointerOverUIObject() {
        PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);
        eventDataCurrentPosition.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
        // Counts as over UI only when a raycast hit belongs to the layer named "UI".
        return results.Any(result => result.gameObject.layer == LayerMask.NameToLayer("UI"));
    }

}
