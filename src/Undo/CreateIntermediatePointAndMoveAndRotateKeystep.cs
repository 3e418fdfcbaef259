/*
 * Records adding an intermediate movement point to one jaw's timeline and setting one tooth's end
 * position and rotation at that point, so the change can be redone, undone and kept in saved
 * history. doAction creates the point, stores the index the controller returns in keystepIndex,
 * and then sets the pose. undoAction removes the point at that same index.
 */
using UnityEngine;

namespace Undo
{
    public class CreateIntermediatePointAndMoveAndRotateKeystep : _UndoAction
    {
        public int timelineStep;
        public int jawIndex;
        public int toothIndex;
        public Vector3 fromPosition, toPosition;
        public Quaternion fromRotation, toRotation;
        public int keystepIndex;

        /// <summary>
        /// Each field is read under the same slot number and type tag that doSaveToVis writes it
        /// with, so the two methods must change together. Slot 7 restores keystepIndex, so a loaded
        /// action can still remove its point on undo.
        /// </summary>
        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            toothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            fromPosition = vfr.readVector3(getVisHistoryName(2, "Vector3"));
            toPosition = vfr.readVector3(getVisHistoryName(3, "Vector3"));
            fromRotation = vfr.readQuaternion(getVisHistoryName(4, "Quaternion"));
            toRotation = vfr.readQuaternion(getVisHistoryName(5, "Quaternion"));
            timelineStep = vfr.readInt(getVisHistoryName(6, "Int"));
            keystepIndex = vfr.readInt(getVisHistoryName(7, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(toothIndex, getVisHistoryName(1, "Int"));
            vfw.write(fromPosition, getVisHistoryName(2, "Vector3"));
            vfw.write(toPosition, getVisHistoryName(3, "Vector3"));
            vfw.write(fromRotation, getVisHistoryName(4, "Quaternion"));
            vfw.write(toRotation, getVisHistoryName(5, "Quaternion"));
            vfw.write(timelineStep, getVisHistoryName(6, "Int"));
            vfw.write(keystepIndex, getVisHistoryName(7, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.removeIntermediateMovementPoint(jawIndex, timelineStep, keystepIndex);
        }

        public override void doAction(StateManager sm)
        {
            // The returned index replaces keystepIndex before the pose is set, so undoAction and
            // any later save refer to the point created on this run.
            keystepIndex = sm.alignStageController.createIntermediateMovementPoint(jawIndex, timelineStep);
            sm.alignStageController.setEndMoveAndRotationOfKeystep(jawIndex, toothIndex, toPosition, toRotation, keystepIndex);
        }
    }
}
