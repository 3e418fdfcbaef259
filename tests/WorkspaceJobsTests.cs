/*
 * Exercises the dental workspace end to end through the running app: loading jaw scans (STL, PLY,
 * OBJ) and saved .vis cases, the read-only viewer, mode switches, jaw visibility and colours, the
 * camera, distance measuring, trimming, levelling by an occlusal plane, adding a base, and
 * undo/redo with the history saved in the case file. xUnit makes a new instance for every test, so
 * the constructor boots the app to the viewer drop screen each time and each instance owns its own
 * temporary folder. Tests drive the app either through user actions given as text to the input
 * reader (Do, Drag, ClickAt) or by calling StateManager methods directly. Screen positions come
 * from the main camera, so they are taken only after the view they depend on has been set. Work
 * that runs over several frames is awaited with Settle or RunUntil before anything is asserted.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;

// The workspace jobs: loading jaw scans and .vis cases, the read-only viewer, modes, visibility, camera, measuring,
// the model-mode editing stages and undo/redo, driven through the start's Workspace scene.
public class WorkspaceJobsTests : IDisposable
{
    /// <summary>
    /// Every test boots with this same backend address; no test here signs in against it.
    /// </summary>
    const string NoBackend = "http://127.0.0.1:9/";
    /// <summary>
    /// Scans and saved cases for one test go here; the folder is created per instance and removed
    /// by Dispose.
    /// </summary>
    readonly string folder = Fixtures.TempFolder("workspace-jobs");

    public WorkspaceJobsTests() => BootToViewer();

    public void Dispose()
    {
        // DirectoryNotFoundException derives from IOException, so a folder that is already gone is
        // ignored along with one still in use.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    // The app started without a signed-in user lands on the viewer drop screen.
    static void BootToViewer()
    {
        Fixtures.Boot(NoBackend);
        // RunUntil must return true, so the test fails at once if the drop screen has not appeared
        // within the limit given.
        Assert.True(Fixtures.RunUntil(() => GameObject.Find("/MainRouter/viewerDragAndDropScreen") != null, 600));
    }

    /// <summary>
    /// These look the objects up again on every use, so after a reboot they return the new scene's
    /// instances rather than stale ones.
    /// </summary>
    static StateManager Sm => UnityEngine.Object.FindAnyObjectByType<StateManager>();
    static JawModelInitializer Jaws => UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>();
    static WorkspaceLoader Loader => UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>();
    static Camera Cam => Camera.main;

    // Opens the scan in the workspace and sets up the edit grant that a granted licence leaves in the app.
    ModelHandler OpenForEditing()
    {
        // The jaw scan is written into this test's folder and opened as the only jaw of the
        // workspace.
        ModelHandler mh = Fixtures.OpenJawScan(Fixtures.JawScanStl(folder));
        Fixtures.GrantEdit();
        // One frame lets the app react to the grant before the caller starts editing.
        Player.Frames(1);
        return mh;
    }

    // Frames until the workspace's background jobs are done: no loader shown, no jaw waiting for its new mesh.
    static void Settle()
    {
        // Both conditions must hold together: no active object named loaderGO anywhere in the
        // scene, and no jaw still waiting to swap in its rebuilt mesh.
        Assert.True(Fixtures.RunUntil(() => !UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.name == "loaderGO" && t.gameObject.activeSelf)
            && !Jaws.modelHandlers.Any(m => m.readyToUpdateMesh), 1200));
        // One more frame after the jobs finish so the results are applied before the caller
        // asserts.
        Player.Frames(1);
    }

    // One user action through the start's input reader, which must find its target.
    static void Do(string action)
    {
        // The reader writes a line here only when the action fails (for example "? no camera shows
        // the point"), so empty output means the target was found.
        var said = new StringWriter();
        Player.Do(action, said);
        // The reader's own output becomes the failure message, naming the action that missed.
        Assert.True(said.ToString() == "", said.ToString());
    }

    // A mouse path through these screen points (the start's drag line): press at the first, release at the last.
    static void Drag(params Vector3[] points) => Do("drag " + string.Join(", ", points.Select(Fixtures.ScreenPoint)));

    // A click (press and release in place) where this world point shows.
    static void ClickAt(Vector3 world) => Do("tap " + Fixtures.ScenePoint(world));

    // The buttons of the model-mode stages (each in the panel its stage shows) and of the top bar.
    const string Idle = "StateManager/IdleModelStageController/uiStageGameObject/", Trim = "StateManager/TrimStageController/uiStageGameObject/",
        BaseTrim = "StateManager/AddBaseTrimStageController/uiStageGameObject/", Top = "Canvas/topPanel/";
    static void AddBaseButton() => Do("click " + Idle + "_clickOnAddBaseEditButton");

    /// <summary>
    /// Projects through the main camera as it stands now, so the result changes with each view
    /// change and must be computed after the view is set.
    /// </summary>
    static Vector3 Screen(float x, float y, float z) => Cam.WorldToScreenPoint(new Vector3(x, y, z));

    // The case saved by the workspace from the scan (with two steps of history), the app then started again; returns the .vis path.
    string SavedCase()
    {
        // Together with the measure start and end below, this leaves two steps of history, so a
        // reloaded case has its pointer on index 1.
        OpenForEditing();
        Sm.__measureDistance();
        Sm.__endMeasureDistance();
        Loader.saveWorkspace();
        // The save path is read back from the app's info, since the test never chose where the
        // case would be written.
        string vis = Loader.getIosAppInfo().visFileUrl;
        Assert.True(File.Exists(vis));
        // Rebooting drops the open workspace, so the case must come back from the file alone.
        BootToViewer();
        return vis;
    }

    static void OpenVis(string vis, bool readOnly)
    {
        // A patient with no scan paths and only the .vis path makes the workspace load everything
        // from the case file.
        UnityEngine.Object.FindAnyObjectByType<TransitionHelper>().showPatient(new Patient("case-2", "Jane Doe", null, null, vis, null), readOnly);
        // Waits until at least one jaw exists, the loader is hidden and every jaw's mesh has
        // vertices, so the load is complete and not just started.
        Assert.True(Fixtures.RunUntil(() => Jaws != null && Jaws.modelHandlers.Count > 0 && !Loader.loaderGO.activeSelf
            && Jaws.modelHandlers.All(m => m.GetComponent<MeshFilter>().mesh.vertexCount > 0), 1200));
    }

    [Fact]
    public void ASceneTapBeforeTheWorkspaceIsAnswered()
    {
        var said = new StringWriter();
        // There is no workspace camera yet, so the reader has to refuse the tap and say why
        // instead of acting on it.
        Player.Do("tap 1 2 3", said);
        Assert.StartsWith("? no camera shows the point", said.ToString());
        // The drop screen's own buttons still work; the login button leads to the sign-in screen.
        Do("click MainRouter/viewerDragAndDropScreen/loginButton");
        Assert.NotNull(Fixtures.Shown("MainRouter/signInScreen"));
    }

    [Fact]
    public void UpperAndLowerScansLoadIntoANewCase()
    {
        // The lower scan gets an explicit file name so the two scans do not share one path in the
        // folder.
        string upper = Fixtures.UpperJawScanStl(folder), lower = Fixtures.JawScanStl(folder, "lower.stl");
        var patient = new Patient("case-1", "Jane Doe", upper, lower, Path.Combine(folder, "case.vis"), null);
        UnityEngine.Object.FindAnyObjectByType<TransitionHelper>().showPatient(patient, false);

        // Both jaws must exist and both meshes must have vertices before the checks below can be
        // made.
        Assert.True(Fixtures.RunUntil(() => Jaws != null && Jaws.modelHandlers.Count == 2 && Jaws.modelHandlers.All(m => m.GetComponent<MeshFilter>().mesh.vertexCount > 0), 1200));
        int scanTriangles = Fixtures.JawScan().TriangleCount;
        // Order matters: the upper jaw is expected first in modelHandlers and the lower second.
        Assert.Equal(new[] { ModelHandler.ModelJawType.UPPER, ModelHandler.ModelJawType.LOWER }, Jaws.modelHandlers.Select(m => m.jawType));
        // A Unity mesh stores three indices per triangle, so a scan of 1000 triangles must give an
        // index array of 3000 for each jaw.
        Assert.All(Jaws.modelHandlers, m => Assert.Equal(scanTriangles * 3, m.GetComponent<MeshFilter>().mesh.triangles.Length));
        // A new case starts in model mode, with no control of the jaw selection live.
        Assert.True(Sm.idleModelStageController.isStageActive);
        Assert.False(Sm.separationIdleStageController.isStageActive);
        // Find returns only active objects, so null here means the begin-separation control is not
        // live.
        Assert.Null(GameObject.Find("/StateManager/SeparationIdleStageController/uiStageGameObject/separationBeginButtonGO"));
    }

    [Fact]
    public void SavedCaseOpensFromItsVisFile()
    {
        string vis = SavedCase();

        OpenVis(vis, false);
        Assert.Single(Jaws.modelHandlers);
        Assert.Equal(Fixtures.JawScan().TriangleCount, Jaws.modelHandlers[0].dMesh.TriangleCount);
        Assert.Equal("Test patient", Loader.getPatientName());
        Assert.True(Sm.idleModelStageController.isStageActive);
    }

    [Fact]
    public void DroppedCaseOpensReadOnlyInTheViewer()
    {
        string vis = SavedCase();

        // A dropped file goes through the viewer path, which opens the case read-only even though
        // it was saved from an editable workspace.
        Do("drop " + vis);
        Assert.True(Fixtures.RunUntil(() => Sm != null && Sm.activeStage == StateManager.ActiveStage.UNIVERSAL_VIEWER && Jaws.modelHandlers.Count == 1
            && Sm.universalViewerStageController.isStageActive, 1200));
        Assert.True(Loader.getIosAppInfo().isReadOnly);
        Assert.False(Loader.canSave);
        // The read-only look: no mode button leads into editing, the view and the top bar keep the wider left margin.
        Assert.Null(GameObject.Find("/" + Top + "modelModeButton"));
        Assert.Null(GameObject.Find("/" + Top + "alignerModeButton"));
        // Compared to two decimal places: the camera's pixel rect begins 100 pixels in.
        Assert.Equal(100, Cam.pixelRect.x, 2);
        // The top bar's left offset matches the camera's margin, so the bar and the view line up.
        Assert.Equal(100, ((RectTransform)GameObject.Find("/" + Top.TrimEnd('/')).transform).offsetMin.x);
        Assert.Equal("Test patient", Sm.universalViewerStageController.nameAndLock.nameText.text);
        // The saved case never had a base, so its holder stays inactive in the viewer.
        Assert.False(Jaws.modelHandlers[0].jawBase.baseModelHolderGO.activeSelf);
        // Nothing of the saved history can be undone in the viewer.
        Do("key LeftControl+Z");
        // The pointer stays on index 1, the second of the two saved steps, so the undo key did
        // nothing.
        Assert.Equal(1, Sm.historyPointer);
        Assert.Equal(StateManager.ActiveStage.UNIVERSAL_VIEWER, Sm.activeStage);
        // The viewer is left back to its drop screen.
        Do("click StateManager/UniversalViewerStageController/uiStageGameObject/goToViewerHomepageOrExit");
        // The drop screen returns after the exit button, awaited the same way as at boot.
        Assert.True(Fixtures.RunUntil(() => GameObject.Find("/MainRouter/viewerDragAndDropScreen") != null, 600));
    }

    [Fact]
    public void CaseOfANewerFileVersionIsRefused()
    {
        string vis = SavedCase();
        // The case file holds its data version as four bytes at offset 4; one above the supported
        // version is written there, and closing the stream before the load makes sure the change
        // is on disk.
        using (var f = File.OpenWrite(vis)) { f.Position = 4; f.Write(BitConverter.GetBytes(WorkspaceLoader.VIS_DATA_VERSION + 1), 0, 4); }

        UnityEngine.Object.FindAnyObjectByType<TransitionHelper>().showPatient(new Patient("case-2", "Jane Doe", null, null, vis, null), false);
        // The refusal shows as a dialog; no exception reaches the test.
        Assert.True(Fixtures.RunUntil(() => Loader != null && Loader.unsupportedVisFileDialog.activeSelf, 600));
        // A refused file leaves no jaws and no loader behind.
        Assert.Empty(Jaws.modelHandlers);
        Assert.False(Loader.loaderGO.activeSelf);
    }

    // The top bar's mode buttons: the mode shown is underlined.
    static bool Marked(string mode) => GameObject.Find("/" + Top + mode + "ModeButton/underlineGO") != null;

    [Fact]
    public void SwitchingToAlignerModeStartsFromTheOcclusalPlaneAndBackMarkingTheModeShown()
    {
        OpenForEditing();
        // From model mode the switch lands in the occlusal-plane stage, not in aligner editing
        // directly.
        Do("click " + Top + "alignerModeButton");
        Assert.Equal(StateManager.ActiveStage.SEGMENT_OCCLUSAL_PLANE, Sm.activeStage);
        Assert.True(Sm.segmentOcclusalPlaneStageController.isStageActive);
        Assert.True(Marked("aligner") && !Marked("model"));
        // The first switch is undone back to model mode, then redone.
        Do("key LeftControl+Z");
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
        Assert.True(Sm.idleModelStageController.isStageActive);
        Assert.False(Sm.segmentOcclusalPlaneStageController.isStageActive);
        // Redo puts aligner mode back, so the model button below switches from a real aligner
        // state.
        Do("key LeftControl+Y");

        Do("click " + Top + "modelModeButton");
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
        Assert.False(Sm.segmentOcclusalPlaneStageController.isStageActive);
        Assert.True(Sm.idleModelStageController.isStageActive);
        Assert.True(Marked("model") && !Marked("aligner"));
    }

    [Fact]
    public void ALockedCaseRefusesTrimAndBaseWithTheLockedAlert()
    {
        OpenForEditing();
        const string Alert = "StateManager/projectLockedAlert";
        Assert.Null(GameObject.Find("/" + Alert));
        // Turns the case lock on; every edit tried after this must be refused.
        Do("click Canvas/nameAndLockPanel/projectLockedSwitch/onButton");
        // Each refused edit must close its alert before the next one, or the second check would
        // find the first alert still open.
        foreach (string edit in new[] { "_modelIdleBeginTrim", "_clickOnAddBaseEditButton" })
        {
            Do("click " + Idle + edit);
            // The stage stays in model idle: the lock stops the edit before any stage change.
            Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
            Assert.Contains("locked", Fixtures.Text(Alert + "/subtitleText"));
            Do("click " + Alert + "/okTapped");
            // OK removes the alert object altogether, not just hides it.
            Assert.Null(GameObject.Find("/" + Alert));
        }
    }

    [Fact]
    public void ASwitchToAlignerModeMadeWhileTrimmingIsUndoneAndRedone()
    {
        OpenForEditing();
        // The switch below is made from inside trimming, not from model idle.
        Do("click " + Idle + "_modelIdleBeginTrim");
        Do("click " + Top + "alignerModeButton");
        Do("key LeftControl+Z");
        // Undoing the switch goes back to model idle, not to the trim stage the switch was made
        // from.
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
        Assert.True(Sm.idleModelStageController.isStageActive);
        Do("key LeftControl+Y");
        Assert.Equal(StateManager.ActiveStage.SEGMENT_OCCLUSAL_PLANE, Sm.activeStage);
        // Redo leaves the model-idle stage inactive while the occlusal-plane stage runs.
        Assert.False(Sm.idleModelStageController.isStageActive);
    }

    [Fact]
    public void ScansPickedTheWrongWayRoundAreCorrectedWithTheAppsWarning()
    {
        var warnings = new System.Collections.Generic.List<string>();
        // Only warnings are gathered; other log types are ignored.
        Application.LogCallback log = (message, trace, type) => { if (type == LogType.Warning) warnings.Add(message); };
        Application.logMessageReceived += log;
        var (upper, lower) = Fixtures.OpenJawScans(Fixtures.JawScanStl(folder), Fixtures.UpperJawScanStl(folder));
        // The handler is removed right after opening, so later log messages do not land in the
        // list.
        Application.logMessageReceived -= log;

        // The plain jaw scan was passed as upper and the upper scan as lower; the app is expected
        // to swap them so each handle's path matches its content.
        Assert.Equal("upper.stl", Path.GetFileName(upper.path));
        Assert.Equal("lower.stl", Path.GetFileName(lower.path));
        Assert.Contains("Auto-correcting jaw type from LOWER to UPPER", warnings);
    }

    [Fact]
    public void TwoJawCaseTakesTheOcclusalPlaneAndAModeSwitchIsUndone()
    {
        var (upper, lower) = Fixtures.OpenJawScans(Fixtures.UpperJawScanStl(folder), Fixtures.JawScanStl(folder));
        Fixtures.GrantEdit();
        AddBaseButton();
        // Three points across the jaw at tooth height define the plane; the first two are 30 mm
        // apart on x and the third sits between them.
        foreach (double x in new[] { -15.0, 15.0, 5.0 }) Sm._addOcclusalPlanePoint(new Vector3((float)x, (float)Fixtures.ToothHeight, 0));
        Sm._addBaseApplyOcclusalPlaneBeginTrim();
        // Applying the plane rebuilds both meshes, so the test waits for the jobs before checking
        // alignment.
        Settle();
        Assert.Equal(StateManager.ActiveStage.ADD_BASE_TRIM, Sm.activeStage);
        Assert.True(upper.isAlignedByOcclusalBase && lower.isAlignedByOcclusalBase);

        Do("click " + Top + "alignerModeButton");
        Do("click " + Top + "modelModeButton");
        // The model switch is undone, and the stage it left is the separation idle stage, which a
        // two-jaw case reaches here.
        Do("key LeftControl+Z");
        Assert.Equal(StateManager.ActiveStage.SEPARATION_IDLE, Sm.activeStage);
        Assert.True(Sm.separationIdleStageController.isStageActive);
    }

    [Fact]
    public void PlyScansLoadAsciiAndBinary()
    {
        var scan = Fixtures.JawScan();
        // The same scan is written once per PLY encoding, and both files must load to the same
        // triangle count.
        foreach (string format in new[] { "ascii", "binary_little_endian" })
        {
            string ply = Path.Combine(folder, format + ".ply");
            using (var w = new BinaryWriter(File.Create(ply)))
            {
                // The header declares three float coordinates per vertex and a face list of a byte
                // count followed by int indices, the layout the writes below follow.
                w.Write(System.Text.Encoding.ASCII.GetBytes($"ply\nformat {format} 1.0\nelement vertex {scan.VertexCount}\nproperty float x\nproperty float y\nproperty float z\n"
                    + $"element face {scan.TriangleCount}\nproperty list uchar int vertex_indices\nend_header\n"));
                foreach (var p in scan.Vertices())
                    if (format == "ascii") w.Write(System.Text.Encoding.ASCII.GetBytes(FormattableString.Invariant($"{p.x} {p.y} {p.z}\n")));
                    else { w.Write((float)p.x); w.Write((float)p.y); w.Write((float)p.z); }
                foreach (var t in scan.Triangles())
                    if (format == "ascii") w.Write(System.Text.Encoding.ASCII.GetBytes($"3 {t.a} {t.b} {t.c}\n"));
                    else { w.Write((byte)3); w.Write(t.a); w.Write(t.b); w.Write(t.c); }
            }
            Assert.Equal(scan.TriangleCount, Fixtures.OpenJawScan(ply).dMesh.TriangleCount);
        }
    }

    [Fact]
    public void VisibilityButtonsHideAndShowTheJaws()
    {
        var patient = new Patient("case-1", "Jane Doe", Fixtures.UpperJawScanStl(folder), Fixtures.JawScanStl(folder, "lower.stl"), Path.Combine(folder, "case.vis"), null);
        UnityEngine.Object.FindAnyObjectByType<TransitionHelper>().showPatient(patient, false);
        // Waits for model idle as well as the two jaws, so the visibility controls are live.
        Assert.True(Fixtures.RunUntil(() => Jaws != null && Jaws.modelHandlers.Count == 2 && Sm.idleModelStageController.isStageActive, 1200));
        Player.Frames(1);
        ModelHandler upper = Jaws.getMHByJawType(ModelHandler.ModelJawType.UPPER), lower = Jaws.getMHByJawType(ModelHandler.ModelJawType.LOWER);

        Do("click StateManager/jawVisibilityController/noTopOpaqueBottomHandler");
        Assert.False(upper.GetComponent<MeshRenderer>().enabled);
        // A hidden jaw also stops taking precise clicks, so taps go through to the jaw behind it.
        Assert.False(upper.GetComponent<ModelPreciseClickDetector>().enabled);
        Assert.True(lower.GetComponent<MeshRenderer>().enabled);

        // Showing both jaws opaque turns the upper jaw's renderer and its click detector back on.
        Do("click StateManager/jawVisibilityController/opaqueTopAndBottomHandler");
        Assert.True(upper.GetComponent<MeshRenderer>().enabled);
        Assert.True(upper.GetComponent<ModelPreciseClickDetector>().enabled);
    }

    [Fact]
    public void ColourButtonSwitchesTheScanColoursOffAndOn()
    {
        // The scan with the scanner's vertex colours, as OBJ.
        var scan = Fixtures.JawScan();
        string obj = Path.Combine(folder, "coloured.obj");
        // Each vertex line carries three extra numbers after x y z, read as the vertex colour.
        File.WriteAllLines(obj, scan.VertexIndices().Select(v => { var p = scan.GetVertex(v); return FormattableString.Invariant($"v {p.x} {p.y} {p.z} 0.9 0.6 0.5"); })
            .Concat(scan.TriangleIndices().Select(t => { var i = scan.GetTriangle(t); return $"f {i.a + 1} {i.b + 1} {i.c + 1}"; })));
        ModelHandler mh = Fixtures.OpenJawScan(obj);
        // The material is checked only after a round trip through aligner mode and back, plus one
        // frame.
        Sm._switchToAlignerMode();
        Sm._switchToModelMode();
        Player.Frames(1);
        MeshRenderer shown = mh.GetComponent<MeshRenderer>();
        Assert.StartsWith("colorizedMaterial", shown.materials[0].name);

        Do("click StateManager/colorizingButton");
        // The button flips the jaw's preference at once; the material changes one frame later.
        Assert.False(mh.preferColoredModel);
        Player.Frames(1);
        Assert.StartsWith("plainMaterial", shown.materials[0].name);
        Do("click StateManager/colorizingButton");
        Player.Frames(1);
        Assert.StartsWith("colorizedMaterial", shown.materials[0].name);
    }

    [Fact]
    public void CameraOrbitsZoomsTakesPresetViewsAndResets()
    {
        OpenForEditing();
        Transform pivot = GameObject.Find("/CameraCenter").transform;
        // Kept to compare the zoom after the scroll and the reset.
        float size = Cam.orthographicSize;

        Do("scroll 6");
        // A scroll of 6 must enlarge the view by exactly 10 percent, so a size of 50 would become
        // 55; it is compared to three decimal places.
        Assert.Equal(size * 1.1f, Cam.orthographicSize, 3);

        // A horizontal swipe of 100 pixels must turn the pivot by more than 10 degrees.
        Drag(new Vector3(900, 500), new Vector3(1000, 500));
        Assert.True(Quaternion.Angle(Quaternion.identity, pivot.rotation) > 10);

        Do("click Canvas/viewButtons/top");
        // The top view turns the pivot 90 degrees about x, sets the size to 50 and puts the camera
        // at 200 on y.
        Assert.True(Quaternion.Angle(Quaternion.Euler(90, 0, 0), pivot.rotation) < 0.01f);
        Assert.Equal(50, Cam.orthographicSize);
        Assert.True(Vector3.Distance(new Vector3(0, 200, 0), Cam.transform.position) < 0.01f);

        Do("click Canvas/viewButtons/resetView");
        // Reset brings both the pivot rotation and the zoom size back to their starting values.
        Assert.True(Quaternion.Angle(Quaternion.identity, pivot.rotation) < 0.01f);
        Assert.Equal(size, Cam.orthographicSize);
    }

    [Fact]
    public void MeasuringTheDistanceBetweenTwoTapsOnTheJaw()
    {
        OpenForEditing();
        // Seen from the top, the taps at z = 0 fall on the jaw at the given x.
        Do("click Canvas/viewButtons/top");
        Do("click " + Idle + "__measureDistance");
        Assert.Equal(StateManager.ActiveStage.DISTANCE_MEASUREMENT, Sm.activeStage);

        ClickAt(new Vector3(-15, 0, 0));
        // Taps at x = -15 and x = 15 are 30 mm apart, shown as "30.00 mm" with two decimals.
        ClickAt(new Vector3(15, 0, 0));
        Assert.Equal("30.00 mm", Sm.distanceMeasurementStageController.distanceText.text);

        Do("click StateManager/DistanceMeasurementStageController/uiStageGameObject/__endMeasureDistance");
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
        // Ending the measurement clears the text as well as leaving the stage.
        Assert.Equal("", Sm.distanceMeasurementStageController.distanceText.text);
    }

    [Fact]
    public void PlaneTrimCutsTheJawAndUndoRedoRestoreIt()
    {
        ModelHandler mh = OpenForEditing();
        int before = mh.dMesh.TriangleCount;
        Do("click " + Idle + "_modelIdleBeginTrim");
        Do("click " + Trim + "_trimSetModePlaneCut");
        // The user swipes a line across the front view at the height of y = 3 mm.
        Drag(Screen(-40, 3, 0), Screen(40, 3, 0));
        Do("click " + Trim + "panelPlaneCut/_trimDoPlaneCut");
        Settle();
        int cut = mh.dMesh.TriangleCount;
        Assert.True(cut < before);
        // Everything above the line is gone; the 0.01 allows for the vertices made on the cut
        // itself.
        Assert.True(mh.dMesh.Vertices().All(v => v.y < 3.01));

        // The undo button and the keyboard redo both act on the same history.
        Do("click StateManager/undoButtonGO");
        Settle();
        Assert.Equal(before, mh.dMesh.TriangleCount);
        Do("key LeftControl+Y");
        Settle();
        Assert.Equal(cut, mh.dMesh.TriangleCount);
        Do("click " + Trim + "doneButton");
        Settle();
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
    }

    [Fact]
    public void FreeHandTrimRemovesWhatTheLoopEncloses()
    {
        ModelHandler mh = OpenForEditing();
        int before = mh.dMesh.TriangleCount;
        Do("click " + Idle + "_modelIdleBeginTrim");
        Do("click " + Trim + "_trimSetModeFreeHandCut");
        // A closed square loop from x = -10 to 10 and y = -5 to 10; the last point repeats the
        // first to close it.
        Drag(Screen(-10, -5, 0), Screen(10, -5, 0), Screen(10, 10, 0), Screen(-10, 10, 0), Screen(-10, -5, 0));
        // The loop is awaited on its own before the cut button, since drawing it may start work of
        // its own.
        Settle();
        Do("click " + Trim + "panelDrawCut/_trimDoFreeHandCut");
        Settle();

        Assert.True(mh.dMesh.TriangleCount < before);
        // Nothing within 9.5 of the middle on x survives, while the outer parts beyond 20 stay in
        // place.
        Assert.True(mh.dMesh.Vertices().All(v => Math.Abs(v.x) > 9.5));
        Assert.Contains(mh.dMesh.Vertices(), v => Math.Abs(v.x) > 20);
        Do("key LeftControl+Z");
        Settle();
        Assert.Equal(before, mh.dMesh.TriangleCount);
        Do("click StateManager/redoButtonGO");
        Settle();
        Assert.True(mh.dMesh.TriangleCount < before);
        // The camera tool keeps the cut tool it leaves, which its undo takes up again.
        Do("click " + Trim + "_trimSetModeCameraMove");
        // Switching to the camera tool is a history step that remembers the draw-cut tool it
        // replaced.
        Assert.Equal(TrimGeneralStageController.TrimMode.CAMERA, Sm.trimStageController.mode);
        Do("key LeftControl+Z");
        Assert.Equal(TrimGeneralStageController.TrimMode.DRAW_CUT, Sm.trimStageController.mode);
    }

    // The occlusal plane stage from the "Add base" button: three taps on the jaw seen from the top, then apply.
    // Returns the jaw vertices nearest to the three taps.
    static int[] LevelByThreeTaps(ModelHandler mh)
    {
        AddBaseButton();
        Assert.Equal(StateManager.ActiveStage.OCCLUSAL_PLANE_SET_ORIENT, Sm.activeStage);
        Do("click Canvas/viewButtons/top");
        var taps = new[] { new Vector3(-15, 0, 0), new Vector3(15, 0, 0), new Vector3(0, 0, -8) };
        foreach (var t in taps) ClickAt(t);
        // The nearest vertex is found in the x-z plane only, because from the top the tap fixes x
        // and z but not the height.
        int[] near = taps.Select(t => mh.dMesh.VertexIndices().OrderBy(v => Math.Pow(mh.dMesh.GetVertex(v).x - t.x, 2) + Math.Pow(mh.dMesh.GetVertex(v).z - t.z, 2)).First()).ToArray();
        Do("click StateManager/OcclusalPlaneStageController/uiStageGameObject/applyButton");
        // Applying rebuilds the mesh, so the returned indices are read before this and used to
        // find the same vertices afterwards.
        Settle();
        return near;
    }

    [Fact]
    public void OcclusalPlaneFromThreeTapsLevelsAndCentresTheJaw()
    {
        ModelHandler mh = OpenForEditing();
        int[] tapped = LevelByThreeTaps(mh);

        Assert.Equal(StateManager.ActiveStage.ADD_BASE_TRIM, Sm.activeStage);
        Assert.True(mh.isAlignedByOcclusalBase);
        double[] heights = tapped.Select(v => mh.dMesh.GetVertex(v).y).ToArray();
        // After levelling, the three tapped vertices differ by less than 0.5 mm in height; the
        // heights go into the failure message.
        Assert.True(heights.Max() - heights.Min() < 0.5, string.Join(", ", heights));
        // Their mean height also lies within 0.5 of zero, so the plane now sits at y = 0.
        Assert.InRange(heights.Average(), -0.5, 0.5);
    }

    [Fact]
    public void TrimBeforeTheBaseCutsTheLevelledJaw()
    {
        ModelHandler mh = OpenForEditing();
        LevelByThreeTaps(mh);
        // Counted after levelling, so the cut is measured against the levelled mesh.
        int before = mh.dMesh.TriangleCount;
        Do("click Canvas/viewButtons/front");
        Do("click " + BaseTrim + "_addBaseTrimSetModePlaneCut");
        // Set to the front view first, so this swipe runs at y = -3 across a 120 mm width.
        Drag(Screen(-60, -3, 0), Screen(60, -3, 0));
        Do("click " + BaseTrim + "panelPlaneCut/_addBaseTrimDoPlaneCut");
        Settle();
        Assert.True(mh.dMesh.TriangleCount < before);
        // Here the part below the line is removed, so every vertex left lies above -3 less the
        // 0.01 allowance.
        Assert.True(mh.dMesh.Vertices().All(v => v.y > -3.01));

        // Called directly, doUndo restores the mesh but stays in the base trim stage.
        Sm.doUndo();
        Settle();
        Assert.Equal(before, mh.dMesh.TriangleCount);
        Assert.Equal(StateManager.ActiveStage.ADD_BASE_TRIM, Sm.activeStage);
    }

    // The base of a segmented jaw (its vertical print base is flattened behind the last tooth on each side).
    [Fact]
    public void BaseIsAddedWithTheEmbossedNameAndCanBeEditedAgain()
    {
        ModelHandler mh = OpenForEditing();
        // The jaw's foundation objects are rebuilt from its mesh before it is segmented.
        mh.rebuildFoundationObjectsFromDmesh(true);
        Fixtures.SegmentJaw(mh);
        // The occlusal plane through three points of the gum (away from the teeth, which take their own taps), tapped from the top.
        AddBaseButton();
        Do("click Canvas/viewButtons/top");
        foreach (var p in new[] { new Vector3(-20, 0, -5), new Vector3(20, 0, -5), new Vector3(0, 0, -9) }) ClickAt(p);
        Do("click StateManager/OcclusalPlaneStageController/uiStageGameObject/applyButton");
        Settle();
        Assert.Equal(StateManager.ActiveStage.ADD_BASE_TRIM, Sm.activeStage);
        Do("click " + BaseTrim + "doneButton");
        Settle();
        // Finishing the trim leads into the stage that adds the base.
        Assert.Equal(StateManager.ActiveStage.OCCLUSAL_PLANE_ADD_BASE, Sm.activeStage);
        // The base's height handle dragged 2 mm down, seen from the front.
        Do("click Canvas/viewButtons/front");
        Vector3 handle = mh.jawBase.jawHeightSetterGO.transform.position;
        // The handle is dragged from where it shows to the point 2 mm below it, both given as
        // scene points.
        Do("drag " + Fixtures.ScenePoint(handle) + ", " + Fixtures.ScenePoint(handle + Vector3.down * 2));
        // The handle must move down between 1.8 and 2.2 mm, allowing for the pixel rounding of the
        // drag.
        Assert.InRange(handle.y - mh.jawBase.jawHeightSetterGO.transform.position.y, 1.8f, 2.2f);
        Do("click StateManager/OcclusalPlaneAddBaseStageController/uiStageGameObject/_applyAddBaseInOcclusalPlane");
        Settle();

        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
        Assert.True(mh.jawBase.baseModelHolderGO.GetComponent<MeshFilter>().mesh.vertexCount > 0);
        // At least one letter mesh per character of the expected name without its space, eleven
        // here.
        Assert.True(mh.jawBase.lettersWithBase.GetComponentsInChildren<MeshFilter>(true).Length >= "Testpatient".Length);

        // With a base already on, the button goes straight back to editing the base instead of
        // setting a new plane.
        AddBaseButton();
        Settle();
        Assert.Equal(StateManager.ActiveStage.OCCLUSAL_PLANE_ADD_BASE, Sm.activeStage);
        Assert.True(Sm.occlusalPlaneAddBaseStageController.isStageActive);
    }

    [Fact]
    public void BaseIsAddedToAJawWithNoTeeth()
    {
        ModelHandler mh = OpenForEditing();
        // No segmentation is done here, so the base is built for a jaw with no teeth.
        LevelByThreeTaps(mh);
        Do("click " + BaseTrim + "doneButton");
        Settle();
        Do("click StateManager/OcclusalPlaneAddBaseStageController/uiStageGameObject/_applyAddBaseInOcclusalPlane");
        Settle();

        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
        Assert.True(mh.jawBase.baseModelHolderGO.GetComponent<MeshFilter>().mesh.vertexCount > 0);
    }

    [Fact]
    public void UndoAndRedoByButtonsAndKeyboard()
    {
        OpenForEditing();
        // One step of history, so undo is available and redo is not.
        Sm.__measureDistance();
        Player.Frames(1);
        Assert.True(Sm.undoButtonGO.activeSelf);
        Assert.False(Sm.redoButtonGO.activeSelf);

        Do("click StateManager/undoButtonGO");
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
        Do("click StateManager/redoButtonGO");
        Assert.Equal(StateManager.ActiveStage.DISTANCE_MEASUREMENT, Sm.activeStage);

        Do("key LeftControl+Z");
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, Sm.activeStage);
        // Command+Y redoes as Control+Y does.
        Do("key LeftCommand+Y");
        Assert.Equal(StateManager.ActiveStage.DISTANCE_MEASUREMENT, Sm.activeStage);
        // Ctrl+K undoes only in the editor; this is the player.
        Do("key LeftControl+K");
        Assert.Equal(StateManager.ActiveStage.DISTANCE_MEASUREMENT, Sm.activeStage);
    }

    [Fact]
    public void UndoHistoryIsSavedInTheVisFileAndUndoesAfterLoading()
    {
        ModelHandler mh = OpenForEditing();
        int scan = mh.dMesh.TriangleCount;
        Sm._modelIdleBeginTrim();
        Sm._trimSetModePlaneCut();
        Drag(Screen(-40, 3, 0), Screen(40, 3, 0));
        Sm._trimDoPlaneCut();
        Settle();
        Sm._trimEnd();
        Settle();
        int cut = mh.dMesh.TriangleCount;
        Loader.saveWorkspace();
        string vis = Loader.getIosAppInfo().visFileUrl;
        BootToViewer();

        OpenVis(vis, false);
        Fixtures.GrantEdit();
        mh = Jaws.modelHandlers[0];
        Assert.Equal(cut, mh.dMesh.TriangleCount);
        // The pointer is the zero-based index of the last applied step, so 4 means five kept steps
        // with the last one in effect.
        Assert.Equal(4, Sm.historyPointer);
        Sm.doUndo();
        Settle();
        // The first undo reverses the trim end and goes back into the trim stage.
        Assert.Equal(StateManager.ActiveStage.TRIM, Sm.activeStage);
        Sm.doUndo();
        Settle();
        // The second undo reverses the plane cut and brings back the full scan.
        Assert.Equal(scan, mh.dMesh.TriangleCount);
    }

    [Fact]
    public void OnlyTheLastTwentyStepsOfALongHistoryAreSaved()
    {
        OpenForEditing();
        // Each round adds two steps, so 13 rounds give 26.
        for (int i = 0; i < 13; i++) { Sm.__measureDistance(); Sm.__endMeasureDistance(); }
        Sm.doUndo();
        Loader.saveWorkspace();

        var file = new VisFileReader(Loader.getIosAppInfo().visFileUrl);
        file.openFile();
        int pointer = file.readInt("StateManager/HistoryPointer"), count = file.readInt("StateManager/HistoryCount");
        file.close();
        // 26 steps, the pointer on step 24 after the undo: the 20 steps up to it (5..24) and the redo step are kept, renumbered from 0.
        Assert.Equal(19, pointer);
        Assert.Equal(21, count);
    }

    [Fact]
    public void UndoHistoryOfAnOldVisFileIsMigrated()
    {
        OpenForEditing();
        // A case saved by data version 2 with the history of the retired viewer and editor modes.
        var history = (IList)typeof(StateManager).GetField("history", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Sm);
        history.Add(new Undo.SwitchToEditorMode { previousStage = StateManager.ActiveStage._OBSOLETE_VIEWER_IDLE });
        history.Add(new Undo.SwitchToAlignerMode { previousStage = StateManager.ActiveStage._OBSOLETE_EDIT_IDLE });
        history.Add(new Undo.SwitchToModelMode { previousStage = StateManager.ActiveStage._OBSOLETE_EDIT_IDLE });
        history.Add(new Undo.SwitchToEditorMode { previousStage = StateManager.ActiveStage.ALIGN_MOVE });
        // Points at the last of the four entries.
        Sm.historyPointer = 3;
        Loader.saveWorkspace();
        string vis = Loader.getIosAppInfo().visFileUrl;
        // The saved data version is overwritten with 2, so the loader takes the history through
        // its migration on opening.
        using (var f = File.OpenWrite(vis)) { f.Position = 4; f.Write(BitConverter.GetBytes(2), 0, 4); }
        BootToViewer();

        OpenVis(vis, false);
        history = (IList)typeof(StateManager).GetField("history", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Sm);
        // Both switches to the editor mode are dropped, leaving two entries, and the pointer moves
        // from 3 to 1.
        Assert.Equal(1, Sm.historyPointer);
        Assert.Equal(2, history.Count);
        Assert.Equal(StateManager.ActiveStage.MODEL_IDLE, ((Undo.SwitchToAlignerMode)history[0]).previousStage);
        // The aligner switch's obsolete stage is read as model idle, and the model switch takes
        // ALIGN_MOVE, the stage held by the dropped editor switch after it.
        Assert.Equal(StateManager.ActiveStage.ALIGN_MOVE, ((Undo.SwitchToModelMode)history[1]).previousStage);
    }

    [Fact]
    public void SpeedChangeGivesOtherStepCountsAndIsKeptInTheVisFile()
    {
        OpenForEditing();
        var timeline = UnityEngine.Object.FindAnyObjectByType<TimelineController>(FindObjectsInactive.Include);
        // A move of 1 mm along x with no rotation.
        var move = new ToothTimelineMovement(Vector3.zero, new Vector3(1, 0, 0), Quaternion.identity, Quaternion.identity);
        // At the default speed this move needs 4 steps.
        Assert.Equal(4, timeline.getTimelineStepsRequired(move));

        Do("click " + Top + "showPanel");
        // Typed with a decimal comma; the saved speed reads back as 0.5, halving the steps from 4
        // to 2.
        Do("type StateManager/settingsPanelController/IN_OUTSpeed/speedInputField 0,5");
        // Saving for the project writes the speed into the case, and the reload below checks that
        // it was kept.
        Do("click StateManager/settingsPanelController/saveForProjectButton");
        Assert.Equal(2, timeline.getTimelineStepsRequired(move));
        string vis = Loader.getIosAppInfo().visFileUrl;
        BootToViewer();

        OpenVis(vis, false);
        Assert.Equal(0.5f, Loader.speedRepository.getAlignerSpeed().inOutSpeed);
        // The timeline is found again after the reboot, since the one held in timeline belonged to
        // the old scene.
        Assert.Equal(2, UnityEngine.Object.FindAnyObjectByType<TimelineController>(FindObjectsInactive.Include).getTimelineStepsRequired(move));
    }
}
