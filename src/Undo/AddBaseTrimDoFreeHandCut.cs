/*
 * Runs the inherited free-hand cut undo step against the add-base trim stage controller.
 */
using Scripts.State.Stages;

namespace Undo
{
    public class AddBaseTrimDoFreeHandCut : TrimDoFreeHandCut
    {
        protected override TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.addBaseTrimStageController;
        }
    }
}
