/*
 * Records an intermediate movement point added on a jaw's timeline at a given step. doAction
 * creates the point and keeps the keystep index the controller returns. undoAction uses that
 * index, with the same jaw and step, to remove the point.
 */
namespace Undo
{
    public class CreateIntermediatePoint : _UndoAction
    {
        public int jawIndex;
        public int timelineStep;
        public int keystepIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            timelineStep = vfr.readInt(getVisHistoryName(1, "Int"));
            keystepIndex = vfr.readInt(getVisHistoryName(2, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(timelineStep, getVisHistoryName(1, "Int"));
            vfw.write(keystepIndex, getVisHistoryName(2, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.removeIntermediateMovementPoint(jawIndex, timelineStep, keystepIndex);
        }

        public override void doAction(StateManager sm)
        {
            // The returned index replaces any loaded keystepIndex, so after each redo, undo
            // targets the point that redo just created.
            keystepIndex = sm.alignStageController.createIntermediateMovementPoint(jawIndex, timelineStep);
        }
    }
}
