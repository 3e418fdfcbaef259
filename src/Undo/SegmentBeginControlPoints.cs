/*
 * Records entering the tooth control point selection stage from aligner idle, with no stored data.
 * doAction resets the stage, targets jaw model 0, begins the stage and computes the model graph.
 * It switches the active stage only in the graph callback. undoAction ends the stage, frees the
 * model graph and returns to ALIGNER_IDLE.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Undo{
    public class SegmentBeginControlPoints : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr){}
        protected override void doSaveToVis(VisFileWriter vfw){}

        public override void undoAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.endStage();
            sm.separationToothPointsSelectionStageController.freeModelGraph();
            sm.idleAlignerStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.ALIGNER_IDLE);
        }

        public override void doAction(StateManager sm)
        {
            sm.idleAlignerStageController.endStage();
            sm.separationToothPointsSelectionStageController.resetState();
            sm.separationToothPointsSelectionStageController.targetJawModelIndex = 0;
            sm.separationToothPointsSelectionStageController.beginStage();
            sm.separationToothPointsSelectionStageController.calculateModelGraphWithCallback(()=>{
                sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_POINTS);
            });
        }
    }
}
