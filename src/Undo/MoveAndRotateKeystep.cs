/*
 * Records changing the end position and rotation of one tooth at an existing keystep. Both
 * directions call the same setter with the same jaw, tooth and keystep indices: doAction with the
 * to values, undoAction with the from values. The record therefore holds absolute poses rather
 * than a difference. The fields are saved and loaded under matching slot keys.
 */
using UnityEngine;

namespace Undo
{
    public class MoveAndRotateKeystep : _UndoAction
    {
        public int jawIndex;
        public int toothIndex;
        public Vector3 fromPosition, toPosition;
        public Quaternion fromRotation, toRotation;
        public int keystepIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            toothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            fromPosition = vfr.readVector3(getVisHistoryName(2, "Vector3"));
            toPosition = vfr.readVector3(getVisHistoryName(3, "Vector3"));
            fromRotation = vfr.readQuaternion(getVisHistoryName(4, "Quaternion"));
            toRotation = vfr.readQuaternion(getVisHistoryName(5, "Quaternion"));
            keystepIndex = vfr.readInt(getVisHistoryName(6, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(toothIndex, getVisHistoryName(1, "Int"));
            vfw.write(fromPosition, getVisHistoryName(2, "Vector3"));
            vfw.write(toPosition, getVisHistoryName(3, "Vector3"));
            vfw.write(fromRotation, getVisHistoryName(4, "Quaternion"));
            vfw.write(toRotation, getVisHistoryName(5, "Quaternion"));
            vfw.write(keystepIndex, getVisHistoryName(6, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            // Undo writes the stored from pose back, so the result does not depend on the tooth's
            // current pose. It does rely on keystepIndex still naming the same keystep.
            sm.alignStageController.setEndMoveAndRotationOfKeystep(jawIndex, toothIndex, fromPosition, fromRotation, keystepIndex);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.setEndMoveAndRotationOfKeystep(jawIndex, toothIndex, toPosition, toRotation, keystepIndex);
        }
    }
}
