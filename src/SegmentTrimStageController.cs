using UnityEngine;

public class SegmentTrimStageController : TrimGeneralStageController {
    public override string stageName { get; } = "SegmentTrimStageController";

    /// <summary>
    /// Forwards the free-hand path to the segmentation trim on the parent StateManager, not the jaw
    /// trim.
    /// </summary>
    protected override void CallSetFreeHandPath(Matrix4x4 cameraMatrix) {
        GetComponentInParent<StateManager>()._segmentationTrimSetFreeHandPath(
            previousFreeHandPathCompute, freeHandWorldToScreenMatrix, freeHandPathCompute, cameraMatrix);
    }

    /// <summary>
    /// Bundles each plane and point value alongside its counterpart field for the segmentation
    /// trim.
    /// </summary>
    protected override void CallSetCuttingPlane() {
        GetComponentInParent<StateManager>()._segmentationTrimSetCuttingPlane(
            new PlaneSettingBundle(pPlaneP, planePosition, pPlaneN, planeNormal, pPoint1, point1, pPoint2, point2));
    }

    // End and begin behaviour. Trim was accidentally used many times for JAWS, segmentation trim we dont want to lose
    // model shaving information
    protected override bool endStageModelCleaningEnabled => false;
}
