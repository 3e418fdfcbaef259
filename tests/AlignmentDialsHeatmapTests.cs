using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Aligner planning jobs G4 (numeric dials), G12 (occlusal contact heatmap) and G16 (refinement with a new scan) in the start's
// Workspace scene, behind the licence gate: each test begins with the edit grant a granted licence leaves cached.
public class AlignmentDialsHeatmapTests : IDisposable
{
    readonly TestBackend backend = new TestBackend();
    StateManager sm;
    AlignStageController align;

    public void Dispose() { Input.SetMouseButton(0, false); backend.Dispose(); }

    void Boot()
    {
        Fixtures.Boot(backend.Url);
        Fixtures.RunUntil(() => UnityEngine.Object.FindAnyObjectByType<TransitionHelper>() != null, 600);
    }

    // Enters aligner planning with the edit grant by its button, seen from the top view button.
    void BeginAlign()
    {
        Fixtures.GrantEdit();
        sm = UnityEngine.Object.FindAnyObjectByType<StateManager>();
        align = sm.alignStageController;
        AlignmentJobsTests.BeginPlanning(sm);
    }


    [Fact]
    public void ScrollingTheUpDownDialExtrudesTheToothByItsStepsAndRecordsItInTheKeystep()
    {
        Boot();
        JawComposite jc = Fixtures.SegmentJaw(Fixtures.OpenJawScan(Fixtures.JawScanStl(Fixtures.TempFolder("scan"))));
        BeginAlign();
        Transform tooth = jc.teethModels[1].boundModelGO.transform;
        Fixtures.Tap(tooth.position + Vector3.up * 2f);
        var panel = align.toothToolController;
        var tile = panel.toolHolder.GetComponentsInChildren<ToothToolController>().Single(t => t.type == TeethTool.UP_DOWN);
        var dial = panel.movingGizmoControllers.Single(d => d.teethToolType == TeethTool.UP_DOWN);

        Fixtures.Do("click " + AlignmentJobsTests.Tools + "toolHolder/toolUP_DOWN");
        Example.Player.Frames(45); // the dial settles on the tooth's value
        Assert.True(dial.viewPort.activeInHierarchy);
        Vector3 opened = tooth.localPosition;
        float shown = tile.value;
        // Dragged down by ten ticks.
        Fixtures.Do("type " + AlignmentJobsTests.Tools + "dialUP_DOWN " + (-10 * dial.cellSize));

        Vector3 moved = tooth.localPosition - opened;
        Assert.InRange(Vector3.Dot(moved, jc.teethModels[1].boundModelGO.transform.parent.InverseTransformDirection(Vector3.up)), 0.45f, 0.55f);
        Assert.True(Vector3.Distance(tooth.localPosition, jc.teethModels[1].movements.Last().toPos) < 1e-3f);
        Assert.True(align.timelineController.getLowerKeysteps().Last() > 1);
        // The tile shows the tooth's new height.
        Assert.Equal(shown + 0.5f, tile.value, 2);
        Assert.Equal(tile.value.ToString("F2"), tile.textSelected.text);
        // One undo step takes the dial's move back.
        Fixtures.Do("key LeftControl+Z");
        Assert.True(Vector3.Distance(opened, jc.teethModels[1].movements.Last().toPos) < 1e-3f);
    }

    [Fact]
    public void RefinementWithANewScanFreezesTheStepsSavesTheCaseAndSwapsTheJawForTheNewScan()
    {
        bool flag = TeldezoFeatureFlags.Refinement;
        TeldezoFeatureFlags.Refinement = true; // the refinement feature, off by default
        try
        {
            Boot();
            ModelHandler old = Fixtures.OpenJawScan(Fixtures.JawScanStl(Fixtures.TempFolder("scan")));
            JawComposite jc = Fixtures.SegmentJaw(old);
            BeginAlign();
            var timeline = align.timelineController;
            Transform tooth = jc.teethModels[1].boundModelGO.transform;
            Fixtures.Tap(tooth.position + Vector3.up * 2f);
            var gizmo = UnityEngine.Object.FindAnyObjectByType<ToothGizmoController>().YPlane;
            Vector3 grab = gizmo.transform.TransformPoint(gizmo.GetComponent<BoxCollider>().center);
            Fixtures.Drag(grab, grab + new Vector3(3, 0, 0));
            Fixtures.Tap(new Vector3(0, 0, -30)); // empty space: no tooth stays selected
            int steps = timeline.getLowerKeysteps().Last(), step = steps / 2;
            // The new mid-treatment scan: the jaw shifted 1 mm sideways.
            string scan = Path.Combine(Fixtures.TempFolder("new"), "mid.stl");
            Fixtures.WriteBinaryStl(scan, Fixtures.Triangles(Fixtures.JawScan()).Select(t => t.Select(p => p + new g3.Vector3d(1, 0, 0)).ToArray()));

            // The step's cell, selected, opens its context menu by a right click.
            Fixtures.Do("click " + AlignmentJobsTests.Cell + step);
            Fixtures.Do("click " + AlignmentJobsTests.Cell + step + " right");
            Fixtures.Do("click " + AlignmentJobsTests.Menu + "AddRefinement");
            var dialog = align.compareModelImportController;
            Fixtures.Do("pick " + scan);
            Fixtures.Do("click " + AlignmentJobsTests.Stage + "compareModelImportController/lowerJawButton");
            Assert.True(Fixtures.RunUntil(() => dialog.lowerJawUrl != null, 600));
            Fixtures.Do("click " + AlignmentJobsTests.Stage + "compareModelImportController/confirmButton");
            Assert.True(Fixtures.RunUntil(() => GameObject.Find("/Canvas/CreditConfirmOverlay") != null, 600));
            Fixtures.Do("click Canvas/CreditConfirmOverlay/Card/Btn_Continue");
            var jmi = UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>();
            Assert.True(Fixtures.RunUntil(() => old == null && jmi.modelHandlers.Count == 1 && jmi.modelHandlers[0].dMesh != null, 1200), "the jaw was not swapped");

            ModelHandler swapped = jmi.modelHandlers[0];
            Assert.Equal(ModelHandler.ModelJawType.LOWER, swapped.jawType);
            Assert.Equal(Fixtures.JawScan().TriangleCount, swapped.dMesh.TriangleCount);
            Assert.Same(swapped.GetComponent<JawComposite>(), jmi.jawComposites[0]);
            // Roughly aligned back onto the old jaw, and the app back in model mode for its segmentation.
            Assert.InRange(swapped.transform.TransformPoint((Vector3)swapped.dMesh.GetBounds().Center).x, -0.3f, 0.3f);
            Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, sm.activeStage);
            string vis = sm.GetComponent<WorkspaceLoader>().getIosAppInfo().visFileUrl;
            Assert.True(File.Exists(RefinementManager.BackupPath(vis)));
            var pending = RefinementManager.LoadPending(vis).jaws.Single();
            Assert.Equal(step, pending.refStep);
            Assert.Equal(4, pending.teeth.Count);

            // Segmented again, planning carries the goals beyond the step over to the new jaw's teeth.
            JawComposite fresh = Fixtures.SegmentJaw(swapped);
            BeginAlign();
            Assert.Equal(step, fresh.refinementStartStep);
            Assert.False(RefinementManager.HasPending(vis));
            Assert.Equal(new[] { step, steps }, timeline.getLowerKeysteps());
            // The part of the 3 mm move after the step is still ahead (about half: the drag's steps may be odd).
            var left = fresh.teethModels.Select(t => t.movements.Last().toPos - t.movements.Last().fromPos).ToList();
            float ahead = 3f * (steps - step) / steps;
            Assert.InRange(left[1].x, ahead - 0.2f, ahead + 0.2f);
            Assert.All(new[] { 0, 2, 3 }, i => Assert.True(left[i].magnitude < 0.1f));
        }
        finally { TeldezoFeatureFlags.Refinement = flag; }
    }

    [Fact]
    public void HeatmapColoursTheTouchingTipsOfBothJawsAndLeavesTheRestClear()
    {
        Boot();
        string folder = Fixtures.TempFolder("scans");
        var (upperMH, lowerMH) = Fixtures.OpenJawScans(Fixtures.UpperJawScanStl(folder), Fixtures.JawScanStl(folder));
        JawComposite upper = Fixtures.SegmentJaw(upperMH), lower = Fixtures.SegmentJaw(lowerMH);
        BeginAlign();

        Fixtures.Do("click " + AlignmentJobsTests.Functions + "setHeatmapActive");

        foreach (var tooth in upper.teethModels.Concat(lower.teethModels))
        {
            Transform t = tooth.boundModelGO.transform;
            var overlay = t.Cast<Transform>().Single(c => c.name.StartsWith("HeatmapOverlay_"));
            Assert.True(overlay.gameObject.activeInHierarchy);
            Vector3[] vs = overlay.GetComponent<MeshFilter>().sharedMesh.vertices;
            Color32[] colours = overlay.GetComponent<MeshFilter>().sharedMesh.colors32;
            Assert.Equal(vs.Length, colours.Length);
            // The tips reach 0.2 mm into each other: between yellow (0.3 mm deep) and green (touching).
            float sign = upper.teethModels.Contains(tooth) ? -1 : 1;
            int tip = Enumerable.Range(0, vs.Length).OrderBy(i => -sign * t.TransformPoint(vs[i]).y).First();
            Assert.Equal(255, colours[tip].g);
            Assert.InRange(colours[tip].r, 50, 200);
            Assert.Equal(0, colours[tip].b);
            // Flanks 2 mm off the other jaw's tips are clear.
            Assert.All(Enumerable.Range(0, vs.Length).Where(i => Math.Abs(t.TransformPoint(vs[i]).y - 5.9f) > 2f), i => Assert.Equal(0, colours[i].a));
        }
        Fixtures.Do("click " + AlignmentJobsTests.Functions + "setHeatmapActive");
        Assert.DoesNotContain(lower.teethModels[0].boundModelGO.transform.Cast<Transform>(), c => c.name.StartsWith("HeatmapOverlay_"));
    }
}
