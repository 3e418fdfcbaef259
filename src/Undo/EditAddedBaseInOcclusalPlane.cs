/*
 * Records applying a base in the occlusal-plane add-base stage, storing the optional height points
 * and which jaw bases were enabled before and after. doAction leaves the model idle stage,
 * switches to the add-base stage with the target base states and regenerates the bases. undoAction
 * restores the previous base states and height points, then rebuilds the base. It returns to the
 * model idle stage only in the completion callback.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Undo{
    public class EditAddedBaseInOcclusalPlane : _UndoAction
    {
        public Vector3? upperHeightPoint;
        public Vector3? lowerHeightPoint;
        public List<bool> previousBasesState;
        public List<bool> targetBasesState;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            // Each optional point is stored as an existence flag, followed by the vector only when
            // one is present. A null point therefore reads back as null, and no vector key is read
            // for it.
            bool upPointExists = vfr.readBoolean(getVisHistoryName(0, "Vector3Exists"));
            upperHeightPoint = null;
            if (upPointExists)
            {
                upperHeightPoint = vfr.readVector3(getVisHistoryName(0, "Vector3"));
            }
            bool downPointExists = vfr.readBoolean(getVisHistoryName(1, "Vector3Exists"));
            lowerHeightPoint = null;
            if (downPointExists)
            {
                lowerHeightPoint = vfr.readVector3(getVisHistoryName(1, "Vector3"));
            }
            // Records written before data version 2 have no base-state lists, so both lists
            // default to two true entries. From version 2 on, they are read from slots 2 and 3.
            previousBasesState = new List<bool>() { true, true };
            targetBasesState = new List<bool>() { true, true };
            if (vfr.visDataVersion >= 2)
            {
                previousBasesState = vfr.readListBool(getVisHistoryName(2, "BoolList"));
                targetBasesState = vfr.readListBool(getVisHistoryName(3, "BoolList"));
            }
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(upperHeightPoint.HasValue, getVisHistoryName(0, "Vector3Exists"));
            if (upperHeightPoint.HasValue)
            {
                vfw.write(upperHeightPoint.Value, getVisHistoryName(0, "Vector3"));
            }
            vfw.write(lowerHeightPoint.HasValue, getVisHistoryName(1, "Vector3Exists"));
            if (lowerHeightPoint.HasValue)
            {
                vfw.write(lowerHeightPoint.Value, getVisHistoryName(1, "Vector3"));
            }
            vfw.write(previousBasesState, getVisHistoryName(2, "BoolList"));
            vfw.write(targetBasesState, getVisHistoryName(3, "BoolList"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.occlusalPlaneAddBaseStageController.setJawBasesEnabled(previousBasesState);
            sm.occlusalPlaneAddBaseStageController.setHeightPointsManually(upperHeightPoint, lowerHeightPoint);
            
            // Ending the stage and switching to MODEL_IDLE both happen inside the callback, so the
            // stage change waits until cutAndBuildBase invokes it.
            sm.occlusalPlaneAddBaseStageController.cutAndBuildBase(() => {
                sm.occlusalPlaneAddBaseStageController.endStage();
                sm.idleModelStageController.beginStage();
                sm.setActiveStage(StateManager.ActiveStage.MODEL_IDLE);
            });
        }

        public override void doAction(StateManager sm)
        {
            sm.idleModelStageController.endStage();
            sm.setActiveStage(StateManager.ActiveStage.OCCLUSAL_PLANE_ADD_BASE);
            sm.occlusalPlaneAddBaseStageController.setJawBasesEnabled(targetBasesState);
            sm.occlusalPlaneAddBaseStageController.beginStage();
            sm.occlusalPlaneAddBaseStageController.regenerateBases(null);
        }
    }
}
