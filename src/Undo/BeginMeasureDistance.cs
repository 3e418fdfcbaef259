/*
 * Switches between the idle model stage and the distance measurement stage. Each direction ends
 * the current stage before beginning the other, then updates the active stage. It holds no data,
 * so load and save are empty.
 */
namespace Undo
{
    public class BeginMeasureDistance : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr)
        {
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
        }

        public override void undoAction(StateManager sm)
        {
            sm.distanceMeasurementStageController.endStage();
            sm.idleModelStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.MODEL_IDLE);
        }

        public override void doAction(StateManager sm)
        {
            sm.idleModelStageController.endStage();
            sm.distanceMeasurementStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.DISTANCE_MEASUREMENT);
        }
    }
}
