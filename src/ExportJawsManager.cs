/*
 * Builds the export of jaw models as STL meshes, milling trimline CSVs, a saved workspace and a
 * patient description text, then zips them and shares or saves the archive. startExport sets the
 * export flags and awaits getMeshes. getMeshes walks the timeline one step at a time. For each jaw
 * it assembles teeth and gum, runs merges, cutouts and watertight repair on worker tasks, and
 * writes files through createStl and createMillingCsv. exportAsync then adds the workspace file
 * and zips everything. Progress lives in exportProcesState, stepCompletedIndex and exportedPaths;
 * worker tasks write to them, and Update reads them every frame to refresh the dialog and to
 * finish the run once compression reports done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using g3;
using gs;

using System.IO;

public class ExportJawsManager : MonoBehaviour
{
    /// <summary>
    /// Logs only while an export is running and the feature flag is on, so mesh writes outside an
    /// export produce no output.
    /// </summary>
    public static void LogGumMeshWrite(string who, int count)
    {
        if (!TeldezoFeatureFlags.ExportMeshWriteLog || !ExportJawsManager.exportRunning) return;
        UnityEngine.Debug.Log($"[mesh-write] {who}: {count} verts");
    }

    /// <summary>
    /// Progress phase shown in the dialog. mergeAll, cutout, createStl and createZip set it, some
    /// of them from Task.Run threads, and Update reads it. Idle stops dialog refreshes.
    /// </summary>
    private ExportProcesState exportProcesState = ExportProcesState.Idle;
    /// <summary>
    /// Every file written during a run is added here. createZip packs exactly this list, and
    /// compressingDone clears it for the next run.
    /// </summary>
    private List<string> exportedPaths = new List<string>();

    /// <summary>
    /// Subfolder name passed to getAbsolutePathInPatientsFolder for every temporary output: STL,
    /// CSV, workspace and description.
    /// </summary>
    public static string exportTmpFolder = "exportTmp";
    /// <summary>
    /// Passed as shouldRepair only to the lower jaw's tooth merge; every other mergeAll call passes
    /// false.
    /// </summary>
    public static bool performRepairOnExport = false;

    private ExportDelegate exportDelegate;
    private JawFiltersModel upperJawFilter;
    private JawFiltersModel lowerJawFilter;

    /// <summary>
    /// Timeline step number used in the output names, as in "L0 - name" and "U0 - name". It rises
    /// once per loop pass in getMeshes and is reset in startExport and compressingDone.
    /// </summary>
    private int exportIndex = 0;
    /// <summary>
    /// Progress count sent to the dialog. Each exported jaw raises it three times: before gum
    /// processing, inside createStl and after the write.
    /// </summary>
    private int stepCompletedIndex = 0;

    [NonSerialized]
    private System.Threading.Thread exportThread = null;

    /// <summary>
    /// Added in Awake and used only by createZip to build the archive.
    /// </summary>
    private FileLoaderDataSource fileLoaderDataSource;

    /// <summary>
    /// Raw name from the caller; getZipFileName cleans it into the archive and share name.
    /// </summary>
    private String exportName;
    /// <summary>
    /// Set by exportAsync once zipping returns, and read by Update when the state becomes
    /// CompressingDone.
    /// </summary>
    private String zipAbsoluteUrl;

    private const double HOLLOW_WALL_MM = 2.0;

    private const bool ENABLE_HOLLOW_EXPORT = false;

    private void Awake()
    {
        // The component is attached at runtime, so it is available before any export can call
        // createZip.
        this.fileLoaderDataSource = gameObject.AddComponent<FileLoaderDataSource>();
    }

    // Update is called once per frame
    void Update()
    {
        // Any non-Idle state pushes the current phase and step count to the delegate's dialog on
        // every frame.
        if (exportProcesState != ExportProcesState.Idle)
        {
            updateExportText();
        }

        // exportAsync sets CompressingDone, and compressingDone sets it back to Idle, so this
        // branch runs once per export.
        if (exportProcesState == ExportProcesState.CompressingDone)
        {
            exportRunning = false;
            compressingDone(zipAbsoluteUrl);
            exportDelegate.exportCompleted();
        }
    }

    /// <summary>
    /// async void, so callers cannot await the export; control returns to them at the first await.
    /// Either jaw may be null, and getMeshes then skips that jaw.
    /// </summary>
    public async void startExport(JawFiltersModel upperJawFilter, JawFiltersModel lowerJawFilter, ExportDelegate timelineExport, String exportName, bool includeAttachments)
    {
        if (upperJawFilter == null && lowerJawFilter == null)
        {
            UnityEngine.Debug.LogWarning("Cant export both models are null");
        }

        // Counters are reset here because a run that ended without reaching compressingDone could
        // have left stale values.
        stepCompletedIndex = 0;
        exportIndex = 0;

        UnityEngine.Debug.Log("Start export");
        exportRunning = true;

        this.upperJawFilter = upperJawFilter;
        this.lowerJawFilter = lowerJawFilter;
        this.exportDelegate = timelineExport;
        this.exportName = exportName;

        // These static flags are on only while meshes are built. The finally block clears them
        // even if getMeshes throws, but an exception then passes on, and exportAsync is not
        // reached.
        JawGumDeformer.exportRigidBase = true;
        ExportStlPanelController.SuspendedForExport = true;
        ExportStlPanelController.RestoreSolidsForExport();
        try { await getMeshes(includeAttachments); } finally { JawGumDeformer.exportRigidBase = false; ExportStlPanelController.SuspendedForExport = false; }
        // Called only after getMeshes has finished, so every STL and CSV path is already in
        // exportedPaths when zipping starts.
        exportAsync();
    }

    /// <summary>
    /// Each loop pass exports the lower jaw, then the upper jaw, for the current timeline step,
    /// then advances the timeline. The loop ends only when the delegate reports neither jaw
    /// exportable.
    /// </summary>
    private async Task getMeshes(bool includeAttachments)
    {
        Stopwatch mergeWatch = new Stopwatch();
        Stopwatch meshesWatch = new Stopwatch();
        Stopwatch allWatch = new Stopwatch();

        String patientName = exportDelegate.getWorkspaceLoader().getPatientName();

        allWatch.Start();

        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        while (exportDelegate.isUpperStepExportable() || exportDelegate.isLowerStepExportable())
        {
            if (exportDelegate.isLowerStepExportable() && lowerJawFilter != null)
            {
                meshesWatch.Start();
                var lowerMeshes = lowerJawFilter.getAll(includeAttachments);

                var jawPos = lowerMeshes.Item2.transform.position;
                var jawRot = lowerMeshes.Item2.transform.rotation;

                // Undoing "rotate, then translate" needs the reverse order: translate by -pos,
                // then rotate by the inverse. The loop below applies them in that order.
                var jawPosInv = -jawPos;
                var jawRotInv = Quaternion.Inverse(jawRot);

                var teethMeshes = g3MergingUtil.getMeshes(lowerMeshes.Item1);
                for (int i = 0; i < teethMeshes.Count; i++)
                {
                    MeshTransforms.Translate(teethMeshes[i], jawPosInv);
                    MeshTransforms.Rotate(teethMeshes[i], jawRotInv);
                }
                // Lower teeth are merged into one mesh first, with optional repair; the upper jaw
                // instead passes its tooth list straight into the final merge.
                DMesh3 meshes = await mergeAll(teethMeshes, performRepairOnExport);

                meshesWatch.Stop();

                mergeWatch.Start();

                stepCompletedIndex++;
                // The gum is read in the same jaw-local frame as the teeth, so the later merges
                // line up.
                var dMesh = new DMesh3(g3MergingUtil.getMesh(lowerMeshes.Item2, jawPosInv, jawRotInv));

                // The lower base counts as set only when the base plane lies below y = -0.1; for
                // example y = -12 qualifies and y = 0 does not. The upper jaw uses y > 0.1
                // instead.
                var hollowLower = ClosedGumPrep.EnableHollow && lowerJawFilter.usesClosedDeformableGum && lowerJawFilter.hollowBaseEnabled && lowerJawFilter.basePlanePosition.y < -0.1f;
                UnityEngine.Debug.Log("[closedGum] lower gate: hollow=" + hollowLower + " (enable=" + ClosedGumPrep.EnableHollow + " closed=" + lowerJawFilter.usesClosedDeformableGum + " toggle=" + lowerJawFilter.hollowBaseEnabled + " baseY=" + lowerJawFilter.basePlanePosition.y.ToString("F1") + ")");
                if (lowerJawFilter.usesClosedDeformableGum)
                {
                    var origin = new Vector3d(lowerJawFilter.basePlanePosition.x, lowerJawFilter.basePlanePosition.y, lowerJawFilter.basePlanePosition.z);
                    var normal = new Vector3d(lowerJawFilter.baseCutNormal.x, lowerJawFilter.baseCutNormal.y, lowerJawFilter.baseCutNormal.z);
                    var baseSet = lowerJawFilter.basePlanePosition.y < -0.1f;

                    // Caps extraction sockets for teeth with removedAtStep >= 0. The index stays
                    // below both collection lengths, so a shorter array never overruns.
                    if (TeldezoFeatureFlags.ExportCapExtractionSocket && lowerMeshes.Rest.Item1 != null && lowerMeshes.Rest.Item2 != null)
                    {
                        for (int ti = 0; ti < lowerMeshes.Rest.Item1.Count && ti < lowerMeshes.Rest.Item2.Length; ti++)
                        {
                            var tm = lowerMeshes.Rest.Item1[ti];
                            if (tm != null && tm.removedAtStep >= 0) SocketCapRemesher.CapSocketOnExportMesh(dMesh, lowerMeshes.Rest.Item2[ti], tm.medicalIndex);
                        }
                    }

                    // Reclosing runs only with a set base and this exact flag mix: vertical lock
                    // and reclose on, rigid base off.
                    if (baseSet && TeldezoFeatureFlags.GumBasePlaneLockVerticalOnly && TeldezoFeatureFlags.GumExportRecloseBase && !TeldezoFeatureFlags.GumExportRigidBase)
                    {
                        dMesh = ClosedGumPrep.RecloseBase(dMesh, origin, normal, true, true);
                    }
                    // The solid path trims at the base plane; hollow models skip this because the
                    // hollow steps below handle the base.
                    if (baseSet && !hollowLower)
                    {
                        dMesh = ClosedGumPrep.TrimBase(dMesh, origin, normal);
                    }

                    if (hollowLower)
                    {
                        // With smooth gum the hollow path is not used; the model falls back to a
                        // solid trim, and only if the base is set.
                        if (JawGumProcessor.UseSmoothGum)
                        {
                            UnityEngine.Debug.LogWarning("[smoothGum] hollow na solidu zatím neimplementován (Fáze 5) → solid TrimBase");
                            if (baseSet)
                            {
                                dMesh = ClosedGumPrep.TrimBase(dMesh, origin, normal);
                            }
                        }
                        else
                        {
                            // The lowest crown height above the plane is passed to HollowOpenVoid.
                            var hollowCrownMinH = crownMinHeight(lowerMeshes.Rest.Item1, origin, normal);
                            if (TeldezoFeatureFlags.HollowExportUseShell)
                            {
                                dMesh = ClosedGumPrep.HollowShell(dMesh, 1.5, origin, normal, true);
                            }
                            dMesh = ClosedGumPrep.HollowOpenVoid(dMesh, origin, normal, true, hollowCrownMinH);
                            if (TeldezoFeatureFlags.ExportHollowHexInfill)
                            {
                                dMesh = ClosedGumPrep.AppendHexInfillWalls(dMesh, origin, normal, true);
                            }
                        }
                    }
                    // Closed gum gets the moved teeth appended as separate copies rather than
                    // stitched into the gum.
                    dMesh = await appendMovedTeethClosed(dMesh, lowerMeshes.Rest.Item1);
                    // Feet are added only when the jaw data asks for them (Rest.Item4) and a base
                    // plane is set.
                    if (lowerMeshes.Rest.Item4 && baseSet)
                    {
                        dMesh = ClosedGumPrep.AppendFeet(dMesh, true, origin, normal);
                    }
                }
                else
                {
                    // Open gum path: teeth are stitched into the gum mesh by reference, then, if
                    // Rest.Item4 is set, vertices are clamped to the minimum z in Rest.Item5.
                    mergeTeethToGum(ref dMesh, lowerMeshes.Rest.Item1, lowerMeshes.Rest.Item2);
                    if (lowerMeshes.Rest.Item4)
                    {
                        limitMeshZ(dMesh, lowerMeshes.Rest.Item5);
                    }
                }

                // Final lower merge: the pre-merged teeth, the gum, and the extra meshes in Item7,
                // with no repair.
                DMesh3 lowerMesh = await mergeAll(new List<DMesh3>().Concat(new List<DMesh3> { meshes, dMesh }).Concat(lowerMeshes.Item7).ToList(), false);

                var cutoutDmeshesLower = g3MergingUtil.getMeshes(lowerMeshes.Rest.Item3);
                if (!lowerJawFilter.usesClosedDeformableGum)
                {
                    if (includeAttachments || cutoutDmeshesLower.Count > 0)
                    {
                        lowerMesh = await cutout(lowerMesh, cutoutDmeshesLower);
                    }
                }

                MeshTransforms.Rotate(lowerMesh, jawRot);
                MeshTransforms.Translate(lowerMesh, jawPos);

                // When a milling base (Item3) has a mesh, the jaw is re-expressed in its frame
                // plus a 90° turn about Y. transformMeshesToMilling and buildLetterMesh use the
                // same sequence, so all parts share that frame.
                if (lowerMeshes.Item3.mesh != null)
                {
                    var milingBasePos = lowerMeshes.Item3.transform.position;
                    var milingBaseRot = lowerMeshes.Item3.transform.rotation;

                    MeshTransforms.Translate(lowerMesh, -milingBasePos);
                    MeshTransforms.Rotate(lowerMesh, Quaternion.Inverse(milingBaseRot));
                    MeshTransforms.Rotate(lowerMesh, Quaternion.Euler(0, 90, 0));
                }

                mergeWatch.Stop();
                DMesh3 lowerExtras = null;
                // Text letters, plus attachments when they are included, are built as a separate
                // mesh and merged only after the watertight step, so the hole filling never
                // touches them.
                var lowerExtrasFilters = new List<MeshFilter>(lowerJawFilter.textLetterFilters);
                if (includeAttachments)
                    lowerExtrasFilters.AddRange(lowerJawFilter.attachmentFilters);
                if (lowerExtrasFilters.Count > 0)
                {
                    lowerExtras = await buildLetterMesh(lowerExtrasFilters, lowerMeshes.Item3);
                }
                // Non-hollow meshes are always repaired. Hollow ones are repaired only with the
                // flag on, since their open cavity leaves a large boundary loop.
                if (!hollowLower)
                {
                    lowerMesh = await ensureWatertight(lowerMesh);
                }
                else if (TeldezoFeatureFlags.ExportHollowWatertight)
                {
                    lowerMesh = await ensureWatertight(lowerMesh);
                }
                if (lowerJawFilter.usesClosedDeformableGum && cutoutDmeshesLower.Count > 0)
                {
                    // These cutouts still sit in world space, while lowerMesh is now in the
                    // milling frame, so the tools are moved first.
                    transformMeshesToMilling(cutoutDmeshesLower, lowerMeshes.Item3);
                    lowerMesh = await cutout(lowerMesh, cutoutDmeshesLower);
                }
                if (lowerExtras != null)
                {
                    lowerMesh = await mergeAll(new List<DMesh3>() { lowerMesh, lowerExtras }, false);
                }

                // The STL and the trimline CSV share this base name, so the two files match up
                // inside the archive.
                var lowerCsvName = "L" + exportIndex + " - " + patientName;
                createStl(lowerMesh, lowerCsvName);
                // The outline is searched among children including inactive ones (true), so a
                // hidden outline is still exported.
                createMillingCsv(lowerMeshes.Item3.GetComponentInChildren<ModelPart.MillingOutline>(true), lowerCsvName, lowerMeshes.Item3.transform);

                stepCompletedIndex++;
                // References are dropped so the large meshes can be collected before the next
                // step.
                lowerMesh = null;
                lowerExtras = null;
            }
                // Upper jaw. Unlike the lower jaw, no jaw transform is removed: the gum is read
                // with zero translation and identity rotation, and no return to world space
                // follows. The local named lowerMeshes holds the upper jaw's data.
                if (exportDelegate.isUpperStepExportable() && upperJawFilter != null)
                {
                    meshesWatch.Start();
                    var lowerMeshes = upperJawFilter.getAll(includeAttachments);
                    var teethMeshes = g3MergingUtil.getMeshes(lowerMeshes.Item1);

                    meshesWatch.Stop();

                    mergeWatch.Start();

                    stepCompletedIndex++;
                    var dMesh = new DMesh3(g3MergingUtil.getMesh(lowerMeshes.Item2, Vector3.zero, Quaternion.identity));

                    // The upper base counts as set only above y = 0.1, the mirror of the lower
                    // jaw's test.
                    var hollowUpper = ClosedGumPrep.EnableHollow && upperJawFilter.usesClosedDeformableGum && upperJawFilter.hollowBaseEnabled && upperJawFilter.basePlanePosition.y > 0.1f;
                    UnityEngine.Debug.Log("[closedGum] upper gate: hollow=" + hollowUpper + " (enable=" + ClosedGumPrep.EnableHollow + " closed=" + upperJawFilter.usesClosedDeformableGum + " toggle=" + upperJawFilter.hollowBaseEnabled + " baseY=" + upperJawFilter.basePlanePosition.y.ToString("F1") + ")");
                    if (upperJawFilter.usesClosedDeformableGum)
                    {
                        var origin = new Vector3d(upperJawFilter.basePlanePosition.x, upperJawFilter.basePlanePosition.y, upperJawFilter.basePlanePosition.z);
                        var normal = new Vector3d(upperJawFilter.baseCutNormal.x, upperJawFilter.baseCutNormal.y, upperJawFilter.baseCutNormal.z);
                        var baseSet = upperJawFilter.basePlanePosition.y > 0.1f;

                        if (TeldezoFeatureFlags.ExportCapExtractionSocket && lowerMeshes.Rest.Item1 != null && lowerMeshes.Rest.Item2 != null)
                        {
                            for (int ti = 0; ti < lowerMeshes.Rest.Item1.Count && ti < lowerMeshes.Rest.Item2.Length; ti++)
                            {
                                var tm = lowerMeshes.Rest.Item1[ti];
                                if (tm != null && tm.removedAtStep >= 0) SocketCapRemesher.CapSocketOnExportMesh(dMesh, lowerMeshes.Rest.Item2[ti], tm.medicalIndex);
                            }
                        }

                        if (baseSet && TeldezoFeatureFlags.GumBasePlaneLockVerticalOnly && TeldezoFeatureFlags.GumExportRecloseBase && !TeldezoFeatureFlags.GumExportRigidBase)
                        {
                            // The same call as for the lower jaw, except that the first flag is
                            // false where the lower jaw passes true.
                            dMesh = ClosedGumPrep.RecloseBase(dMesh, origin, normal, false, true);
                        }
                        if (baseSet && !hollowUpper)
                        {
                            dMesh = ClosedGumPrep.TrimBase(dMesh, origin, normal);
                        }

                        if (hollowUpper)
                        {
                            if (JawGumProcessor.UseSmoothGum)
                            {
                                UnityEngine.Debug.LogWarning("[smoothGum] hollow na solidu zatím neimplementován (Fáze 5) → solid TrimBase");
                                if (baseSet) { dMesh = ClosedGumPrep.TrimBase(dMesh, origin, normal); }
                            }
                            else
                            {
                                var hollowCrownMinHUpper = crownMinHeight(lowerMeshes.Rest.Item1, origin, normal);
                                if (TeldezoFeatureFlags.HollowExportUseShell)
                                {
                                    dMesh = ClosedGumPrep.HollowShell(dMesh, 1.5, origin, normal, false);
                                }
                                dMesh = ClosedGumPrep.HollowOpenVoid(dMesh, origin, normal, false, hollowCrownMinHUpper);
                                if (TeldezoFeatureFlags.ExportHollowHexInfill)
                                {
                                    dMesh = ClosedGumPrep.AppendHexInfillWalls(dMesh, origin, normal, false);
                                }
                            }
                        }
                        dMesh = await appendMovedTeethClosed(dMesh, lowerMeshes.Rest.Item1);
                        if (lowerMeshes.Rest.Item4 && baseSet) { dMesh = ClosedGumPrep.AppendFeet(dMesh, false, origin, normal); }
                    }
                    else
                    {
                        mergeTeethToGum(ref dMesh, lowerMeshes.Rest.Item1, lowerMeshes.Rest.Item2);
                        if (lowerMeshes.Rest.Item4)
                        {
                            limitMeshZ(dMesh, lowerMeshes.Rest.Item5);
                        }
                    }

                    // Teeth enter this merge one by one, not pre-merged, and nothing is repaired.
                    DMesh3 upperMesh = await mergeAll(new List<DMesh3>().Concat(teethMeshes).Concat(new List<DMesh3> { dMesh }).Concat(lowerMeshes.Item7).ToList(), false);

                    var upperCutoutDmeshes = g3MergingUtil.getMeshes(lowerMeshes.Rest.Item3);
                    if (!upperJawFilter.usesClosedDeformableGum)
                    {
                        if (includeAttachments || upperCutoutDmeshes.Count > 0)
                        {
                            upperMesh = await cutout(upperMesh, upperCutoutDmeshes);
                        }
                    }

                    if (lowerMeshes.Item3.mesh != null)
                    {
                        var milingBasePos = lowerMeshes.Item3.transform.position;
                        var milingBaseRot = lowerMeshes.Item3.transform.rotation;

                        MeshTransforms.Translate(upperMesh, -milingBasePos);
                        MeshTransforms.Rotate(upperMesh, Quaternion.Inverse(milingBaseRot));
                        MeshTransforms.Rotate(upperMesh, Quaternion.Euler(0, 90, 0));
                    }

                    mergeWatch.Stop();

                    DMesh3 upperExtras = null;
                    var upperExtrasFilters = new List<MeshFilter>(upperJawFilter.textLetterFilters);
                    if (includeAttachments)
                        upperExtrasFilters.AddRange(upperJawFilter.attachmentFilters);
                    if (upperExtrasFilters.Count > 0)
                    {
                        upperExtras = await buildLetterMesh(upperExtrasFilters, lowerMeshes.Item3);
                    }
                    if (!hollowUpper)
                    {
                        upperMesh = await ensureWatertight(upperMesh);
                    }
                    else if (TeldezoFeatureFlags.ExportHollowWatertight)
                    {
                        upperMesh = await ensureWatertight(upperMesh);
                    }
                    if (upperJawFilter.usesClosedDeformableGum && upperCutoutDmeshes.Count > 0)
                    {
                        transformMeshesToMilling(upperCutoutDmeshes, lowerMeshes.Item3);
                        upperMesh = await cutout(upperMesh, upperCutoutDmeshes);
                    }

                    if (upperExtras != null)
                    {
                        upperMesh = await mergeAll(new List<DMesh3>() { upperMesh, upperExtras }, false);
                    }

                    var millingCsvName = "U" + exportIndex + " - " + patientName;
                    // The CSV is written before the STL here, the reverse of the lower jaw; both
                    // paths are added to exportedPaths either way.
                    createMillingCsv(lowerMeshes.Item3.GetComponentInChildren<ModelPart.MillingOutline>(true), millingCsvName, lowerMeshes.Item3.transform);
                    createStl(upperMesh, millingCsvName);

                    stepCompletedIndex++;
                    upperMesh = null;//release memory
                    upperExtras = null;
                }

                // Advancing the timeline changes what isUpperStepExportable and
                // isLowerStepExportable report on the next loop test.
                exportIndex++;
                exportDelegate.advanceTimeline(false);
        }

        allWatch.Stop();

        Screen.sleepTimeout = SleepTimeout.SystemSetting;

        UnityEngine.Debug.Log("Export - getMeshes " + meshesWatch.ElapsedMilliseconds);
        UnityEngine.Debug.Log("Export - merge " + mergeWatch.ElapsedMilliseconds);
        UnityEngine.Debug.Log("Export - both " + allWatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Modifies the mesh in place. Any vertex below minimalZ is moved onto it, keeping x and y;
    /// with minimalZ -1, a vertex at (2, 5, -3) becomes (2, 5, -1).
    /// </summary>
    private void limitMeshZ(DMesh3 meshes, float minimalZ)
    {
        var vertices = meshes.VertexIndices();
        foreach (int i in vertices)
        {
            var vertice = meshes.GetVertex(i);
            if (vertice.z < minimalZ)
            {
                meshes.SetVertex(i, new Vector3d(vertice.x, vertice.y, minimalZ));
            }
        }
    }

    /// <summary>
    /// Runs after getMeshes. It saves the workspace as a .vis file in the temp folder, adds it to
    /// the archive list, zips, and then signals Update through CompressingDone.
    /// </summary>
    private async void exportAsync()
    {
        Stopwatch writeWatch = new Stopwatch();
        writeWatch.Start();

        var visFilePath = FileLoaderDataSource.getAbsolutePathInPatientsFolder(exportDelegate.getWorkspaceLoader().getPatientName() + ".vis", exportTmpFolder);
        exportDelegate.getWorkspaceLoader().saveWorkspace(visFilePath);
        exportedPaths.Add(visFilePath);
        writeWatch.Stop();
        this.zipAbsoluteUrl = await createZip();

        exportProcesState = ExportProcesState.CompressingDone;
    }

    /// <summary>
    /// Stitches each tooth into the gum mesh in place. toothIndex keeps the position in the list,
    /// so it still matches closestTeethPoints when teeth are skipped.
    /// </summary>
    private void mergeTeethToGum(ref DMesh3 dmesh, List<ToothModel> teethModels, List<int>[] closestTeethPoints)
    {
        var exportStitcher = new ExportTeethToGumMerger();

        for (var toothIndex = 0; toothIndex < teethModels.Count; toothIndex++)
        {
            var toothModel = teethModels[toothIndex];
            // Only teeth that exist and are flagged removed are skipped; a null entry is passed on
            // to stitchTooth.
            if (toothModel != null && toothModel.isRemovedForExport) continue;
            exportStitcher.stitchTooth(closestTeethPoints, toothModel, dmesh, toothIndex);
        }
    }

    // Lowest height of any placed tooth vertex above the base plane, measured against the plane normal.
    private static double crownMinHeight(System.Collections.Generic.List<ToothModel> teethModels, g3.Vector3d baseOrigin, g3.Vector3d baseNormal)
    {
        // Heights are measured along the reversed, normalized base normal; a near-zero normal
        // (length squared ≤ 1e-9) falls back to +Y. Example: origin (0,-10,0) and normal (0,-1,0)
        // give inward (0,1,0), so a vertex at y = -4 has h = 6.
        var inward = baseNormal.LengthSquared > 1e-9 ? -(baseNormal.Normalized) : g3.Vector3d.AxisY;
        var min = double.MaxValue;
        if (teethModels != null)
        {
            foreach (var t in teethModels)
            {
                if (t == null || t.boundModelGO == null || t.isRemovedForExport) continue;
                // The rootless tooth mesh is preferred, so roots do not pull the minimum down.
                var mesh = t.toothDMeshWithoutRoot ?? t.dMesh;
                if (mesh == null) continue;
                var tr = t.boundModelGO.transform;
                var rot = tr.localRotation;
                var pos = tr.localPosition;
                foreach (var vi in mesh.VertexIndices())
                {
                    var lv = mesh.GetVertex(vi);
                    // Only the local rotation and position are applied, so heights are in the
                    // parent frame of boundModelGO and ignore scale.
                    var world = rot * new Vector3((float)lv.x, (float)lv.y, (float)lv.z) + pos;
                    var h = (new g3.Vector3d(world.x, world.y, world.z) - baseOrigin).Dot(inward);
                    if (h < min) min = h;
                }
            }
        }
        // When no vertex was measured, 0 is returned instead of double.MaxValue.
        return min == double.MaxValue ? 0 : min;
    }

    /// <summary>
    /// Each tooth mesh is copied before its local rotation and then position are applied, so the
    /// stored tooth meshes stay in place. The copies are merged with the gum without repair.
    /// </summary>
    private async Task<DMesh3> appendMovedTeethClosed(DMesh3 gum, List<ToothModel> teethModels)
    {
        var meshes = new List<DMesh3> { gum };
            if (teethModels != null)
            {
                foreach (var t in teethModels)
                {
                    if (t == null || t.dMesh == null || t.boundModelGO == null || t.isRemovedForExport) continue;
                    var copy = new DMesh3(t.dMesh, false, true, true, true);
                    var tr = t.boundModelGO.transform;
                    MeshTransforms.Rotate(copy, tr.localRotation);
                    MeshTransforms.Translate(copy, tr.localPosition);
                    meshes.Add(copy);
                }
            }
            return await mergeAll(meshes, false);
    }

    /// <summary>
    /// Hollows a solid by offsetting a copy inward along vertex normals, reversing its faces and
    /// subtracting it. Example: a wall of 2.0 moves each vertex 2 units against its normal. An
    /// empty inner shell, an empty boolean result or any exception returns the input solid.
    /// </summary>
    private async Task<DMesh3> applyHollow(DMesh3 solid, double wallThickness)
    {
        exportProcesState = ExportProcesState.Merge;
        return await Task.Run(()=>
        {
            try
            {
                // 1) Build inner offset mesh: push each vertex inward along its normal
                DMesh3 inner = new DMesh3(solid, false, true, true, true);
                // Normals must be allocated before QuickCompute can fill them from the triangles.
                inner.EnableVertexNormals(Vector3f.AxisY);
                MeshNormals.QuickCompute(inner);

                foreach (int vid in inner.VertexIndices())
                {
                    Vector3d pos = inner.GetVertex(vid);
                    Vector3f n = inner.GetVertexNormal(vid);
                    Vector3d normal = new Vector3d(n.x, n.y, n.z);
                    inner.SetVertex(vid, pos - normal * wallThickness);
                }

                // 2) Flip inner mesh so its faces point into the cavity
                inner.ReverseOrientation(true);

                // 3) Repair inner mesh
                new MeshAutoRepair(inner).Apply();
                // Heavy displacement can collapse the inner shell until repair leaves nothing, and
                // subtracting an empty tool would be pointless.
                if (inner.TriangleCount == 0)
                {
                    UnityEngine.Debug.LogWarning("[applyHollow] Inner shell is empty after displacement, skipping hollow.");
                    return solid;
                }

                // 4) Boolean subtraction: solid minus inner
                MeshBoolean bool3 = new MeshBoolean { Target = solid, Tool = inner };
                bool3.Compute(MeshBoolean.boolOperation.DIFFERENCE);

                DMesh3 hollow = bool3.Result;
                if (hollow == null || hollow.TriangleCount == 0)
                {
                    UnityEngine.Debug.LogWarning("[applyHollow] Boolean returned empty mesh, skipping hollow.");
                    return solid;
                }

                UnityEngine.Debug.Log($"[applyHollow] Done: {solid.TriangleCount} → {hollow.TriangleCount} tris, wall={wallThickness}mm");
                return hollow;
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[applyHollow] Failed: " + e.Message + ". Exporting solid instead.");
                return solid;
            }
        });
    }

    /// <summary>
    /// Moves the meshes into the milling base frame in place. It does nothing when there is no
    /// milling mesh, which matches the condition used for the jaw meshes.
    /// </summary>
    private void transformMeshesToMilling(List<DMesh3> meshes, MeshFilter millingFilter)
    {
        if (meshes == null || millingFilter == null || millingFilter.mesh == null) return;
        var milingBasePos = millingFilter.transform.position;
        var milingBaseRot = millingFilter.transform.rotation;
        foreach (var mesh in meshes)
        {
            if (mesh == null) continue;
            MeshTransforms.Translate(mesh, -milingBasePos);
            MeshTransforms.Rotate(mesh, Quaternion.Inverse(milingBaseRot));
            MeshTransforms.Rotate(mesh, Quaternion.Euler(0, 90, 0));
        }
    }

    /// <summary>
    /// Returns null when there are no filters or nothing to merge, and callers then skip the extra
    /// merge. Otherwise it returns the letters merged and moved into the milling frame.
    /// </summary>
    private async Task<DMesh3> buildLetterMesh(List<MeshFilter> letterFilters, MeshFilter millingFilter)
    {
        if (letterFilters == null || letterFilters.Count == 0) return null;
        var raw = g3MergingUtil.getMeshes(letterFilters);
        if (raw == null || raw.Count == 0) return null;
        var mergedLetters = await mergeAll(raw, false);
        if (mergedLetters == null) return null;
        if (millingFilter != null && millingFilter.mesh != null)
        {
            var milingBasePos = millingFilter.transform.position;
            var milingBaseRot = millingFilter.transform.rotation;
            MeshTransforms.Translate(mergedLetters, -milingBasePos);
            MeshTransforms.Rotate(mergedLetters, Quaternion.Inverse(milingBaseRot));
            MeshTransforms.Rotate(mergedLetters, Quaternion.Euler(0, 90, 0));
        }
        return mergedLetters;
    }

    /// <summary>
    /// The state is set to Merge before the worker starts, so the dialog shows the phase for the
    /// whole merge.
    /// </summary>
    private async Task<DMesh3> mergeAll(List<DMesh3> dMeshes, bool shouldRepair)
    {
        exportProcesState = ExportProcesState.Merge;

        return await Task.Run(() =>
        {
            // Mesh merging and repair run on the thread pool, away from the frame loop.
            var merged = g3MergingUtil.simpleMerge(dMeshes);

            if (shouldRepair)
            {
                var repair = new MeshAutoRepair(merged);
                repair.Apply();
            }

            return merged;
        });
    }

    /// <summary>
    /// Subtracts each tool in turn; the result of one difference becomes the target of the next, so
    /// the order of tools can affect the final mesh.
    /// </summary>
    private async Task<DMesh3> cutout(DMesh3 mesh, List<DMesh3> cutoutDmeshes)
    {
        exportProcesState = ExportProcesState.Merge;
        return await Task.Run(() =>
        {
            foreach (var cutoutDmesh in cutoutDmeshes)
            {
                // Decimate dense cutout meshes before the boolean to speed it up
                DMesh3 toolForBoolean = cutoutDmesh;
                // Tools above 2000 triangles are reduced in place by the Reducer; toolForBoolean
                // points to that same mesh, and the caller's list holds the reduced version
                // afterwards.
                if (cutoutDmesh.TriangleCount > 2000)
                {
                    UnityEngine.Debug.Log($"Decimating cutout mesh from {cutoutDmesh.TriangleCount} to {2000} tris for faster boolean");
                    var reducer = new g3.Reducer(cutoutDmesh);
                    reducer.ReduceToTriangleCount(2000);
                }

                MeshBoolean bool3 = new MeshBoolean();
                bool3.Tool = toolForBoolean;
                bool3.Target = mesh;
                bool3.Compute(MeshBoolean.boolOperation.DIFFERENCE);
                mesh = bool3.Result;
            }

            return mesh;
        });
    }

    // Two-step watertight repair: weld coincident boundary edges, then fill remaining boundary loops
    // whose bounding box diagonal is at most 15 mm. Larger loops are skipped and reported.
    private async Task<DMesh3> ensureWatertight(DMesh3 mesh)
    {
        // Repairs the mesh in place and returns the same instance. Any failure is logged and the
        // mesh is returned as it stands, so the export goes on.
        return await Task.Run(() =>
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            try
            {
                // Step 1: Weld spatially close boundary edges
                // Two boundary edges are "coincident" if their midpoints are within tolerance.
                int welds = MergeCoincidentEdges(mesh, tolerance: 0.5);
                UnityEngine.Debug.Log($"Watertight Step 1: welded {welds} coincident edge pairs (tol=0.5mm)");

                // Step 2: Fill remaining small boundary loops
                var loops = new MeshBoundaryLoops(mesh, true);
                int filled = 0;
                int skippedLarge = 0;
                double maxHoleDiag = 15.0; // mm
                foreach (var loop in loops)
                {
                    double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                    foreach (var vid in loop.Vertices)
                    {
                        var vpos = mesh.GetVertex(vid);
                        if (vpos.x < minX) minX = vpos.x; if (vpos.x > maxX) maxX = vpos.x;
                        if (vpos.y < minY) minY = vpos.y; if (vpos.y > maxY) maxY = vpos.y;
                        if (vpos.z < minZ) minZ = vpos.z; if (vpos.z > maxZ) maxZ = vpos.z;
                    }
                    // The bounding-box diagonal sets the size limit. A loop spanning 9 × 12 × 0
                    // has a diagonal of 15 and is still filled, because only values above 15 are
                    // skipped.
                    double diag = System.Math.Sqrt((maxX-minX)*(maxX-minX) + (maxY-minY)*(maxY-minY) + (maxZ-minZ)*(maxZ-minZ));
                    if (diag > maxHoleDiag)
                    {
                        skippedLarge++;
                        continue;
                    }

                    // A single failed fill is logged and skipped, so the other loops are still
                    // tried.
                    try
                    {
                        var filler = new SimpleHoleFiller(mesh, loop);
                        // Only fills that report success are counted.
                        if (filler.Fill())
                            filled++;
                    }
                    catch (System.Exception fillEx)
                    {
                        UnityEngine.Debug.LogWarning($"Could not fill hole (diag={diag:F1}mm): " + fillEx.Message);
                    }
                }
                UnityEngine.Debug.Log($"Watertight Step 2: filled {filled} gaps (<{maxHoleDiag}mm), skipped {skippedLarge} large (out of {loops.Count} total)");
                if (skippedLarge > 0)
                {
                    UnityEngine.Debug.LogWarning($"[export] Watertight: {skippedLarge} boundary smyček >15 mm NEZALEPENO — zkontroluj STL na díry (u hollow je 1 velká smyčka = ústí dutiny očekávané).");
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("Watertight repair failed, exporting as-is: " + ex.Message);
            }

            sw.Stop();
            UnityEngine.Debug.Log($"Watertight total: {sw.ElapsedMilliseconds}ms, V={mesh.VertexCount}, T={mesh.TriangleCount}");

            return mesh;
        });
    }

    // Pair boundary edges whose midpoints are within `tolerance` and merge them.
    private int MergeCoincidentEdges(DMesh3 mesh, double tolerance = 0.5)
    {
        // Squared distances avoid square roots; a tolerance of 0.5 gives a threshold of 0.25.
        double thresholdSq = tolerance * tolerance;
        int welds = 0;
        var bEdges = new List<int>();

        // Boundary edges are collected up front and then compared pair by pair, so the cost grows
        // with the square of their count.
        foreach (int eid in mesh.EdgeIndices())
        {
            if (mesh.IsBoundaryEdge(eid))
                bEdges.Add(eid);
        }

        var processed = new HashSet<int>();
        for (int i = 0; i < bEdges.Count; i++)
        {
            int eidA = bEdges[i];
            // Earlier merges can remove or close edges in the list, so each edge is checked again
            // before use.
            if (processed.Contains(eidA) || !mesh.IsEdge(eidA) || !mesh.IsBoundaryEdge(eidA)) continue;

            var vA = mesh.GetEdgeV(eidA);
            var startA = mesh.GetVertex(vA.a);
            var endA = mesh.GetVertex(vA.b);
            var midA = (startA + endA) * 0.5;

            // Find a matching partner
            for (int j = i + 1; j < bEdges.Count; j++)
            {
                int eidB = bEdges[j];
                if (processed.Contains(eidB) || !mesh.IsEdge(eidB) || !mesh.IsBoundaryEdge(eidB)) continue;

                var vB = mesh.GetEdgeV(eidB);
                var startB = mesh.GetVertex(vB.a);
                var endB = mesh.GetVertex(vB.b);
                var midB = (startB + endB) * 0.5;

                if (midA.DistanceSquared(midB) <= thresholdSq)
                {
                    DMesh3.MergeEdgesInfo mInfo;
                    // Check endpoint proximity to verify it's a sound snap and not a crossing edge
                    bool directOverlap = (startA.DistanceSquared(startB) < thresholdSq && endA.DistanceSquared(endB) < thresholdSq) ||
                                         (startA.DistanceSquared(endB) < thresholdSq && endA.DistanceSquared(startB) < thresholdSq);

                    if (directOverlap)
                    {
                        if (mesh.MergeEdges(eidA, eidB, out mInfo) == MeshResult.Ok)
                        {
                            welds++;
                            processed.Add(eidA);
                            processed.Add(eidB);
                            // Each edge is merged at most once; after a weld the search moves to
                            // the next A.
                            break; // Move to next A
                        }
                    }
                }
            }
        }
        return welds;
    }

    /// <summary>
    /// The mesh is mirrored and turned from Y-up to Z-up in place before writing, so it is no
    /// longer in scene coordinates afterwards.
    /// </summary>
    private void createStl(DMesh3 dMesh, string name)
    {
        exportProcesState = ExportProcesState.ToStl;
        var stlAbsolutePath = FileLoaderDataSource.getAbsolutePathInPatientsFolder(name + ".stl", exportTmpFolder);

        MeshTransforms.FlipLeftRightCoordSystems(dMesh);
        MeshTransforms.ConvertYUpToZUp(dMesh);

        StandardMeshWriter.WriteMesh(stlAbsolutePath, dMesh, getOptions());
        exportedPaths.Add(stlAbsolutePath);
        stepCompletedIndex++;
    }

    /// <summary>
    /// Writes one line per outline point, as z, -x, y in the milling base's local frame, with up to
    /// six decimals and invariant culture. Local (1, 2, 3) gives "3,-1,2". An empty outline writes
    /// no file and adds no path.
    /// </summary>
    private void createMillingCsv(ModelPart.MillingOutline outline, string name, Transform millingBaseTransform)
    {
        // Outline points are in world space; they are converted into the milling base frame.
        Vector3[] lines = outline.pointPositions;
        if (lines.Length == 0)
        {
            return;
        }
        var pointsAbsolutePath = FileLoaderDataSource.getAbsolutePathInPatientsFolder(name + "_trimline.csv", exportTmpFolder);
        TextWriter tw = new StreamWriter(pointsAbsolutePath);

        for (int i = 0; i < lines.Length; i++)
        {
            // Only the base's position and rotation are removed; its scale is not applied.
            Vector3 localPoint = Quaternion.Inverse(millingBaseTransform.rotation) * (lines[i] - millingBaseTransform.position);
            tw.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.######},{1:0.######},{2:0.######}", localPoint.z, -localPoint.x, localPoint.y));
        }

        tw.Flush();
        tw.Close();

        exportedPaths.Add(pointsAbsolutePath);
    }

    /*
     * Writing options defaults are slow so we override them
     */
    private WriteOptions getOptions()
    {
        // Binary output is switched on; the other defaults stay as they are.
        var options = WriteOptions.Defaults;
        options.bWriteBinary = true;

        return options;
    }
    /// <summary>
    /// The description file is written first, so its path is in exportedPaths when the zip is
    /// built. Zipping runs on a worker task.
    /// </summary>
    private async Task<String> createZip()
    {
        createPatientDescription();
        exportedPaths.ForEach(ep =>
        {
            UnityEngine.Debug.Log("ExportPath: " + ep);
        });

        return await Task.Run(() =>
        {
            var writeZipWatch = new Stopwatch();
            writeZipWatch.Start();
            exportProcesState = ExportProcesState.Ziping;

            // The archive is named from the cleaned exportName.
            var targetPath = getZipFileName() + ".zip";
            var zipAbsoluteUrl = fileLoaderDataSource.createZipFile(exportedPaths, targetPath);

            writeZipWatch.Stop();
            UnityEngine.Debug.Log("Export - ziping " + writeZipWatch.ElapsedMilliseconds);
            return zipAbsoluteUrl;
        });
    }

    /// <summary>
    /// Shares the archive where the platform allows it and otherwise saves it. It then resets the
    /// index, the state and the path list.
    /// </summary>
    private void compressingDone(string zipUrl)
    {
        var fileShareHelper = new FileShareHelper();
        if (fileShareHelper.isAbleToShareFile())
        {
            fileShareHelper.shareFile("Models", getZipFileName(), zipUrl);
        }
        else
        {
            new FileSaverHelper().saveFile("Models", getZipFileName(), zipUrl);
        }
        exportIndex = 0;
        exportProcesState = ExportProcesState.Idle;
        exportedPaths.Clear();
    }

    /// <summary>
    /// The text file is named after the patient name from the app info, with invalid characters
    /// replaced. The folder is created if it is missing, and an existing file is overwritten.
    /// </summary>
    private void createPatientDescription()
    {
        var patientName = exportDelegate.getWorkspaceLoader().getIosAppInfo().patientName;
        var userDescription = exportDelegate.getPatientDescriptionRepository().getUserDescription();

        var absolutePath = FileLoaderDataSource.getAbsolutePathInPatientsFolder(FileSaverHelper.ReplaceInvalidChars(patientName) + ".txt", exportTmpFolder);

        var dir = Path.GetDirectoryName(absolutePath);
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllText(absolutePath, userDescription);
        exportedPaths.Add(absolutePath);
    }

    private string getZipFileName()
    {
        return FileSaverHelper.ReplaceInvalidChars(exportName);
    }

    private void updateExportText()
    {
        exportDelegate.updateDialog(exportProcesState, stepCompletedIndex);
    }

    /// <summary>
    /// Volatile, so worker threads that call LogGumMeshWrite see the value most recently set on the
    /// main thread.
    /// </summary>
    public static volatile bool exportRunning = false;
}
