/*
 * Records applying the base in the segment add-base stage and moving on to alignment, with no
 * stored data. doAction cuts and builds the base, then switches to ALIGN_MOVE in the completion
 * callback. undoAction ends alignment, reopens the add-base stage and regenerates the bases with
 * no callback.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Undo{
    public class SegmentApplyAddBase : _UndoAction
    {
        
        protected override void doLoadFromVis(VisFileReader vfr)
        {}

        protected override void doSaveToVis(VisFileWriter vfw)
        {}

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.endStage();
            sm.segmentAddBaseStageController.beginStage();
            sm.segmentAddBaseStageController.regenerateBases(null);
            sm.setActiveStage(StateManager.ActiveStage.SEGMENT_ADD_BASE);
        }

        public override void doAction(StateManager sm)
        {
            sm.segmentAddBaseStageController.cutAndBuildBase(()=>{
                sm.segmentAddBaseStageController.endStage();
                sm.alignStageController.beginStage();
                sm.setActiveStage(StateManager.ActiveStage.ALIGN_MOVE);
            });
        }
    }
}
