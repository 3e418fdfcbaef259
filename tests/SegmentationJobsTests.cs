// The segmentation jobs (F1–F13 of the jobs inventory) and the model core they build (issue 9), run in the start's Workspace
// scene on the fixtures' jaw scan: a row of four round teeth (38, 37, 36, 35 of a lower jaw) on an open sheet.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using g3;
using UnityEngine;
using Xunit;

public class SegmentationJobsTests : IDisposable
{
    readonly TestBackend backend = new TestBackend();
    StateManager sm;
    ModelHandler mh;
    JawComposite jc;
    int[] tops;
    string visPath;

    public void Dispose() => backend.Dispose();

    SeparationToothPointsSelectionStageController Points => sm.separationToothPointsSelectionStageController;

    // A new case with the jaw scan, opened in the Workspace behind a granted licence (the seat grant the app caches), in Aligner mode.
    void Open(DMesh3 scan = null)
    {
        Fixtures.Boot(backend.Url);
        Fixtures.RunUntil(() => GameObject.Find("/MainRouter/splashScreen") == null || !GameObject.Find("/MainRouter/splashScreen").activeInHierarchy, 600);
        string stl = Path.Combine(Fixtures.TempFolder("scan"), "lower.stl");
        Fixtures.WriteBinaryStl(stl, Fixtures.Triangles(scan ?? Fixtures.JawScan()));
        // A new case's file, empty until the workspace first saves it (as the case list creates it).
        visPath = Path.ChangeExtension(stl, ".vis");
        File.WriteAllBytes(visPath, new byte[0]);
        Attach(Fixtures.OpenJawScan(stl));
        tops = Fixtures.TeethX.Select(x => Nearest(new Vector3((float)x, 0, 0), true)).ToArray();
        Fixtures.GrantEdit();
        Click("Canvas/topPanel/alignerModeButton");
        Click("Canvas/viewButtons/top");
    }

    void Attach(ModelHandler handler)
    {
        mh = handler;
        jc = mh.GetComponent<JawComposite>();
        sm = UnityEngine.Object.FindAnyObjectByType<StateManager>();
    }

    // The stage reached and its work done: the loader hidden and no seed expansion still running (its progress bar shown).
    void WaitFor(StateManager.ActiveStage stage, int frames = 900) =>
        Assert.True(Fixtures.RunUntil(() => sm.activeStage == stage && Idle(), frames), "stage " + sm.activeStage + ", not " + stage);

    bool Idle() => !sm.loaderGO.activeSelf
        && (int)typeof(SeparationToothPointsSelectionStageController).GetField("backgroundThreadCounter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Points) < 0;

    // The scan's vertex nearest the point (seen from above: nearest in x and z), by id, which the jaw's moves keep.
    int Nearest(Vector3 p, bool fromAbove = false)
    {
        int best = -1; double bd = double.MaxValue;
        foreach (int v in mh.dMesh.VertexIndices())
        {
            Vector3d q = mh.dMesh.GetVertex(v);
            double d = q.DistanceSquared(new Vector3d(p.x, fromAbove ? q.y : p.y, p.z));
            if (d < bd) { bd = d; best = v; }
        }
        return best;
    }

    Vector3 At(int v) => (Vector3)mh.dMesh.GetVertex(v);

    // A click (mouse press and release in place) where this point of the jaw shows, seen from the top.

    // The case opened again from its card: the workspace loads its .vis; returns once loaded and the condition holds.
    void Reopen(Func<bool> loaded)
    {
        UnityEngine.Object.FindAnyObjectByType<TransitionHelper>().showPatient(
            new Patient(Guid.NewGuid().ToString("N"), "Test patient", null, Path.ChangeExtension(visPath, ".stl"), visPath, null), false);
        Assert.True(Fixtures.RunUntil(() =>
        {
            var init = UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>();
            if (init == null || init.modelHandlers.Count == 0 || init.GetComponent<WorkspaceLoader>().loaderGO.activeSelf) return false;
            Attach(init.modelHandlers[0]);
            return loaded();
        }, 900));
    }

    // A click on the UI object at this path, through the start's input reader, which must find it.
    static void Click(string path)
    {
        var said = new StringWriter();
        Example.Player.Do("click " + path, said);
        Assert.Equal("", said.ToString());
    }

    // A control in the stage's panel (its UI object, shown while the stage runs).
    static string Stage<T>(string control) => "StateManager/" + typeof(T).Name + "/uiStageGameObject/" + control;

    // The keyboard's undo and redo.
    static void Undo() => Fixtures.Do("key LeftControl+Z");
    static void Redo() => Fixtures.Do("key LeftControl+Y");

    // F2 on three points at one height, the middle one in front: the plane is level already, so the jaw is only shifted.
    void Level()
    {
        float y = (float)Fixtures.JawHeight(5, 2);
        Fixtures.Tap(new Vector3(5, y, 2)); Fixtures.Tap(new Vector3(-5, y, -2)); Fixtures.Tap(new Vector3(15, y, -2));
        Click(Stage<SegmentOcclusalPlaneStageController>("applyButton"));
        WaitFor(StateManager.ActiveStage.SEPARATION_IDLE);
    }

    // F4: the jaw chosen by a tap, segmentation begun, no tooth found yet.
    void BeginSegmentation()
    {
        Level();
        Fixtures.Tap(At(tops[0]));
        Click(Stage<SeparationIdleStageController>("separationBeginButtonGO"));
        WaitFor(StateManager.ActiveStage.SEPARATION_TOOTH_POINTS);
    }

    // F5: a seed tapped on each tooth.
    void Seeds()
    {
        BeginSegmentation();
        foreach (int v in tops) Fixtures.Tap(At(v));
        Assert.True(Fixtures.RunUntil(Idle, 300));
    }

    // F6 and F8: the regions expanded together ("Expand"), then the outlines built from them.
    void Outlines()
    {
        Seeds();
        Click(Stage<SeparationToothPointsSelectionStageController>("AutoDetectButton"));
        Assert.True(Fixtures.RunUntil(Idle, 300));
        Click(Stage<SeparationToothPointsSelectionStageController>("doneButtonGO"));
        WaitFor(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE);
    }

    // F10: the outlines finished and the jaw cut into teeth and gum.
    void Teeth()
    {
        Outlines();
        Click(Stage<SeparationToothOutlineStageController>("_segmentOutlineFinish"));
        WaitFor(StateManager.ActiveStage.SEPARATION_AXIS_TUNE, 1800);
    }

    int TeethTriangles() => mh.GetComponent<MeshFilter>().mesh.GetTriangles(1).Length / 3;

    [Fact]
    public void AlignerModeBeginsAtTheOcclusalPlaneAndAfterLevellingAtJawSelection()
    {
        Open();
        Assert.Equal(StateManager.ActiveStage.SEGMENT_OCCLUSAL_PLANE, sm.activeStage);
        Assert.True(jc.occlusalPlaneGroupGO.activeSelf);
        Level();
        Click("Canvas/topPanel/modelModeButton");
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, sm.activeStage);
        Click("Canvas/topPanel/alignerModeButton");
        Assert.Equal(StateManager.ActiveStage.SEPARATION_IDLE, sm.activeStage);
        Assert.True(sm.separationIdleStageController.isStageActive);
    }

    // The stages whose panels show.
    string[] ShownStages() => sm.GetComponentsInChildren<_StageController>(true).Where(s => s.uiStageGameObject.activeInHierarchy).Select(s => s.GetType().Name).ToArray();

    [Fact]
    public void SegmentationUndoneBeforeAnyToothIsFoundReturnsToJawSelection()
    {
        Open();
        BeginSegmentation();
        Undo();
        WaitFor(StateManager.ActiveStage.SEPARATION_IDLE);
        Assert.Equal(new[] { nameof(SeparationIdleStageController) }, ShownStages());
    }

    [Fact]
    public void ModelModeFromSegmentationIsUndoneAndRedoneWithOneStageShown()
    {
        Open();
        BeginSegmentation();
        Click("Canvas/topPanel/modelModeButton");
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, sm.activeStage);
        Assert.Equal(new[] { nameof(IdleModelStageController) }, ShownStages());
        Undo();
        WaitFor(StateManager.ActiveStage.SEPARATION_IDLE);
        Redo();
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, sm.activeStage);
        Assert.Equal(new[] { nameof(IdleModelStageController) }, ShownStages());
    }

    [Fact]
    public void ThreeClickedPointsLevelAndCentreTheJaw()
    {
        Open();
        var clicked = new[] { Nearest(new Vector3(0, 1, 8)), tops[0], tops[3] };
        foreach (int v in clicked) Fixtures.Tap(At(v));
        Fixtures.Tap(At(tops[1]));
        Assert.Equal(3, jc.getOcclusalPlaneControlObject().GetComponent<OcclusalPlane>().points.Count);
        Click(Stage<SegmentOcclusalPlaneStageController>("applyButton"));
        WaitFor(StateManager.ActiveStage.SEPARATION_IDLE);
        Assert.True(mh.isAlignedByOcclusalBase);
        foreach (int v in clicked) Assert.InRange(At(v).y, -0.3f, 0.3f);
        Assert.True((clicked.Aggregate(Vector3.zero, (s, v) => s + At(v)) / 3).magnitude < 0.3f);
    }

    [Fact]
    public void ChoosingTheJawBuildsItsGraphAndOpensSeedPlacement()
    {
        Open();
        Level();
        Fixtures.Tap(At(tops[0]));
        Assert.Equal(0, sm.separationIdleStageController.selectedJawModelIndex);
        Assert.Equal("SEGMENT", sm.separationIdleStageController.separationBeginButtonGO.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        Click(Stage<SeparationIdleStageController>("separationBeginButtonGO"));
        WaitFor(StateManager.ActiveStage.SEPARATION_TOOTH_POINTS);
        Assert.NotNull(mh.modelGraph);
        Assert.True(Points.isStageActive);
    }

    [Fact]
    public void TappedSeedsTakeTheTeethNamesInOrderAndCanBeRemoved()
    {
        Open();
        Seeds();
        Assert.Equal(new[] { "38", "37", "36", "35" }, jc.toothSeparationPoints.Keys.ToArray());
        for (int i = 0; i < tops.Length; i++) Assert.True(Vector3.Distance(jc.toothSeparationPoints["3" + (8 - i)].centerPointPos, At(tops[i])) < 0.5f);
        Click(Stage<SeparationToothPointsSelectionStageController>("_segmentControlPointsRequestPreviousTooth"));
        Click(Stage<SeparationToothPointsSelectionStageController>("resetButton"));
        Assert.False(jc.toothSeparationPoints.ContainsKey("35"));
        Fixtures.Tap(At(tops[3]));
        Assert.True(jc.toothSeparationPoints.ContainsKey("35"));
    }

    // The jaw scan with a fissure pit in each crown, as real crowns have: the detector finds teeth by such hollows.
    static DMesh3 FissuredJawScan()
    {
        DMesh3 scan = Fixtures.JawScan();
        foreach (int v in scan.VertexIndices().ToList())
        {
            Vector3d p = scan.GetVertex(v);
            foreach (double x in Fixtures.TeethX) p.y -= 2.5 * Math.Exp(-((p.x - x) * (p.x - x) + p.z * p.z) / 3.0);
            scan.SetVertex(v, p);
        }
        return scan;
    }

    [Fact]
    public void AutoDetectPlacesASeedOnEachToothAndExpandsTheirRegions()
    {
        Open(FissuredJawScan());
        Level();
        Fixtures.Tap(At(tops[0]));
        Click(Stage<SeparationIdleStageController>("separationBeginButtonGO"));
        WaitFor(StateManager.ActiveStage.SEPARATION_TOOTH_POINTS);
        Click(Stage<SeparationToothPointsSelectionStageController>("autoDetectTeeth"));
        Assert.True(Fixtures.RunUntil(() => Idle() && TeethTriangles() > 0, 600));
        Assert.Equal(jc.toothSeparationPoints.Count, jc.toothOutlines.Count);
        // The fissures of the two end teeth give their seeds; on this jaw the valleys beside the middle teeth give the others.
        var seeds = jc.toothSeparationPoints.Values.Select(p => p.centerPointPos).OrderBy(p => p.x).ToList();
        Assert.InRange(seeds.Count, 4, 6);
        Assert.True(Vector2.Distance(new Vector2(seeds[0].x, seeds[0].z), new Vector2(At(tops[0]).x, At(tops[0]).z)) < 1f);
        Assert.True(Vector2.Distance(new Vector2(seeds.Last().x, seeds.Last().z), new Vector2(At(tops[3]).x, At(tops[3]).z)) < 1f);
    }

    [Fact]
    public void TheRangeSliderAndThresholdSwitchSetTheSeedsExpansion()
    {
        Open();
        Seeds();
        Click(Stage<SeparationToothPointsSelectionStageController>("_segmentControlPointsRequestPreviousTooth"));
        var tooth = jc.toothSeparationPoints["35"];
        // The slider dragged to 4 mm and let go; the threshold switch clicked from medium to high.
        Fixtures.Do("type " + Stage<SeparationToothPointsSelectionStageController>("rangeSlider") + " " + FormattableString.Invariant($"{Mathf.InverseLerp(0.1f, 20, 4)}"));
        Assert.Equal(2f, tooth.expansionCoreSize, 2);
        Assert.Equal("4.00 mm", Points.rangeLabel.text);
        Click(Stage<SeparationToothPointsSelectionStageController>("thresholdSwitch"));
        Assert.True(Fixtures.RunUntil(Idle, 300));
        Assert.Equal(0.0023f, tooth.expansionThreshold, 5);
        Undo();
        Undo();
        Assert.Equal(4f, tooth.expansionCoreSize, 2);
    }

    [Fact]
    public void OutliningMakesAClosedLoopAroundEachSeededTooth()
    {
        Open();
        Outlines();
        Assert.Equal(4, jc.toothOutlines.Count);
        for (int i = 0; i < 4; i++)
        {
            var chain = jc.toothOutlines[i].outline;
            Assert.True(chain.Count > 20);
            // A closed loop of jaw vertices: each one joined by a mesh edge to the next, the last to the first.
            Assert.All(chain.Select((v, k) => (v, w: chain[(k + 1) % chain.Count])), e => Assert.Contains(e.w, e.v.next));
            var loop = chain.Select(v => v.position).ToList();
            var centre = loop.Aggregate(Vector3d.Zero, (a, b) => a + b) / loop.Count;
            Assert.True(new Vector2((float)centre.x - At(tops[i]).x, (float)centre.z - At(tops[i]).z).magnitude < 1f);
            Assert.InRange(loop.Average(v => new Vector2((float)v.x - At(tops[i]).x, (float)v.z - At(tops[i]).z).magnitude), 2.5, (float)Fixtures.ToothRadius + 1.5);
        }
    }

    [Fact]
    public void DraggingAControlPointReshapesTheOutline()
    {
        Open();
        Outlines();
        Fixtures.Tap(At(tops[1]));
        Assert.Equal(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE_SELECTED, sm.activeStage);
        Assert.Equal(1, sm.separationToothOutlineSelectedStageController.selectedToothIndex);
        var outline = jc.toothOutlines[1];
        // The control point at the front (+z, away from the neighbouring teeth) dragged 1.5 mm further out, then let go:
        // the (smoothed) outline reaches out there.
        Vector3 centre = At(tops[1]);
        int front = Enumerable.Range(0, outline.controlPoints.Count).OrderByDescending(i => outline.controlPoints[i].position.z).First();
        var point = UnityEngine.Object.FindObjectsOfType<MovableAlongModel>().First(m => m.nearestVertexID == outline.controlPoints[front].id);
        Vector3 dir = At(point.nearestVertexID) - centre;
        dir = new Vector3(dir.x, 0, dir.z).normalized;
        double Reach() => outline.outline.Max(v => Vector3.Dot((Vector3)v.position - centre, dir));
        double before = Reach();
        Fixtures.Drag(point.transform.position, At(Nearest(At(point.nearestVertexID) + dir * 1.5f, true)));
        Assert.True(Fixtures.RunUntil(() => outline.outlineReady, 300));
        Assert.Contains(point.nearestVertexID, outline.controlPoints.Select(c => c.id));
        Assert.InRange(Reach() - before, 0.15, 1.5);

        // Redrawn at the back (-z): a stroke from one control point along an arc 2.5 mm further out to the control point eight
        // further on replaces the arc between them.
        Click(Stage<SeparationToothOutlineSelectedStageController>("switchToDrawTool"));
        int n = outline.controlPoints.Count, back = Enumerable.Range(0, n).OrderBy(i => outline.controlPoints[i].position.z).First();
        Vector3 a = (Vector3)outline.controlPoints[(back + n - 4) % n].position, b = (Vector3)outline.controlPoints[(back + 4) % n].position;
        float ra = new Vector2(a.x - centre.x, a.z - centre.z).magnitude + 2.5f;
        float a0 = Mathf.Atan2(a.z - centre.z, a.x - centre.x), a1 = Mathf.Atan2(b.z - centre.z, b.x - centre.x);
        if (Mathf.Abs(a1 - a0) > Mathf.PI) a1 += a1 < a0 ? 2 * Mathf.PI : -2 * Mathf.PI;
        var stroke = new[] { a }.Concat(Enumerable.Range(0, 13).Select(k => Mathf.Lerp(a0, a1, k / 12f))
            .Select(t => new Vector3(centre.x + ra * Mathf.Cos(t), a.y, centre.z + ra * Mathf.Sin(t)))).Append(b);
        dir = new Vector3(0, 0, -1);
        before = Reach();
        Drag(stroke.Select(p => Camera.main.WorldToScreenPoint(p)).ToArray());
        Assert.True(Fixtures.RunUntil(() => outline.outlineReady, 300));
        // The stroke's samples became the outline's control points there, and the (smoothed) outline moved out.
        Assert.InRange(outline.controlPoints.Max(c => Vector3.Dot((Vector3)c.position - centre, dir)) - before, 1.5, 3.0);
        Assert.InRange(Reach() - before, 0.2, 3.0);
        Click(Stage<SeparationToothOutlineSelectedStageController>("_applyOutlineEdit"));
        Assert.Equal(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE, sm.activeStage);
    }

    [Fact]
    public void FinishingOutlinesCutsTheJawIntoClosedTeethAndAGumWithTheirSockets()
    {
        Open();
        Teeth();
        Assert.True(mh.isSeparated);
        Assert.Equal(new[] { "38", "37", "36", "35" }, jc.teethModels.Select(t => t.medicalIndex).ToArray());
        for (int i = 0; i < 4; i++)
        {
            var tooth = jc.teethModels[i];
            Assert.Equal(0, new MeshBoundaryLoops(tooth.dMesh).Count);
            Assert.True(tooth.boundModelGO.GetComponent<MeshFilter>().mesh.vertexCount > 0);
            Vector3 seed = jc.toothSeparationPoints[tooth.medicalIndex].centerPointPos;
            Assert.True(new Vector2((float)tooth.centroid.x - seed.x, (float)tooth.centroid.z - seed.z).magnitude < 1f);
        }
        // The gum keeps the scan's rim and a socket rim where each tooth was.
        Assert.Equal(5, new MeshBoundaryLoops(mh.dMesh).Count);
    }

    // The tooth 36 tapped, then, seen from the front, the gizmo's ring facing the camera (around the front-to-back axis) dragged
    // a quarter of its radius round: the axis tilts. Returns the axis before.
    Vector3 TuneAxis(ToothModel tooth)
    {
        Fixtures.Tap(jc.toothSeparationPoints["36"].centerPointPos);
        Assert.Equal(2, sm.separationAxisTuneStageController.selectedToothIndex);
        Vector3 axis = tooth.longAxis;
        Click("Canvas/viewButtons/front");
        var ring = tooth.axisVisualGO.GetComponentInChildren<ToothGizmoController>().GetComponentsInChildren<DragRotateToothAroundAxis>()
            .OrderByDescending(h => Mathf.Abs(Vector3.Dot(h.transform.rotation * AxisVector.getAxisVector(h.targetAxis), Vector3.forward))).First();
        Vector3 grab = ring.transform.TransformPoint(ring.GetComponent<BoxCollider>().center);
        Vector3 round = Vector3.Cross(Vector3.forward, grab - tooth.axisVisualGO.transform.position) * 0.25f;
        Fixtures.Drag(grab, grab + round);
        Assert.InRange(Vector3.Angle(axis, tooth.longAxis), 5f, 30f);
        return axis;
    }

    [Fact]
    public void ATappedToothsAxisIsRotatedAndTheRotationUndone()
    {
        Open();
        Teeth();
        var tooth = jc.teethModels[2];
        Vector3 axis = TuneAxis(tooth);
        Undo();
        Assert.True(Vector3.Angle(axis, tooth.longAxis) < 0.5f);
    }

    [Fact]
    public void ATunedToothIsDeselectedAndTheJawFinishedWithItsAxisKept()
    {
        Open();
        Teeth();
        string panel = Stage<SeparationAxisTuneStageController>("selectedToothInfoPanelGO");
        Assert.Null(Fixtures.Shown(panel));
        TuneAxis(jc.teethModels[2]);
        Assert.Equal(jc.toothOutlines[sm.separationAxisTuneStageController.selectedToothIndex].name, Fixtures.Text(panel + "/toothNameLabelGO"));
        Vector3 tuned = jc.teethModels[2].longAxis;
        // The tooth's panel, with its name, lets it go: the finish button is back.
        Click(panel + "/_segmentAxisSetupSelectTooth(-1)");
        Assert.Equal(-1, sm.separationAxisTuneStageController.selectedToothIndex);
        Assert.Null(Fixtures.Shown(panel));
        Click(Stage<SeparationAxisTuneStageController>("finishSetupButtonGO"));
        WaitFor(StateManager.ActiveStage.SEGMENT_ADD_BASE);
        Assert.True(Vector3.Angle(tuned, jc.teethModels[2].longAxis) < 0.5f);
    }

    // The only jaw is segmented and has no base yet: finishing it goes to adding the base, previewed under the gum.
    void FinishJaw()
    {
        Teeth();
        Click(Stage<SeparationAxisTuneStageController>("finishSetupButtonGO"));
        WaitFor(StateManager.ActiveStage.SEGMENT_ADD_BASE);
        Example.Player.Frames(2);
    }

    [Fact]
    public void FinishingTheJawOpensTheBaseStageUndoingItAsksAndJawSelectionOffersTheBaseAgain()
    {
        Open();
        FinishJaw();
        Assert.True(sm.segmentAddBaseStageController.isStageActive);
        Assert.True(mh.jawBase.jawBaseMesh.TriangleCount > 0);
        Assert.True(mh.jawBase.jawHeightSetterGO.transform.position.y < mh.dMesh.CachedBounds.Min.y);
        Undo();
        Assert.Equal(StateManager.ActiveStage.SEGMENT_ADD_BASE, sm.activeStage);
        Click("UndoConfirmOverlay/Dim/DialogBox/Btn_Continue");
        WaitFor(StateManager.ActiveStage.SEPARATION_AXIS_TUNE);
        Assert.Equal(4, jc.teethModels.Count);
        // A new edit would drop the finished jaw from the redo steps: the dialog asks first. Back in Aligner mode, the
        // segmented jaw without a base is offered its base from jaw selection.
        Click("Canvas/topPanel/modelModeButton");
        Assert.Equal(StateManager.ActiveStage.SEPARATION_AXIS_TUNE, sm.activeStage);
        Click("UndoConfirmOverlay/Dim/DialogBox/Btn_Continue");
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, sm.activeStage);
        Click("Canvas/topPanel/alignerModeButton");
        Assert.Equal(StateManager.ActiveStage.SEPARATION_IDLE, sm.activeStage);
        Fixtures.Tap(jc.toothSeparationPoints["37"].centerPointPos);
        Assert.Equal("ADD BASE", sm.separationIdleStageController.separationBeginButtonGO.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        Click(Stage<SeparationIdleStageController>("separationBeginButtonGO"));
        WaitFor(StateManager.ActiveStage.SEGMENT_ADD_BASE);
        Assert.Equal(4, jc.teethModels.Count);
    }

    [Fact]
    public void TheBaseIsCutAndBuiltUnderTheGumThenPlanningBegins()
    {
        Open();
        FinishJaw();
        int gum = mh.dMesh.TriangleCount;
        // The height handle dragged 2 mm lower, seen from the front: the base reaches down to it.
        Click("Canvas/viewButtons/front");
        Vector3 handle = mh.jawBase.jawHeightSetterGO.transform.position;
        Fixtures.Drag(handle, handle + Vector3.down * 2);
        Click(Stage<SegmentAddBaseStageController>("_segmentApplyAddBase"));
        WaitFor(StateManager.ActiveStage.ALIGN_MOVE, 1800);
        Assert.True(sm.alignStageController.isStageActive);
        Assert.True(mh.jawBase.jawBaseMesh.TriangleCount > 0);
        Assert.Equal(handle.y - 2, mh.jawBase.jawBaseMesh.CachedBounds.Min.y, 1);
        Assert.True(mh.jawBase.jawBaseMesh.CachedBounds.Min.y < mh.dMesh.CachedBounds.Min.y);
        Assert.True(mh.dMesh.TriangleCount <= gum);
        Assert.Equal(4, jc.teethModels.Count);
    }

    [Fact]
    public void AReopenedSegmentedCaseShowsNoSeedsOutlinesOrAxesInPlanning()
    {
        Open();
        FinishJaw();
        Click(Stage<SegmentAddBaseStageController>("_segmentApplyAddBase"));
        WaitFor(StateManager.ActiveStage.ALIGN_MOVE, 1800);
        sm.GetComponent<WorkspaceLoader>().saveWorkspace();
        Reopen(() => jc.teethModels.Count == 4 && sm.activeStage == StateManager.ActiveStage.ALIGN_MOVE);
        Assert.All(new[] { jc.toothControlPointsGroupGO, jc.toothOutlinesGroupGO, jc.axisGroupGO }, g => Assert.False(g.activeInHierarchy, g.name));
    }

    [Fact]
    public void UndoStepsBackThroughEverySegmentationStepAndRedoRebuildsTheTeeth()
    {
        Open();
        Teeth();
        // Undoing the built teeth is a milestone: the dialog asks first.
        Undo();
        Assert.Equal(StateManager.ActiveStage.SEPARATION_AXIS_TUNE, sm.activeStage);
        Click("UndoConfirmOverlay/Dim/DialogBox/Btn_Continue");
        WaitFor(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE);
        Assert.Empty(jc.teethModels);
        Assert.False(mh.isSeparated);
        int unseparated = mh.dMesh.TriangleCount;
        Undo();
        WaitFor(StateManager.ActiveStage.SEPARATION_TOOTH_POINTS);
        for (int seeds = 3; seeds >= 0; seeds--) { Undo(); Assert.Equal(seeds, jc.toothSeparationPoints.Count); }
        Undo();
        WaitFor(StateManager.ActiveStage.SEPARATION_IDLE);
        Vector3 levelled = At(tops[0]);
        Undo();
        WaitFor(StateManager.ActiveStage.SEGMENT_OCCLUSAL_PLANE);
        Assert.False(mh.isAlignedByOcclusalBase);
        Assert.True(Vector3.Distance(levelled, At(tops[0])) > 4f);
        Assert.True(sm.segmentOcclusalPlaneStageController.isStageActive);
        var plane = jc.getOcclusalPlaneControlObject().GetComponent<OcclusalPlane>();
        Undo();
        Assert.Equal(2, plane.points.Count);
        Redo();
        Assert.Equal(3, plane.points.Count);
        // Redo all of it: levelled again, seeds back, outlines and the same four teeth.
        Redo();
        WaitFor(StateManager.ActiveStage.SEPARATION_IDLE);
        Assert.True(Vector3.Distance(levelled, At(tops[0])) < 0.01f);
        Redo();
        WaitFor(StateManager.ActiveStage.SEPARATION_TOOTH_POINTS);
        for (int seeds = 1; seeds <= 4; seeds++) { Redo(); Assert.True(Fixtures.RunUntil(Idle, 300)); }
        Assert.Equal(4, jc.toothSeparationPoints.Count);
        Click(Stage<SeparationToothPointsSelectionStageController>("AutoDetectButton"));
        Assert.True(Fixtures.RunUntil(Idle, 300));
        Redo();
        WaitFor(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE);
        Redo();
        WaitFor(StateManager.ActiveStage.SEPARATION_AXIS_TUNE, 1800);
        Assert.Equal(4, jc.teethModels.Count);
        Assert.True(mh.dMesh.TriangleCount < unseparated);
    }

    [Fact]
    public void AMovedToothDeformsTheGumAroundItOnly()
    {
        Open();
        Teeth();
        var tooth = jc.teethModels[1];
        Vector3[] before = mh.GetComponent<MeshFilter>().mesh.vertices;
        tooth.boundModelGO.transform.localPosition += new Vector3(0, 0, 1f);
        jc.deformByTooth(1);
        Vector3[] after = mh.GetComponent<MeshFilter>().mesh.vertices;
        Vector3 seed = jc.toothSeparationPoints["37"].centerPointPos;
        var moved = Enumerable.Range(0, before.Length).Where(i => (after[i] - before[i]).magnitude > 0.05f).ToList();
        Assert.NotEmpty(moved);
        // The gum around the far tooth (35, 20 mm away) stays put.
        Vector3 far = jc.toothSeparationPoints["35"].centerPointPos;
        Assert.All(moved, i => Assert.True(new Vector2(before[i].x - far.x, before[i].z - far.z).magnitude > 6f));
        int most = moved.OrderByDescending(i => (after[i] - before[i]).magnitude).First();
        Assert.InRange((after[most] - before[most]).magnitude, 0.5f, 1.01f);
        Assert.True(after[most].z - before[most].z > 0.5f);
    }

    [Fact]
    public void TheSavedCaseReopensWithItsTeethAndTheirMovements()
    {
        Open();
        Teeth();
        var tooth = jc.teethModels[2];
        tooth.boundModelGO.transform.localPosition += new Vector3(0.5f, 0, 0);
        tooth.addMovementPoint(tooth.movements.Count);
        int steps = tooth.movements.Count;
        Vector3 moved = tooth.movements.Last().toPos;
        int gum = mh.dMesh.TriangleCount;
        sm.GetComponent<WorkspaceLoader>().saveWorkspace();
        Assert.True(new FileInfo(visPath).Length > 1000);

        Reopen(() => jc.teethModels.Count == 4);
        Assert.Equal(StateManager.ActiveStage.SEPARATION_AXIS_TUNE, sm.activeStage);
        Assert.True(mh.isSeparated);
        Assert.Equal(gum, mh.dMesh.TriangleCount);
        Assert.Equal(new[] { "38", "37", "36", "35" }, jc.teethModels.Select(t => t.medicalIndex).ToArray());
        Assert.All(jc.teethModels, t => Assert.Equal(0, new MeshBoundaryLoops(t.dMesh).Count));
        Assert.Equal(steps, jc.teethModels[2].movements.Count);
        Assert.True(Vector3.Distance(moved, jc.teethModels[2].movements.Last().toPos) < 1e-4f);
        // The saved history still undoes the separation, back to the saved seeds and outlines.
        Undo();
        Click("UndoConfirmOverlay/Dim/DialogBox/Btn_Continue");
        WaitFor(StateManager.ActiveStage.SEPARATION_TOOTH_OUTLINE);
        Assert.Empty(jc.teethModels);
        Assert.Equal(4, jc.toothSeparationPoints.Count);
        Assert.Equal(4, jc.toothOutlines.Count(o => o.outline != null && o.outline.Count > 20));
    }

    // The segmentation trim stage is entered from a case saved in it; a swipe across the front view sets the cutting plane.
    [Fact]
    public void SegmentationTrimCutsTheLevelledJawAndEndsInJawSelection()
    {
        Open();
        Level();
        sm.setActiveStage(StateManager.ActiveStage.SEGMENATION_TRIM);
        Reopen(() => sm.segmentationTrimStageController.isStageActive);
        int before = mh.dMesh.TriangleCount;
        Click("Canvas/viewButtons/front");
        Click(Stage<SegmentTrimStageController>("_segmentationTrimSetModePlaneCut"));
        Drag(Camera.main.WorldToScreenPoint(new Vector3(-60, -1, 0)), Camera.main.WorldToScreenPoint(new Vector3(60, -1, 0)));
        Click(Stage<SegmentTrimStageController>("panelPlaneCut/_segmentationTrimDoPlaneCut"));
        Settle();
        int cut = mh.dMesh.TriangleCount;
        Assert.True(cut < before);
        Assert.True(mh.dMesh.Vertices().All(v => v.y > -1.01) || mh.dMesh.Vertices().All(v => v.y < -0.99));
        Click(Stage<SegmentTrimStageController>("doneButton"));
        Assert.Equal(StateManager.ActiveStage.SEPARATION_IDLE, sm.activeStage);
        Assert.Equal(cut, mh.dMesh.TriangleCount);
        Undo();
        Assert.Equal(StateManager.ActiveStage.SEGMENATION_TRIM, sm.activeStage);
        Undo();
        Settle();
        Assert.Equal(before, mh.dMesh.TriangleCount);
    }

    // Frames until the background work is done: no loader shown, the jaw not waiting for its new mesh.
    void Settle()
    {
        Assert.True(Fixtures.RunUntil(() => Idle() && !UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.name == "loaderGO" && t.gameObject.activeSelf)
            && !mh.readyToUpdateMesh, 1200));
        Example.Player.Frames(1);
    }

    // A mouse path through these screen points (the start's drag line): press at the first, release at the last.
    static void Drag(params Vector3[] points) => Fixtures.Do("drag " + string.Join(", ", points.Select(Fixtures.ScreenPoint)));
}
