/*
 * Records creating one keystep and setting only new end positions for several teeth, for undo,
 * redo and saved history. It uses the same jaw and tooth pairing and the same create-then-set
 * order as the move-and-rotate variant, but passes no rotation list. The index returned on
 * creation is kept in newKeystepIndex, so undoAction removes exactly that point.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Undo
{
    public class CreateKeyStepAndSetMoveOfMultipleTeeth : _UndoAction
    {
        public int timelineStep;
        public int[] jawIndexes;
        public int[] toothIndexes;
        public List<Vector3> oldPoses, newPoses;
        public int newKeystepIndex;

        /// <summary>
        /// Here slots 4 and 5 hold timelineStep and newKeystepIndex, while the rotation variant
        /// keeps them at 6 and 7. Records of the two classes therefore use different layouts.
        /// </summary>
        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndexes = vfr.readIntArray(getVisHistoryName(0, "IntArray"));
            toothIndexes = vfr.readIntArray(getVisHistoryName(1, "IntArray"));
            oldPoses = vfr.readListVector3(getVisHistoryName(2, "Vector3List"));
            newPoses = vfr.readListVector3(getVisHistoryName(3, "Vector3List"));
            timelineStep = vfr.readInt(getVisHistoryName(4, "Int"));
            newKeystepIndex = vfr.readInt(getVisHistoryName(5, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndexes, getVisHistoryName(0, "IntArray"));
            vfw.write(toothIndexes, getVisHistoryName(1, "IntArray"));
            vfw.write(oldPoses, getVisHistoryName(2, "Vector3List"));
            vfw.write(newPoses, getVisHistoryName(3, "Vector3List"));
            vfw.write(timelineStep, getVisHistoryName(4, "Int"));
            vfw.write(newKeystepIndex, getVisHistoryName(5, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.removeIntermediateMovementPoint(jawIndexes[0], this.timelineStep, newKeystepIndex);
        }

        public override void doAction(StateManager sm)
        {
            List<(int jawIndex,int toothIndex)> tuples = 
                jawIndexes.Zip(toothIndexes,(jawIndex, toothIndex) => (jawIndex, toothIndex)).ToList();
            newKeystepIndex = sm.alignStageController.createIntermediateMovementPoint(jawIndexes[0], this.timelineStep);
            // The cast gives the null a type, so the call resolves to the overload that takes a
            // List<Quaternion>. What happens to rotations depends on how
            // setEndMoveAndRotationOfKeystep treats a null list.
            sm.alignStageController.setEndMoveAndRotationOfKeystep(tuples,newPoses,(List<Quaternion>)null,newKeystepIndex);
        }
    }
}
