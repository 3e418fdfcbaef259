/*
 * Stores which jaw bases are enabled before and after leaving the add-base trim stage, and moves
 * between that stage and the add-base stage. doAction waits for the trim rebuild callback. It then
 * ends trim, applies the target base flags, begins the add-base stage and regenerates the bases.
 * undoAction restores the previous flags and reopens trim without any rebuild.
 */
using Scripts.State.Stages;
using System.Collections.Generic;
using UnityEngine.Events;

namespace Undo
{
    public class AddBaseTrimEnd : _UndoAction
    {
        public List<bool> previousEnabledBases;
        public List<bool> targetEnabledBases;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            // These defaults remain when visDataVersion is below 2, because such files hold no
            // base lists. Undo then disables both bases and redo enables both.
            previousEnabledBases = new List<bool>() { false, false };
            targetEnabledBases = new List<bool>() { true, true };

            if (vfr.visDataVersion >= 2) // add base was added in version 2
            {
                previousEnabledBases = vfr.readListBool(getVisHistoryName(0, "BoolList"));
                targetEnabledBases = vfr.readListBool(getVisHistoryName(1, "BoolList"));
            }
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(previousEnabledBases, getVisHistoryName(0, "BoolList"));
            vfw.write(targetEnabledBases, getVisHistoryName(1, "BoolList"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.occlusalPlaneAddBaseStageController.setJawBasesEnabled(previousEnabledBases);

            sm.occlusalPlaneAddBaseStageController.endStage();
            sm.addBaseTrimStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.ADD_BASE_TRIM);
        }

        public override void doAction(StateManager sm)
        {
            sm.addBaseTrimStageController.rebuildAsyncWithCallback(() =>
            {
                sm.addBaseTrimStageController.endStage();

                sm.occlusalPlaneAddBaseStageController.setJawBasesEnabled(targetEnabledBases);
                sm.occlusalPlaneAddBaseStageController.beginStage();
                sm.occlusalPlaneAddBaseStageController.regenerateBases(null);
                sm.setActiveStage(StateManager.ActiveStage.OCCLUSAL_PLANE_ADD_BASE);
            });

            
        }
    }
}
