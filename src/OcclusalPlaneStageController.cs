using UnityEngine;

/// <summary>
/// Model-mode occlusal plane stage: the three picked points are recorded through the model-mode undo actions.
/// The stage name is the base's "OcclusalPlaneStageController".
/// </summary>
public class OcclusalPlaneStageController : OcclusalPlaneGeneralStageController {
    public override void addOcclusalPointAction(Vector3 pos) {
        GetComponentInParent<StateManager>()._addOcclusalPlanePoint(pos);
    }

    public override void moveOcclusalPointAction(int selectedIndex, Vector3 oldPos, Vector3 pos) {
        GetComponentInParent<StateManager>()._moveOcclusalPlanePoint(selectedIndex, oldPos, pos);
    }
}
