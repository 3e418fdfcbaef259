/*
 * Moves from the add-base stage to the idle model stage after the controller cuts and builds the
 * base. The stage switch happens only inside the completion callback. Undo reopens the add-base
 * stage and regenerates the bases. The action stores no data, so its load and save methods are
 * empty.
 */
using Scripts.State.Stages;
using UnityEngine.Events;

namespace Undo
{
    public class ApplyAddBaseInOcclusalPlane : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr)
        {
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
        }

        public override void undoAction(StateManager sm)
        {
            sm.idleModelStageController.endStage();
            sm.occlusalPlaneAddBaseStageController.beginStage();
            sm.occlusalPlaneAddBaseStageController.regenerateBases(null);
            sm.setActiveStage(StateManager.ActiveStage.OCCLUSAL_PLANE_ADD_BASE);
        }

        public override void doAction(StateManager sm)
        {
            sm.occlusalPlaneAddBaseStageController.cutAndBuildBase(() =>
            {
                sm.occlusalPlaneAddBaseStageController.endStage();
                sm.idleModelStageController.beginStage();
                sm.setActiveStage(StateManager.ActiveStage.MODEL_IDLE);
            });

            
        }
    }
}
