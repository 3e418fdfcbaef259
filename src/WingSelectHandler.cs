/*
 * Each instance casts a ray from the main camera on a left click or a newly begun first touch, and
 * reacts only when the nearest hit collider is its own: it registers an external hit and reports
 * the tap to the wings manager.
 */
using UnityEngine;
using System.Diagnostics;

[RequireComponent(typeof(Collider))]
public class WingSelectHandler : MonoBehaviour
{
    public WingsManager wingsManager;

    void Update()
    {
        if (!(Input.GetMouseButtonDown(0) || (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began))) return;
        // A touch position takes precedence over the mouse whenever a touch is present.
        Vector3 touchPos = Input.touchCount > 0 ? (Vector3)Input.GetTouch(0).position : Input.mousePosition;
        Camera cam = Camera.main;
        if (cam == null) { UnityEngine.Debug.LogWarning("[WingSelectHandler] Camera.main is null!"); return; }
        if (!Physics.Raycast(cam.ScreenPointToRay(touchPos), out RaycastHit hit)) return;
        UnityEngine.Debug.Log("[WingSelectHandler] Raycast hit: " + (hit.collider?.gameObject?.name ?? "null") + " | this=" + gameObject.name);
        if (hit.collider != null && hit.collider.gameObject == gameObject)
        {
            ModelPreciseClickDetectorManager.registerExternalHit();
            wingsManager?.onWingTapped(gameObject, true);
        }
    }
}
