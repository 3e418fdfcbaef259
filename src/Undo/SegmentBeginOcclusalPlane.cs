/*
 * Records entering the segment occlusal plane stage from aligner idle, with no stored data. Each
 * direction ends the current stage controller, begins the other one, and then sets the active
 * stage to match.
 */
using UnityEngine;

namespace Undo{
    public class SegmentBeginOcclusalPlane : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr){}
        protected override void doSaveToVis(VisFileWriter vfw){}

        public override void undoAction(StateManager sm)
        {
            sm.segmentOcclusalPlaneStageController.endStage();
            sm.idleAlignerStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.ALIGNER_IDLE);
        }

        public override void doAction(StateManager sm)
        {
            sm.idleAlignerStageController.endStage();
            sm.segmentOcclusalPlaneStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEGMENT_OCCLUSAL_PLANE);
        }
    }
}
