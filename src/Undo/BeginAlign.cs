/*
 * Switches between the idle aligner stage and the align stage. Each direction ends the current
 * stage before beginning the other, then sets the matching active stage. It carries no data, so
 * load and save do nothing.
 */
namespace Undo
{
    public class BeginAlign : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr)
        {
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.endStage();
            sm.idleAlignerStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.ALIGNER_IDLE);
        }

        public override void doAction(StateManager sm)
        {
            sm.idleAlignerStageController.endStage();
            sm.alignStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.ALIGN_MOVE);
        }
    }
}
