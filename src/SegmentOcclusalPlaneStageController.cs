/*
 * Occlusal plane stage for segmented jaws. Point additions and moves picked up from clicks are
 * handed to ApplicationAction's segment-specific PERFORM calls, which receive the position and,
 * for moves, the old position.
 */
using UnityEngine;
using Lean.Touch;
using g3;
using Lean.Gui;
using ExtensionMethods;

public class SegmentOcclusalPlaneStageController : OcclusalPlaneGeneralStageController {
    public override string stageName {
        get {
            return "SegmentOcclusalPlaneStageController";
        }
    }

    public override void addOcclusalPointAction(Vector3 pos) {
        applicationAction.PERFORM_SegmentAddOcclusalPoint(pos);
        return;
    }

    public override void moveOcclusalPointAction(int selectedIndex, Vector3 oldPos, Vector3 pos) {
        applicationAction.PERFORM_SegmentMoveOcclusalPoint(selectedIndex, oldPos, pos);
        return;
    }
}
