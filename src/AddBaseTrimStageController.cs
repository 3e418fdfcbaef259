using UnityEngine;

/// <summary>
/// The trim step inside the add-base flow (after the occlusal plane, before the base); records the AddBaseTrim* undo actions.
/// </summary>
public class AddBaseTrimStageController : TrimGeneralStageController {
    public override string stageName { get; } = "AddBaseTrimStageController";

    protected override void CallSetFreeHandPath(Matrix4x4 cameraMatrix) {
        GetComponentInParent<StateManager>()._addBaseTrimSetFreeHandPath(
            previousFreeHandPathCompute, freeHandWorldToScreenMatrix, freeHandPathCompute, cameraMatrix);
    }

    protected override void CallSetCuttingPlane() {
        GetComponentInParent<StateManager>()._addBaseTrimSetCuttingPlane(
            new PlaneSettingBundle(pPlaneP, planePosition, pPlaneN, planeNormal, pPoint1, point1, pPoint2, point2));
    }
}
