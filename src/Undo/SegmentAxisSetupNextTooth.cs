/*
 * Records stepping axis setup to the next tooth, with no stored data. undoAction calls
 * previousToothIndex, so it relies on that call reversing nextToothIndex.
 */
using UnityEngine;

namespace Undo{
    public class SegmentAxisSetupNextTooth : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr)
        {}

        protected override void doSaveToVis(VisFileWriter vfw)
        {}

        public override void undoAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.previousToothIndex();
        }

        public override void doAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.nextToothIndex();
        }
    }
}
