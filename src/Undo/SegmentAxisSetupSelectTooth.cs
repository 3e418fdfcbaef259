/*
 * Records selecting a tooth in axis setup, keeping both the newly selected index and the one
 * selected before it. doAction selects index, and undoAction reselects oldIndex. In both save and
 * load, slot 0 holds index and slot 1 holds oldIndex.
 */
using UnityEngine;

namespace Undo{
    public class SegmentAxisSetupSelectTooth : _UndoAction
    {
        public int index, oldIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            index = vfr.readInt(getVisHistoryName(0,"Int"));
            oldIndex = vfr.readInt(getVisHistoryName(1,"Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(index, getVisHistoryName(0,"Int"));
            vfw.write(oldIndex, getVisHistoryName(1,"Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.selectTooth(oldIndex);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.selectTooth(index);
        }
    }
}
