/*
 * Moves a jaw model from the separation idle stage into tooth point selection and back. doAction
 * resets the point selection state, targets modelIndex, begins the stage and computes the model
 * graph. The stage becomes active only when that callback runs. undoAction ends point selection,
 * frees the graph, and reopens the idle stage with the same jaw selected.
 */
using Scripts.State.Stages;
using UnityEngine;
using UnityEngine.Events;

namespace Undo
{
    public class BeginSeparation : _UndoAction
    {
        public int modelIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            modelIndex = vfr.readInt(getVisHistoryName(0, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(modelIndex, getVisHistoryName(0, "Int"));
        }


        public override void doAction(StateManager sm)
        {
            sm.separationIdleStageController.endStage();

            sm.separationToothPointsSelectionStageController.resetState();
            sm.separationToothPointsSelectionStageController.targetJawModelIndex = modelIndex;
            sm.separationToothPointsSelectionStageController.beginStage();
            sm.separationToothPointsSelectionStageController.calculateModelGraphWithCallback(() =>
            {
                sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_POINTS);
            });
            
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.endStage();
            // Releases the graph that calculateModelGraphWithCallback built in doAction, after the
            // stage has ended.
            sm.separationToothPointsSelectionStageController.freeModelGraph();
            
            sm.separationIdleStageController.selectedJawModelIndex = modelIndex;
            sm.separationIdleStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_IDLE);
        }
    }
}
