/*
 * Records opening outline editing for one tooth, as an undoable switch between two separation
 * stages. doAction ends the outline stage and begins the selected-tooth stage with modelIndex and
 * toothIndex. undoAction ends that stage and returns to the outline stage for the same jaw model.
 */
using Project.Structure;
using UnityEngine;

namespace Undo
{
    public class EditOutlining : _UndoAction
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
            sm.separationToothOutlineSelectedStageController.endStage();
            // In both directions the indices are assigned before beginStage, so each stage starts
            // with the jaw and tooth this record names.
            sm.separationToothOutlineStageController.targetJawModelIndex = modelIndex;
            sm.separationToothOutlineStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothOutlineStageController.endStage();
            sm.separationToothOutlineSelectedStageController.selectedJawIndex = modelIndex;
            sm.separationToothOutlineSelectedStageController.selectedToothIndex = toothIndex;
            sm.separationToothOutlineSelectedStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE_SELECTED);
        }
    }
}
