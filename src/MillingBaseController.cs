/*
 * Makes this object the target of every drag-along-axis and drag-along-plane component beneath it,
 * including inactive ones, so dragging any handle moves the whole base. It also wires select and
 * select-up listeners on those handles and lets other code show or hide the gizmo object.
 */
using System.Collections.Generic;
using UnityEngine;
using Lean.Touch;

public class MillingBaseController : MonoBehaviour
{

    public GameObject gizmosGO;
    // Start is called before the first frame update
    void Start()
    {
        foreach (LeanDragTranslateAlongAxis lda in GetComponentsInChildren<LeanDragTranslateAlongAxis>(true))
        {
            // The target list is replaced with just this transform, so a handle moves this base
            // rather than itself.
            lda.targetTransforms = new List<Transform>();
            lda.targetTransforms.Add(transform);

            lda.GetComponent<Lean.Touch.LeanSelectable>().OnSelect.AddListener((Lean.Touch.LeanFinger lf) => { selectAction(); });
            lda.GetComponent<Lean.Touch.LeanSelectable>().OnSelectUp.AddListener((Lean.Touch.LeanFinger lf) => { deselectAction(); });

        }

        foreach (LeanDragTranslateAlongPlane ldp in GetComponentsInChildren<LeanDragTranslateAlongPlane>(true))
        {
            ldp.targetTransforms = new List<Transform>();
            ldp.targetTransforms.Add(transform);

            var leanSelectable = ldp.GetComponent<Lean.Touch.LeanSelectable>();
            // Plane-drag handles may lack a LeanSelectable, so listeners are added only when one
            // exists.
            if(leanSelectable != null)
            {
                leanSelectable.OnSelect.AddListener((Lean.Touch.LeanFinger lf) => { selectAction(); });
                leanSelectable.OnSelectUp.AddListener((Lean.Touch.LeanFinger lf) => { deselectAction(); });
            }

        }

    }

    private void selectAction()
    {

    }

    private void deselectAction()
    {

    }

    public void showGizmoControls()
    {
        if (gizmosGO != null)
        {
            gizmosGO.SetActive(true);
        }
    }

    public void hideGizmoControls()
    {
        gizmosGO.SetActive(false);
    }
}
