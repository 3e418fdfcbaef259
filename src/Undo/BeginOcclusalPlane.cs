/*
 * Switches from the idle model stage into the occlusal plane orientation stage and back. Each
 * direction ends the current stage, begins the other, and then sets the matching ActiveStage
 * value. The saved history entry holds one integer.
 */
namespace Undo
{
    public class BeginOcclusalPlane : _UndoAction
    {
        public int modelIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            modelIndex = vfr.readInt(getVisHistoryName(0, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(modelIndex, getVisHistoryName(0, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.occlusalPlaneOrientStageController.endStage();
            sm.idleModelStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.MODEL_IDLE);
        }

        public override void doAction(StateManager sm)
        {
            sm.idleModelStageController.endStage();
            sm.occlusalPlaneOrientStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.OCCLUSAL_PLANE_SET_ORIENT);
        }
    }
}
