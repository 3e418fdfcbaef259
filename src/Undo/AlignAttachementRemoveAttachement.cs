/*
 * Records removing an attachement from a tooth, keeping what is needed to rebuild it: model id,
 * height, and its last position and rotation. doAction removes it by jaw, tooth and attachement
 * index. undoAction re-adds it with the id and height, then restores the saved pose.
 */
using UnityEngine;

namespace Undo
{
    public class AlignAttachementRemoveAttachement : _UndoAction
    {
        public int jawIndex;
        public int toothIndex;
        public int attachementIndex;
        public string attachementId;
        public AttachementHeight attachementHeight;
        /// <summary>
        /// This is the pose the attachement had when it was removed. AlignAttachementAddAttachement
        /// stores no pose.
        /// </summary>
        public Vector3 lastAttachementPos;
        public Quaternion lastAttachementRot;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            toothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            attachementIndex = vfr.readInt(getVisHistoryName(2, "Int"));
            attachementId = vfr.readString(getVisHistoryName(3, "String"));
            attachementHeight = (AttachementHeight) vfr.readInt(getVisHistoryName(4, "AttachementHeight"));
            lastAttachementPos = vfr.readVector3(getVisHistoryName(5, "Vector3"));
            lastAttachementRot = vfr.readQuaternion(getVisHistoryName(6, "Quaternion"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(toothIndex, getVisHistoryName(1, "Int"));
            vfw.write(attachementIndex, getVisHistoryName(2, "Int"));
            vfw.write(attachementId, getVisHistoryName(3, "String"));
            vfw.write((int)attachementHeight, getVisHistoryName(4, "AttachementHeight"));
            vfw.write(lastAttachementPos, getVisHistoryName(5, "Vector3"));
            vfw.write(lastAttachementRot, getVisHistoryName(6, "Quaternion"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.addToothAttachement(jawIndex, toothIndex, attachementIndex, attachementId, attachementHeight);
            // The pose is set after the add because addToothAttachement takes no position or
            // rotation. The restored attachement gets its recorded pose only from this call.
            sm.alignStageController.setAttachementPosRot(jawIndex, toothIndex, attachementIndex, lastAttachementPos, lastAttachementRot);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.removeToothAttachement(jawIndex, toothIndex, attachementIndex);
        }
    }
}
