/*
 * Records deleting an intermediate movement point from one jaw, keeping every tooth's from and to
 * pose at that keystep so undo can rebuild the point. doAction removes the point. undoAction
 * recreates it at the same keystepIndex, writes the stored poses back tooth by tooth, and moves
 * the timeline to the saved step. The four pose arrays follow the order of the jaw's teethModels
 * list and share one length, which the save writes as a count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Undo
{
    public class DeleteIntermediatePoint : _UndoAction
    {
        public int jawIndex, keystepIndex, timelineStep;
        public Vector3[] allFromPos, allToPos;
        public Quaternion[] allFromRot, allToRot;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            keystepIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            timelineStep = vfr.readInt(getVisHistoryName(2, "Int"));
            // The count sizes all four arrays. Each tooth's entries are keyed by slot, type tag
            // and tooth index, so with a count of 3 the loop reads indices 0, 1 and 2.
            int count = vfr.readInt(getVisHistoryName(3, "PointsCount"));
            allFromPos = new Vector3[count];
            allFromRot = new Quaternion[count];
            allToPos = new Vector3[count];
            allToRot = new Quaternion[count];
            for (int i = 0; i < count; i++)
            {
                allFromPos[i] = vfr.readVector3(getVisHistoryName(3, "Vector3" + i));
                allFromRot[i] = vfr.readQuaternion(getVisHistoryName(4, "Quaternion" + i));
                allToPos[i] = vfr.readVector3(getVisHistoryName(5, "Vector3" + i));
                allToRot[i] = vfr.readQuaternion(getVisHistoryName(6, "Quaternion" + i));
            }
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(keystepIndex, getVisHistoryName(1, "Int"));
            vfw.write(timelineStep, getVisHistoryName(2, "Int"));
            vfw.write(allFromPos.Length, getVisHistoryName(3, "PointsCount"));
            for (int i = 0; i < allFromPos.Length; i++)
            {
                vfw.write(allFromPos[i], getVisHistoryName(3, "Vector3" + i));
                vfw.write(allFromRot[i], getVisHistoryName(4, "Quaternion" + i));
                vfw.write(allToPos[i], getVisHistoryName(5, "Vector3" + i));
                vfw.write(allToRot[i], getVisHistoryName(6, "Quaternion" + i));
            }
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.createIntermediateMovementPoint(jawIndex, timelineStep, keystepIndex);
            List<ToothModel> models = sm.alignStageController.jawModelInitializer.jawComposites[jawIndex].teethModels;

            // The stored arrays need at least models.Count entries, in the same tooth order as
            // when they were captured. Fewer entries throw IndexOutOfRangeException.
            for (int i = 0; i < models.Count; i++)
            {
                models[i].movements[keystepIndex].fromPos = allFromPos[i];
                models[i].movements[keystepIndex].fromRot = allFromRot[i];
                models[i].movements[keystepIndex].toPos = allToPos[i];
                models[i].movements[keystepIndex].toRot = allToRot[i];
                
                // The next keystep starts where this one ends, so its from pose takes the restored
                // to pose. With keystepIndex 2 and 4 movements, step 3 is updated; with
                // keystepIndex 3, there is no next step.
                if(keystepIndex < models[i].movements.Count - 1)
                {
                    models[i].movements[keystepIndex + 1].fromPos = allToPos[i];
                    models[i].movements[keystepIndex + 1].fromRot = allToRot[i];
                }

            }

            sm.alignStageController.timelineController.setTimelineStep(timelineStep, true, false);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.removeIntermediateMovementPoint(jawIndex, timelineStep, keystepIndex);
        }
    }
}
