/*
 * Records leaving distance measurement for the model idle stage, with no stored data. doAction
 * ends measurement and begins idle, and undoAction does the reverse. Each direction ends the
 * current stage before beginning the next, then sets the active stage.
 */
using UnityEngine;

namespace Undo
{
    public class EndMeasureDistance : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr)
        {}

        protected override void doSaveToVis(VisFileWriter vfw)
        {}

        public override void undoAction(StateManager sm)
        {
            sm.idleModelStageController.endStage();
            sm.distanceMeasurementStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.DISTANCE_MEASUREMENT);
        }

        public override void doAction(StateManager sm)
        {
            sm.distanceMeasurementStageController.endStage();
            sm.idleModelStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.MODEL_IDLE);
        }
    }
}
