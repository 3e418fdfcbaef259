/*
 * Records stepping axis setup to the previous tooth, with no stored data. undoAction calls
 * nextToothIndex, the mirror of SegmentAxisSetupNextTooth.
 */
using UnityEngine;

namespace Undo{
    public class SegmentAxisSetupPreviousTooth : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr)
        {}

        protected override void doSaveToVis(VisFileWriter vfw)
        {}

        public override void undoAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.nextToothIndex();
        }

        public override void doAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.previousToothIndex();
        }
    }
}
