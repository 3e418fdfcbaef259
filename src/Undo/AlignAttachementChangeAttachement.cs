/*
 * Records a swap of the model used by one attachement, keeping both the old and the new model id.
 * doAction and undoAction make the same changeAttachementModel call on the attachement at the
 * given jaw, tooth and attachement indices. The new id is passed to apply the change and the old
 * id to revert it.
 */
namespace Undo
{
    public class AlignAttachementChangeAttachement : _UndoAction
    {
        public int jawIndex;
        public int toothIndex;
        public int attachementIndex;
        public string oldAttachementId;
        public string newAttachementId;

        /// <summary>
        /// Both ids are kept, the old at index 3 and the new at index 4, because undo and redo each
        /// need the id they restore.
        /// </summary>
        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            toothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            attachementIndex = vfr.readInt(getVisHistoryName(2, "Int"));
            oldAttachementId = vfr.readString(getVisHistoryName(3, "String"));
            newAttachementId = vfr.readString(getVisHistoryName(4, "String"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(toothIndex, getVisHistoryName(1, "Int"));
            vfw.write(attachementIndex, getVisHistoryName(2, "Int"));
            vfw.write(oldAttachementId, getVisHistoryName(3, "String"));
            vfw.write(newAttachementId, getVisHistoryName(4, "String"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.changeAttachementModel(
                jawIndex, toothIndex, attachementIndex, oldAttachementId);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.changeAttachementModel(
                jawIndex, toothIndex, attachementIndex, newAttachementId);
        }
    }
}
