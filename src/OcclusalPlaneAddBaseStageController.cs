using UnityEngine;

/// <summary>
/// Model-mode add-base stage after the occlusal plane and the base trim; it works on every jaw, separated or not.
/// </summary>
public class OcclusalPlaneAddBaseStageController : AddBaseGeneralStageController {
    public override string stageName {
        get {
            return "OcclusalPlaneAddBaseStageController";
        }
    }

    public override bool onlySeparatedJaws {
        get {
            return false;
        }
    }
}
