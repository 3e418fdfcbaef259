/*
 * Forwards a click on its pivot sphere to the selector, with that sphere's mode.
 */
using UnityEngine;

public class GizmoPivotSphereClick : MonoBehaviour
{
    public GizmoPivotSelector.PivotMode pivotMode;
    public GizmoPivotSelector selector;

    private void OnMouseDown()
    {
        if (selector != null)
        {
            selector.OnPivotClicked(pivotMode);
        }
    }
}
