/*
 * Runs the inherited plane cut undo step against the add-base trim stage controller.
 */
using Scripts.State.Stages;

namespace Undo
{
    public class AddBaseTrimDoPlaneCut : TrimDoPlaneCut
    {
        protected override TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.addBaseTrimStageController;
        }
    }
}
