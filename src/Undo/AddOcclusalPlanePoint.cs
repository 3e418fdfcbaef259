/*
 * Stores one occlusal-plane point picked in the orientation stage. Redo appends it through the
 * controller, and undo removes the most recently added point. Undo therefore relies on these
 * actions being undone in the reverse order of their additions.
 */
using UnityEngine;

namespace Undo
{
    public class AddOcclusalPlanePoint : _UndoAction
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
            sm.occlusalPlaneOrientStageController.removeLastOcclusalPlanePoint();
        }

        public override void doAction(StateManager sm)
        {
            sm.occlusalPlaneOrientStageController.addOcclusalPlanePoint(pos);
        }
    }
}
