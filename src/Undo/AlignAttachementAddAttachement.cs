/*
 * Records an attachement placed on a tooth, found by jaw, tooth and attachement indices, with its
 * model id and height. doAction adds it through the align stage controller. undoAction removes it
 * by the three indices alone, so only the add needs the id and height.
 */
using UnityEngine;

namespace Undo
{
    public class AlignAttachementAddAttachement : _UndoAction
    {
        public int jawIndex;
        public int toothIndex;
        public int attachementIndex;
        public string attachementId;
        public AttachementHeight attachementHeight;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            toothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            attachementIndex = vfr.readInt(getVisHistoryName(2, "Int"));
            attachementId = vfr.readString(getVisHistoryName(3, "String"));
            // The height is stored as its int value and cast back on load. A saved number maps to
            // whichever AttachementHeight member now has that value.
            attachementHeight = (AttachementHeight) vfr.readInt(getVisHistoryName(4, "AttachementHeight"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(toothIndex, getVisHistoryName(1, "Int"));
            vfw.write(attachementIndex, getVisHistoryName(2, "Int"));
            vfw.write(attachementId, getVisHistoryName(3, "String"));
            vfw.write((int)attachementHeight, getVisHistoryName(4, "AttachementHeight"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.removeToothAttachement(jawIndex, toothIndex, attachementIndex);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.addToothAttachement(jawIndex, toothIndex, attachementIndex, attachementId, attachementHeight);
        }
    }
}
