/*
 * Shows or hides the assigned gizmo object by switching its active state.
 */
using UnityEngine;

public class CompareModelController : MonoBehaviour
{
    public GameObject gizmoGO;

    public void showGizmo()
    {
        gizmoGO.SetActive(true);
    }

    public void hideGizmo()
    {
        gizmoGO.SetActive(false);
    }
}
