/*
 * An undo action whose do, undo, save and load steps are all empty, so it changes no state in
 * either direction.
 */
using Context;

namespace Undo
{
    public class _BlankUndoAction : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr)
        {
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
        }

        public override void undoAction(StateManager sm)
        {
        }

        public override void doAction(StateManager sm)
        {
        }
    }
}
