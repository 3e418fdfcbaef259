/*
 * Moves a jaw model from tooth point selection to the outline stage and back. doAction asks the
 * point selection controller to build outlines from its loops. Only in that callback does it end
 * point selection and open the outline stage for modelIndex. undoAction ends outlining, reopens
 * point selection on the same jaw, then restores the tooth index that was current.
 */
using Scripts.State.Stages;
using UnityEngine.Events;

namespace Undo
{
    public class BeginOutlining : _UndoAction
    {
        public int modelIndex;
        public int currentToothIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            modelIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            currentToothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(modelIndex, getVisHistoryName(0, "Int"));
            vfw.write(currentToothIndex, getVisHistoryName(1, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothOutlineStageController.endStage();
            sm.separationToothPointsSelectionStageController.targetJawModelIndex = modelIndex;
            sm.separationToothPointsSelectionStageController.beginStage();
            // setToothIndex comes after beginStage, so the recorded tooth is applied to a stage
            // that has already started.
            sm.separationToothPointsSelectionStageController.setToothIndex(currentToothIndex);
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_POINTS);
        }

        public override void doAction(StateManager sm)
        {

            sm.separationToothPointsSelectionStageController.buildOutlinesFromLoops(() =>
            {
                sm.separationToothPointsSelectionStageController.endStage();
                
                sm.separationToothOutlineStageController.targetJawModelIndex = modelIndex;
                sm.separationToothOutlineStageController.beginStage();
                sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE);
            });
        }
    }
}
