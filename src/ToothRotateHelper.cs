using UnityEngine;

public class ToothRotateHelper : MonoBehaviour
{
    public ToothModel targetTooth;
    public Vector3 rotatePoint;

    // Centering (2026-07-10): když je nastavený, rotatePoint = dané lokální
    // souřadnice toothGameObject transform (přepočítáno do world každý frame).
    [HideInInspector]
    public Vector3? customPivotLocal = null;

    public Vector3 unaffectedRotatePoint = new Vector3(0f, -10f, 0f);

    const float ROTATE_POINT_DISTANCE = -10f; // calculated from the pivot of the model

    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (targetTooth != null)
        {
            // A custom pivot overrides the long-axis pivot. It is stored in local space and
            // re-applied every frame, so it follows the tooth as it moves.
            if (customPivotLocal.HasValue)
            {
                // Center deskového tahu: pivot = klíčový bod tého zubu
                // (lokální souřadnice toothGameObject transform).
                rotatePoint = this.transform.TransformPoint(customPivotLocal.Value);
                return;
            }
            // Without a custom pivot, the pivot sits 10 units along the tooth's long axis
            // (ROTATE_POINT_DISTANCE is -10), rotated into world space and offset from this
            // transform's position.
            rotatePoint = this.transform.rotation * targetTooth.longAxis * ROTATE_POINT_DISTANCE + this.transform.position;
        }
    }

    public void rotateTooth(Transform toothTransform, Vector3 axis, float degrees)
    {
        // This rotates around whatever rotatePoint the last Update produced, so a pivot change
        // only takes effect after the next frame.
        toothTransform.RotateAround(rotatePoint, axis, degrees);
    }

    public void resetPivot()
    {
        // Clearing the pivot makes the next Update fall back to the long-axis pivot.
        customPivotLocal = null;
    }
}
