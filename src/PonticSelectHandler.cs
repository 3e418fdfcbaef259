/*
 * On a left click or a first touch that begins, casts a ray from the main camera. If the ray hits
 * this object's own collider, it asks the pontic set to select this instance, but only once
 * editing is allowed.
 */
using UnityEngine;

/// <summary>
/// Klik na pontic v editu vybere Selection Gizmo pro tento instance.
/// </summary>
[RequireComponent(typeof(Collider))]
public class PonticSelectHandler : MonoBehaviour
{
    [HideInInspector] public PonticSet ponticSet;
    [HideInInspector] public PonticSet.Instance instance;

    private void Update()
    {
        if (!TeldezoFeatureFlags.Pontics) return;
        bool click = Input.GetMouseButtonDown(0)
                     || (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began);
        if (!click) return;

        // An active touch takes priority over the mouse position.
        Vector3 pos = Input.touchCount > 0 ? (Vector3)Input.GetTouch(0).position : Input.mousePosition;
        var cam = Camera.main;
        if (cam == null) return;
        if (!Physics.Raycast(cam.ScreenPointToRay(pos), out RaycastHit hit)) return;
        // Every handler casts on each click; only the one owning the hit collider continues.
        if (hit.collider == null || hit.collider.gameObject != gameObject) return;

        if (!EditorSeatGate.RequireEdit()) return;
        ponticSet?.selectForGizmo(instance);
    }
}
