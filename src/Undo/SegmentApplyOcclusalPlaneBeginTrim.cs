/*
 * Records applying the occlusal plane shift and rotation, then moving from the occlusal plane
 * stage to separation idle. doAction rebuilds with shiftVector and rotation; in the callback it
 * marks the plane aligned and switches stages. undoAction goes back to the occlusal plane stage,
 * clears the aligned mark and rebuilds with the negated shift and the inverse rotation.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Undo{
    public class SegmentApplyOcclusalPlaneBeginTrim : _UndoAction
    {
        public Vector3 shiftVector;
        public Quaternion rotation;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            shiftVector = vfr.readVector3(getVisHistoryName(0,"Vector3"));
            rotation = vfr.readQuaternion(getVisHistoryName(1,"Quaternion"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(shiftVector, getVisHistoryName(0,"Vector3"));
            vfw.write(rotation, getVisHistoryName(1,"Quaternion"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationIdleStageController.endStage();
            sm.segmentOcclusalPlaneStageController.beginStage();
            sm.segmentOcclusalPlaneStageController.unsetAsAligned();
            // The negated and inverted values reverse the stored ones. A shift of (0, 2, 0)
            // becomes (0, -2, 0), and a 30 degree turn about y becomes a -30 degree turn.
            sm.segmentOcclusalPlaneStageController.rebuildAsyncWithCallback(-shiftVector, Quaternion.Inverse(rotation),false, ()=>{
                sm.setActiveStage(StateManager.ActiveStage.SEGMENT_OCCLUSAL_PLANE);
            });
        }

        public override void doAction(StateManager sm)
        {
            sm.segmentOcclusalPlaneStageController.setTextEnabled();
            sm.segmentOcclusalPlaneStageController.rebuildAsyncWithCallback(shiftVector, rotation,true, ()=>{
                sm.segmentOcclusalPlaneStageController.setAsAligned();
                sm.segmentOcclusalPlaneStageController.endStage();
                sm.separationIdleStageController.beginStage();
                sm.setActiveStage(StateManager.ActiveStage.SEPARATION_IDLE);
            });
        }
    }
}
