/*
 * Undoable editing commands, each a subclass of _UndoAction that stores the data needed to move
 * the editor between two states. Each class writes its fields to a VisFileWriter and reads them
 * back from a VisFileReader under numbered history slots, and the two methods must use the same
 * slot numbers and type names in the same order. doAction applies the change and undoAction
 * reverses it through the controllers held by StateManager. Stage-switching commands end the
 * current stage, begin the next one and then set the active stage. The segmentation trim classes
 * reuse the plain trim commands and only override which controller they target.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using FilenameHolder;
using g3;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Undo
{
    /// <summary>
    /// Free-hand crop on the trim stage: it keeps the meshes from before the cut and the drawn
    /// path, so that undo can rebuild both the geometry and the drawn loop.
    /// </summary>
    public class TrimDoFreeHandCut : _UndoAction
    {
        /// <summary>
        /// Subclasses override this hook so that the same save, load, do and undo logic runs on
        /// another trim controller, as the segmentation variant below does.
        /// </summary>
        virtual protected TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.trimStageController;
        }

        /// <summary>
        /// Mesh state from before the cut, which undoAction hands back to the controller; slot 0
        /// holds lowerMesh and slot 1 holds upperMesh.
        /// </summary>
        public SMesh lowerMesh;
        public SMesh upperMesh;
        /// <summary>
        /// The free-hand path in 2D, saved with the matrix below; the two are always passed
        /// together to setFreeHandLoopAndColorize.
        /// </summary>
        public List<Vector2d> vectors;
        public Matrix4x4 worldToScreenMatrix;

        /// <summary>
        /// Slots 0 to 3 must match doSaveToVis exactly, because every read is looked up by index
        /// and type name.
        /// </summary>
        protected override void doLoadFromVis(VisFileReader vfr)
        {
            lowerMesh = vfr.readSMesh(getVisHistoryName(0, "SMesh"));
            upperMesh = vfr.readSMesh(getVisHistoryName(1, "SMesh"));
            vectors = vfr.readListVector2d(getVisHistoryName(2, "ListVector2d"));
            worldToScreenMatrix = vfr.readMatrix4x4(getVisHistoryName(3, "Matrix4x4"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(lowerMesh, getVisHistoryName(0, "SMesh"));
            vfw.write(upperMesh, getVisHistoryName(1, "SMesh"));
            vfw.write(vectors, getVisHistoryName(2, "ListVector2d"));
            vfw.write(worldToScreenMatrix, getVisHistoryName(3, "Matrix4x4"));
        }

        /// <summary>
        /// Restores the meshes first and redraws the loop only from inside setOldDmesh's completion
        /// callback, so the loop and its colouring are applied to the restored meshes and not to
        /// the cropped ones.
        /// </summary>
        public override void undoAction(StateManager sm)
        {
            TrimGeneralStageController controller = trimController(sm);
            controller.setOldDmesh(lowerMesh, upperMesh, () =>
            {
                controller.setFreeHandLoopAndColorize(vectors, worldToScreenMatrix, () => { });
            });
        }

        /// <summary>
        /// Redo runs the crop again on the controller's current path and passes an empty callback,
        /// so nothing waits for the crop to finish.
        /// </summary>
        public override void doAction(StateManager sm)
        {
            trimController(sm).performFreeDrawCrop(() => { });
        }
    }

    /// <summary>
    /// Each Segmentation* class below overrides only trimController, so the base command's stored
    /// data and steps run against sm.segmentationTrimStageController instead of the general trim
    /// controller.
    /// </summary>
    public class SegmentationTrimSetModePlaneCut : TrimSetModePlaneCut
    {
        override protected TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.segmentationTrimStageController;
        }
    }

    public class SegmentationTrimDoPlaneCut : TrimDoPlaneCut
    {
        override protected TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.segmentationTrimStageController;
        }
    }

    public class SegmentationTrimSetModeFreeHandCut : TrimSetModeFreeHandCut
    {
        override protected TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.segmentationTrimStageController;
        }
    }

    public class SegmentationTrimDoFreeHandCut : TrimDoFreeHandCut
    {
        override protected TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.segmentationTrimStageController;
        }
    }

    public class SegmentationTrimSetModeCameraMove : TrimSetModeCameraMove
    {
        override protected TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.segmentationTrimStageController;
        }
    }

    public class SegmentationTrimSetFreeHandPath : TrimSetFreeHandPath
    {
        override protected TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.segmentationTrimStageController;
        }
    }

    public class SegmentationTrimSetCuttingPlane : TrimSetCuttingPlane
    {
        override protected TrimGeneralStageController trimController(StateManager sm)
        {
            return sm.segmentationTrimStageController;
        }
    }

    /// <summary>
    /// Moves from the segmentation trim stage to the separation idle stage; it stores no data, so
    /// its save and load are empty.
    /// </summary>
    public class SegmentationTrimEnd : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr) { }

        protected override void doSaveToVis(VisFileWriter vfw) { }

        /// <summary>
        /// Ends the stage that doAction began before restarting segmentation trim, then marks that
        /// stage as active.
        /// </summary>
        public override void undoAction(StateManager sm)
        {
            sm.separationIdleStageController.endStage();
            sm.segmentationTrimStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEGMENATION_TRIM);
        }

        public override void doAction(StateManager sm)
        {
            sm.segmentationTrimStageController.endStage();
            sm.separationIdleStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_IDLE);
        }
    }


    /// <summary>
    /// Finishes the jaw on the axis-tune stage and goes to the add-base stage, or goes straight to
    /// the align stage when every separated jaw is a closed gum.
    /// </summary>
    public class SegmentFinishJawGoToAddBase : _UndoAction
    {
        public int recolorJawIndex = 0;
        public List<bool> newBasesState;
        public List<bool> oldBasesState;
        /// <summary>
        /// Set only by doAction and not written to the history file; undoAction branches on it to
        /// end whichever stage the last doAction began.
        /// </summary>
        bool skipBaseClosed = false;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            // Slot 1 holds the old base states and slot 2 the new ones; the save below uses the
            // same order.
            recolorJawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            oldBasesState = vfr.readListBool(getVisHistoryName(1, "BoolList"));
            newBasesState = vfr.readListBool(getVisHistoryName(2, "BoolList"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(recolorJawIndex, getVisHistoryName(0, "Int"));
            vfw.write(oldBasesState, getVisHistoryName(1, "BoolList"));
            vfw.write(newBasesState, getVisHistoryName(2, "BoolList"));
        }

        /// <summary>
        /// When doAction skipped the base stage, only the align stage is ended and the base enable
        /// flags are left as they are; otherwise the old flags are restored before the base stage
        /// ends.
        /// </summary>
        public override void undoAction(StateManager sm)
        {
            if (skipBaseClosed)
            {
                sm.alignStageController.endStage();
            }
            else
            {
                sm.segmentAddBaseStageController.setJawBasesEnabled(oldBasesState);
                sm.segmentAddBaseStageController.endStage();
            }

            // The jaw index is set before beginStage so that it is already in place when the
            // axis-tune stage starts.
            sm.separationAxisTuneStageController.targetJawModelIndex = recolorJawIndex;
            sm.separationAxisTuneStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_AXIS_TUNE);
        }

        /// <summary>
        /// The new base flags are applied before the closed-gum check, so they are in effect on
        /// both branches.
        /// </summary>
        public override void doAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.endStage();
            sm.segmentAddBaseStageController.setJawBasesEnabled(newBasesState);
            skipBaseClosed = sm.areAllSeparatedJawsClosedGum();

            // All jaws are closed gum: the add-base stage is never begun, and control jumps to
            // ALIGN_MOVE after the closed-gum jaw names are disabled.
            if (skipBaseClosed)
            {
                sm.disableClosedGumJawNames();
                sm.alignStageController.beginStage();
                sm.setActiveStage(StateManager.ActiveStage.ALIGN_MOVE);
                return;
            }

            // The stage begins before the bases are regenerated, and the regenerate call is passed
            // null.
            sm.segmentAddBaseStageController.beginStage();
            sm.segmentAddBaseStageController.regenerateBases(null);
            sm.setActiveStage(StateManager.ActiveStage.SEGMENT_ADD_BASE);
        }
    }


    /// <summary>
    /// Moves from the axis-tune stage to the aligner idle stage; undo restarts axis tuning on the
    /// stored jaw index.
    /// </summary>
    public class SegmentFinishJawGoToAlignerIdle : _UndoAction
    {
        public int recolorJawIndex = 0;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            recolorJawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(recolorJawIndex, getVisHistoryName(0, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.idleAlignerStageController.endStage();
            sm.separationAxisTuneStageController.targetJawModelIndex = recolorJawIndex;
            sm.separationAxisTuneStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_AXIS_TUNE);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.endStage();
            sm.idleAlignerStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.ALIGNER_IDLE);
        }
    }

    /// <summary>
    /// Moves from the axis-tune stage back to separation idle; it has the same shape as the
    /// aligner-idle variant above and differs only in the target stage.
    /// </summary>
    public class SegmentFinishJawGoToJawSelection : _UndoAction
    {
        public int recolorJawIndex = 0;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            recolorJawIndex = vfr.readInt(getVisHistoryName(0, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(recolorJawIndex, getVisHistoryName(0, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationIdleStageController.endStage();
            sm.separationAxisTuneStageController.targetJawModelIndex = recolorJawIndex;
            sm.separationAxisTuneStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_AXIS_TUNE);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationAxisTuneStageController.endStage();
            sm.separationIdleStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_IDLE);
        }
    }

    /// <summary>
    /// Goes from separation idle to adding bases, or to aligning when all separated jaws are closed
    /// gum; this mirrors SegmentFinishJawGoToAddBase but starts from the idle stage.
    /// </summary>
    public class SegmentJawSelectionGoToAddBase : _UndoAction
    {
        public List<bool> previousEnabledBases;
        public List<bool> targetEnabledBases;
        /// <summary>
        /// As in SegmentFinishJawGoToAddBase, doAction records which branch it took so that
        /// undoAction ends the matching stage; the flag is not saved.
        /// </summary>
        bool skipBaseClosed = false;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            previousEnabledBases = vfr.readListBool(getVisHistoryName(0, "BoolList"));
            targetEnabledBases = vfr.readListBool(getVisHistoryName(1, "BoolList"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(previousEnabledBases, getVisHistoryName(0, "BoolList"));
            vfw.write(targetEnabledBases, getVisHistoryName(1, "BoolList"));
        }

        /// <summary>
        /// Restores previousEnabledBases only on the branch where the add-base stage was actually
        /// begun.
        /// </summary>
        public override void undoAction(StateManager sm)
        {
            if (skipBaseClosed)
            {
                sm.alignStageController.endStage();
            }
            else
            {
                sm.segmentAddBaseStageController.setJawBasesEnabled(previousEnabledBases);
                sm.segmentAddBaseStageController.endStage();
            }

            sm.separationIdleStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_IDLE);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationIdleStageController.endStage();
            sm.segmentAddBaseStageController.setJawBasesEnabled(targetEnabledBases);
            skipBaseClosed = sm.areAllSeparatedJawsClosedGum();
            
            if (skipBaseClosed)
            {
                sm.disableClosedGumJawNames();
                sm.alignStageController.beginStage();
                sm.setActiveStage(StateManager.ActiveStage.ALIGN_MOVE);
                return;
            }

            sm.segmentAddBaseStageController.beginStage();
            sm.segmentAddBaseStageController.regenerateBases(null);
            sm.setActiveStage(StateManager.ActiveStage.SEGMENT_ADD_BASE);
        }
    }

    /// <summary>
    /// Moves one occlusal-plane point; undo and redo each pass a stored absolute position for the
    /// same index, so running them twice gives the same result.
    /// </summary>
    public class SegmentMoveOcclusalPlanePoint : _UndoAction
    {
        public int index;
        public Vector3 newPos;
        public Vector3 oldPos;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            index = vfr.readInt(getVisHistoryName(0, "Int"));
            oldPos = vfr.readVector3(getVisHistoryName(1, "Vector3"));
            newPos = vfr.readVector3(getVisHistoryName(2, "Vector3"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(index, getVisHistoryName(0, "Int"));
            vfw.write(oldPos, getVisHistoryName(1, "Vector3"));
            vfw.write(newPos, getVisHistoryName(2, "Vector3"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.segmentOcclusalPlaneStageController.moveOcclusalPlanePoint(index, oldPos);
        }

        public override void doAction(StateManager sm)
        {
            sm.segmentOcclusalPlaneStageController.moveOcclusalPlanePoint(index, newPos);
        }
    }
    /// <summary>
    /// Leaves the tooth-outline stage for axis tuning by building teeth; undo swaps the unseparated
    /// mesh back in and returns to the outline stage.
    /// </summary>
    public class SegmentOutlineFinish : _UndoAction
    {
        public int modelIndex;
        /// <summary>
        /// The jaw mesh from before the teeth were built; undo reloads the model from it.
        /// </summary>
        public SMesh unseparatedSMesh;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            modelIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            unseparatedSMesh = vfr.readSMesh(getVisHistoryName(1, "SMesh"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(modelIndex, getVisHistoryName(0, "Int"));
            vfw.write(unseparatedSMesh, getVisHistoryName(1, "SMesh"));
        }

        /// <summary>
        /// An async void override: the caller cannot await it, so the stage switch at the end
        /// happens only after both awaited steps have completed.
        /// </summary>
        public async override void undoAction(StateManager sm)
        {
            // Order matters here: the model is reloaded from the unseparated mesh first, the built
            // teeth are destroyed next, and the graph is recalculated on the reloaded model last.
            await sm.separationAxisTuneStageController.reloadModelFromSMesh(unseparatedSMesh);
            sm.separationAxisTuneStageController.destroyBuiltTeeth();
            await sm.separationAxisTuneStageController.calculateModelGraphWithCallback();

            sm.separationAxisTuneStageController.endStage();
            sm.separationToothOutlineStageController.targetJawModelIndex = modelIndex;
            sm.separationToothOutlineStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE);
        }

        /// <summary>
        /// Declared async but awaits nothing; buildAllTeeth reports its result through the callback
        /// instead.
        /// </summary>
        public async override void doAction(StateManager sm)
        {
            sm.separationToothOutlineStageController.endStage();
            sm.separationAxisTuneStageController.targetJawModelIndex = modelIndex;
            sm.separationAxisTuneStageController.beginStage();
            sm.separationAxisTuneStageController.setupTeethBuilder();
            // The active stage is set to SEPARATION_AXIS_TUNE only when the callback reports
            // success. On failure the axis-tune stage has already begun but the active stage is
            // left as it was, and the only result is a log line.
            sm.separationAxisTuneStageController.buildAllTeeth(delegate (bool successfullySeparated)
            {
                if (successfullySeparated)
                {
                    Debug.Log("Teeth built");
                    sm.setActiveStage(StateManager.ActiveStage.SEPARATION_AXIS_TUNE);
                }
                else
                {
                    Debug.Log("Areas not found completely");
                }
            });
        }
    }

    /// <summary>
    /// Switches to model mode from whatever stage is active and remembers that stage for undo.
    /// </summary>
    public class SwitchToModelMode : _UndoAction
    {
        public StateManager.ActiveStage previousStage;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            // The stage is stored as its int value, so saved histories depend on the numeric
            // values of the ActiveStage members.
            previousStage = (StateManager.ActiveStage)vfr.readInt(getVisHistoryName(0, "Stage"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write((int)previousStage, getVisHistoryName(0, "Stage"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.idleModelStageController.endStage();
            // A switch made from a stage inside aligner mode returns to aligner mode, which picks
            // its stage again from the jaws' state.
            bool idle = previousStage == StateManager.ActiveStage.MODEL_IDLE || previousStage == StateManager.ActiveStage.ALIGN_MOVE;
            sm.beginIdleStage(idle ? previousStage : StateManager.ActiveStage.ALIGNER_IDLE);
        }

        public override void doAction(StateManager sm)
        {
            // The active stage is looked up and ended generically, because the switch can be made
            // from any stage.
            sm.getStage(sm.activeStage).endStage();
            sm.idleModelStageController.beginStage();
            sm.setActiveStage(StateManager.ActiveStage.MODEL_IDLE);
        }
    }
    /// <summary>
    /// Switches to aligner mode. The three flags are captured so that redo can choose the aligner
    /// stage from the jaws' progress.
    /// </summary>
    public class SwitchToAlignerMode : _UndoAction
    {
        public bool isSeparated = false;
        public bool isBaseAdded = false;
        public bool isAligned= false;

        public StateManager.ActiveStage previousStage;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            // Slot 0 holds the previous stage as an int, and slots 1 to 3 hold isSeparated,
            // isBaseAdded and isAligned in that order.
            previousStage = (StateManager.ActiveStage)vfr.readInt(getVisHistoryName(0, "Stage"));
            isSeparated = vfr.readBoolean(getVisHistoryName(1, "Bool"));
            isBaseAdded = vfr.readBoolean(getVisHistoryName(2, "Bool"));
            isAligned = vfr.readBoolean(getVisHistoryName(3, "Bool"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write((int)previousStage, getVisHistoryName(0, "Stage"));
            vfw.write(isSeparated, getVisHistoryName(1, "Bool"));
            vfw.write(isBaseAdded, getVisHistoryName(2, "Bool"));
            vfw.write(isAligned, getVisHistoryName(3, "Bool"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.getStage(sm.activeStage).endStage();
            // A switch made from a model stage that is not idle (occlusal plane, base, trims, measuring) returns to model mode's idle stage.
            bool modelStage = previousStage >= StateManager.ActiveStage.OCCLUSAL_PLANE_SET_ORIENT && previousStage <= StateManager.ActiveStage.TRIM;
            // The range test relies on the ActiveStage members from OCCLUSAL_PLANE_SET_ORIENT to
            // TRIM being declared next to each other; reordering the enum changes which stages map
            // to MODEL_IDLE.
            sm.beginIdleStage(modelStage ? StateManager.ActiveStage.MODEL_IDLE : previousStage);
        }

        public override void doAction(StateManager sm)
        {
            sm.getStage(sm.activeStage).endStage();
            // The flags are passed in the reverse of their save order (isAligned, isBaseAdded,
            // isSeparated).
            sm.handleAlignerQuickSeparationStage(isAligned, isBaseAdded, isSeparated);
        }
    }

    /// <summary>
    /// Records the stage the editor-mode switch was made from under slot 0, in the same int form as
    /// the other mode switches; its do and undo change no state.
    /// </summary>
    public class SwitchToEditorMode : _UndoAction
    {
        public StateManager.ActiveStage previousStage;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            previousStage = (StateManager.ActiveStage)vfr.readInt(getVisHistoryName(0, "Stage"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write((int)previousStage, getVisHistoryName(0, "Stage"));
        }

        public override void undoAction(StateManager sm)
        {
        }

        public override void doAction(StateManager sm)
        {
        }
    }

    /// <summary>
    /// Steps the outline selection to the next tooth. Undo steps back instead of restoring a stored
    /// index, so the command saves nothing.
    /// </summary>
    public class SegmentSelectedOutlineRequestNextTooth : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr) { }

        protected override void doSaveToVis(VisFileWriter vfw) { }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothOutlineSelectedStageController.previousToothIndex();
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothOutlineSelectedStageController.nextToothIndex();
        }
    }

    /// <summary>
    /// The mirror of the command above: doAction steps to the previous tooth and undo steps to the
    /// next one.
    /// </summary>
    public class SegmentSelectedOutlineRequestPreviousTooth : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr) { }

        protected override void doSaveToVis(VisFileWriter vfw) { }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothOutlineSelectedStageController.nextToothIndex();
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothOutlineSelectedStageController.previousToothIndex();
        }
    }

    /// <summary>
    /// Jumps directly to a chosen tooth and keeps both indices, so do and undo set an absolute
    /// index instead of stepping.
    /// </summary>
    public class SegmentSelectedOutlineReselectTooth : _UndoAction
    {
        public int newToothIndex = 0;
        public int oldToothIndex = 0;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            // The new index is in slot 0 and the old one in slot 1, the reverse of the
            // old-then-new order used by most commands here.
            newToothIndex = vfr.readInt(getVisHistoryName(0, "Int"));
            oldToothIndex = vfr.readInt(getVisHistoryName(1, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(newToothIndex, getVisHistoryName(0, "Int"));
            vfw.write(oldToothIndex, getVisHistoryName(1, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothOutlineSelectedStageController.setToothIndex(oldToothIndex);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothOutlineSelectedStageController.setToothIndex(newToothIndex);
        }
    }

    /// <summary>
    /// Replaces the whole set of outline control points, given as vertex ids; undo and redo each
    /// pass a complete array rather than a difference.
    /// </summary>
    public class SetOutlineControlPoints : _UndoAction
    {
        public int[] oldVrtxIds;
        public int[] newVrtxIds;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            oldVrtxIds = vfr.readIntArray(getVisHistoryName(0, "IntArray"));
            newVrtxIds = vfr.readIntArray(getVisHistoryName(1, "IntArray"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(oldVrtxIds, getVisHistoryName(0, "IntArray"));
            vfw.write(newVrtxIds, getVisHistoryName(1, "IntArray"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothOutlineSelectedStageController.setNewControlPointsVrtxIds(oldVrtxIds);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothOutlineSelectedStageController.setNewControlPointsVrtxIds(newVrtxIds);
        }
    }

    /// <summary>
    /// Steps the control-point selection to the previous tooth; undo steps to the next tooth, so no
    /// data is stored.
    /// </summary>
    public class SegmentControlPointsRequestPreviousTooth : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr) { }

        protected override void doSaveToVis(VisFileWriter vfw) { }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.nextToothIndex();
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.previousToothIndex();
        }
    }

    /// <summary>
    /// The inverse pair of the command above, acting on the same points-selection controller.
    /// </summary>
    public class SegmentControlPointsRequestNextTooth : _UndoAction
    {
        protected override void doLoadFromVis(VisFileReader vfr) { }

        protected override void doSaveToVis(VisFileWriter vfw) { }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.previousToothIndex();
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.nextToothIndex();
        }
    }


    /// <summary>
    /// Changes the expansion threshold. Both the old and new values are stored, so undo restores
    /// the exact earlier value.
    /// </summary>
    public class SegmentControlPointsChangeThreshold : _UndoAction
    {
        public float oldThreshold = 0;
        public float newThreshold = 0;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            oldThreshold = vfr.readFloat(getVisHistoryName(0, "Float"));
            newThreshold = vfr.readFloat(getVisHistoryName(1, "Float"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(oldThreshold, getVisHistoryName(0, "Float"));
            vfw.write(newThreshold, getVisHistoryName(1, "Float"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.setExpansionThreshold(oldThreshold);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.setExpansionThreshold(newThreshold);
        }
    }

    /// <summary>
    /// The stored values are passed to setCoreSizeMM, so the range here is the core size the
    /// controller receives.
    /// </summary>
    public class SegmentControlPointsChangeRange : _UndoAction
    {
        public float oldRange = 0;
        public float newRange = 0;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            oldRange = vfr.readFloat(getVisHistoryName(0, "Float"));
            newRange = vfr.readFloat(getVisHistoryName(1, "Float"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(oldRange, getVisHistoryName(0, "Float"));
            vfw.write(newRange, getVisHistoryName(1, "Float"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.setCoreSizeMM(oldRange);
        }

        public override void doAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.setCoreSizeMM(newRange);
        }
    }

    /// <summary>
    /// Removes the current tooth. Its position, axis, threshold and core size are captured
    /// beforehand so that undo can add it back with the same settings.
    /// </summary>
    public class SegmentControlPointsRemoveTooth : _UndoAction
    {
        public Vector3 pos;
        public Vector3 longAxisVector;
        public float expansionThreshold = 0;
        public float coreSize = 0;
        protected override void doLoadFromVis(VisFileReader vfr)
        {
            pos = vfr.readVector3(getVisHistoryName(0, "Vector3"));
            longAxisVector = vfr.readVector3(getVisHistoryName(1, "Vector3"));
            expansionThreshold = vfr.readFloat(getVisHistoryName(2, "Float"));
            coreSize = vfr.readFloat(getVisHistoryName(3, "Float"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(pos, getVisHistoryName(0, "Vector3"));
            vfw.write(longAxisVector, getVisHistoryName(1, "Vector3"));
            vfw.write(expansionThreshold, getVisHistoryName(2, "Float"));
            vfw.write(coreSize, getVisHistoryName(3, "Float"));
        }

        public override void undoAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.addNewTooth(pos, longAxisVector, expansionThreshold, coreSize);
        }

        /// <summary>
        /// No index is passed: removeTooth acts on whichever tooth the controller has selected when
        /// redo runs.
        /// </summary>
        public override void doAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.removeTooth();
        }
    }

    /// <summary>
    /// Adds a tooth at a stored position. previousIndex is the selection that undo re-selects
    /// before removing.
    /// </summary>
    public class SegmentControlPointsAddTooth : _UndoAction
    {
        public Vector3 pos;
        public Vector3 longAxisVector;
        public int previousIndex = 0;
        protected override void doLoadFromVis(VisFileReader vfr)
        {
            pos = vfr.readVector3(getVisHistoryName(0, "Vector3"));
            longAxisVector = vfr.readVector3(getVisHistoryName(1, "Vector3"));
            previousIndex = vfr.readInt(getVisHistoryName(2, "Int"));       
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(pos, getVisHistoryName(0, "Vector3"));
            vfw.write(longAxisVector, getVisHistoryName(1, "Vector3"));
            vfw.write(previousIndex, getVisHistoryName(2, "Int"));
        }

        /// <summary>
        /// Selects previousIndex before removeTooth, because removeTooth removes the currently
        /// selected tooth.
        /// </summary>
        public override void undoAction(StateManager sm)
        {
            sm.separationToothPointsSelectionStageController.setToothIndex(previousIndex);
            sm.separationToothPointsSelectionStageController.removeTooth();
        }

        public override void doAction(StateManager sm)
        {
            // The threshold and core size here are fixed values, unlike
            // SegmentControlPointsRemoveTooth's undo, which passes back the values it stored.
            sm.separationToothPointsSelectionStageController.addNewTooth(pos, longAxisVector, 0.0015f, -1);
        }
    }

    /// <summary>
    /// Moves several teeth within one keystep. Teeth are addressed by parallel jaw and tooth index
    /// arrays, and only positions are stored.
    /// </summary>
    public class SetMoveOfMultipleTeeth : _UndoAction
    {
        public int[] jawIndexes;
        public int[] toothIndexes;
        public List<Vector3> oldPoses;
        public List<Vector3> newPoses;
        public int keystepIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndexes = vfr.readIntArray(getVisHistoryName(0, "IntArray"));
            toothIndexes = vfr.readIntArray(getVisHistoryName(1, "IntArray"));
            oldPoses = vfr.readListVector3(getVisHistoryName(2, "Vector3List"));
            newPoses = vfr.readListVector3(getVisHistoryName(3, "Vector3List"));
            keystepIndex = vfr.readInt(getVisHistoryName(4, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndexes, getVisHistoryName(0, "IntArray"));
            vfw.write(toothIndexes, getVisHistoryName(1, "IntArray"));
            vfw.write(oldPoses, getVisHistoryName(2, "Vector3List"));
            vfw.write(newPoses, getVisHistoryName(3, "Vector3List"));
            vfw.write(keystepIndex, getVisHistoryName(4, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            // Zip pairs the arrays by position and stops at the shorter one; for example,
            // jawIndexes {0, 1} and toothIndexes {3, 5} give [(0, 3), (1, 5)].
            var jawToothTupples = Enumerable.Zip(jawIndexes, toothIndexes, (jawIndex, toothIndex) => (jawIndex, toothIndex)).ToList();
            // The rotation argument is null because this command carries positions only; the poses
            // are passed in the same order as the pairs.
            sm.alignStageController.setEndMoveAndRotationOfKeystep(jawToothTupples, oldPoses, null, keystepIndex);
        }

        public override void doAction(StateManager sm)
        {
            var jawToothTupples = Enumerable.Zip(jawIndexes, toothIndexes, (jawIndex, toothIndex) => (jawIndex, toothIndex)).ToList();
            sm.alignStageController.setEndMoveAndRotationOfKeystep(jawToothTupples, newPoses, null, keystepIndex);
        }
    }
    /// <summary>
    /// Like SetMoveOfMultipleTeeth, but it also stores rotations, so both position and rotation are
    /// restored for each listed tooth.
    /// </summary>
    public class SetMoveAndRotationOfMultipleTeeth : _UndoAction
    {
        public int[] jawIndexes;
        public int[] toothIndexes;
        public List<Vector3> oldPoses;
        public List<Vector3> newPoses;
        public List<Quaternion> oldRots;
        public List<Quaternion> newRots;
        public int keystepIndex;

        protected override void doLoadFromVis(VisFileReader vfr)
        {
            jawIndexes = vfr.readIntArray(getVisHistoryName(0, "IntArray"));
            toothIndexes = vfr.readIntArray(getVisHistoryName(1, "IntArray"));
            oldPoses = vfr.readListVector3(getVisHistoryName(2, "Vector3List"));
            newPoses = vfr.readListVector3(getVisHistoryName(3, "Vector3List"));
            oldRots = vfr.readListQuaternion(getVisHistoryName(4, "QuaternionList"));
            newRots = vfr.readListQuaternion(getVisHistoryName(5, "QuaternionList"));
            // The keystep index is in slot 6, after the two rotation lists; the save below uses
            // the same order.
            keystepIndex = vfr.readInt(getVisHistoryName(6, "Int"));
        }

        protected override void doSaveToVis(VisFileWriter vfw)
        {
            vfw.write(jawIndexes, getVisHistoryName(0, "IntArray"));
            vfw.write(toothIndexes, getVisHistoryName(1, "IntArray"));
            vfw.write(oldPoses, getVisHistoryName(2, "Vector3List"));
            vfw.write(newPoses, getVisHistoryName(3, "Vector3List"));
            vfw.write(oldRots, getVisHistoryName(4, "QuaternionList"));
            vfw.write(newRots, getVisHistoryName(5, "QuaternionList"));
            vfw.write(keystepIndex, getVisHistoryName(6, "Int"));
        }

        public override void undoAction(StateManager sm)
        {
            var jawToothTupples = Enumerable.Zip(jawIndexes, toothIndexes, (jawIndex, toothIndex) => (jawIndex, toothIndex)).ToList();
            // The old positions and old rotations are applied to the same keystep, in the same
            // order as the zipped jaw and tooth pairs.
            sm.alignStageController.setEndMoveAndRotationOfKeystep(jawToothTupples, oldPoses, oldRots, keystepIndex);
        }

        public override void doAction(StateManager sm)
        {
            var jawToothTupples = Enumerable.Zip(jawIndexes, toothIndexes, (jawIndex, toothIndex) => (jawIndex, toothIndex)).ToList();
            sm.alignStageController.setEndMoveAndRotationOfKeystep(jawToothTupples, newPoses, newRots, keystepIndex);
        }
    }
}
