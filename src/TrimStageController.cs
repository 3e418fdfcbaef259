using UnityEngine;

/// <summary>
/// Model-mode trim stage: plane and free-hand cuts of the jaw meshes, recorded as the Trim* undo actions.
/// </summary>
public class TrimStageController : TrimGeneralStageController {
    public override string stageName { get; } = "TrimStageController";

    protected override void CallSetFreeHandPath(Matrix4x4 cameraMatrix) {
        GetComponentInParent<StateManager>()._trimSetFreeHandPath(
            previousFreeHandPathCompute, freeHandWorldToScreenMatrix, freeHandPathCompute, cameraMatrix);
    }

    protected override void CallSetCuttingPlane() {
        GetComponentInParent<StateManager>()._trimSetCuttingPlane(
            new PlaneSettingBundle(pPlaneP, planePosition, pPlaneN, planeNormal, pPoint1, point1, pPoint2, point2));
    }
}
