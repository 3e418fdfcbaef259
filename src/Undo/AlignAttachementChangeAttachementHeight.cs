/*
 * Records a height change for one attachement, keeping both the old and the new AttachementHeight.
 * doAction and undoAction make the same changeAttachementHeight call on the attachement at the
 * given jaw, tooth and attachement indices. The new height applies the change and the old height
 * reverts it.
 */
namespace Undo
{
    public class AlignAttachementChangeAttachementHeight : _UndoAction
    {
        public int jawIndex;
        public int toothIndex;
        public int attachementIndex;
        public AttachementHeight oldAttachementHeight;
        public AttachementHeight newAttachementHeight;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            toothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            attachementIndex = vfr.readInt(getVisHistoryName(2, "Int"));
            // Heights are written as ints and cast back here with no range check. A stored number
            // outside the enum's members still loads, as an enum value with no name.
            oldAttachementHeight = (AttachementHeight) vfr.readInt(getVisHistoryName(3, "AttachementHeight"));
            newAttachementHeight = (AttachementHeight) vfr.readInt(getVisHistoryName(4, "AttachementHeight"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(toothIndex, getVisHistoryName(1, "Int"));
            vfw.write(attachementIndex, getVisHistoryName(2, "Int"));
            vfw.write((int)oldAttachementHeight, getVisHistoryName(3, "AttachementHeight"));
            vfw.write((int)newAttachementHeight, getVisHistoryName(4, "AttachementHeight"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.changeAttachementHeight(
                jawIndex, toothIndex, attachementIndex, oldAttachementHeight);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.changeAttachementHeight(
                jawIndex, toothIndex, attachementIndex, newAttachementHeight);
        }
    }
}
