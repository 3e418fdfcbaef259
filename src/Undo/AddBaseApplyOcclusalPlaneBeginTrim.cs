/*
 * Stores an occlusal-plane shift and rotation, and moves between the orientation stage and the
 * add-base trim stage. doAction rebuilds the orientation stage with the stored transform. Once
 * that rebuild's callback runs, it marks the stage aligned, ends it and opens the trim stage.
 * undoAction first rebuilds the trim stage, then reopens orientation and rebuilds it with the
 * negated shift and inverse rotation. Stage changes sit inside callbacks, so the active stage
 * changes only after each asynchronous rebuild finishes.
 */
using Scripts.State.Stages;
using UnityEngine;

namespace Undo
{
    public class AddBaseApplyOcclusalPlaneBeginTrim : _UndoAction
    {
        public Vector3 shiftVector;
        public Quaternion rotation;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            // Each field is keyed by a slot index and a type name, and doSaveToVis uses the same
            // keys, so the two methods must change together.
            shiftVector = vfr.readVector3(getVisHistoryName(0, "Vector3"));
            rotation = vfr.readQuaternion(getVisHistoryName(1, "Quaternion"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(shiftVector, getVisHistoryName(0, "Vector3"));
            vfw.write(rotation, getVisHistoryName(1, "Quaternion"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.addBaseTrimStageController.rebuildAsyncWithCallback(() =>
            {
                sm.addBaseTrimStageController.endStage();
                
                sm.occlusalPlaneOrientStageController.beginStage();
                sm.occlusalPlaneOrientStageController.unsetAsAligned();
                sm.occlusalPlaneOrientStageController.rebuildAsyncWithCallback(-shiftVector, Quaternion.Inverse(rotation), false, () =>
                {
                    sm.setActiveStage(StateManager.ActiveStage.OCCLUSAL_PLANE_SET_ORIENT);
                });
            });
        }

        public override void doAction(StateManager sm)
        {
            sm.occlusalPlaneOrientStageController.setTextEnabled();
            sm.occlusalPlaneOrientStageController.rebuildAsyncWithCallback(shiftVector, rotation, true, () =>
            {
                sm.occlusalPlaneOrientStageController.setAsAligned();
                sm.occlusalPlaneOrientStageController.endStage();

                sm.addBaseTrimStageController.beginStage();
                sm.setActiveStage(StateManager.ActiveStage.ADD_BASE_TRIM);
            });
        }
    }
}
