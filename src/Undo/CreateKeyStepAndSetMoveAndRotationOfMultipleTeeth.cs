/*
 * Records creating one new keystep on a timeline step and setting end positions and rotations for
 * several teeth at once, for undo, redo and saved history. The jaw and tooth arrays are paired by
 * position, so the jaw at i goes with the tooth at i. newPoses and newRots carry the targets for
 * those pairs. doAction stores the created keystep index in newKeystepIndex; undoAction removes
 * it, and the save methods persist it with the pose lists.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Undo
{
    public class CreateKeyStepAndSetMoveAndRotationOfMultipleTeeth : _UndoAction
    {
        public int timelineStep;
        public int[] jawIndexes;
        public int[] toothIndexes;
        public List<Vector3> oldPoses, newPoses;
        public List<Quaternion> oldRots, newRots;
        public int newKeystepIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndexes = vfr.readIntArray(getVisHistoryName(0, "IntArray"));
            toothIndexes = vfr.readIntArray(getVisHistoryName(1, "IntArray"));
            oldPoses = vfr.readListVector3(getVisHistoryName(2, "Vector3List"));
            newPoses = vfr.readListVector3(getVisHistoryName(3, "Vector3List"));
            oldRots = vfr.readListQuaternion(getVisHistoryName(4, "QuaternionList"));
            newRots = vfr.readListQuaternion(getVisHistoryName(5, "QuaternionList"));
            timelineStep = vfr.readInt(getVisHistoryName(6, "Int"));
            newKeystepIndex = vfr.readInt(getVisHistoryName(7, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndexes, getVisHistoryName(0, "IntArray"));
            vfw.write(toothIndexes, getVisHistoryName(1, "IntArray"));
            vfw.write(oldPoses, getVisHistoryName(2, "Vector3List"));
            vfw.write(newPoses, getVisHistoryName(3, "Vector3List"));
            vfw.write(oldRots, getVisHistoryName(4, "QuaternionList"));
            vfw.write(newRots, getVisHistoryName(5, "QuaternionList"));
            vfw.write(timelineStep, getVisHistoryName(6, "Int"));
            vfw.write(newKeystepIndex, getVisHistoryName(7, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            // Only the first jaw index is passed, the same jaw the point was created on in
            // doAction. An empty jawIndexes throws IndexOutOfRangeException here.
            sm.alignStageController.removeIntermediateMovementPoint(jawIndexes[0], this.timelineStep, newKeystepIndex);
        }

        public override void doAction(StateManager sm)
        {
            // Zip pairs the arrays element by element and stops at the shorter one. For example,
            // jawIndexes {0, 0, 1} with toothIndexes {5, 6} gives (0, 5) and (0, 6).
            List<(int jawIndex,int toothIndex)> tuples = 
                jawIndexes.Zip(toothIndexes,(jawIndex, toothIndex) => (jawIndex, toothIndex)).ToList();
            newKeystepIndex = sm.alignStageController.createIntermediateMovementPoint(jawIndexes[0], this.timelineStep);
            sm.alignStageController.setEndMoveAndRotationOfKeystep(tuples, newPoses, newRots, newKeystepIndex);
        }
    }
}
