/*
 * Records entering separation idle from aligner idle, with no stored data. undoAction ends
 * separation idle and returns to ALIGNER_IDLE.
 */
using UnityEngine;

namespace Undo{
    public class SegmentBeginSegmentSelection : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr){}
        protected override void doSaveToVis(VisFileWriter vfw){}

        public override void undoAction(StateManager sm)
        {
            sm.separationIdleStageController.endStage();
            sm.idleAlignerStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.ALIGNER_IDLE);
        }

        public override void doAction(StateManager sm)
        {
            sm.idleAlignerStageController.endStage();

            // This is set before beginStage, so the stage starts with index -1 rather than
            // whatever index it held from an earlier visit.
            sm.separationIdleStageController.selectedJawModelIndex = -1;
            sm.separationIdleStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_IDLE);
        }
    }
}
