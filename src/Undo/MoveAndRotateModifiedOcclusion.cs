/*
 * Records moving and rotating the modified occlusion in the align stage. doAction applies the
 * stored to position and rotation, and undoAction applies the from position and rotation, both
 * through the same setter. Each direction therefore sets an absolute pose rather than applying a
 * difference. The four values are saved and loaded under slots 0 to 3.
 */
using UnityEngine;

namespace Undo
{
    public class MoveAndRotateModifiedOcclusion : _UndoAction
    {
        public Vector3 fromPosition, toPosition;
        public Quaternion fromRotation, toRotation;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            fromPosition = vfr.readVector3(getVisHistoryName(0, "Vector3"));
            toPosition = vfr.readVector3(getVisHistoryName(1, "Vector3"));
            fromRotation = vfr.readQuaternion(getVisHistoryName(2, "Quaternion"));
            toRotation = vfr.readQuaternion(getVisHistoryName(3, "Quaternion"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(fromPosition, getVisHistoryName(0, "Vector3"));
            vfw.write(toPosition, getVisHistoryName(1, "Vector3"));
            vfw.write(fromRotation, getVisHistoryName(2, "Quaternion"));
            vfw.write(toRotation, getVisHistoryName(3, "Quaternion"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.setMoveAndRotationOfModifiedOcclusion(fromPosition, fromRotation);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.setMoveAndRotationOfModifiedOcclusion(toPosition, toRotation);
        }
    }
}
