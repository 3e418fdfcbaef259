/*
 * Records moving an attachement on a tooth, keeping its position and rotation from before and
 * after the move. doAction and undoAction call setAttachementPosRot on the same jaw, tooth and
 * attachement indices. The new pose applies the move and the old pose reverts it.
 */
using UnityEngine;

namespace Undo
{
    public class AlignAttachementRelocateAttachement : _UndoAction
    {
        public int jawIndex;
        public int toothIndex;
        public int attachementIndex;
        /// <summary>
        /// Old and new values share a declaration but are saved separately. The old pose goes at
        /// indices 3 and 4 and the new pose at 5 and 6. Each pose is written as a Vector3 followed
        /// by a Quaternion.
        /// </summary>
        public Vector3 oldAttachementPos, newAttachementPos;
        public Quaternion oldAttachementRot, newAttachementRot;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            toothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            attachementIndex = vfr.readInt(getVisHistoryName(2, "Int"));
            oldAttachementPos = vfr.readVector3(getVisHistoryName(3, "Vector3"));
            oldAttachementRot = vfr.readQuaternion(getVisHistoryName(4, "Quaternion"));
            newAttachementPos = vfr.readVector3(getVisHistoryName(5, "Vector3"));
            newAttachementRot = vfr.readQuaternion(getVisHistoryName(6, "Quaternion"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(toothIndex, getVisHistoryName(1, "Int"));
            vfw.write(attachementIndex, getVisHistoryName(2, "Int"));
            vfw.write(oldAttachementPos, getVisHistoryName(3, "Vector3"));
            vfw.write(oldAttachementRot, getVisHistoryName(4, "Quaternion"));
            vfw.write(newAttachementPos, getVisHistoryName(5, "Vector3"));
            vfw.write(newAttachementRot, getVisHistoryName(6, "Quaternion"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.setAttachementPosRot(
                jawIndex, toothIndex, attachementIndex, oldAttachementPos, oldAttachementRot);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.setAttachementPosRot(
                jawIndex, toothIndex, attachementIndex, newAttachementPos, newAttachementRot);
        }
    }
}
