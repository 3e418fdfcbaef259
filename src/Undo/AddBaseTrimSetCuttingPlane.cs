/*
 * Runs the inherited cutting-plane undo step against the add-base trim stage controller.
 */
using Scripts.State.Stages;

namespace Undo
{
    public class AddBaseTrimSetCuttingPlane : TrimSetCuttingPlane
    {
        protected override TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.addBaseTrimStageController;
        }
    }
}
