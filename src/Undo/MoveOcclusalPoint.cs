/*
 * Records moving one occlusal plane point, identified by index, from oldPos to newPos. Both
 * directions call moveOcclusalPlanePoint with the same index, so index must keep naming the same
 * point while the record stays in history. doAction applies newPos and undoAction applies oldPos.
 */
using UnityEngine;

namespace Undo
{
    public class MoveOcclusalPoint : _UndoAction
    {
        public int index;
        public Vector3 oldPos, newPos;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            index = vfr.readInt(getVisHistoryName(0,"Int"));
            oldPos = vfr.readVector3(getVisHistoryName(1,"Vector3"));
            newPos = vfr.readVector3(getVisHistoryName(2,"Vector3"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(index, getVisHistoryName(0,"Int"));
            vfw.write(oldPos, getVisHistoryName(1,"Vector3"));
            vfw.write(newPos, getVisHistoryName(2,"Vector3"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.occlusalPlaneOrientStageController.moveOcclusalPlanePoint(index, oldPos);
        }

        public override void doAction(StateManager sm)
        {
            sm.occlusalPlaneOrientStageController.moveOcclusalPlanePoint(index, newPos);
        }
    }
}
