/*
 * Records rotating the axis of one tooth during axis setup. Both directions pass a stored
 * quaternion to rotateAxis for toothIndex: targetQuaternion on doAction and previousQuaternion on
 * undoAction. Undo therefore needs no inverse computed from the current axis. The three fields are
 * saved and loaded under slots 0 to 2.
 */
using UnityEngine;

namespace Undo{
    public class SegmentAxisSetupRotate : _UndoAction
    {
        public int toothIndex;
        public Quaternion previousQuaternion, targetQuaternion;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            toothIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            previousQuaternion = vfr.readQuaternion(getVisHistoryName(1, "Quaternion"));
            targetQuaternion = vfr.readQuaternion(getVisHistoryName(2, "Quaternion"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(toothIndex, getVisHistoryName(0, "Int"));
            vfw.write(previousQuaternion, getVisHistoryName(1, "Quaternion"));
            vfw.write(targetQuaternion, getVisHistoryName(2, "Quaternion"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.rotateAxis(toothIndex, previousQuaternion);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.rotateAxis(toothIndex, targetQuaternion);
        }
    }
}
