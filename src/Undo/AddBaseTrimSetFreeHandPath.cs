/*
 * Runs the inherited free-hand path undo step against the add-base trim stage controller.
 */
using Scripts.State.Controllers;
using Scripts.State.Stages;

namespace Undo
{
    public class AddBaseTrimSetFreeHandPath : TrimSetFreeHandPath
    {
        protected override TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.addBaseTrimStageController;
        }
    }
}
