/*
 * Holds process-wide switches and tuning numbers as public static fields on one static class, each
 * set by its initializer when the type is first used. Every member except TrimLineRecalcActive is
 * a plain mutable field, so any caller can read or reassign it at runtime, and all later readers
 * see the change. TrimLineRecalcActive is the one derived value and is recomputed from two of the
 * flags on each read. The class stores defaults only and holds no logic, and nothing in it checks
 * that related values stay consistent with each other.
 */
using UnityEngine;
using TMPro;

using UnityEngine.Networking;
using System.Net.Http;

using UnityEngine.UI;
using g3;
using System.IO.Compression;


public static class TeldezoFeatureFlags
{
    /// <summary>
    /// Evaluated fresh on every read rather than stored, so it follows any later change to
    /// TrimLineRecalcFix or TrimLineRobust. With the defaults it is true (true || false). It turns
    /// false only when both fields are false, and setting TrimLineRobust to true keeps it true even
    /// if TrimLineRecalcFix is cleared.
    /// </summary>
    public static bool TrimLineRecalcActive => TrimLineRecalcFix || TrimLineRobust;
    /// <summary>
    /// These first two switches start off, unlike most of the flags that follow; their defaults
    /// only hold until some code assigns them.
    /// </summary>
    public static bool CloudPhotosEnabled = false;
    public static bool GalleryEnabled = false;
    public static bool CreditAfterSegmentation = true;
    public static bool LiveExpansionPreview = true;
    public static bool KeepNonSegmentedJawAsReference = true;
    public static bool AutoUploadLocalOnOpen = true;
    public static bool GzipVisTransfer = true;
    public static bool SegmentCutFollowsDisplayedCurve = true;
    public static bool SyncCasUpload = true;
    public static bool SyncLocalFirst = true;
    public static bool SyncKeepLocalBackupOnOverwrite = true;
    public static bool SyncUniqueStoragePath = true;
    public static bool SyncStepsFromOpenCaseOnly = true;
    public static bool GumTorqueLateralFollow = true;
    public static bool SeatBasedLicensing = true;
    public static bool BillingLinkFromApp = true;
    public static bool ExpiredLicenseOpensViewer = true;
    public static bool SignedLicenseResponses = true;
    public static bool ContactHalfGapClamp = true;
    public static bool CollisionCrownOnly = true;
    public static bool CollisionTruePenetration = true;
    public static bool CollisionPreciseGaps = true;
    public static bool CollisionRecalcAfterScrub = true;
    public static bool CervicalConstraintSmoothing = true;
    public static bool AnatomicRootLoft = true;
    public static bool CurvatureGradientCost = true;
    public static bool HollowCutContourRepair = true;
    public static bool GumTorqueFalloffV2 = true;
    /// <summary>
    /// Defaults are mixed from here on: this flag and several below start false, so a flag's
    /// neighbours say nothing about its own initial value.
    /// </summary>
    public static bool OutlineTautEditing = false;
    public static bool OutlineTerritoryFromBalls = true;
    public static bool OutlineTerritoryDiagnostics = false;
    public static bool SegmentSeedTerritoryGuard = true;
    public static bool OutlineSelectByInterior = true;
    public static bool OutlineSelectedHighlight = true;
    public static bool OutlineInteriorPreview = false;
    public static bool SegmentAnteriorApicalCap = false;
    public static bool OutlineLoopShapeKeep = false;
    public static bool OutlineSegmentCorridor = false;
    /// <summary>
    /// The three corridor values are floats, not flags, with defaults 0.8, 0.6 and 1.2. Nothing
    /// here ties them together, so changing one leaves the others as they were, and an assignment
    /// that puts the minimum above the maximum is accepted without complaint.
    /// </summary>
    public static float OutlineCorridorMinMm = 0.8f;
    public static float OutlineCorridorRelative = 0.6f;
    public static float OutlineCorridorMaxMm = 1.2f;
    public static bool BaseWallWindingFix = false;
    public static bool GumCollarBridgeGaps = true;
    public static bool GumBottomCapFallback = false;
    public static bool GumBottomCapDiagnostics = false;
    public static bool GumKeepSetDeterministic = true;
    public static bool GumWallContourValidate = true;
    public static bool LoadPerfLazyStructures = true;
    public static bool LoadPerfPhasedHandoff = true;
    public static bool ImportPerfV2 = true;
    public static bool ImportPerfV2DecimateAfterClean = false;
    public static bool VisSlimFormat = true;
    public static bool GumDynamicPapilla = true;
    public static bool GumMarginQualityFixes = true;
    public static bool ExportTrimBaseCut = true;
    public static bool ExportHollowWatertight = true;
    public static bool ExportHollowHexInfill = true;
    public static bool OcclusalHeatmapPerfV2 = true;
    public static bool VisWebAllSteps = true;
    public static bool CollisionFrameBudget = true;
    public static bool DoctorSpeedDefaults = true;
    public static bool GumPressToCurve = true;
    public static bool CervicalBandRemesh = true;
    public static bool RetainerCorridorSmooth = true;
    public static bool CervicalWeightsV2 = true;
    public static bool HollowResinTrapGuard = true;
    public static bool GumSeamPreserve = true;
    public static bool VisCaseIdDedup = true;
    public static bool VisOpenChoiceDialog = true;
    public static bool SafeDeepLink = true;
    public static bool VisUndoSlim = true;
    public static bool VisLiveMeshCompress = true;
    public static bool SegmentCutMonotoneProjection = true;
    public static bool RootDirFromNeckPlane = true;
    public static bool GizmoAxisFromToothNeck = true;
    public static bool TimelineCollisionMarkers = true;
    public static bool MultiSelectModelPanel = true;
    public static bool Pontics = true;
    public static bool PonticGizmoArchAxes = true;
    public static bool PonticExportPerStep = true;
    public static bool ToothRemoval = true;
    public static bool ErrorOverlayGuard = true;
    /// <summary>
    /// These two fields are the only inputs of TrimLineRecalcActive; code that just needs to know
    /// whether either is on can read that property instead of combining them itself.
    /// </summary>
    public static bool TrimLineRecalcFix = true;
    public static bool TrimLineRobust = false;
    public static bool TrimLinePonticClearance = false;
    public static bool GumBasePlaneLockVerticalOnly = true;
    public static bool GumExportRecloseBase = false;
    public static bool GumExportRigidBase = false;
    public static bool ExportCapExtractionSocket = false;
    public static bool ExportMeshWriteLog = true;
    public static bool GumBaseEdgeSmoothCurve = false;
    public static bool Refinement = false;
    public static bool GraphNormalOutwardFix = false;
    public static bool GumAnchorSegBallAxis = false;
    public static bool GumPosteriorMarginLower = false;
    public static bool GumDistalShelfWider = false;
    public static bool LowerMolarPosteriorMargin = true;
    public static bool GumFoldGuard = false;
    public static bool SocketCapRemesh = false;
    public static bool GumBaseZoneGrid = false;
    public static bool GumBaseFollowsMargin = false;
    public static bool GumDistalBlend = true;
    public static bool HollowScanSignificantLoops = true;
    public static bool HollowExportUseShell = true;
    public static bool HollowSkipBaseFill = false;
    public static bool GumPalatalBaseDamp = true;
    public static bool GumBaseWallRows = true;
    public static bool SyncIndicatorUx = true;
    public static bool SyncUploadFeedback = true;
    public static bool SyncDebounceTrailing = true;
    public static bool SyncBackgroundPush = true;
    public static bool SyncUploadSaveGuard = true;
    public static bool SyncHealUnknownBaseline = true;
    public static bool SyncUnlockClearsExported = true;
    public static bool MinVersionGate = true;
    public static bool LegalAcceptanceGate = true;
    public static bool LegalGateAfterSignIn = true;
    public static bool AccountSwitchReloadsPatients = true;
    public static bool CaseFolderOwnerStamp = true;
    public static bool OwnerStampGuardsRecovery = true;
    public static bool MainScreenConsistentEmptyState = true;
    public static bool MainScreenSettingsDropdown = true;
    public static bool CreditSilentUnlock = true;
    public static bool TokenRefreshSingleFlight = true;
    public static bool TokenProactiveRefresh = true;
    public static bool ErrorOverlayFriendly = true;
    public static bool ErrorAutoReport = true;
    public static bool NameNormalFaceOutward = true;
    public static bool DesktopUiScaleCap = true;
    public static bool ExpansionPreviewCleanup = true;
    public static bool ServerEditSessions = true;
    public static bool SendDeviceIdHeader = true;
    /// <summary>
    /// SmoothOrbitCamera starts false, while the four orbit numbers below still get their defaults
    /// of 360, 3, 90 and 18. They are separate fields, so they stay set and can be changed whether
    /// or not the switch is on.
    /// </summary>
    public static bool SmoothOrbitCamera = false;
    public static float OrbitDegreesPerViewportHeight = 360f;
    public static float OrbitDampingPerSec = 3f;
    public static float OrbitPitchLimitDeg = 90f;
    public static float OrbitReleaseDampingPerSec = 18f;
    public static bool GizmoValueReadout = true;
    public static bool GizmoReadoutWorldLabel = false;
    /// <summary>
    /// These three readout numbers default to 1.6, 44 and 34. Like every float here they accept any
    /// value, including zero or negatives, because nothing in this class validates them.
    /// </summary>
    public static float PanelActiveValueScale = 1.6f;
    public static float GizmoReadoutTextPx = 44f;
    public static float GizmoReadoutOffsetPx = 34f;
    public static bool GizmoStepSnapping = false;
    public static bool GizmoSnapDiagnostics = false;
    /// <summary>
    /// GizmoDragJumpGuard starts on and is paired by name with GizmoMaxJumpMm, whose default is 3;
    /// the threshold is its own field, so it can be tuned without touching the switch.
    /// </summary>
    public static bool GizmoDragJumpGuard = true;
    public static float GizmoMaxJumpMm = 3f;
    public static bool GizmoArmLimits = false;
    public static bool GizmoRulerAndProtractor = false;
    /// <summary>
    /// The radius of 10 and the values 190 and 22 after it are held even though
    /// GizmoRulerAndProtractor starts false.
    /// </summary>
    public static float GizmoProtractorRadiusMm = 10f;
    public static float GizmoDisclaimerBottomPx = 190f;
    public static float GizmoRulerLabelPx = 22f;
    public static bool GizmoReadoutBlackText = true;
    public static bool AxisTuneHideSmallHandle = true;
    public static bool OutlineInteriorLeakRescue = false;
    /// <summary>
    /// Like the other booleans, this last flag keeps its initializer value, here true, until some
    /// code reassigns it.
    /// </summary>
    public static bool NameRespectsPrintSetting = true;
}
