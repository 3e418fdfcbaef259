/*
 * Runs the inherited free-hand cut mode undo step against the add-base trim stage controller.
 */
using Scripts.State.Stages;

namespace Undo
{
    public class AddBaseTrimSetModeFreeHandCut : TrimSetModeFreeHandCut
    {
        protected override TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.addBaseTrimStageController;
        }
    }
}
