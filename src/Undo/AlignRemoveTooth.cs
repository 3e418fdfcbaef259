/*
 * Records a change to the step at which a tooth is removed, keeping both the new step and the one
 * it had before. doAction and undoAction make the same setToothRemovedAtStep call for the jaw and
 * tooth. step applies the change and previousStep reverts it.
 */
namespace Undo
{
    public class AlignRemoveTooth : _UndoAction
    {
        public int jawIndex;
        public int toothIndex;
        /// <summary>
        /// Both are plain step numbers, passed to the controller unchanged.
        /// </summary>
        public int step;
        public int previousStep;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            toothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            step = vfr.readInt(getVisHistoryName(2, "Int"));
            previousStep = vfr.readInt(getVisHistoryName(3, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(toothIndex, getVisHistoryName(1, "Int"));
            vfw.write(step, getVisHistoryName(2, "Int"));
            vfw.write(previousStep, getVisHistoryName(3, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.setToothRemovedAtStep(jawIndex, toothIndex, previousStep);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.setToothRemovedAtStep(jawIndex, toothIndex, step);
        }
    }
}
