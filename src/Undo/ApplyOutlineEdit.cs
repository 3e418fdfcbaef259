/*
 * Moves between the selected-tooth outline stage and the outline stage for one jaw model. doAction
 * ends the selected stage and opens the outline stage for modelIndex. undoAction ends the outline
 * stage and reopens the selected stage with both the jaw and the tooth index.
 */
namespace Undo
{
    public class ApplyOutlineEdit : _UndoAction
    {
        public int modelIndex;
        public int toothIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            modelIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            toothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(modelIndex, getVisHistoryName(0, "Int"));
            vfw.write(toothIndex, getVisHistoryName(1, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothOutlineStageController.endStage();
            // The selection indices are set before beginStage so that the stage sees the recorded
            // jaw and tooth when it starts. The same order is used for targetJawModelIndex in
            // doAction.
            sm.separationToothOutlineSelectedStageController.selectedJawIndex = modelIndex;
            sm.separationToothOutlineSelectedStageController.selectedToothIndex = toothIndex;
            sm.separationToothOutlineSelectedStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE_SELECTED);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothOutlineSelectedStageController.endStage();
            sm.separationToothOutlineStageController.targetJawModelIndex = modelIndex;
            sm.separationToothOutlineStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE);
        }
    }
}
