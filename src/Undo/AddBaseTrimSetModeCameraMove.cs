/*
 * Runs the inherited camera-move mode undo step against the add-base trim stage controller.
 */
using Scripts.State.Stages;

namespace Undo
{
    public class AddBaseTrimSetModeCameraMove : TrimSetModeCameraMove
    {
        protected override TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.addBaseTrimStageController;
        }
    }
}
