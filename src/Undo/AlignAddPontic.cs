/*
 * Records a pontic placed between two teeth of one jaw, with its slot, slot count, fdi value and
 * rotation in degrees. doAction passes all seven fields to addPontic. undoAction removes the
 * pontic with only the jaw, the two neighbouring tooth indices and the slot. AlignRemovePontic
 * holds the same fields with the two calls swapped.
 */
namespace Undo
{
    public class AlignAddPontic : _UndoAction
    {
        public int jawIndex;
        public int leftToothIndex;
        public int rightToothIndex;
        public int slot;
        public int slotCount;
        public int fdi;
        public float rotationDeg;

        /// <summary>
        /// Fields are read in declaration order under indices 0 to 6. doSaveToVis writes the same
        /// index and type name for each field, so the two lists must stay matched.
        /// </summary>
        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            leftToothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
            rightToothIndex = vfr.readInt(getVisHistoryName(2, "Int"));
            slot = vfr.readInt(getVisHistoryName(3, "Int"));
            slotCount = vfr.readInt(getVisHistoryName(4, "Int"));
            fdi = vfr.readInt(getVisHistoryName(5, "Int"));
            rotationDeg = vfr.readFloat(getVisHistoryName(6, "Float"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndex, getVisHistoryName(0, "Int"));
            vfw.write(leftToothIndex, getVisHistoryName(1, "Int"));
            vfw.write(rightToothIndex, getVisHistoryName(2, "Int"));
            vfw.write(slot, getVisHistoryName(3, "Int"));
            vfw.write(slotCount, getVisHistoryName(4, "Int"));
            vfw.write(fdi, getVisHistoryName(5, "Int"));
            vfw.write(rotationDeg, getVisHistoryName(6, "Float"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.alignStageController.removePontic(jawIndex, leftToothIndex, rightToothIndex, slot);
        }

        public override void doAction(StateManager sm)
        {
            sm.alignStageController.addPontic(jawIndex, leftToothIndex, rightToothIndex, slot, slotCount, fdi, rotationDeg);
        }
    }
}
