/*
 * Tracks the editor's current workflow stage and keeps a linear undo/redo history of editing
 * actions on the jaw models. Each public builder gathers the values it needs from the stage
 * controllers, mostly the state from before the change. It fills a new Undo action and passes it
 * to recordHistoryAndExecute, which drops the redo branch, appends the action, moves
 * historyPointer onto it and runs it. doUndo and doRedo then move historyPointer back and forth
 * over that list and ask for confirmation around jaw-segmentation milestones. The history is
 * written to and read from .vis files as numeric action ids plus per-action data, using the
 * id-to-type map that buildUndo fills in Start. A throttled autosave and setActiveStage both save
 * the workspace through WorkspaceLoader.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using System.IO;
using UnityEngine.Networking;
using g3;
using Migration;

/// <summary>
/// The stage controllers are found among this GameObject's children in Start, so they must be child
/// components for the builders, getStage and the stage transitions below to reach them.
/// </summary>
public class StateManager : MonoBehaviour {
	/// <summary>
	/// Minimum gap in seconds of Time.time between two autosaves from checkTimeStampAndSave.
	/// Example: with the stamp at 100 s, an edit at 125 s does not save, while an edit at 131 s
	/// saves and moves the stamp to 131.
	/// </summary>
	private const float AUTOSAVE_CHANGE_DURATION = 30.0f;
	
	/// <summary>
	/// Workflow stages the editor can be in. getStage maps most values to a controller. The
	/// obsolete V16 add-base value shares the SEGMENT_ADD_BASE controller, while the two obsolete
	/// viewer/edit values have no mapping and make getStage throw. A stage coming from a file
	/// passes through UndoMigrator in setActiveStageWithMigration before it is stored.
	/// </summary>
	public enum ActiveStage {
		SEPARATION_IDLE = 1,
		SEPARATION_TOOTH_POINTS = 2,
		SEPARATION_TOOTH_OUTLINE = 3,
		SEPARATION_TOOTH_OUTLINE_SELECTED = 4,
		SEPARATION_AXIS_TUNE = 5,
		ALIGN_MOVE = 6,
		_OBSOLETE_VIEWER_IDLE = 7, 
		_OBSOLETE_EDIT_IDLE = 8,
		OCCLUSAL_PLANE_SET_ORIENT = 9,
		OCCLUSAL_PLANE_ADD_BASE = 10,
		ADD_BASE_TRIM = 11,
		DISTANCE_MEASUREMENT = 12,
		TRIM = 13,
		ALIGNER_IDLE = 14,
		SEGMENT_OCCLUSAL_PLANE = 15,
		_OBSOLETE_SEGMENT_ADD_BASE_V16 = 16,
		SEGMENT_ADD_BASE = 17,
		MODEL_IDLE = 18,
		SEGMENATION_TRIM = 19,
		UNIVERSAL_VIEWER = 20,
	}
	
	/// <summary>
	/// Stage last declared through setActiveStage or setActiveStageWithMigration.
	/// _switchToModelMode and _switchToAlignerMode copy it into their actions as the stage to
	/// return to.
	/// </summary>
	public ActiveStage activeStage = ActiveStage.MODEL_IDLE;
	
	/// <summary>
	/// Active only while there is an applied action to undo; Update sets it from historyPointer
	/// every frame.
	/// </summary>
	public GameObject undoButtonGO;
	/// <summary>
	/// Active only while entries exist above historyPointer; Update sets it every frame.
	/// </summary>
	public GameObject redoButtonGO;

	public GameObject loaderGO;
	public StageStepLabelBuilder stageStepLabelBuilder;

	/// <summary>
	/// Source of the jaw model handlers and of the aligned/base/separated flags that the stage
	/// decisions below branch on.
	/// </summary>
	public JawModelInitializer jawModelInitializer;

	/// <summary>
	/// Its GameObject is activated whenever a locked project blocks an edit; nothing in this class
	/// deactivates it again.
	/// </summary>
	public OkAlertController projectLockedAlert;
	/// <summary>
	/// Queried through isProjectLocked before the add-base, segmentation, trim and
	/// intermediate-point requests.
	/// </summary>
	public ProjectStatusRepository projectStatusRepository;

	public JawVisibilityController jawVisibilityController;

    /// <summary>
    /// Numeric ids stored for each history record by saveUndoActionToStream and read back by
    /// loadApplicationActionFromStream. Only the numbers matter, not the declaration order or the
    /// gaps, so a value must not be renumbered or reused once saved files contain it. Obsolete ids
    /// keep entries in buildUndo so that older histories still load. A new action type needs both
    /// an id here and a registration in buildUndo before it can be saved and loaded.
    /// </summary>
    private enum ActionID {
	    BEGIN_SEPARATION = 1,
	    BEGIN_OUTLINING = 5,
	    EDIT_OUTLINE = 6,
	    APPLY_OUTLINE_EDITING = 7,
	    SET_OUTLINE_CONTROL_POINTS = 8,
	    SEGMENT_OUTLINE_FINISH = 9,
	    BEGIN_ALIGN = 11,
	    SET_MOVE_AND_ROTATION_OF_KEYSTEP = 12,
	    CREATE_INTERMEDIATE_POINT = 13,
	    CREATE_INTERMEDIATE_POINT_AND_MOVE_AND_ROTATE_KEYSTEP = 14,
	    DELETE_INTERMEDIATE_POINT = 15,
	    SWITCH_TO_MODEL_MODE = 16,
	    _OBSOLETE_SWITCH_TO_EDIT_MODE = 17,
	    SWITCH_TO_ALIGNER_MODE = 18,

	    BEGIN_OCCLUSAL_PLANE_SET = 1000,
	    ADD_OCCLUSAL_PLANE_POINT = 1001,
	    MOVE_OCCLUSAL_PLANE_POINT = 1002,
	    BEGIN_MEASURE_DISTANCE = 1004,
	    END_MEASURE_DISTANCE = 1005,
	    APPLY_ADD_BASE_IN_OCCLUSAL_PLANE = 1010,
	    EDIT_ADDED_BASE_IN_OCCLUSAL_PLANE = 1014,

	    MODEL_IDLE_BEGIN_TRIM = 1006,
	    TRIM_END = 1009,
	    TRIM_SET_CUTTING_PLANE = 1007,
	    TRIM_DO_PLANE_CUT = 1008,
	    TRIM_DO_FREE_HAND_CUT = 1015,
	    TRIM_SET_FREE_HAND_PATH = 1016,
	    TRIM_SET_MODE_PLANE_CUT = 1017,
	    TRIM_SET_MODE_FREE_HAND_CUT = 1018,
	    TRIM_SET_MODE_CAMERA_MOVE = 1019,


	    ADD_BASE_APPLY_OCCLUSAL_PLANE_BEGIN_TRIM = 1020,
	    ADD_BASE_TRIM_END = 1021,
	    ADD_BASE_TRIM_SET_CUTTING_PLANE = 1022,
	    ADD_BASE_TRIM_DO_PLANE_CUT = 1023,
	    ADD_BASE_TRIM_DO_FREE_HAND_CUT = 1025,
	    ADD_BASE_TRIM_SET_FREE_HAND_PATH = 1026,
	    ADD_BASE_TRIM_SET_MODE_PLANE_CUT = 1027,
	    ADD_BASE_TRIM_SET_MODE_FREE_HAND_CUT = 1028,
	    ADD_BASE_TRIM_SET_MODE_CAMERA_MOVE = 1029,

	    SEGMENT_BEGIN_OCCLUSAL_PLANE = 1030,
	    SEGMENT_BEGIN_SEGMENT_SELECTION = 1046,
	    SEGMENT_BEGIN_CONTROL_POINTS = 1047,
	    SEGMENT_ADD_OCCLUSAL_PLANE_POINT = 1031,
	    SEGMENT_MOVE_OCCLUSAL_PLANE_POINT = 1032,
	    SEGMENT_APPLY_OCCLUSAL_PLANE_BEGIN_TRIM = 1033,
	    SEGMENT_APPLY_ADD_BASE = 1042,
	    SEGMENT_FINISH_JAW_GOTO_JAW_SELECTION = 1043,
	    SEGMENT_FINISH_JAW_GOTO_ADD_BASE = 1044,
	    SEGMENT_FINISH_JAW_GOTO_ALIGNER_IDLE = 1045,
	    SEGMENT_JAW_SELECTION_GOTO_ADD_BASE = 1048,

	    SEGMENT_CONTROL_POINT_ADD_TOOTH = 1049,
	    SEGMENT_CONTROL_POINT_REMOVE_TOOTH = 1050,
	    SEGMENT_CONTROL_POINT_REQUEST_NEXT_TOOTH = 1051,
	    SEGMENT_CONTROL_POINT_REQUEST_PREVIOUS_TOOTH = 1052,
	    SEGMENT_CONTROL_POINT_CHANGE_RANGE = 1053,
	    SEGMENT_CONTROL_POINT_CHANGE_THRESHOLD = 1054,
	    SEGMENT_SELECTED_OUTLINE_REQUEST_NEXT_TOOTH = 1055,
	    SEGMENT_SELECTED_OUTLINE_REQUEST_PREVIOUS_TOOTH = 1056,
	    SEGMENT_SELECTED_OUTLINE_REQUEST_RESELECT_TOOTH = 1067,
	    SEGMENT_AXIS_SETUP_SELECT_TOOTH = 1057,
	    SEGMENT_AXIS_SETUP_NEXT_TOOTH = 1058,
	    SEGMENT_AXIS_SETUP_PREVIOUS_TOOTH = 1059,
	    SEGMENT_AXIS_SETUP_ROTATE = 1060,

	    ALIGN_ATTACHEMENT_ADD_ATTACHEMENT = 1062,
	    ALIGN_ATTACHEMENT_REMOVE_ATTACHEMENT = 1063,
	    ALIGN_ATTACHEMENT_CHANGE_ATTACHEMENT = 1064,
	    ALIGN_ATTACHEMENT_RELOCATE_ATTACHEMENT = 1065,
	    ALIGN_ATTACHEMENT_CHANGE_ATTACHEMENT_HEIGHT = 1066,

	    SET_MOVE_OF_MULTIPLE_TEETH = 1070,
	    CREATE_KEYSTEP_AND_SET_MOVE_OF_MULTIPLE_TEETH = 1071,
	    SEGMENTATION_TRIM_END = 1072,
	    SEGMENTATION_TRIM_SET_CUTTING_PLANE = 1073,
	    SEGMENTATION_TRIM_DO_PLANE_CUT = 1074,
	    SEGMENTATION_TRIM_DO_FREE_HAND_CUT = 1075,
	    SEGMENTATION_TRIM_SET_FREE_HAND_PATH = 1076,
	    SEGMENTATION_TRIM_SET_MODE_PLANE_CUT = 1077,
	    SEGMENTATION_TRIM_SET_MODE_FREE_HAND_CUT = 1078,
	    SEGMENTATION_TRIM_SET_MODE_CAMERA_MOVE = 1079,

	    SET_MOVE_AND_ROTATION_OF_MULTIPLE_TEETH = 1080,
	    CREATE_KEYSTEP_AND_SET_MOVE_AND_ROTATION_OF_MULTIPLE_TEETH = 1081,

	    MOVE_AND_ROTATE_OF_MODIFIED_OCCLUSION = 1082,
	    ALIGN_REMOVE_TOOTH = 1083,
	    ALIGN_ADD_PONTIC = 1084,
        ALIGN_REMOVE_PONTIC = 1085,

        // Deprecated
        _OBSOLETE_MOVE_MILLING_BASE = 1090,
        _OBSOLETE_SET_MILLING_BASE = 1091
    }
    /// <summary>
    /// Ordered list of recorded actions. Entries at or below historyPointer are applied; entries
    /// above it form the redo branch, which trimRedoActions deletes before a new action is
    /// appended.
    /// </summary>
    private List<_UndoAction> history = new List<_UndoAction>();
    /// <summary>
    /// Index of the last applied action, from -1 (nothing applied or everything undone) to
    /// history.Count - 1 (nothing to redo). Example: with 5 entries and pointer 2, entries 0 to 2
    /// are applied and entries 3 and 4 can be redone. The field is public, so any outside writer
    /// must keep it in that range.
    /// </summary>
    public int historyPointer = -1;

    /// <summary>
    /// Maps each ActionID to the Undo class that implements it. Loading uses it forwards, from id
    /// to type and then an instance through Activator. Saving uses it backwards, from the action's
    /// runtime type to its id, through a linear search.
    /// </summary>
    private Dictionary<ActionID, Type> availableUndoActions = new Dictionary<ActionID, Type>();
    /// <summary>
    /// Time.time of the last autosave, or of the last history record written by
    /// saveUndoActionToStream. checkTimeStampAndSave measures the autosave gap from here. Because
    /// it starts at 0, the first qualifying edit made after more than 30 seconds of play already
    /// triggers a save.
    /// </summary>
    private float lastSaveTimeStamp = 0f;

    /// <summary>
    /// These controller references are hidden in the Inspector and filled at runtime by Start.
    /// </summary>
    [HideInInspector] public IdleModelStageController idleModelStageController;
    [HideInInspector] public IdleAlignerStageController idleAlignerStageController;
    [HideInInspector] public OcclusalPlaneStageController occlusalPlaneOrientStageController;
    [HideInInspector] public OcclusalPlaneAddBaseStageController occlusalPlaneAddBaseStageController;
    [HideInInspector] public AddBaseTrimStageController addBaseTrimStageController;
    [HideInInspector] public TrimStageController trimStageController;
    [HideInInspector] public SegmentTrimStageController segmentationTrimStageController;
    [HideInInspector] public DistanceMeasurementStageController distanceMeasurementStageController;
    [HideInInspector] public SeparationIdleStageController separationIdleStageController;
    [HideInInspector] public SeparationToothPointsSelectionStageController separationToothPointsSelectionStageController;
    [HideInInspector] public SeparationToothOutlineStageController separationToothOutlineStageController;
    [HideInInspector] public SeparationToothOutlineSelectedStageController separationToothOutlineSelectedStageController;
    [HideInInspector] public SeparationAxisTuneStageController separationAxisTuneStageController;
    [HideInInspector] public AlignStageController alignStageController;
    [HideInInspector] public SegmentOcclusalPlaneStageController segmentOcclusalPlaneStageController;
    [HideInInspector] public SegmentAddBaseStageController segmentAddBaseStageController;
    [HideInInspector] public UniversalViewerStageController universalViewerStageController;

    // Počet posledních kroků historie, které se ukládají do .vis při zapnutém VisUndoSlim.
    const int VIS_UNDO_KEEP_STEPS = 20;

    /// <summary>
    /// Resolves every stage controller first and registers the undo types last. buildUndo uses
    /// Dictionary.Add, so it must run once only: a second call would throw on the first repeated
    /// id. When the seat-based licensing flag is on, EditorSeatGate.Prefetch runs before anything
    /// else; doUndo, doRedo and some builders later ask EditorSeatGate.RequireEdit.
    /// </summary>
    void Start() {
        if (TeldezoFeatureFlags.SeatBasedLicensing) {
            EditorSeatGate.Prefetch();
        }
        Debug.Log("Start StateManager");
        // GetComponentInChildren searches this GameObject and its active descendants and returns
        // null when no match exists. A missing controller therefore only shows up later, as a null
        // reference when a builder, a stage transition or getStage uses it.
        occlusalPlaneOrientStageController = GetComponentInChildren<OcclusalPlaneStageController>();
        occlusalPlaneAddBaseStageController = GetComponentInChildren<OcclusalPlaneAddBaseStageController>();
        addBaseTrimStageController = GetComponentInChildren<AddBaseTrimStageController>();

        idleModelStageController = GetComponentInChildren<IdleModelStageController>();
        idleAlignerStageController = GetComponentInChildren<IdleAlignerStageController>();
        trimStageController = GetComponentInChildren<TrimStageController>();
        distanceMeasurementStageController = GetComponentInChildren<DistanceMeasurementStageController>();
        separationIdleStageController = GetComponentInChildren<SeparationIdleStageController>();
        separationToothPointsSelectionStageController = GetComponentInChildren<SeparationToothPointsSelectionStageController>();
        separationToothOutlineStageController = GetComponentInChildren<SeparationToothOutlineStageController>();
        separationToothOutlineSelectedStageController = GetComponentInChildren<SeparationToothOutlineSelectedStageController>();
        separationAxisTuneStageController = GetComponentInChildren<SeparationAxisTuneStageController>();
        alignStageController = GetComponentInChildren<AlignStageController>();
        segmentOcclusalPlaneStageController = GetComponentInChildren<SegmentOcclusalPlaneStageController>();
        segmentAddBaseStageController = GetComponentInChildren<SegmentAddBaseStageController>();
        segmentationTrimStageController = GetComponentInChildren<SegmentTrimStageController>();
        universalViewerStageController = GetComponentInChildren<UniversalViewerStageController>();
        // The id map must be complete before any history is loaded, because
        // loadApplicationActionFromStream looks up every stored id in it.
        buildUndo();
    }

    /// <summary>
    /// Shows undo while the pointer is at 0 or above, and redo while it is below the last index.
    /// Example: with three entries and pointer 2, undo shows and redo hides; after one undo
    /// (pointer 1) both show; with an empty history (pointer -1, count 0) both hide.
    /// </summary>
    void Update() {
        this.undoButtonGO?.SetActive(this.historyPointer >= 0);
        this.redoButtonGO?.SetActive(this.historyPointer < this.history.Count - 1);
    }

    /// <summary>
    /// Registers one Undo class per ActionID. The two obsolete milling ids share _BlankUndoAction,
    /// so when such an action is saved, the reverse lookup returns whichever of the two pairs the
    /// dictionary enumerates first. SwitchToEditorMode stays registered under its obsolete id so
    /// that older records can still be created on load.
    /// </summary>
    internal void buildUndo() {
        availableUndoActions.Add(ActionID._OBSOLETE_SWITCH_TO_EDIT_MODE, typeof(Undo.SwitchToEditorMode));
        availableUndoActions.Add(ActionID._OBSOLETE_MOVE_MILLING_BASE, typeof(Undo._BlankUndoAction));
        availableUndoActions.Add(ActionID._OBSOLETE_SET_MILLING_BASE, typeof(Undo._BlankUndoAction));
        availableUndoActions.Add(ActionID.BEGIN_SEPARATION, typeof(Undo.BeginSeparation));
        availableUndoActions.Add(ActionID.BEGIN_OUTLINING, typeof(Undo.BeginOutlining));
        availableUndoActions.Add(ActionID.EDIT_OUTLINE, typeof(Undo.EditOutlining));
        availableUndoActions.Add(ActionID.APPLY_OUTLINE_EDITING, typeof(Undo.ApplyOutlineEdit));
        availableUndoActions.Add(ActionID.SET_OUTLINE_CONTROL_POINTS, typeof(Undo.SetOutlineControlPoints));
        availableUndoActions.Add(ActionID.SEGMENT_OUTLINE_FINISH, typeof(Undo.SegmentOutlineFinish));
        availableUndoActions.Add(ActionID.BEGIN_ALIGN, typeof(Undo.BeginAlign));
        availableUndoActions.Add(ActionID.SET_MOVE_AND_ROTATION_OF_KEYSTEP, typeof(Undo.MoveAndRotateKeystep));
        availableUndoActions.Add(ActionID.CREATE_INTERMEDIATE_POINT, typeof(Undo.CreateIntermediatePoint));
        availableUndoActions.Add(ActionID.CREATE_INTERMEDIATE_POINT_AND_MOVE_AND_ROTATE_KEYSTEP, typeof(Undo.CreateIntermediatePointAndMoveAndRotateKeystep));
        availableUndoActions.Add(ActionID.DELETE_INTERMEDIATE_POINT, typeof(Undo.DeleteIntermediatePoint));
        availableUndoActions.Add(ActionID.SWITCH_TO_MODEL_MODE, typeof(Undo.SwitchToModelMode));
        availableUndoActions.Add(ActionID.SWITCH_TO_ALIGNER_MODE, typeof(Undo.SwitchToAlignerMode));
        availableUndoActions.Add(ActionID.BEGIN_OCCLUSAL_PLANE_SET, typeof(Undo.BeginOcclusalPlane));
        availableUndoActions.Add(ActionID.ADD_OCCLUSAL_PLANE_POINT, typeof(Undo.AddOcclusalPlanePoint));
        availableUndoActions.Add(ActionID.MOVE_OCCLUSAL_PLANE_POINT, typeof(Undo.MoveOcclusalPoint));
        availableUndoActions.Add(ActionID.BEGIN_MEASURE_DISTANCE, typeof(Undo.BeginMeasureDistance));
        availableUndoActions.Add(ActionID.END_MEASURE_DISTANCE, typeof(Undo.EndMeasureDistance));
        availableUndoActions.Add(ActionID.APPLY_ADD_BASE_IN_OCCLUSAL_PLANE, typeof(Undo.ApplyAddBaseInOcclusalPlane));
        availableUndoActions.Add(ActionID.EDIT_ADDED_BASE_IN_OCCLUSAL_PLANE, typeof(Undo.EditAddedBaseInOcclusalPlane));
        availableUndoActions.Add(ActionID.MODEL_IDLE_BEGIN_TRIM, typeof(Undo.ModelIdleBeginTrim));
        availableUndoActions.Add(ActionID.TRIM_END, typeof(Undo.TrimEnd));
        availableUndoActions.Add(ActionID.TRIM_SET_CUTTING_PLANE, typeof(Undo.TrimSetCuttingPlane));
        availableUndoActions.Add(ActionID.TRIM_DO_PLANE_CUT, typeof(Undo.TrimDoPlaneCut));
        availableUndoActions.Add(ActionID.TRIM_DO_FREE_HAND_CUT, typeof(Undo.TrimDoFreeHandCut));
        availableUndoActions.Add(ActionID.TRIM_SET_FREE_HAND_PATH, typeof(Undo.TrimSetFreeHandPath));
        availableUndoActions.Add(ActionID.TRIM_SET_MODE_PLANE_CUT, typeof(Undo.TrimSetModePlaneCut));
        availableUndoActions.Add(ActionID.TRIM_SET_MODE_FREE_HAND_CUT, typeof(Undo.TrimSetModeFreeHandCut));
        availableUndoActions.Add(ActionID.TRIM_SET_MODE_CAMERA_MOVE, typeof(Undo.TrimSetModeCameraMove));
        availableUndoActions.Add(ActionID.ADD_BASE_APPLY_OCCLUSAL_PLANE_BEGIN_TRIM, typeof(Undo.AddBaseApplyOcclusalPlaneBeginTrim));
        availableUndoActions.Add(ActionID.ADD_BASE_TRIM_END, typeof(Undo.AddBaseTrimEnd));
        availableUndoActions.Add(ActionID.ADD_BASE_TRIM_SET_CUTTING_PLANE, typeof(Undo.AddBaseTrimSetCuttingPlane));
        availableUndoActions.Add(ActionID.ADD_BASE_TRIM_DO_PLANE_CUT, typeof(Undo.AddBaseTrimDoPlaneCut));
        availableUndoActions.Add(ActionID.ADD_BASE_TRIM_DO_FREE_HAND_CUT, typeof(Undo.AddBaseTrimDoFreeHandCut));
        availableUndoActions.Add(ActionID.ADD_BASE_TRIM_SET_FREE_HAND_PATH, typeof(Undo.AddBaseTrimSetFreeHandPath));
        availableUndoActions.Add(ActionID.ADD_BASE_TRIM_SET_MODE_PLANE_CUT, typeof(Undo.AddBaseTrimSetModePlaneCut));
        availableUndoActions.Add(ActionID.ADD_BASE_TRIM_SET_MODE_FREE_HAND_CUT, typeof(Undo.AddBaseTrimSetModeFreeHandCut));
        availableUndoActions.Add(ActionID.ADD_BASE_TRIM_SET_MODE_CAMERA_MOVE, typeof(Undo.AddBaseTrimSetModeCameraMove));
        availableUndoActions.Add(ActionID.SEGMENT_BEGIN_OCCLUSAL_PLANE, typeof(Undo.SegmentBeginOcclusalPlane));
        availableUndoActions.Add(ActionID.SEGMENT_BEGIN_SEGMENT_SELECTION, typeof(Undo.SegmentBeginSegmentSelection));
        availableUndoActions.Add(ActionID.SEGMENT_BEGIN_CONTROL_POINTS, typeof(Undo.SegmentBeginControlPoints));
        availableUndoActions.Add(ActionID.SEGMENT_ADD_OCCLUSAL_PLANE_POINT, typeof(Undo.SegmentAddOcclusalPlanePoint));
        availableUndoActions.Add(ActionID.SEGMENT_MOVE_OCCLUSAL_PLANE_POINT, typeof(Undo.SegmentMoveOcclusalPlanePoint));
        availableUndoActions.Add(ActionID.SEGMENT_APPLY_OCCLUSAL_PLANE_BEGIN_TRIM, typeof(Undo.SegmentApplyOcclusalPlaneBeginTrim));
        availableUndoActions.Add(ActionID.SEGMENT_APPLY_ADD_BASE, typeof(Undo.SegmentApplyAddBase));
        availableUndoActions.Add(ActionID.SEGMENT_FINISH_JAW_GOTO_JAW_SELECTION, typeof(Undo.SegmentFinishJawGoToJawSelection));
        availableUndoActions.Add(ActionID.SEGMENT_FINISH_JAW_GOTO_ADD_BASE, typeof(Undo.SegmentFinishJawGoToAddBase));
        availableUndoActions.Add(ActionID.SEGMENT_FINISH_JAW_GOTO_ALIGNER_IDLE, typeof(Undo.SegmentFinishJawGoToAlignerIdle));
        availableUndoActions.Add(ActionID.SEGMENT_JAW_SELECTION_GOTO_ADD_BASE, typeof(Undo.SegmentJawSelectionGoToAddBase));
        availableUndoActions.Add(ActionID.SEGMENT_CONTROL_POINT_ADD_TOOTH, typeof(Undo.SegmentControlPointsAddTooth));
        availableUndoActions.Add(ActionID.SEGMENT_CONTROL_POINT_REMOVE_TOOTH, typeof(Undo.SegmentControlPointsRemoveTooth));
        availableUndoActions.Add(ActionID.SEGMENT_CONTROL_POINT_REQUEST_NEXT_TOOTH, typeof(Undo.SegmentControlPointsRequestNextTooth));
        availableUndoActions.Add(ActionID.SEGMENT_CONTROL_POINT_REQUEST_PREVIOUS_TOOTH, typeof(Undo.SegmentControlPointsRequestPreviousTooth));
        availableUndoActions.Add(ActionID.SEGMENT_CONTROL_POINT_CHANGE_RANGE, typeof(Undo.SegmentControlPointsChangeRange));
        availableUndoActions.Add(ActionID.SEGMENT_CONTROL_POINT_CHANGE_THRESHOLD, typeof(Undo.SegmentControlPointsChangeThreshold));
        availableUndoActions.Add(ActionID.SEGMENT_SELECTED_OUTLINE_REQUEST_NEXT_TOOTH, typeof(Undo.SegmentSelectedOutlineRequestNextTooth));
        availableUndoActions.Add(ActionID.SEGMENT_SELECTED_OUTLINE_REQUEST_PREVIOUS_TOOTH, typeof(Undo.SegmentSelectedOutlineRequestPreviousTooth));
        availableUndoActions.Add(ActionID.SEGMENT_SELECTED_OUTLINE_REQUEST_RESELECT_TOOTH, typeof(Undo.SegmentSelectedOutlineReselectTooth));
        availableUndoActions.Add(ActionID.SEGMENT_AXIS_SETUP_SELECT_TOOTH, typeof(Undo.SegmentAxisSetupSelectTooth));
        availableUndoActions.Add(ActionID.SEGMENT_AXIS_SETUP_NEXT_TOOTH, typeof(Undo.SegmentAxisSetupNextTooth));
        availableUndoActions.Add(ActionID.SEGMENT_AXIS_SETUP_PREVIOUS_TOOTH, typeof(Undo.SegmentAxisSetupPreviousTooth));
        availableUndoActions.Add(ActionID.SEGMENT_AXIS_SETUP_ROTATE, typeof(Undo.SegmentAxisSetupRotate));
        availableUndoActions.Add(ActionID.ALIGN_ATTACHEMENT_ADD_ATTACHEMENT, typeof(Undo.AlignAttachementAddAttachement));
        availableUndoActions.Add(ActionID.ALIGN_ATTACHEMENT_REMOVE_ATTACHEMENT, typeof(Undo.AlignAttachementRemoveAttachement));
        availableUndoActions.Add(ActionID.ALIGN_ATTACHEMENT_CHANGE_ATTACHEMENT, typeof(Undo.AlignAttachementChangeAttachement));
        availableUndoActions.Add(ActionID.ALIGN_ATTACHEMENT_RELOCATE_ATTACHEMENT, typeof(Undo.AlignAttachementRelocateAttachement));
        availableUndoActions.Add(ActionID.ALIGN_ATTACHEMENT_CHANGE_ATTACHEMENT_HEIGHT, typeof(Undo.AlignAttachementChangeAttachementHeight));
        availableUndoActions.Add(ActionID.SET_MOVE_OF_MULTIPLE_TEETH, typeof(Undo.SetMoveOfMultipleTeeth));
        availableUndoActions.Add(ActionID.CREATE_KEYSTEP_AND_SET_MOVE_OF_MULTIPLE_TEETH, typeof(Undo.CreateKeyStepAndSetMoveOfMultipleTeeth));
        availableUndoActions.Add(ActionID.SEGMENTATION_TRIM_SET_CUTTING_PLANE, typeof(Undo.SegmentationTrimSetCuttingPlane));
        availableUndoActions.Add(ActionID.SEGMENTATION_TRIM_DO_PLANE_CUT, typeof(Undo.SegmentationTrimDoPlaneCut));
        availableUndoActions.Add(ActionID.SEGMENTATION_TRIM_DO_FREE_HAND_CUT, typeof(Undo.SegmentationTrimDoFreeHandCut));
        availableUndoActions.Add(ActionID.SEGMENTATION_TRIM_SET_FREE_HAND_PATH, typeof(Undo.SegmentationTrimSetFreeHandPath));
        availableUndoActions.Add(ActionID.SEGMENTATION_TRIM_SET_MODE_PLANE_CUT, typeof(Undo.SegmentationTrimSetModePlaneCut));
        availableUndoActions.Add(ActionID.SEGMENTATION_TRIM_SET_MODE_FREE_HAND_CUT, typeof(Undo.SegmentationTrimSetModeFreeHandCut));
        availableUndoActions.Add(ActionID.SEGMENTATION_TRIM_SET_MODE_CAMERA_MOVE, typeof(Undo.SegmentationTrimSetModeCameraMove));
        availableUndoActions.Add(ActionID.SEGMENTATION_TRIM_END, typeof(Undo.SegmentationTrimEnd));
        availableUndoActions.Add(ActionID.CREATE_KEYSTEP_AND_SET_MOVE_AND_ROTATION_OF_MULTIPLE_TEETH, typeof(Undo.CreateKeyStepAndSetMoveAndRotationOfMultipleTeeth));
        availableUndoActions.Add(ActionID.SET_MOVE_AND_ROTATION_OF_MULTIPLE_TEETH, typeof(Undo.SetMoveAndRotationOfMultipleTeeth));
        availableUndoActions.Add(ActionID.MOVE_AND_ROTATE_OF_MODIFIED_OCCLUSION, typeof(Undo.MoveAndRotateModifiedOcclusion));
    	availableUndoActions.Add(ActionID.ALIGN_REMOVE_TOOTH, typeof(Undo.AlignRemoveTooth));
	    availableUndoActions.Add(ActionID.ALIGN_ADD_PONTIC, typeof(Undo.AlignAddPontic));
	    availableUndoActions.Add(ActionID.ALIGN_REMOVE_PONTIC, typeof(Undo.AlignRemovePontic));
    }
    /// <summary>
    /// Writes the pointer, the count and then every kept record. With VisUndoSlim on and at least
    /// one applied action, the oldest entries are dropped. What is kept: the last
    /// VIS_UNDO_KEEP_STEPS entries up to the pointer, everything above the pointer, and enough
    /// older entries to keep the two most recent segmentation milestones at or below the pointer.
    /// The stored pointer, count and record indices are all shifted by keepFrom, so the file always
    /// starts at record 0.
    /// </summary>
    internal void saveUndoToStream(VisFileWriter vfw) {
        int keepFrom = 0;
        if (TeldezoFeatureFlags.VisUndoSlim && historyPointer >= 0) {
            // Example: pointer 30 with 35 entries gives keepFrom = max(0, 30 - 20 + 1) = 11, which
            // keeps entries 11 to 34. Pointer 5 gives max(0, -14) = 0, so nothing is dropped.
            keepFrom = Mathf.Max(0, historyPointer - VIS_UNDO_KEEP_STEPS + 1);
            // poslední dva segmentační milníky zůstávají v uložené historii vždy
            int mediansSeen = 0;
            // Walks down from the pointer, lowers keepFrom to any milestone older than it, and
            // stops at the second milestone found. Continuing the example, with milestones at 25
            // and 5: 25 is the first and changes nothing; 5 is below 11, so keepFrom becomes 5 and
            // the loop stops, and entries 5 to 34 (30 records) are written. Milestones above the
            // pointer are not looked at.
            for (int i = historyPointer; i >= 0; i--) {
                if (isSegmentationMilestone(history[i])) {
                    if (i < keepFrom) keepFrom = i;
                    if (++mediansSeen >= 2) break;
                }
            }
            // Logs only when entries were actually dropped; a keepFrom of 0 writes the full
            // history silently.
            if (keepFrom > 0)
                Debug.Log("[undo-slim] Historie do .vis zkrácena: " + history.Count + " → " + (history.Count - keepFrom)
                          + " záznamů (zahozeno " + keepFrom + " nejstarších)");
        }

        // Both values are relative to keepFrom: with keepFrom 5, pointer 30 and count 35 are
        // stored as 25 and 30. With slimming off or pointer -1, keepFrom stays 0 and the values
        // are stored unchanged, so an empty history is saved as -1 and 0.
        vfw.write(historyPointer - keepFrom, "StateManager/HistoryPointer");
        vfw.write(history.Count - keepFrom, "StateManager/HistoryCount");
        // Records are numbered from 0 in the file, which are the indices loadUndoFromStream reads
        // them back under.
        for (int i = keepFrom; i < history.Count; i++) {
            var action = history[i];
            saveUndoActionToStream(action, vfw, i - keepFrom);
        }
    }

    /// <summary>
    /// Reads the pointer and the count, then rebuilds that many actions in order under the same
    /// record indices the save used. The actions are appended, so history must already be empty
    /// (see clearHistory) or the stored pointer will not match the list. After every record is
    /// read, UndoMigrator receives the list by ref and may change or replace it for older files.
    /// </summary>
    internal void loadUndoFromStream(VisFileReader vfr) {
        historyPointer = vfr.readInt("StateManager/HistoryPointer");
        var historyCount = vfr.readInt("StateManager/HistoryCount");
        for (int i = 0; i < historyCount; i++) {
            history.Add(loadApplicationActionFromStream(vfr, i));
        }
        UndoMigrator.checkUndoMigration(vfr, this, ref history);
    }

    /// <summary>
    /// Stores a stage read for a loaded workspace after UndoMigrator has had the chance to replace
    /// it through the ref argument. The two log lines print the stage before and after migration.
    /// Unlike setActiveStage, this does not save the workspace.
    /// </summary>
    internal void setActiveStageWithMigration(VisFileReader vfr, ActiveStage stage) {
        Debug.Log("Input stage: " + stage.ToString());

        UndoMigrator.getMigratedState(vfr, this, ref stage);

        activeStage = stage;
        Debug.Log("Input stage: " + stage.ToString());
    }

    /// <summary>
    /// Returns to the empty state: pointer -1 and no entries, so Update hides both buttons on its
    /// next frame.
    /// </summary>
    public void clearHistory() {
        historyPointer = -1;
        history.Clear();
    }

    /// <summary>
    /// Returns silently when editing is not permitted, when the workspace is read-only or when
    /// nothing is applied. Otherwise it marks derived exports stale and undoes the entry at the
    /// pointer. history[historyPointer--] picks the entry first and then lowers the pointer, so
    /// while undoAction runs, the pointer already names the entry before it.
    /// </summary>
    public void doUndo() {
        if (!EditorSeatGate.RequireEdit()) return;
	    if (GetComponent<WorkspaceLoader>().getIosAppInfo().isReadOnly) return;
        if (historyPointer < 0) return;
        markVisWebDirtySafe(); // odvozené exporty jsou stalé
        // A milestone is not undone right away. The work goes into a callback handed to
        // UndoConfirmDialog and the method returns. The callback checks the pointer again because
        // it runs later, and it undoes whichever entry sits at the pointer at that moment.
        if (isSegmentationMilestone(history[historyPointer])) {
            // Vrácení milníku segmentace se musí potvrdit — další editace pak zahodí redo větev.
            UndoConfirmDialog.Show("Undo will revert a finished jaw segmentation.\nThe jaw will return to curve editing, and any new edit made afterwards\ndiscards the forward (Redo) steps - they cannot be restored.",
                () => { if (historyPointer < 0) return; history[historyPointer--].undoAction(this); });
            return;
        }
        // Ordinary entries are undone at once, with no dialog.
        history[historyPointer--].undoAction(this);
    }

    /** Milníky segmentace čelisti (viz doUndo). */
    private static bool isSegmentationMilestone(_UndoAction a) {
        // Decides by class name alone. Any action type whose name contains SegmentOutlineFinish or
        // SegmentFinishJaw counts, which covers SegmentOutlineFinish and the three
        // SegmentFinishJawGoTo actions. Renaming those classes therefore changes the undo
        // confirmation, the redo warning and the slim-save rule. A null entry is never a
        // milestone.
        if (a == null) return false;
        string n = a.GetType().Name;
        return n.Contains("SegmentOutlineFinish") || n.Contains("SegmentFinishJaw");
    }

    /** Milníky segmentace ve forward větvi (za ukazatelem) — co nová editace zahodí. */
    private int countRedoMilestones() {
        // Counts milestones strictly above the pointer, which are the ones a new edit would
        // delete. Example: 8 entries, pointer 4 and a milestone at 6 give 1; with pointer 7 the
        // loop range is empty and the result is 0.
        int c = 0;
        for (int i = historyPointer + 1; i < history.Count; i++)
            if (isSegmentationMilestone(history[i])) c++;
        return c;
    }

    /// <summary>
    /// Uses the same three gates as doUndo but has no confirmation dialog. The pre-increment moves
    /// the pointer onto the redone entry before doAction runs. That matches
    /// recordHistoryAndExecute, so an action sees the same pointer state whether it runs for the
    /// first time or is redone.
    /// </summary>
    public void doRedo() {
        if (!EditorSeatGate.RequireEdit()) return;
	    if (GetComponent<WorkspaceLoader>().getIosAppInfo().isReadOnly) return;
        if (historyPointer >= history.Count - 1) return;
        markVisWebDirtySafe(); // odvozené exporty jsou stalé
        history[++historyPointer].doAction(this);
    }

    /// <summary>
    /// Flags derived web exports on the aligner timeline as stale before every undo, redo and new
    /// action. The null-conditionals skip the call when the aligner stage or its timeline is
    /// absent, and any exception from the call is swallowed, so the history change goes ahead
    /// either way.
    /// </summary>
    private void markVisWebDirtySafe() {
        try {
            alignStageController?.timelineController?.markVisWebDirty();
        } catch { /* kontext bez aligner stage */ }
    }

    /// <summary>
    /// Writes one record: the numeric id under "History-&lt;index&gt;,ActionId", then the action's
    /// own data, which the action writes under the same index. The id comes from a linear search
    /// for the action's exact runtime type. A type missing from buildUndo yields the default key 0,
    /// which loadApplicationActionFromStream cannot map back to a type. Each call also moves
    /// lastSaveTimeStamp, which restarts the autosave gap.
    /// </summary>
    private void saveUndoActionToStream(_UndoAction action, VisFileWriter vfw, int historyRecordIndex) {
        lastSaveTimeStamp = Time.time;
        ActionID actionId = availableUndoActions.FirstOrDefault(undoPair => undoPair.Value == action.GetType()).Key;
        vfw.write((int)actionId, getVisHistoryName(historyRecordIndex, -1, "ActionId"));
        action.saveToVis(vfw, historyRecordIndex);
    }

    /// <summary>
    /// Reverses saveUndoActionToStream: reads the id, creates the registered type through Activator
    /// with its parameterless constructor, then lets the action read its own fields. An id missing
    /// from the map makes the dictionary indexer throw KeyNotFoundException, which aborts the whole
    /// history load.
    /// </summary>
    private _UndoAction loadApplicationActionFromStream(VisFileReader vfr, int historyRecordIndex) {
        ActionID actionId = (ActionID) vfr.readInt(getVisHistoryName(historyRecordIndex, -1, "ActionId"));
        _UndoAction action = (_UndoAction) Activator.CreateInstance(availableUndoActions[actionId]);
        action.loadFromVis(vfr, historyRecordIndex);
        return action;
    }

    /// <summary>
    /// Builds the key a history value is stored under. Examples: (3, -1, "ActionId") gives
    /// "History-3,ActionId", and (3, 2, "Pos") gives "History-3,2,Pos". Any negative argIndex
    /// leaves the middle part out.
    /// </summary>
    private string getVisHistoryName(int historyIndex, int argIndex, string tag) {
        if (argIndex < 0) return "History-"+historyIndex+","+tag;
        return "History-"+historyIndex+","+argIndex+","+tag;
    }

    /// <summary>
    /// Hands the file name to the ExportModelHelper on the same GameObject; nothing is recorded in
    /// the history.
    /// </summary>
    public void _exportModel(string fileName) {
        GetComponent<ExportModelHelper>().exportJaws(fileName);
    }
    
    /// <summary>
    /// Delegates to the aligner stage's timeline, so alignStageController must have been found in
    /// Start.
    /// </summary>
    public void _exportAligners(string fileName) {
        alignStageController.timelineController.exportTimeline(fileName);
    }

    /**
     * This is a crude method used during loading of serialized workspace. It represents a declaration of the current active stage along with the
     * subordinate submode that the stage may be in.
     **/
    public void setActiveStage(ActiveStage stage) {
        // Sets the stage and saves the workspace straight away with a null argument, so every
        // stage change made through this method is persisted. beginIdleStage and
        // handleAlignerQuickSeparationStage call it right after each beginStage.
        activeStage = stage;
        GetComponent<WorkspaceLoader>().saveWorkspace(null);
    }

    /// <summary>
    /// Every new edit goes through here: mark exports stale, drop the redo branch, append the
    /// action, move the pointer onto it, run doAction. The list and the pointer are updated before
    /// doAction, so the action runs with history[historyPointer] being itself, the same state
    /// doRedo sets up.
    /// </summary>
    private void recordHistoryAndExecute(_UndoAction action) {
        markVisWebDirtySafe(); // odvozené exporty jsou stalé
        // When the redo branch holds a milestone, the whole step moves into the confirmation
        // callback and the method returns at once. Callers that call checkTimeStampAndSave
        // afterwards then run it before the action has been applied.
        if (countRedoMilestones() > 0) {
            UndoConfirmDialog.Show("This edit will discard the forward (Redo) steps,\nincluding a finished jaw segmentation.\nYou will not be able to restore them with Redo.",
                () => { trimRedoActions(); historyPointer++; history.Add(action); action.doAction(this); });
            return;
        }
        // Example: with 6 entries and pointer 3, trimming leaves 4 entries; the pointer becomes 4
        // and the new action is stored at index 4, so nothing is left to redo.
        trimRedoActions();
        historyPointer++;
        history.Add(action);

        action.doAction(this);
    }

    //• This method causes the actions behind(top) of the historyPointer to be removed.
    public void trimRedoActions(){
        // Acts only when entries exist above the pointer. It counts the milestones there with the
        // same name test as isSegmentationMilestone, logs a warning when any would be lost, then
        // removes the range. Example: 10 entries with pointer 6 give RemoveRange(7, 3), leaving 7;
        // pointer -1 with 5 entries removes all 5. The pointer itself is left unchanged.
        if(historyPointer != history.Count -1){//rebase undo history
            int milestones = 0;
            for (int i = historyPointer + 1; i < history.Count; i++) {
                string n = history[i].GetType().Name;
                if (n.Contains("SegmentOutlineFinish") || n.Contains("SegmentFinishJaw")) milestones++;
            }
            if (milestones > 0)
                Debug.LogWarning("[undo] Nová akce zahazuje redo větev s " + milestones + " segmentačními milníky — od-segmentované čelisti se už redem nevrátí (nutná nová segmentace).");
            history.RemoveRange(historyPointer + 1, history.Count - historyPointer - 1); // Remove actions after current pointer
        }
    }

    /// <summary>
    /// Works on the jaw chosen in the separation idle stage. A jaw that is already separated goes
    /// straight to the add-base step; otherwise separation begins for it. selectedJawModelIndex
    /// must be a valid index into modelHandlers when this runs.
    /// </summary>
    internal void _processSelectedModel() {
        if (separationIdleStageController.jawModelInitializer.modelHandlers[separationIdleStageController.selectedJawModelIndex].isSeparated) {
            _segmentJawSelectionGoToAddBase(); 
            return;
        }

        _beginSeparation();
    }

    /// <summary>
    /// A locked project shows the alert and stops. Otherwise only the first model handler is
    /// checked: if it is already aligned by the occlusal base, the existing base is edited; if not,
    /// occlusal plane setting starts.
    /// </summary>
    internal void _clickOnAddBaseEditButton() {
        if (projectStatusRepository.isProjectLocked()) {
            projectLockedAlert.gameObject.SetActive(true);
            return;
        }

        if (jawModelInitializer.modelHandlers[0].isAlignedByOcclusalBase) {
            _editAddedBaseInOcclusalPlane();
            return;
        }
        _beginOcclusalPlaneSetting();
    }

    /// <summary>
    /// Starts one of three idle stages; any other value throws. ALIGNER_IDLE is never stored as the
    /// active stage here: it is resolved from the jaws' aligned, base and separated flags into
    /// whichever stage fits them.
    /// </summary>
    internal void beginIdleStage(ActiveStage stage){
        switch(stage){
            case ActiveStage.ALIGNER_IDLE:
                (bool isAlignedByOcclusalPlane, bool isBaseAdded, bool isSeparated) alignedAndSeparatedStatus = jawModelInitializer.getJawSeparationStates();
                handleAlignerQuickSeparationStage(alignedAndSeparatedStatus.isAlignedByOcclusalPlane, alignedAndSeparatedStatus.isBaseAdded, alignedAndSeparatedStatus.isSeparated);
                break;
            case ActiveStage.ALIGN_MOVE:
                // In both of the remaining cases, beginStage runs before setActiveStage, so the
                // controller is set up before the workspace save that setActiveStage performs.
                alignStageController.beginStage();
                setActiveStage(ActiveStage.ALIGN_MOVE);
                break;
            case ActiveStage.MODEL_IDLE:
                idleModelStageController.beginStage();
                setActiveStage(ActiveStage.MODEL_IDLE);
                break;
            default:
                throw new Exception("Stage \"" + stage.ToString() + "\" is not a idle stage or it wasn't implemented");
        }
    }

    /**
     * This method needs to be called from any of the workspace loads CompleteCallback that may load stage aligner idle (restore the aligner).
     * All other stages may be initialized in usual fashion, as aligner idle only comes in set configurations:
     * - 1. QSA selection
     * - 2. Aligner (fully completed to checkpoint)
     * - 3. Separation (partially completed)
     **/
    internal void handleAlignerQuickSeparationStage(bool isAlignedByOcclusalPlane, bool isBaseAdded, bool isSeparated) {
        // Picks where aligner mode resumes. Not aligned by the occlusal plane leads to
        // SEGMENT_OCCLUSAL_PLANE, whatever the other two flags say. Aligned with both base and
        // separation leads to ALIGN_MOVE. Aligned but missing either leads to SEPARATION_IDLE.
        // Example: aligned true, base true, separated false gives SEPARATION_IDLE.
        if (isAlignedByOcclusalPlane) {
            if (isBaseAdded && isSeparated) {
                alignStageController.beginStage();
                setActiveStage(ActiveStage.ALIGN_MOVE);
            } else {
                // The separation idle controller's selected jaw index is set to -1 before
                // beginStage runs.
                separationIdleStageController.selectedJawModelIndex = -1;
                separationIdleStageController.beginStage();
                setActiveStage(ActiveStage.SEPARATION_IDLE);
            }
        } else {
            segmentOcclusalPlaneStageController.beginStage();
            setActiveStage(ActiveStage.SEGMENT_OCCLUSAL_PLANE);
        }
    }

    /// <summary>
    /// Chooses one of three recorded transitions from the jaw flags. Separated with a base goes to
    /// aligner idle; separated without a base goes to add base; not separated goes back to jaw
    /// selection. All three actions are segmentation milestones, so undoing any of them later asks
    /// for confirmation.
    /// </summary>
    internal void segmentFinishJaw() {
        int separatedCount = 0;
        jawModelInitializer.modelHandlers.ForEach(mh => {
            if (mh.isSeparated) separatedCount++;
        });

        (bool isAlignedByOcclusalPlane, bool isBaseAdded, bool isSeparated) alignedAndSeparatedStatus = jawModelInitializer.getJawSeparationStates();
        if (alignedAndSeparatedStatus.isSeparated) {
            if (alignedAndSeparatedStatus.isBaseAdded) {
                _segmentFinishJawGoToAlignerIdle();
            } else {
                _segmentFinishJawGoToAddBase();
            }
        } else {
            _segmentFinishJawGoToJawSelection();
        }
    }

    /// <summary>
    /// Returns true only when at least one jaw is separated and every separated jaw uses the closed
    /// deformable gum; unseparated jaws are ignored. Example: one separated closed-gum jaw plus one
    /// unseparated jaw gives true, and no separated jaw at all gives false. The return inside the
    /// lambda only skips the current handler.
    /// </summary>
    public bool areAllSeparatedJawsClosedGum() {
        bool anySeparated = false;
        bool allClosed = true;
        jawModelInitializer.modelHandlers.ForEach(mh => {
            if (!mh.isSeparated) return;
            anySeparated = true;
            if (!mh.usesClosedDeformableGum) allClosed = false;
        });
        return anySeparated && allClosed;
    }

    /// <summary>
    /// For each closed-gum jaw, hides the letters object when both the base and its letters exist,
    /// and always hides that jaw's gizmos. All other jaws are left alone.
    /// </summary>
    public void disableClosedGumJawNames() {
        jawModelInitializer.modelHandlers.ForEach(mh => {
            if (!mh.usesClosedDeformableGum) return;
            if (mh.jawBase != null && mh.jawBase.lettersWithBase != null) mh.jawBase.lettersWithBase.SetActive(false);
            mh.hideGizmos();
        });
    }

    /// <summary>
    /// A locked project only shows the alert. Without occlusal plane alignment, segmentation starts
    /// at the occlusal plane. With alignment, segment selection starts only when the base or the
    /// separation is still missing; when both are present, nothing is recorded.
    /// </summary>
    internal void segmentBeginSegment() {
        if (projectStatusRepository.isProjectLocked()) {
            projectLockedAlert.gameObject.SetActive(true);
            return;
        }

        (bool isAlignedByOcclusalPlane, bool isBaseAdded, bool isSeparated) alignedAndSeparatedStatus = jawModelInitializer.getJawSeparationStates();
        if (alignedAndSeparatedStatus.isAlignedByOcclusalPlane) {
            if (!alignedAndSeparatedStatus.isBaseAdded || !alignedAndSeparatedStatus.isSeparated) {
                _segmentBeginSegmentSelection();
            }
        } else {
            _segmentBeginOcclusalPlane();
        }
    }

    /// <summary>
    /// Saves when more than AUTOSAVE_CHANGE_DURATION seconds of Time.time have passed since the
    /// stamp, moving the stamp before saving. Only the timeline, pontic, tooth-removal, attachment
    /// and occlusion builders call it, each after recording its action.
    /// </summary>
    private void checkTimeStampAndSave() {
        var newStamp = Time.time;
        if (newStamp - lastSaveTimeStamp > AUTOSAVE_CHANGE_DURATION) {
            lastSaveTimeStamp = newStamp;
            Debug.Log("Autosaving!!");
            GetComponent<WorkspaceLoader>().saveWorkspace(null);
        }
    }

    /// <summary>
    /// BeginAlign carries no captured fields; the action works only with the StateManager it
    /// receives.
    /// </summary>
    public void _beginAlign() {
        recordHistoryAndExecute(new Undo.BeginAlign());
    }

    /// <summary>
    /// Freezes the jaw currently chosen in the separation idle stage into the action when the
    /// request is made.
    /// </summary>
    public void _beginSeparation() {
        int modelIndex = separationIdleStageController.selectedJawModelIndex;
        Undo.BeginSeparation beginSeparationAction = new Undo.BeginSeparation();
        beginSeparationAction.modelIndex = modelIndex;
        recordHistoryAndExecute(beginSeparationAction);
    }

    /// <summary>
    /// Captures both the target jaw and the current tooth index from the tooth-points stage at
    /// request time.
    /// </summary>
    public void _beginOutlining() {
        int modelIndex = separationToothPointsSelectionStageController.targetJawModelIndex;
        int currentToothIndex = separationToothPointsSelectionStageController.currentToothIndex;
        Undo.BeginOutlining beginOutliningAction = new Undo.BeginOutlining();
        beginOutliningAction.modelIndex = modelIndex;
        beginOutliningAction.currentToothIndex = currentToothIndex;
        recordHistoryAndExecute(beginOutliningAction);
    }

    /// <summary>
    /// The jaw comes from the outline stage's target; the tooth comes from the caller.
    /// </summary>
    public void _editOutline(int toothIndex) {
        int modelIndex = separationToothOutlineStageController.targetJawModelIndex;
        Undo.EditOutlining editOutliningAction = new Undo.EditOutlining();
        editOutliningAction.modelIndex = modelIndex;
        editOutliningAction.toothIndex = toothIndex;
        recordHistoryAndExecute(editOutliningAction);
    }

    /// <summary>
    /// Both indices come from the outline-selected stage's current selection.
    /// </summary>
    public void _applyOutlineEdit() {
        int modelIndex = separationToothOutlineSelectedStageController.selectedJawIndex;
        int toothIndex = separationToothOutlineSelectedStageController.selectedToothIndex;
        Undo.ApplyOutlineEdit applyOutlineEditAction = new Undo.ApplyOutlineEdit();
        applyOutlineEditAction.modelIndex = modelIndex;
        applyOutlineEditAction.toothIndex = toothIndex;
        recordHistoryAndExecute(applyOutlineEditAction);
    }

    /// <summary>
    /// Stores the old and new control-point vertex id arrays. They are assigned by reference, so
    /// the caller must not change them after this call.
    /// </summary>
    public void _editOutlineControlPoints(int[] oldVrtxIds, int[] newVrtxIds) {
        Undo.SetOutlineControlPoints setControlPointsAction = new Undo.SetOutlineControlPoints();
        setControlPointsAction.oldVrtxIds = oldVrtxIds;
        setControlPointsAction.newVrtxIds = newVrtxIds;
        recordHistoryAndExecute(setControlPointsAction);
    }
    /// <summary>
    /// Points the axis-tune controller at the outline stage's jaw before calling getModelSMesh, so
    /// the mesh is requested only after the target index is updated. The returned mesh goes on the
    /// action as the unseparated state. The target index set here is also what the three
    /// _segmentFinishJaw builders read later.
    /// </summary>
    public void _segmentOutlineFinish() {
        int modelIndex = separationToothOutlineStageController.targetJawModelIndex;
        separationAxisTuneStageController.targetJawModelIndex = modelIndex;
        SMesh unseparatedSMesh = separationAxisTuneStageController.getModelSMesh();
        Undo.SegmentOutlineFinish finishAction = new Undo.SegmentOutlineFinish();
        finishAction.modelIndex = modelIndex;
        finishAction.unseparatedSMesh = unseparatedSMesh;
        recordHistoryAndExecute(finishAction);
    }

    /// <summary>
    /// Records which jaw to recolour, taken from the axis-tune target that _segmentOutlineFinish
    /// set.
    /// </summary>
    public void _segmentFinishJawGoToJawSelection() {
        int jawIndex = separationAxisTuneStageController.targetJawModelIndex;
        Undo.SegmentFinishJawGoToJawSelection goToJawSelectionAction = new Undo.SegmentFinishJawGoToJawSelection();
        goToJawSelectionAction.recolorJawIndex = jawIndex;
        recordHistoryAndExecute(goToJawSelectionAction);
    }

    /// <summary>
    /// Captures the current base flags as the state to restore and a fixed two-element all-true
    /// list as the target.
    /// </summary>
    public void _segmentFinishJawGoToAddBase() {
        int jawIndex = separationAxisTuneStageController.targetJawModelIndex;
        List<bool> oldBasesState = segmentAddBaseStageController.getJawBasesStateList();
        List<bool> newBasesState = new List<bool>() {true, true};
        Undo.SegmentFinishJawGoToAddBase goToAddBaseAction = new Undo.SegmentFinishJawGoToAddBase();
        goToAddBaseAction.recolorJawIndex = jawIndex;
        goToAddBaseAction.oldBasesState = oldBasesState;
        goToAddBaseAction.newBasesState = newBasesState;
        recordHistoryAndExecute(goToAddBaseAction);
    }

    /// <summary>
    /// Reads the same jaw index as the other two finish builders; no base states are captured for
    /// this path.
    /// </summary>
    public void _segmentFinishJawGoToAlignerIdle() {
        int jawIndex = separationAxisTuneStageController.targetJawModelIndex;
        Undo.SegmentFinishJawGoToAlignerIdle goToAlignerIdleAction = new Undo.SegmentFinishJawGoToAlignerIdle();
        goToAlignerIdleAction.recolorJawIndex = jawIndex;
        recordHistoryAndExecute(goToAlignerIdleAction);
    }

    /// <summary>
    /// Records both the old and new pose of one tooth at one keystep, so the action holds both
    /// directions. It then gives the autosave a chance to run.
    /// </summary>
    public void _setMoveAndRotationOfKeystep(int jawIndex, int toothIndex, Vector3 fromPosition, Vector3 toPosition, Quaternion fromRotation, Quaternion toRotation, int keystepIndex) {
        Undo.MoveAndRotateKeystep moveKeystepAction = new Undo.MoveAndRotateKeystep();
        moveKeystepAction.jawIndex = jawIndex;
        moveKeystepAction.toothIndex = toothIndex;
        moveKeystepAction.fromPosition = fromPosition;
        moveKeystepAction.toPosition = toPosition;
        moveKeystepAction.fromRotation = fromRotation;
        moveKeystepAction.toRotation = toRotation;
        moveKeystepAction.keystepIndex = keystepIndex;
        recordHistoryAndExecute(moveKeystepAction);
        checkTimeStampAndSave();
    }

    /// <summary>
    /// Editing permission, the project lock and a jaw index of -1 each stop the call before
    /// anything is recorded; only the lock shows an alert. The timeline step is read at request
    /// time.
    /// </summary>
    public void _createIntermediatePoint(int jawIndex)  {
        if (!EditorSeatGate.RequireEdit()) return;
        if (projectStatusRepository.isProjectLocked()) {
            projectLockedAlert.gameObject.SetActive(true);
            return;
        }
        if (jawIndex == -1) {
            return;
        }
        int timelineStep = alignStageController.timelineController.currentPlayingStep;
        Undo.CreateIntermediatePoint createIntermPointAction = new Undo.CreateIntermediatePoint();
        createIntermPointAction.jawIndex = jawIndex;
        createIntermPointAction.timelineStep = timelineStep;
        recordHistoryAndExecute(createIntermPointAction);
    }

    /// <summary>
    /// Copies every argument onto the action as given; unlike the keystep move, it does not run the
    /// autosave check.
    /// </summary>
    public void _createIntermediatePointAndMoveAndRotateKeystep(int jawIndex, int toothIndex, Vector3 fromPosition, Vector3 toPosition, Quaternion fromRotation, Quaternion toRotation, int timelineStep) {
        Undo.CreateIntermediatePointAndMoveAndRotateKeystep createIntermediatePointAndMoveAndRotateKeystep = new Undo.CreateIntermediatePointAndMoveAndRotateKeystep();
        createIntermediatePointAndMoveAndRotateKeystep.jawIndex = jawIndex;
        createIntermediatePointAndMoveAndRotateKeystep.toothIndex = toothIndex;
        createIntermediatePointAndMoveAndRotateKeystep.timelineStep = timelineStep;
        createIntermediatePointAndMoveAndRotateKeystep.fromPosition = fromPosition;
        createIntermediatePointAndMoveAndRotateKeystep.toPosition = toPosition;
        createIntermediatePointAndMoveAndRotateKeystep.fromRotation = fromRotation;
        createIntermediatePointAndMoveAndRotateKeystep.toRotation = toRotation;
        recordHistoryAndExecute(createIntermediatePointAndMoveAndRotateKeystep);
    }

    /// <summary>
    /// After the same gates as _createIntermediatePoint, looks up the keystep of the current
    /// timeline step for this jaw's type. A result of -1 means the current step is not a keystep,
    /// and nothing is recorded.
    /// </summary>
    public void _deleteIntermediatePoint(int jawIndex) {
        if (!EditorSeatGate.RequireEdit()) return;
        if (projectStatusRepository.isProjectLocked()) {
            projectLockedAlert.gameObject.SetActive(true);
            return;
        }
        if (jawIndex == -1) {
            return;
        }

        ModelHandler.ModelJawType jawType = alignStageController.jawModelInitializer.modelHandlers[jawIndex].jawType;
        int keystepIndex = alignStageController.timelineController.getCurrentStepKeystepIndex(jawType);
        if (keystepIndex == -1) {
            return;
        }
        int timelineStep = alignStageController.timelineController.currentPlayingStep;

        // Snapshots each tooth's movement at that keystep into four parallel arrays, indexed by
        // the tooth's position in teethModels, so the removed poses stay on the action. Example: a
        // jaw with 14 teeth yields four arrays of 14 entries. Every tooth must have a movements
        // entry at keystepIndex.
        List<ToothModel> teethModels = alignStageController.jawModelInitializer.jawComposites[jawIndex].teethModels;

        Vector3[] allFromPos = new Vector3[teethModels.Count];
        Quaternion[] allFromRot = new Quaternion[teethModels.Count];
        Vector3[] allToPos = new Vector3[teethModels.Count];
        Quaternion[] allToRot = new Quaternion[teethModels.Count];

        for (int i = 0; i < teethModels.Count; i++) {
            allFromPos[i] = teethModels[i].movements[keystepIndex].fromPos;
            allFromRot[i] = teethModels[i].movements[keystepIndex].fromRot;
            allToPos[i] = teethModels[i].movements[keystepIndex].toPos;
            allToRot[i] = teethModels[i].movements[keystepIndex].toRot;
        }

        Undo.DeleteIntermediatePoint deleteIntermPointAction = new Undo.DeleteIntermediatePoint();
        deleteIntermPointAction.jawIndex = jawIndex;
        deleteIntermPointAction.keystepIndex = keystepIndex;
        deleteIntermPointAction.timelineStep = timelineStep;
        deleteIntermPointAction.allFromPos = allFromPos;
        deleteIntermPointAction.allFromRot = allFromRot;
        deleteIntermPointAction.allToPos = allToPos;
        deleteIntermPointAction.allToRot = allToRot;
        recordHistoryAndExecute(deleteIntermPointAction);
    }

    /// <summary>
    /// Always records model index 1 for this occlusal plane step.
    /// </summary>
    public void _beginOcclusalPlaneSetting() {
        int modelIndex = 1;
        Undo.BeginOcclusalPlane beginOcclusalPlaneAction = new Undo.BeginOcclusalPlane();
        beginOcclusalPlaneAction.modelIndex = modelIndex;
        recordHistoryAndExecute(beginOcclusalPlaneAction);
    }

    /// <summary>
    /// Each added point becomes its own history entry, so each one can be undone separately.
    /// </summary>
    public void _addOcclusalPlanePoint(Vector3 pos) {
        Undo.AddOcclusalPlanePoint addOcclusalPlanePointAction = new Undo.AddOcclusalPlanePoint();
        addOcclusalPlanePointAction.pos = pos;
        recordHistoryAndExecute(addOcclusalPlanePointAction);
    }

    /// <summary>
    /// Records the point index together with the old and new positions.
    /// </summary>
    public void _moveOcclusalPlanePoint(int index, Vector3 oldPos, Vector3 newPos) {
        Undo.MoveOcclusalPoint moveOcclusalPointAction = new Undo.MoveOcclusalPoint();
        moveOcclusalPointAction.index = index;
        moveOcclusalPointAction.oldPos = oldPos;
        moveOcclusalPointAction.newPos = newPos;
        recordHistoryAndExecute(moveOcclusalPointAction);
    }

    /// <summary>
    /// The measurement start and end (below) are separate entries with no captured data.
    /// </summary>
    public void __measureDistance() {
        recordHistoryAndExecute(new Undo.BeginMeasureDistance());
    }

    public void __endMeasureDistance() {
        recordHistoryAndExecute(new Undo.EndMeasureDistance());
    }

    /// <summary>
    /// A locked project only shows the alert; otherwise trimming starts as a recorded step.
    /// </summary>
    public void _modelIdleBeginTrim() {
        if (projectStatusRepository.isProjectLocked()) {
            projectLockedAlert.gameObject.SetActive(true);
            return;
        }
        recordHistoryAndExecute(new Undo.ModelIdleBeginTrim());
    }

    /// <summary>
    /// Copies every field of the bundle: the previous and new plane position and normal, plus both
    /// pairs of line points.
    /// </summary>
    public void _trimSetCuttingPlane(TrimGeneralStageController.PlaneSettingBundle planeSettingBundle) {
        Undo.TrimSetCuttingPlane trimSetCuttingPlane = new Undo.TrimSetCuttingPlane();
        trimSetCuttingPlane.previousPlanePos = planeSettingBundle.previousPlanePos;
        trimSetCuttingPlane.planePos = planeSettingBundle.planePos;

        trimSetCuttingPlane.previousPlaneNormal = planeSettingBundle.previousPlaneNormal;
        trimSetCuttingPlane.planeNormal = planeSettingBundle.planeNormal;

        trimSetCuttingPlane.pLinePos1 = planeSettingBundle.pLinePos1;
        trimSetCuttingPlane.linePos1 = planeSettingBundle.linePos1;
        trimSetCuttingPlane.pLinePos2 = planeSettingBundle.pLinePos2;
        trimSetCuttingPlane.linePos2 = planeSettingBundle.linePos2;

        recordHistoryAndExecute(trimSetCuttingPlane);
    }

    /// <summary>
    /// Reads two meshes and the current cut geometry from the trim stage. Item1 goes to lowerMesh
    /// and Item2 to upperMesh, so getCopiedSMeshes must keep returning lower first and upper
    /// second. The add-base and segmentation variants below follow the same pattern with their own
    /// controllers.
    /// </summary>
    public void _trimDoPlaneCut() {
        var stage = trimStageController;
        (SMesh, SMesh) resultTuple = stage.getCopiedSMeshes();
        Vector3 pointA = stage.point1;
        Vector3 pointB = stage.point2;
        Vector3 planePosition = stage.getPlanePosition();
        Vector3 planeNormal = stage.getPlaneNormal();
        
        Undo.TrimDoPlaneCut trimDoPlaneCut = new Undo.TrimDoPlaneCut();
        trimDoPlaneCut.lowerMesh = resultTuple.Item1;
        trimDoPlaneCut.upperMesh = resultTuple.Item2;
        trimDoPlaneCut.point1 = pointA;
        trimDoPlaneCut.point2 = pointB;
        trimDoPlaneCut.planePosition = planePosition;
        trimDoPlaneCut.planeNormal = planeNormal;
        recordHistoryAndExecute(trimDoPlaneCut);
    }

    /// <summary>
    /// No data is captured for ending the trim.
    /// </summary>
    public void _trimEnd() {
        recordHistoryAndExecute(new Undo.TrimEnd());
    }

    /// <summary>
    /// Free-hand variant: stores the mesh pair, the screen-space path and the world-to-screen
    /// matrix it was drawn with. The path list is assigned by reference.
    /// </summary>
    public void _trimDoFreeHandCut() {
        var stage = trimStageController;
        (SMesh copiedLowerMesh, SMesh copiedUpperMesh) = stage.getCopiedSMeshes();
        List<Vector2d> vectorsPath = stage.freeHandPathCompute;
        Matrix4x4 worldToScreenMatrix = stage.freeHandWorldToScreenMatrix;
        
        Undo.TrimDoFreeHandCut trimDoFreeHandCut = new Undo.TrimDoFreeHandCut();
        trimDoFreeHandCut.lowerMesh = copiedLowerMesh;
        trimDoFreeHandCut.upperMesh = copiedUpperMesh;
        trimDoFreeHandCut.vectors = vectorsPath;
        trimDoFreeHandCut.worldToScreenMatrix = worldToScreenMatrix;
        recordHistoryAndExecute(trimDoFreeHandCut);
    }

    /// <summary>
    /// Records the path and matrix both before and after the change, so either one can be restored.
    /// </summary>
    public void _trimSetFreeHandPath(List<g3.Vector2d>  previousVectors, Matrix4x4 previousWorldToScreenMatrix, List<g3.Vector2d>  vectors, Matrix4x4 worldToScreenMatrix) {
        Undo.TrimSetFreeHandPath trimSetFreeHandPath = new Undo.TrimSetFreeHandPath();
        trimSetFreeHandPath.previousVectors = previousVectors;
        trimSetFreeHandPath.previousWorldToScreenMatrix = previousWorldToScreenMatrix;
        trimSetFreeHandPath.vectors = vectors;
        trimSetFreeHandPath.worldToScreenMatrix = worldToScreenMatrix;
        recordHistoryAndExecute(trimSetFreeHandPath);
    }

    /// <summary>
    /// The two mode switches below carry no data.
    /// </summary>
    public void _trimSetModePlaneCut() {
        recordHistoryAndExecute(new Undo.TrimSetModePlaneCut());
    }

    public void _trimSetModeFreeHandCut() {
        recordHistoryAndExecute(new Undo.TrimSetModeFreeHandCut());
    }

    /// <summary>
    /// Stores the mode to return to when this camera-move switch is undone.
    /// </summary>
    public void _trimSetModeCameraMove(TrimGeneralStageController.TrimMode previousMode) {
        Undo.TrimSetModeCameraMove trimSetModeCameraMove = new Undo.TrimSetModeCameraMove();
        trimSetModeCameraMove.previousMode = previousMode;
        recordHistoryAndExecute(trimSetModeCameraMove);
    }

    /// <summary>
    /// Same field copy as _trimSetCuttingPlane, but recorded as AddBaseTrimSetCuttingPlane for the
    /// add-base trim flow.
    /// </summary>
    public void _addBaseTrimSetCuttingPlane(TrimGeneralStageController.PlaneSettingBundle planeSettingBundle) {
        Undo.AddBaseTrimSetCuttingPlane trimSetCuttingPlane = new Undo.AddBaseTrimSetCuttingPlane();
        trimSetCuttingPlane.previousPlanePos = planeSettingBundle.previousPlanePos;
        trimSetCuttingPlane.planePos = planeSettingBundle.planePos;

        trimSetCuttingPlane.previousPlaneNormal = planeSettingBundle.previousPlaneNormal;
        trimSetCuttingPlane.planeNormal = planeSettingBundle.planeNormal;

        trimSetCuttingPlane.pLinePos1 = planeSettingBundle.pLinePos1;
        trimSetCuttingPlane.linePos1 = planeSettingBundle.linePos1;
        trimSetCuttingPlane.pLinePos2 = planeSettingBundle.pLinePos2;
        trimSetCuttingPlane.linePos2 = planeSettingBundle.linePos2;

        recordHistoryAndExecute(trimSetCuttingPlane);
    }

    /// <summary>
    /// Takes rotation and shift from the occlusal plane orient controller's alignment transform at
    /// request time.
    /// </summary>
    public void _addBaseApplyOcclusalPlaneBeginTrim() {
        var transform = occlusalPlaneOrientStageController.getAlignTransformation();
        Undo.AddBaseApplyOcclusalPlaneBeginTrim addBaseApplyOcclusalPlaneBeginTrim = new Undo.AddBaseApplyOcclusalPlaneBeginTrim();
        addBaseApplyOcclusalPlaneBeginTrim.rotation = transform.rotation;
        addBaseApplyOcclusalPlaneBeginTrim.shiftVector = transform.shiftVector;
        recordHistoryAndExecute(addBaseApplyOcclusalPlaneBeginTrim);
    }

    /// <summary>
    /// Same as _trimDoPlaneCut, but reads from addBaseTrimStageController; the lower/upper tuple
    /// order applies here too.
    /// </summary>
    public void _addBaseTrimDoPlaneCut() {
        var stage = addBaseTrimStageController;
        (SMesh, SMesh) resultTuple = stage.getCopiedSMeshes();
        Vector3 pointA = stage.point1;
        Vector3 pointB = stage.point2;
        Vector3 planePosition = stage.getPlanePosition();
        Vector3 planeNormal = stage.getPlaneNormal();
        
        Undo.AddBaseTrimDoPlaneCut addBaseTrimDoPlaneCut = new Undo.AddBaseTrimDoPlaneCut();
        addBaseTrimDoPlaneCut.lowerMesh = resultTuple.Item1;
        addBaseTrimDoPlaneCut.upperMesh = resultTuple.Item2;
        addBaseTrimDoPlaneCut.point1 = pointA;
        addBaseTrimDoPlaneCut.point2 = pointB;
        addBaseTrimDoPlaneCut.planePosition = planePosition;
        addBaseTrimDoPlaneCut.planeNormal = planeNormal;
        recordHistoryAndExecute(addBaseTrimDoPlaneCut);
    }

    /// <summary>
    /// Previous base flags come from the add-base controller; the target is a fixed two-element
    /// all-true list.
    /// </summary>
    public void _addBaseTrimEnd() {
        List<bool> previousEnabledBases = occlusalPlaneAddBaseStageController.getJawBasesStateList();
        List<bool> targetEnabledBases = new List<bool>() { true, true };
        
        Undo.AddBaseTrimEnd addBaseTrimEnd = new Undo.AddBaseTrimEnd();
        addBaseTrimEnd.previousEnabledBases = previousEnabledBases;
        addBaseTrimEnd.targetEnabledBases = targetEnabledBases;
        recordHistoryAndExecute(addBaseTrimEnd);
    }

    /// <summary>
    /// Free-hand cut for the add-base trim flow; the path list is assigned by reference.
    /// </summary>
    public void _addBaseTrimDoFreeHandCut() {
        var stage = addBaseTrimStageController;
        (SMesh copiedLowerMesh, SMesh copiedUpperMesh) = stage.getCopiedSMeshes();
        List<Vector2d> vectorsPath = stage.freeHandPathCompute;
        Matrix4x4 worldToScreenMatrix = stage.freeHandWorldToScreenMatrix;
        
        Undo.AddBaseTrimDoFreeHandCut addBaseTrimDoFreeHandCut = new Undo.AddBaseTrimDoFreeHandCut();
        addBaseTrimDoFreeHandCut.lowerMesh = copiedLowerMesh;
        addBaseTrimDoFreeHandCut.upperMesh = copiedUpperMesh;
        addBaseTrimDoFreeHandCut.vectors = vectorsPath;
        addBaseTrimDoFreeHandCut.worldToScreenMatrix = worldToScreenMatrix;
        recordHistoryAndExecute(addBaseTrimDoFreeHandCut);
    }

    /// <summary>
    /// Before and after path and matrix for the add-base trim flow.
    /// </summary>
    public void _addBaseTrimSetFreeHandPath(List<g3.Vector2d>  previousVectors, Matrix4x4 previousWorldToScreenMatrix, List<g3.Vector2d>  vectors, Matrix4x4 worldToScreenMatrix) {
        Undo.AddBaseTrimSetFreeHandPath addBaseTrimSetFreeHandPath = new Undo.AddBaseTrimSetFreeHandPath();
        addBaseTrimSetFreeHandPath.previousVectors = previousVectors;
        addBaseTrimSetFreeHandPath.previousWorldToScreenMatrix = previousWorldToScreenMatrix;
        addBaseTrimSetFreeHandPath.vectors = vectors;
        addBaseTrimSetFreeHandPath.worldToScreenMatrix = worldToScreenMatrix;
        recordHistoryAndExecute(addBaseTrimSetFreeHandPath);
    }

    /// <summary>
    /// Mode switch with no data.
    /// </summary>
    public void _addBaseTrimSetModePlaneCut() {
        recordHistoryAndExecute(new Undo.AddBaseTrimSetModePlaneCut());
    }

    public void _addBaseTrimSetModeFreeHandCut() {
        recordHistoryAndExecute(new Undo.AddBaseTrimSetModeFreeHandCut());
    }

    /// <summary>
    /// Stores the mode to return to.
    /// </summary>
    public void _addBaseTrimSetModeCameraMove(TrimGeneralStageController.TrimMode previousMode) {
        Undo.AddBaseTrimSetModeCameraMove addBaseTrimSetModeCameraMove = new Undo.AddBaseTrimSetModeCameraMove();
        addBaseTrimSetModeCameraMove.previousMode = previousMode;
        recordHistoryAndExecute(addBaseTrimSetModeCameraMove);
    }

    /// <summary>
    /// Captures activeStage before the switch, so the earlier stage is on record.
    /// </summary>
    public void _switchToModelMode() {
        Undo.SwitchToModelMode undoAction = new Undo.SwitchToModelMode();
        undoAction.previousStage = activeStage;
        recordHistoryAndExecute(undoAction);
    }

    /// <summary>
    /// Also captures the three jaw flags at request time next to the previous stage.
    /// </summary>
    public void _switchToAlignerMode() {
        (bool isAlignedByOcclusalPlane, bool isBaseAdded, bool isSeparated) alignedAndSeparatedStatus = jawModelInitializer.getJawSeparationStates();
        Undo.SwitchToAlignerMode undoAction = new Undo.SwitchToAlignerMode();
        undoAction.previousStage = activeStage;
        undoAction.isSeparated = alignedAndSeparatedStatus.isSeparated;
        undoAction.isBaseAdded = alignedAndSeparatedStatus.isBaseAdded;
        undoAction.isAligned = alignedAndSeparatedStatus.isAlignedByOcclusalPlane;
        recordHistoryAndExecute(undoAction);
    }

    /// <summary>
    /// No data is captured for applying the base.
    /// </summary>
    public void _applyAddBaseInOcclusalPlane() {
        recordHistoryAndExecute(new Undo.ApplyAddBaseInOcclusalPlane());
    }

    /// <summary>
    /// Captures the current base flags and both height points from the add-base controller; the
    /// target flags are a fixed two-element all-true list.
    /// </summary>
    public void _editAddedBaseInOcclusalPlane() {
        List<bool> previousEnabledBases = occlusalPlaneAddBaseStageController.getJawBasesStateList();
        List<bool> targetEnabledBases = new List<bool>() { true, true };
        var heightPoints = occlusalPlaneAddBaseStageController.getHeightPoints();
        
        Undo.EditAddedBaseInOcclusalPlane editAction = new Undo.EditAddedBaseInOcclusalPlane();
        editAction.upperHeightPoint = heightPoints.upper;
        editAction.lowerHeightPoint = heightPoints.lower;
        editAction.previousBasesState = previousEnabledBases;
        editAction.targetBasesState = targetEnabledBases;
        recordHistoryAndExecute(editAction);
    }

    /// <summary>
    /// The three segmentation entry steps from here on carry no data.
    /// </summary>
    public void _segmentBeginOcclusalPlane() {
        recordHistoryAndExecute(new Undo.SegmentBeginOcclusalPlane());
    }

    public void _segmentBeginSegmentSelection() {
        recordHistoryAndExecute(new Undo.SegmentBeginSegmentSelection());
    }

    public void _segmentBeginControlPoints() {
        recordHistoryAndExecute(new Undo.SegmentBeginControlPoints());
    }

    /// <summary>
    /// Each segmentation occlusal point becomes its own entry.
    /// </summary>
    public void _segmentAddOcclusalPlanePoint(Vector3 pos) {
        Undo.SegmentAddOcclusalPlanePoint addOcclusalPlanePointAction = new Undo.SegmentAddOcclusalPlanePoint();
        addOcclusalPlanePointAction.pos = pos;
        recordHistoryAndExecute(addOcclusalPlanePointAction);
    }

    /// <summary>
    /// Records the point index with the old and new positions.
    /// </summary>
    public void _segmentMoveOcclusalPlanePoint(int index, Vector3 oldPos, Vector3 newPos) {
        Undo.SegmentMoveOcclusalPlanePoint moveOcclusalPointAction = new Undo.SegmentMoveOcclusalPlanePoint();
        moveOcclusalPointAction.index = index;
        moveOcclusalPointAction.oldPos = oldPos;
        moveOcclusalPointAction.newPos = newPos;
        recordHistoryAndExecute(moveOcclusalPointAction);
    }

    /// <summary>
    /// Takes shift and rotation from the segmentation occlusal plane controller at request time.
    /// </summary>
    public void _segmentApplyOcclusalPlaneBeginTrim() {
        var transform = segmentOcclusalPlaneStageController.getAlignTransformation();
        Undo.SegmentApplyOcclusalPlaneBeginTrim segmentApplyOcclusalPlaneBeginTrim = new Undo.SegmentApplyOcclusalPlaneBeginTrim();
        segmentApplyOcclusalPlaneBeginTrim.shiftVector = transform.shiftVector;
        segmentApplyOcclusalPlaneBeginTrim.rotation = transform.rotation;
        recordHistoryAndExecute(segmentApplyOcclusalPlaneBeginTrim);
    }

    /// <summary>
    /// Old flags come from segmentAddBaseStageController and the new ones are fixed to two trues;
    /// here they go into the previous/target fields.
    /// </summary>
    public void _segmentJawSelectionGoToAddBase() {
        List<bool> oldBasesState = segmentAddBaseStageController.getJawBasesStateList();
        List<bool> newBasesState = new List<bool>() {true, true};
        Undo.SegmentJawSelectionGoToAddBase goToAddBaseAction = new Undo.SegmentJawSelectionGoToAddBase();
        goToAddBaseAction.previousEnabledBases = oldBasesState;
        goToAddBaseAction.targetEnabledBases = newBasesState;
        recordHistoryAndExecute(goToAddBaseAction);
    }

    /// <summary>
    /// No data.
    /// </summary>
    public void _segmentApplyAddBase() {
        recordHistoryAndExecute(new Undo.SegmentApplyAddBase());
    }

    /// <summary>
    /// Sets the long axis to the opposite of the main camera's forward direction at request time,
    /// so it points back toward the camera. Camera.main returns null when no camera is tagged
    /// MainCamera.
    /// </summary>
    public void _segmentControlPointsAddTooth(Vector3 pos, int previousIndex) {
        Vector3 longAxisVector = Camera.main.transform.forward * -1;
        Undo.SegmentControlPointsAddTooth addTooth = new Undo.SegmentControlPointsAddTooth();
        addTooth.pos = pos;
        addTooth.longAxisVector = longAxisVector;
        addTooth.previousIndex = previousIndex;
        recordHistoryAndExecute(addTooth);
    }

    /// <summary>
    /// Returns without recording when no current tooth is set. Otherwise captures position, axis,
    /// threshold and range. The range is stored as twice expansionCoreSize, the same rule
    /// _segmentControlPointsChangeRange uses; example: core size 1.5 is stored as 3.
    /// </summary>
    public void _segmentControlPointsRemoveTooth() {
        if (!separationToothPointsSelectionStageController.isCurrentToothSet()) {
            return;
        }
        ToothSeparationPoint currentTooth = separationToothPointsSelectionStageController.getCurrentTooth();
        Undo.SegmentControlPointsRemoveTooth removeTooth = new Undo.SegmentControlPointsRemoveTooth();
        removeTooth.pos = currentTooth.centerPointPos;
        removeTooth.longAxisVector = currentTooth.longAxisVector;
        removeTooth.expansionThreshold = currentTooth.expansionThreshold;
        removeTooth.coreSize = currentTooth.expansionCoreSize * 2;
        recordHistoryAndExecute(removeTooth);
    }

    public void _segmentControlPointsRequestNextTooth() {
        recordHistoryAndExecute(new Undo.SegmentControlPointsRequestNextTooth());
    }

    public void _segmentControlPointsRequestPreviousTooth() {
        recordHistoryAndExecute(new Undo.SegmentControlPointsRequestPreviousTooth());
    }

    /// <summary>
    /// The old range uses the same doubling rule (core 1.5 gives 3); the new range is stored as
    /// given. There is no current-tooth check here, so a current tooth must be set.
    /// </summary>
    public void _segmentControlPointsChangeRange(float newRange) {
        ToothSeparationPoint tooth = separationToothPointsSelectionStageController.getCurrentTooth();

        Undo.SegmentControlPointsChangeRange action = new Undo.SegmentControlPointsChangeRange();
        action.oldRange = tooth.expansionCoreSize * 2;
        action.newRange = newRange;
        recordHistoryAndExecute(action);
    }

    /// <summary>
    /// The old threshold is read from the current tooth; the new one is stored as given.
    /// </summary>
    public void _segmentControlPointsChangeThreshold(float newThreshold) {
        ToothSeparationPoint tooth = separationToothPointsSelectionStageController.getCurrentTooth();

        Undo.SegmentControlPointsChangeThreshold action = new Undo.SegmentControlPointsChangeThreshold();
        action.oldThreshold = tooth.expansionThreshold;
        action.newThreshold = newThreshold;
        recordHistoryAndExecute(action);
    }

    /// <summary>
    /// Next and previous outline requests carry no data.
    /// </summary>
    public void _segmentSelectedOutlineRequestNextTooth() {
        recordHistoryAndExecute(new Undo.SegmentSelectedOutlineRequestNextTooth());
    }

    public void _segmentSelectedOutlineRequestPreviousTooth() {
        recordHistoryAndExecute(new Undo.SegmentSelectedOutlineRequestPreviousTooth());
    }

    /// <summary>
    /// Both the new and old tooth indices come from the caller.
    /// </summary>
    public void _segmentSelectedOutlineReselectTooth(int newToothIndex, int oldToothIndex) {
        Undo.SegmentSelectedOutlineReselectTooth action = new Undo.SegmentSelectedOutlineReselectTooth();
        action.newToothIndex = newToothIndex;
        action.oldToothIndex = oldToothIndex;
        recordHistoryAndExecute(action);
    }

    /// <summary>
    /// The old index is read from the axis-tune controller before the change.
    /// </summary>
    public void _segmentAxisSetupSelectTooth(int index) {
        int oldIndex = separationAxisTuneStageController.selectedToothIndex;
        Undo.SegmentAxisSetupSelectTooth selectTooth = new Undo.SegmentAxisSetupSelectTooth();
        selectTooth.index = index;
        selectTooth.oldIndex = oldIndex;
        recordHistoryAndExecute(selectTooth);
    }

    /// <summary>
    /// Next and previous axis-setup requests carry no data.
    /// </summary>
    public void _segmentAxisSetupNextTooth() {
        recordHistoryAndExecute(new Undo.SegmentAxisSetupNextTooth());
    }

    public void _segmentAxisSetupPreviousTooth() {
        recordHistoryAndExecute(new Undo.SegmentAxisSetupPreviousTooth());
    }

    /// <summary>
    /// Records the tooth with its previous and target rotations.
    /// </summary>
    public void _segmentAxisSetupRotate(int toothIndex, Quaternion previousQuaternion, Quaternion targetQuaternion) {
        Undo.SegmentAxisSetupRotate segmentAxisSetupRotate = new Undo.SegmentAxisSetupRotate();
        segmentAxisSetupRotate.previousQuaternion = previousQuaternion;
        segmentAxisSetupRotate.targetQuaternion = targetQuaternion;
        segmentAxisSetupRotate.toothIndex = toothIndex;
        recordHistoryAndExecute(segmentAxisSetupRotate);
    }

    /// <summary>
    /// Records the full pontic description: neighbours, slot, slot count, FDI number and rotation.
    /// It then gives the autosave a chance to run.
    /// </summary>
    public void _alignAddPontic(int jawIndex, int leftToothIndex, int rightToothIndex, int slot, int slotCount, int fdi, float rotationDeg) {
        Undo.AlignAddPontic action = new Undo.AlignAddPontic();
        action.jawIndex = jawIndex;
        action.leftToothIndex = leftToothIndex;
        action.rightToothIndex = rightToothIndex;
        action.slot = slot;
        action.slotCount = slotCount;
        action.fdi = fdi;
        action.rotationDeg = rotationDeg;
        recordHistoryAndExecute(action);
        checkTimeStampAndSave();
    }

    /// <summary>
    /// Looks up the pontic between the two teeth at the given slot; a missing jaw or pontic means
    /// nothing is recorded. Slot count, FDI number and rotation are copied from the live instance,
    /// so the action holds the same fields _alignAddPontic records.
    /// </summary>
    public void _alignRemovePontic(int jawIndex, int leftToothIndex, int rightToothIndex, int slot) {
        JawComposite jw = alignStageController.getJawComposite(jawIndex);
        if (jw == null) return;
        int idx = jw.ponticSet.indexOf(leftToothIndex, rightToothIndex, slot);
        if (idx < 0) return;
        PonticSet.Instance inst = jw.ponticSet.instances[idx];
        Undo.AlignRemovePontic action = new Undo.AlignRemovePontic();
        action.jawIndex = jawIndex;
        action.leftToothIndex = leftToothIndex;
        action.rightToothIndex = rightToothIndex;
        action.slot = slot;
        action.slotCount = inst.slotCount;
        action.fdi = inst.fdi;
        action.rotationDeg = inst.rotationDeg;
        recordHistoryAndExecute(action);
        checkTimeStampAndSave();
    }

    /// <summary>
    /// A missing tooth means nothing is recorded. The tooth's removedAtStep is captured before the
    /// change as previousStep.
    /// </summary>
    public void _alignRemoveTooth(int jawIndex, int toothIndex, int step) {
        ToothModel tm = alignStageController.getToothModel(jawIndex, toothIndex);
        if (tm == null) return;
        Undo.AlignRemoveTooth action = new Undo.AlignRemoveTooth();
        action.jawIndex = jawIndex;
        action.toothIndex = toothIndex;
        action.step = step;
        action.previousStep = tm.removedAtStep;
        recordHistoryAndExecute(action);
        checkTimeStampAndSave();
    }

    /// <summary>
    /// Stores the caller's attachment data, then gives the autosave a chance to run.
    /// </summary>
    public void _alignAttachementAddAttachement(int jawIndex, int toothIndex, int attachementIndex, string attachementId, AttachementHeight attachementHeight) {
        Undo.AlignAttachementAddAttachement alignAttachementAddAttachement = new Undo.AlignAttachementAddAttachement();
        alignAttachementAddAttachement.jawIndex = jawIndex;
        alignAttachementAddAttachement.toothIndex = toothIndex;
        alignAttachementAddAttachement.attachementIndex = attachementIndex;
        alignAttachementAddAttachement.attachementId = attachementId;
        alignAttachementAddAttachement.attachementHeight = attachementHeight;
        recordHistoryAndExecute(alignAttachementAddAttachement);
        checkTimeStampAndSave();
    }

    /// <summary>
    /// Reads the attachment before it is removed, to record its id, height and the local pose of
    /// its bound object. An attachment must exist at the given indices.
    /// </summary>
    public void _alignAttachementRemoveAttachement(int jawIndex, int toothIndex, int attachementIndex) {
        ToothAttachment attachement = alignStageController.getToothAttachement(jawIndex, toothIndex, attachementIndex);
        Undo.AlignAttachementRemoveAttachement alignAttachementRemoveAttachement = new Undo.AlignAttachementRemoveAttachement();
        alignAttachementRemoveAttachement.jawIndex = jawIndex;
        alignAttachementRemoveAttachement.toothIndex = toothIndex;
        alignAttachementRemoveAttachement.attachementIndex = attachementIndex; 
        alignAttachementRemoveAttachement.attachementId = attachement.attachementId;
        alignAttachementRemoveAttachement.attachementHeight = attachement.height;
        alignAttachementRemoveAttachement.lastAttachementPos = attachement.boundGO.transform.localPosition;
        alignAttachementRemoveAttachement.lastAttachementRot = attachement.boundGO.transform.localRotation;
        recordHistoryAndExecute(alignAttachementRemoveAttachement);
        checkTimeStampAndSave();
    }

    /// <summary>
    /// The old attachment id is read from the current attachment before the change.
    /// </summary>
    public void _alignAttachementChangeAttachement(int jawIndex, int toothIndex, int attachementIndex, string newAttachementId) {
        ToothAttachment attachement = alignStageController.getToothAttachement(jawIndex, toothIndex, attachementIndex);
        Undo.AlignAttachementChangeAttachement changeAttachement = new Undo.AlignAttachementChangeAttachement();
        changeAttachement.jawIndex = jawIndex;
        changeAttachement.toothIndex = toothIndex;
        changeAttachement.attachementIndex = attachementIndex;
        changeAttachement.oldAttachementId = attachement.attachementId;
        changeAttachement.newAttachementId = newAttachementId;
        recordHistoryAndExecute(changeAttachement);
        checkTimeStampAndSave();
    }

    /// <summary>
    /// The caller supplies both the old and new local poses.
    /// </summary>
    public void _alignAttachementRelocateAttachement(int jawIndex, int toothIndex, int attachementIndex, Vector3 oldAttachementPos, Quaternion oldAttachementRot, Vector3 newAttachementPos, Quaternion newAttachementRot) {
        Undo.AlignAttachementRelocateAttachement relocateAttachement = new Undo.AlignAttachementRelocateAttachement();
        relocateAttachement.jawIndex = jawIndex;
        relocateAttachement.toothIndex = toothIndex;
        relocateAttachement.attachementIndex = attachementIndex;
        relocateAttachement.oldAttachementPos = oldAttachementPos;
        relocateAttachement.oldAttachementRot = oldAttachementRot;
        relocateAttachement.newAttachementPos = newAttachementPos;
        relocateAttachement.newAttachementRot = newAttachementRot;
        recordHistoryAndExecute(relocateAttachement);
        checkTimeStampAndSave();
    }

    /// <summary>
    /// The old height is read from the current attachment.
    /// </summary>
    public void _alignAttachementChangeAttachementHeight(int jawIndex, int toothIndex, int attachementIndex, AttachementHeight newAttachementHeight) {
        ToothAttachment attachement = alignStageController.getToothAttachement(jawIndex, toothIndex, attachementIndex);
        Undo.AlignAttachementChangeAttachementHeight changeHeight = new Undo.AlignAttachementChangeAttachementHeight();
        changeHeight.jawIndex = jawIndex;
        changeHeight.toothIndex = toothIndex;
        changeHeight.attachementIndex = attachementIndex;
        changeHeight.oldAttachementHeight = attachement.height;
        changeHeight.newAttachementHeight = newAttachementHeight;
        recordHistoryAndExecute(changeHeight);
        checkTimeStampAndSave();
    }
    
    /// <summary>
    /// Splits the tuple list into two parallel arrays. Example: [(0,3),(1,5)] gives jawIndexes
    /// [0,1] and toothIndexes [3,5]. The position lists must follow the same order.
    /// </summary>
    public void _setMoveOfMultipleTeeth(List<(int jawIndex, int toothIndex)> indexes, List<Vector3> oldPoses, List<Vector3> newPoses, int keystepIndex) {
        int[] jawIndexes = indexes.Select(tooth => tooth.jawIndex).ToArray();
        int[] toothIndexes = indexes.Select(tooth => tooth.toothIndex).ToArray();

        Undo.SetMoveOfMultipleTeeth moveMultipleTeeth = new Undo.SetMoveOfMultipleTeeth();
        moveMultipleTeeth.jawIndexes = jawIndexes;
        moveMultipleTeeth.toothIndexes = toothIndexes;
        moveMultipleTeeth.oldPoses = oldPoses;
        moveMultipleTeeth.newPoses = newPoses;
        moveMultipleTeeth.keystepIndex = keystepIndex;
        recordHistoryAndExecute(moveMultipleTeeth);
        checkTimeStampAndSave();
    }
    
    /// <summary>
    /// Same split, but with a timeline step instead of a keystep index; it does not run the
    /// autosave check.
    /// </summary>
    public void _createKeyStepAndSetMoveOfMultipleTeeth(List<(int jawIndex, int toothIndex)> indexes, List<Vector3> oldPoses, List<Vector3> newPoses, int timelineStep) {
        int[] jawIndexes = indexes.Select(tooth => tooth.jawIndex).ToArray();
        int[] toothIndexes = indexes.Select(tooth => tooth.toothIndex).ToArray();

        Undo.CreateKeyStepAndSetMoveOfMultipleTeeth setMoveMultipleTeeth = new Undo.CreateKeyStepAndSetMoveOfMultipleTeeth();
        setMoveMultipleTeeth.jawIndexes = jawIndexes;
        setMoveMultipleTeeth.toothIndexes = toothIndexes;
        setMoveMultipleTeeth.oldPoses = oldPoses;
        setMoveMultipleTeeth.newPoses = newPoses;
        setMoveMultipleTeeth.timelineStep = timelineStep;
        recordHistoryAndExecute(setMoveMultipleTeeth);
    }

    /// <summary>
    /// Same split as _setMoveOfMultipleTeeth, plus rotation lists in the same order.
    /// </summary>
    public void _setMoveAndRotationOfMultipleTeeth(List<(int jawIndex, int toothIndex)> indexes, List<Vector3> oldPoses, List<Vector3> newPoses, List<Quaternion> oldRots, List<Quaternion> newRots, int keystepIndex) {
        int[] jawIndexes = indexes.Select(tooth => tooth.jawIndex).ToArray();
        int[] toothIndexes = indexes.Select(tooth => tooth.toothIndex).ToArray();

        Undo.SetMoveAndRotationOfMultipleTeeth moveMultipleTeeth = new Undo.SetMoveAndRotationOfMultipleTeeth();
        moveMultipleTeeth.jawIndexes = jawIndexes;
        moveMultipleTeeth.toothIndexes = toothIndexes;
        moveMultipleTeeth.oldPoses = oldPoses;
        moveMultipleTeeth.newPoses = newPoses;
        moveMultipleTeeth.oldRots = oldRots;
        moveMultipleTeeth.newRots = newRots;
        moveMultipleTeeth.keystepIndex = keystepIndex;
        recordHistoryAndExecute(moveMultipleTeeth);
        checkTimeStampAndSave();
    }
    
    /// <summary>
    /// Same split, with rotations and a timeline step; no autosave check.
    /// </summary>
    public void _createKeyStepAndSetMoveAndRotationOfMultipleTeeth(List<(int jawIndex, int toothIndex)> indexes, List<Vector3> oldPoses, List<Vector3> newPoses, List<Quaternion> oldRots, List<Quaternion> newRots, int timelineStep) {
        int[] jawIndexes = indexes.Select(tooth => tooth.jawIndex).ToArray();
        int[] toothIndexes = indexes.Select(tooth => tooth.toothIndex).ToArray();

        Undo.CreateKeyStepAndSetMoveAndRotationOfMultipleTeeth setMoveMultipleTeeth = new Undo.CreateKeyStepAndSetMoveAndRotationOfMultipleTeeth();
        setMoveMultipleTeeth.jawIndexes = jawIndexes;
        setMoveMultipleTeeth.toothIndexes = toothIndexes;
        setMoveMultipleTeeth.oldPoses = oldPoses;
        setMoveMultipleTeeth.newPoses = newPoses;
        setMoveMultipleTeeth.oldRots = oldRots;
        setMoveMultipleTeeth.newRots = newRots;
        setMoveMultipleTeeth.timelineStep = timelineStep;
        recordHistoryAndExecute(setMoveMultipleTeeth);
    }

    /// <summary>
    /// Same field copy as _trimSetCuttingPlane, recorded for the segmentation trim flow.
    /// </summary>
    public void _segmentationTrimSetCuttingPlane(TrimGeneralStageController.PlaneSettingBundle planeSettingBundle) {
        Undo.SegmentationTrimSetCuttingPlane trimSetCuttingPlane = new Undo.SegmentationTrimSetCuttingPlane();
        trimSetCuttingPlane.previousPlanePos = planeSettingBundle.previousPlanePos;
        trimSetCuttingPlane.planePos = planeSettingBundle.planePos;

        trimSetCuttingPlane.previousPlaneNormal = planeSettingBundle.previousPlaneNormal;
        trimSetCuttingPlane.planeNormal = planeSettingBundle.planeNormal;

        trimSetCuttingPlane.pLinePos1 = planeSettingBundle.pLinePos1;
        trimSetCuttingPlane.linePos1 = planeSettingBundle.linePos1;
        trimSetCuttingPlane.pLinePos2 = planeSettingBundle.pLinePos2;
        trimSetCuttingPlane.linePos2 = planeSettingBundle.linePos2;

        recordHistoryAndExecute(trimSetCuttingPlane);
    }

    /// <summary>
    /// Plane cut from segmentationTrimStageController; the lower/upper tuple order applies here
    /// too.
    /// </summary>
    public void _segmentationTrimDoPlaneCut() {
        var stage = segmentationTrimStageController;
        (SMesh, SMesh) resultTuple = stage.getCopiedSMeshes();
        Vector3 pointA = stage.point1;
        Vector3 pointB = stage.point2;
        Vector3 planePosition = stage.getPlanePosition();
        Vector3 planeNormal = stage.getPlaneNormal();
        
        Undo.SegmentationTrimDoPlaneCut segmentationTrimDoPlaneCut = new Undo.SegmentationTrimDoPlaneCut();
        segmentationTrimDoPlaneCut.lowerMesh = resultTuple.Item1;
        segmentationTrimDoPlaneCut.upperMesh = resultTuple.Item2;
        segmentationTrimDoPlaneCut.point1 = pointA;
        segmentationTrimDoPlaneCut.point2 = pointB;
        segmentationTrimDoPlaneCut.planePosition = planePosition;
        segmentationTrimDoPlaneCut.planeNormal = planeNormal;
        recordHistoryAndExecute(segmentationTrimDoPlaneCut);
    }

    /// <summary>
    /// Free-hand cut for the segmentation trim flow.
    /// </summary>
    public void _segmentationTrimDoFreeHandCut() {
        var stage = segmentationTrimStageController;
        (SMesh copiedLowerMesh, SMesh copiedUpperMesh) = stage.getCopiedSMeshes();
        List<Vector2d> vectorsPath = stage.freeHandPathCompute;
        Matrix4x4 worldToScreenMatrix = stage.freeHandWorldToScreenMatrix;
        
        Undo.SegmentationTrimDoFreeHandCut segmentationTrimDoFreeHandCut = new Undo.SegmentationTrimDoFreeHandCut();
        segmentationTrimDoFreeHandCut.lowerMesh = copiedLowerMesh;
        segmentationTrimDoFreeHandCut.upperMesh = copiedUpperMesh;
        segmentationTrimDoFreeHandCut.vectors = vectorsPath;
        segmentationTrimDoFreeHandCut.worldToScreenMatrix = worldToScreenMatrix;
        recordHistoryAndExecute(segmentationTrimDoFreeHandCut);
    }

    /// <summary>
    /// Before and after path and matrix for the segmentation trim flow.
    /// </summary>
    public void _segmentationTrimSetFreeHandPath(List<g3.Vector2d>  previousVectors, Matrix4x4 previousWorldToScreenMatrix, List<g3.Vector2d>  vectors, Matrix4x4 worldToScreenMatrix) {
        Undo.SegmentationTrimSetFreeHandPath segmentationTrimSetFreeHandPath = new Undo.SegmentationTrimSetFreeHandPath();
        segmentationTrimSetFreeHandPath.previousVectors = previousVectors;
        segmentationTrimSetFreeHandPath.previousWorldToScreenMatrix = previousWorldToScreenMatrix;
        segmentationTrimSetFreeHandPath.vectors = vectors;
        segmentationTrimSetFreeHandPath.worldToScreenMatrix = worldToScreenMatrix;
        recordHistoryAndExecute(segmentationTrimSetFreeHandPath);
    }

    /// <summary>
    /// Mode switch with no data.
    /// </summary>
    public void _segmentationTrimSetModePlaneCut() {
        recordHistoryAndExecute(new Undo.SegmentationTrimSetModePlaneCut());
    }

    /// <summary>
    /// Mode switch with no data.
    /// </summary>
    public void _segmentationTrimSetModeFreeHandCut() {
        recordHistoryAndExecute(new Undo.SegmentationTrimSetModeFreeHandCut());
    }

    /// <summary>
    /// Stores the mode to return to.
    /// </summary>
    public void _segmentationTrimSetModeCameraMove(TrimGeneralStageController.TrimMode previousMode) {
        Undo.SegmentationTrimSetModeCameraMove segmentationTrimSetModeCameraMove = new Undo.SegmentationTrimSetModeCameraMove();
        segmentationTrimSetModeCameraMove.previousMode = previousMode;
        recordHistoryAndExecute(segmentationTrimSetModeCameraMove);
    }

    /// <summary>
    /// No data.
    /// </summary>
    public void _segmentationTrimEnd() {
        recordHistoryAndExecute(new Undo.SegmentationTrimEnd());
    }

    /// <summary>
    /// Records the old and new position and rotation of the modified occlusion, then gives the
    /// autosave a chance to run.
    /// </summary>
    public void _setMoveAndRotationOfModifiedOcclusion(Vector3 oldPos, Vector3 newPos, Quaternion oldRot, Quaternion newRot) {
        Undo.MoveAndRotateModifiedOcclusion moveOcclusionAction = new Undo.MoveAndRotateModifiedOcclusion();
        moveOcclusionAction.fromPosition = oldPos;
        moveOcclusionAction.toPosition = newPos;
        moveOcclusionAction.fromRotation = oldRot;
        moveOcclusionAction.toRotation = newRot;
        recordHistoryAndExecute(moveOcclusionAction);
        checkTimeStampAndSave();
    }

    /// <summary>
    /// Returns the controller for a stage as its _StageController base type. The obsolete V16 value
    /// falls through to the add-base controller. Values with no case, such as the two obsolete
    /// viewer/edit stages, throw InvalidDataException. A controller that Start did not find is
    /// returned as null.
    /// </summary>
    public _StageController getStage(ActiveStage stage) {
        switch(stage) {
            case ActiveStage.SEPARATION_IDLE: return separationIdleStageController;
            case ActiveStage.SEPARATION_TOOTH_POINTS: return separationToothPointsSelectionStageController;
            case ActiveStage.SEPARATION_TOOTH_OUTLINE: return separationToothOutlineStageController;
            case ActiveStage.SEPARATION_TOOTH_OUTLINE_SELECTED: return separationToothOutlineSelectedStageController;
            case ActiveStage.SEPARATION_AXIS_TUNE: return separationAxisTuneStageController;
            case ActiveStage.ALIGN_MOVE: return alignStageController;
            case ActiveStage.MODEL_IDLE: return idleModelStageController;
            case ActiveStage.ALIGNER_IDLE: return idleAlignerStageController;
            case ActiveStage.OCCLUSAL_PLANE_ADD_BASE: return occlusalPlaneAddBaseStageController;
            case ActiveStage.ADD_BASE_TRIM: return addBaseTrimStageController;
            case ActiveStage.OCCLUSAL_PLANE_SET_ORIENT: return occlusalPlaneOrientStageController;
            case ActiveStage.DISTANCE_MEASUREMENT: return distanceMeasurementStageController;
            case ActiveStage.TRIM: return trimStageController;
            case ActiveStage.SEGMENT_OCCLUSAL_PLANE: return segmentOcclusalPlaneStageController;
            case ActiveStage._OBSOLETE_SEGMENT_ADD_BASE_V16:
            case ActiveStage.SEGMENT_ADD_BASE: return segmentAddBaseStageController;
            case ActiveStage.SEGMENATION_TRIM: return segmentationTrimStageController;
            case ActiveStage.UNIVERSAL_VIEWER: return universalViewerStageController;
            default: throw new InvalidDataException("(WorkspaceLoader.cs) Missing switch/case branch for stage: " + stage.ToString());
        }
    }
}
