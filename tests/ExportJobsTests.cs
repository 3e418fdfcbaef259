using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

// Export, print and milling jobs (I1-I8), run in the Workspace scene that the start builds, on segmented jaws of a new case
// opened behind a granted licence (a writable case and the edit grant the app caches); save dialogs answered by `pick`.
public class ExportJobsTests : IDisposable
{
    readonly TestBackend backend = new TestBackend();
    readonly string output = Fixtures.TempFolder("export-out");
    string scan;
    ModelHandler mh;
    JawComposite jc;
    StateManager sm;

    public void Dispose()
    {
        backend.Dispose();
        Directory.Delete(output, true);
    }

    void Open(Func<g3.Vector3d, g3.Vector3d> shape = null)
    {
        Fixtures.Boot(backend.Url);
        scan = Path.Combine(Fixtures.TempFolder("scan"), "lower.stl");
        Fixtures.WriteBinaryStl(scan, Fixtures.Triangles(Fixtures.JawScan()).Select(t => t.Select(shape ?? (p => p)).ToArray()));
        // The case file as the case list keeps it: relative to the data folder, in the case's own folder.
        string vis = "patients/" + Guid.NewGuid().ToString("N") + "/Test patient.vis";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Application.persistentDataPath, vis)));
        mh = Fixtures.OpenJawScan(scan, vis);
        Segment();
    }

    // Both jaws: the upper jaw (the same scan less its back row, turned over) is opened beside the lower one.
    ModelHandler OpenBoth()
    {
        Fixtures.Boot(backend.Url);
        string folder = Fixtures.TempFolder("scan");
        scan = Fixtures.JawScanStl(folder);
        string upperScan = Path.Combine(folder, "upper.stl");
        Fixtures.WriteBinaryStl(upperScan, Fixtures.TurnedOver(Fixtures.Triangles(Fixtures.JawScan()).Where(t => t.Min(p => p.z) > -11.9)));
        var (upper, lower) = Fixtures.OpenJawScans(upperScan, scan);
        mh = upper;
        Segment();
        mh = lower;
        Segment();
        return upper;
    }

    void Segment()
    {
        Fixtures.GrantEdit();
        sm = UnityEngine.Object.FindAnyObjectByType<StateManager>();
        // The jaw's graph, as the segmentation's points stage builds it first.
        if (mh.modelGraph == null) mh.rebuildFoundationObjectsFromDmesh(true);
        jc = Fixtures.SegmentJaw(mh);
    }

    static void Do(params string[] actions)
    {
        foreach (var a in actions) Player.Do(a, Console.Out);
    }

    // The STL page of the export dialog: the export button opens the dialog, STL is chosen, Continue.
    static void OpenStlPage() => Do("click Canvas/exportOpenButton", "click Canvas/exportPanel/exportButton");

    // Answers the save dialog with the output folder, runs the export and returns the entries of the zip it saved there.
    Dictionary<string, byte[]> Export(string button)
    {
        Do("pick " + output, "click Canvas/exportStlPanel/" + button);
        Assert.True(Fixtures.RunUntil(() => Directory.GetFiles(output, "*.zip").Length > 0, 1200), "no zip saved");
        using (var zip = ZipFile.OpenRead(Directory.GetFiles(output, "*.zip").Single()))
            return zip.Entries.ToDictionary(e => e.FullName, e => { var m = new MemoryStream(); using (var s = e.Open()) s.CopyTo(m); return m.ToArray(); });
    }

    // A binary STL's triangle count, checked against its length.
    static int StlTriangles(byte[] stl)
    {
        int n = BitConverter.ToInt32(stl, 80);
        Assert.Equal(84 + 50 * n, stl.Length);
        return n;
    }

    int ShownTriangles() => ShownTriangles(mh);

    static int ShownTriangles(ModelHandler jaw) =>
        jaw.GetComponent<MeshFilter>().mesh.triangles.Length / 3 + jaw.GetComponent<JawComposite>().teethModels.Sum(t => t.toothDMeshWithoutRoot.TriangleCount);

    [Fact]
    public void ExportFinalStepZipsOneStlPerJawWithTheCaseAndNotes()
    {
        ModelHandler upper = OpenBoth();
        OpenStlPage();
        Assert.Equal("Test patient " + DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            GameObject.Find("/Canvas/exportStlPanel/nameInputField").GetComponent<TMPro.TMP_InputField>().text);

        var zip = Export("exportFinalButton");

        Assert.Equal(new[] { "L0 - Test patient.stl", "Test patient.txt", "Test patient.vis", "U0 - Test patient.stl" }, zip.Keys.OrderBy(k => k));
        // Each jaw as shown, gum and crowns merged (the watertight weld drops a few slivers where crown and gum meet).
        Assert.InRange(StlTriangles(zip["L0 - Test patient.stl"]), ShownTriangles(mh) * 0.99, ShownTriangles(mh));
        Assert.InRange(StlTriangles(zip["U0 - Test patient.stl"]), ShownTriangles(upper) * 0.99, ShownTriangles(upper));
        Assert.NotEqual(ShownTriangles(upper), ShownTriangles(mh));
        Assert.Equal(Path.Combine(output, "Test patient " + DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + ".zip"),
            Directory.GetFiles(output).Single());
    }

    [Fact]
    public void SavedTwoJawCaseReopensWithItsUpperTeethNamedUpper()
    {
        OpenBoth();
        string saved = Path.Combine(output, "both.vis");
        sm.GetComponent<WorkspaceLoader>().saveWorkspace(saved);
        Fixtures.OpenJawScan(scan, saved);
        var jaws = UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>();
        Assert.True(Fixtures.RunUntil(() => !jaws.GetComponent<WorkspaceLoader>().loaderGO.activeSelf && jaws.jawComposites.All(j => j.teethModels.Count == 4), 600));
        foreach (var jaw in new[] { ModelHandler.ModelJawType.UPPER, ModelHandler.ModelJawType.LOWER })
            Assert.All(jaws.getMHByJawType(jaw).GetComponent<JawComposite>().teethModels, t => Assert.StartsWith(jaw + " TOOTH #", t.boundModelGO.name));
    }

    [Fact]
    public void ExportAllStepsWritesOneStlPerStepOfTheTimeline()
    {
        Open();
        AlignmentJobsTests.BeginPlanning(sm);
        // A keystep: the first tooth moved 2.5 mm, which takes several steps.
        var tooth = jc.teethModels[0];
        Vector3 from = tooth.movements[0].toPos;
        int jaw = UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>().jawComposites.IndexOf(jc);
        sm._setMoveAndRotationOfKeystep(jaw, 0, from, from + new Vector3(0, 0, 2.5f), tooth.movements[0].toRot, tooth.movements[0].toRot, 0);
        var timeline = UnityEngine.Object.FindAnyObjectByType<TimelineController>();
        int steps = timeline.actualLowerJawSteps;
        Assert.True(steps > 1, "the move takes " + steps + " steps");
        OpenStlPage();

        var zip = Export("exportAllButton");

        var stls = zip.Keys.Where(k => k.EndsWith(".stl")).OrderBy(k => k).ToList();
        Assert.Equal(Enumerable.Range(0, steps).Select(i => "L" + i + " - Test patient.stl").OrderBy(k => k), stls);
        Assert.All(stls, k => Assert.InRange(StlTriangles(zip[k]), ShownTriangles() * 0.99, ShownTriangles()));
        Assert.NotEqual(zip[stls.First()], zip[stls.Last()]);
        Assert.Contains("Test patient.vis", zip.Keys);
    }

    [Fact]
    public void ExportVisSavesTheCaseFileWhichOpensAgain()
    {
        Open();
        string saved = Path.Combine(output, "copy.vis");
        // An earlier file of that name, which the save dialog's answer overwrites.
        File.WriteAllText(saved, "old");
        Do("click Canvas/exportOpenButton", "click Canvas/exportPanel/typeSelector/visPanel/panelButton", "pick " + saved, "click Canvas/exportPanel/exportButton");

        Assert.True(File.Exists(saved));
        ModelHandler reopened = Fixtures.OpenJawScan(scan, saved);
        Assert.True(Fixtures.RunUntil(() => reopened.isSeparated && reopened.GetComponent<JawComposite>().teethModels.Count == 4, 600));
    }

    [Fact]
    public void ExportDialogOffersStlAndVisAndNoVisOnAReadOnlyCase()
    {
        Open();
        var panel = UnityEngine.Object.FindAnyObjectByType<ExportPanelController>(FindObjectsInactive.Include);
        // A read-only case (a viewer licence): the VIS panel is disabled, a tap on it leaves STL chosen.
        sm.GetComponent<WorkspaceLoader>().setReadOnly(true);
        Do("click Canvas/exportOpenButton", "click Canvas/exportPanel/typeSelector/visPanel/panelButton");
        Assert.Equal("Basic (Trial)", panel.licenseTypeTitle.text);
        Assert.Equal("Continue", panel.exportButtonText.text);
        Do("click Canvas/exportPanel/closeButton");
        Assert.False(panel.gameObject.activeSelf);

        sm.GetComponent<WorkspaceLoader>().setReadOnly(false);
        Do("click Canvas/exportOpenButton");
        Assert.Equal("Pro", panel.licenseTypeTitle.text);
        Do("click Canvas/exportPanel/typeSelector/visPanel/panelButton");
        Assert.Equal("Export", panel.exportButtonText.text);
        Do("click Canvas/exportPanel/typeSelector/stlPanel/panelButton");
        Assert.Equal("Continue", panel.exportButtonText.text);
        Do("click Canvas/exportPanel/exportButton");
        Assert.False(panel.gameObject.activeSelf);
        Assert.NotNull(GameObject.Find("/Canvas/exportStlPanel"));
    }

    [Fact]
    public void StlPageIsClosedAndReopened()
    {
        Open();
        // A case with the closed gum: the open STL page shows the base height handle.
        jc.useWideGumDeform = true;
        OpenStlPage();
        Assert.True(mh.jawBase.jawHeightSetterGO.activeInHierarchy);
        Do("click Canvas/exportStlPanel/closeButton");
        Assert.Null(GameObject.Find("/Canvas/exportStlPanel"));
        Assert.False(mh.jawBase.jawHeightSetterGO.activeInHierarchy);
        OpenStlPage();
        Assert.True(mh.jawBase.jawHeightSetterGO.activeInHierarchy);
    }

    [Fact]
    public void PrintSettingsSwitchesSetTheBaseAndAreKeptInTheCaseFile()
    {
        Open();
        // The jaw's base as the add-base stage leaves it: its plane 3 mm below the gum.
        mh.jawBase.jawHeightSetterGO.transform.localPosition = new Vector3(0, -3, 0);
        mh.rebuildBase();
        OpenStlPage();
        var repo = UnityEngine.Object.FindAnyObjectByType<PrintSettingsRepository>(FindObjectsInactive.Include);
        Assert.True(repo.printSettings.verticalPrintEnabled);
        Do("click Canvas/exportStlPanel/verticalPrintSwitch", "click Canvas/exportStlPanel/hollowBaseSwitch");
        Assert.False(repo.printSettings.verticalPrintEnabled);
        Assert.True(repo.printSettings.hollowBaseEnabled);
        Assert.NotNull(mh.jawBase.hollowJawBaseMesh);
        Assert.Same(mh.jawBase.hollowJawBaseMesh, mh.jawBase.usedJawBaseMesh);
        Do("click Canvas/exportStlPanel/verticalPrintSwitch");
        // The cone angle slider dragged to 30 degrees.
        Do("type Canvas/exportStlPanel/conesAngleSlider 30");
        Assert.Equal(30, mh.jawBase.verticalBaseAngle);
        Assert.Same(mh.jawBase.hollowVerticalPrintJawBaseMesh, mh.jawBase.usedJawBaseMesh);

        string saved = Path.Combine(output, "settings.vis");
        sm.GetComponent<WorkspaceLoader>().saveWorkspace(saved);
        Fixtures.OpenJawScan(scan, saved);
        repo = UnityEngine.Object.FindAnyObjectByType<PrintSettingsRepository>(FindObjectsInactive.Include);
        Assert.True(repo.printSettings.verticalPrintEnabled);
        Assert.True(repo.printSettings.hollowBaseEnabled);
        Assert.Equal(30, repo.printSettings.verticalPrintAngle);
    }

    [Fact]
    public void TrimmingExportsTheTrimlineAsCsvInTheMillingBaseFrame()
    {
        Open();
        OpenStlPage();
        Do("click Canvas/exportStlPanel/trimSwitch");
        Assert.True(jc.millingBaseGO.activeInHierarchy);
        // The scene's standard base chosen from the list, the distance slider dragged to 1 mm.
        Do("click Canvas/exportStlPanel/millingBaseSelector");
        Do("click Canvas/exportStlPanel/millingBaseSelector/Dropdown List/Item 0: T120");
        var repo = UnityEngine.Object.FindAnyObjectByType<PrintSettingsRepository>(FindObjectsInactive.Include);
        Assert.Equal("t120", repo.printSettings.millingOutlineBaseId);
        Do("type Canvas/exportStlPanel/distanceSlider 1");
        Assert.Equal(1f, jc.millingDistance);
        // The base moved 3 mm along x by its arrow, and a waypoint of the trimline dragged 2 mm, both seen from the top.
        Do("click Canvas/viewButtons/top");
        Transform milling = jc.millingBaseGO.transform;
        Vector3 at = milling.position, arrow = milling.Find("gizmosGO/XArrow").TransformPoint(milling.Find("gizmosGO/XArrow").GetComponent<BoxCollider>().center);
        Fixtures.Drag(arrow, arrow + Vector3.right * 3);
        Assert.InRange(milling.position.x - at.x, 2.5f, 3.5f);
        var outline = jc.millingBaseGO.GetComponentInChildren<ModelPart.MillingOutline>();
        Vector3[] before = outline.pointPositions;
        var waypoint = UnityEngine.Object.FindObjectsOfType<ModelPart.MillingWaypointHandle>().First(w => w.waypointIndex == 0);
        Vector3 wp = waypoint.transform.position;
        Fixtures.Drag(wp, wp + Vector3.forward * 2);
        Assert.True(waypoint == null || waypoint.isLocked);
        Vector3[] points = outline.pointPositions;
        Assert.NotEqual(before, points);
        Assert.True(points.Length > 8);

        var zip = Export("exportFinalButton");

        var rows = System.Text.Encoding.UTF8.GetString(zip["L0 - Test patient_trimline.csv"]).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        Assert.Equal(points.Length, rows.Count);
        for (int i = 0; i < points.Length; i++)
        {
            Vector3 local = Quaternion.Inverse(milling.rotation) * (points[i] - milling.position);
            Assert.Equal(new[] { local.z, -local.x, local.y }, rows[i], new FloatNear(1e-4f));
        }
    }

    [Fact]
    public void BaseHeightPreviewTrimsAndHollowsTheClosedGumLive()
    {
        // A scan whose gum falls 12 mm away from the tooth row, below the highest base the handle allows (5 mm under the teeth).
        Open(shape: p => new g3.Vector3d(p.x, p.y - 12 * Math.Clamp((Math.Abs(p.z) - 5) / 3, 0, 1), p.z));
        // A case with the closed gum (as a case file saved with it carries it).
        jc.useWideGumDeform = true;
        Mesh gum = mh.GetComponent<MeshFilter>().mesh;
        float bottom = gum.vertices.Min(v => v.y);
        OpenStlPage();
        GameObject handle = mh.jawBase.jawHeightSetterGO;
        Assert.True(handle.activeInHierarchy);
        float start = handle.transform.localPosition.y;
        Assert.True(start > bottom);

        // The base handle dragged down about 1 mm: the gum below it is cut flat at the handle, and stays so.
        Vector3 grab = handle.transform.position;
        Fixtures.Drag(grab, grab + Vector3.down);
        Do("wait 3");
        float cut = handle.transform.localPosition.y;
        Assert.InRange(start - cut, 0.8f, 1.2f);
        Assert.Equal(cut, gum.vertices.Min(v => v.y), 4);

        // Hollow on: a hollow shell is shown instead of the solid gum, and exported; off again: the cut solid is back.
        Do("click Canvas/exportStlPanel/hollowBaseSwitch", "wait 2");
        Transform hollow = mh.transform.Find("ClosedGumHollowPreview");
        Assert.True(hollow.gameObject.activeSelf);
        Assert.True(hollow.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3 > gum.triangles.Length / 3);
        Assert.True(mh.GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.True(StlTriangles(Export("exportFinalButton")["L0 - Test patient.stl"]) > ShownTriangles());
        Do("click Canvas/exportStlPanel/hollowBaseSwitch", "wait 2");
        Assert.False(hollow.gameObject.activeSelf);
        Assert.False(mh.GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.Equal(cut, mh.GetComponent<MeshFilter>().mesh.vertices.Min(v => v.y), 4);
    }

    [Fact]
    public void NameIsEmbossedOnTheBaseFollowsItAndIsExported()
    {
        Open();
        // The base and the name as the case's base and occlusal plane steps leave them (the base stage shows its handle).
        mh.showGizmos();
        mh.jawBase.jawHeightSetterGO.transform.localPosition = new Vector3(0, -3, 0);
        mh.rebuildBase();
        sm.segmentOcclusalPlaneStageController.setTextEnabled();
        Assert.False(mh.jawBase.lettersWithBase.activeInHierarchy);
        OpenStlPage();

        Do("click Canvas/exportStlPanel/nameSwitch");

        Assert.True(mh.jawBase.lettersWithBase.activeInHierarchy);
        var letters = mh.jawBase.lettersWithBase.GetComponent<NamePositionGizmoController>().getnameProjectedOnJaw().GetAllChilds();
        Assert.Equal("Test patient".Replace(" ", "").Length, letters.Count);
        Assert.All(letters, l => AssertOnSurface(l.transform.position));
        // The base handle dragged 2 mm lower: the letters follow it and are projected again, onto the surface.
        var before = letters.Select(l => l.transform.position).ToList();
        Vector3 grab = mh.jawBase.jawHeightSetterGO.transform.position;
        Fixtures.Drag(grab, grab + Vector3.down * 2);
        Assert.True(mh.jawBase.jawHeightSetterGO.transform.localPosition.y < -3);
        mh.rebuildBase();
        Assert.All(letters, l => AssertOnSurface(l.transform.position));
        Assert.NotEqual(before, letters.Select(l => l.transform.position).ToList());

        var zip = Export("exportFinalButton");
        int letterTriangles = letters.Sum(l => l.GetComponentsInChildren<MeshFilter>().Sum(f => f.mesh.triangles.Length / 3));
        int expected = ShownTriangles() + mh.jawBase.baseModelHolderGO.GetComponent<MeshFilter>().mesh.triangles.Length / 3 + letterTriangles;
        Assert.InRange(StlTriangles(zip["L0 - Test patient.stl"]), expected * 0.99, expected);
    }

    // On the jaw or its base: on the plane of the nearest triangle of either.
    void AssertOnSurface(Vector3 p)
    {
        var q = new g3.Vector3d(p.x, p.y, p.z);
        double best = double.MaxValue;
        foreach (var mesh in new[] { mh.dMesh, mh.jawBase.jawBaseMesh })
        {
            var tree = new g3.DMeshAABBTree3(mesh, true);
            int t = tree.FindNearestTriangle(q);
            best = Math.Min(best, Math.Abs((q - mesh.GetVertex(mesh.GetTriangle(t).a)).Dot(mesh.GetTriNormal(t))));
        }
        Assert.True(best < 1e-3, "letter " + p + " is " + best + " off the surface");
    }

    class FloatNear : IEqualityComparer<float>
    {
        readonly float tolerance;
        public FloatNear(float tolerance) { this.tolerance = tolerance; }
        public bool Equals(float a, float b) => Math.Abs(a - b) <= tolerance;
        public int GetHashCode(float f) => 0;
    }
}
