/*
 * Records entering the trim stage from the model idle stage, with no stored data. doAction
 * switches stages at once. undoAction first rebuilds the trim result asynchronously, and only in
 * its callback ends trim and returns to MODEL_IDLE.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Undo{
    public class ModelIdleBeginTrim : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr){}
        protected override void doSaveToVis(VisFileWriter vfw){}

        public override void undoAction(StateManager sm)
        {
            sm.trimStageController.rebuildAsyncWithCallback(()=>{
                sm.trimStageController.endStage();
                sm.idleModelStageController.beginStage();
                sm.setActiveStage(StateManager.ActiveStage.MODEL_IDLE);
            });
        }

        public override void doAction(StateManager sm)
        {
            sm.idleModelStageController.endStage();
            sm.trimStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.TRIM);
        }
    }
}
