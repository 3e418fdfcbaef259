/*
 * Add-base stage variant that limits every jaw accessor to separated (segmented) jaw models only.
 */
using UnityEngine;

public class SegmentAddBaseStageController : AddBaseGeneralStageController {
    public override string stageName {
        get {
            return "SegmentAddBaseStageController";
        }
    }
    public override bool onlySeparatedJaws {
        get {
            return true;
        }
    }
}
