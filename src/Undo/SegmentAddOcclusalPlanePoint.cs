/*
 * Records adding one occlusal plane point at pos. undoAction removes the last point rather than
 * the one at pos. It reverses the right addition only if any later additions have been undone
 * first.
 */
using UnityEngine;

namespace Undo{
    public class SegmentAddOcclusalPlanePoint : _UndoAction
    {
        public Vector3 pos;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            pos = vfr.readVector3(getVisHistoryName(0, "Vector3"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(pos, getVisHistoryName(0, "Vector3"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.segmentOcclusalPlaneStageController.removeLastOcclusalPlanePoint();
        }

        public override void doAction(StateManager sm)
        {
            sm.segmentOcclusalPlaneStageController.addOcclusalPlanePoint(pos);
        }
    }
}
