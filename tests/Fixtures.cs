// Shared test fixtures: the backend stand-in in process, booting the app through the start, a jaw scan made in code,
// opening it in the workspace as a new case does, and a jaw segmented into teeth through the app's own calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Example;
using g3;
using Lean.Touch;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.StandIn;

// The backend stand-in on a free loopback port with its own temp data folder; stopped and removed at dispose.
public sealed class TestBackend : IDisposable
{
    readonly WebApplication app;
    public readonly string DataFolder = Fixtures.TempFolder("backend");
    public readonly string Url;

    public TestBackend()
    {
        app = Backend.Program.Build("http://127.0.0.1:0", DataFolder);
        // Off the app's main-thread context (a booted app installs it on this thread), which nothing drains while we wait.
        System.Threading.Tasks.Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
        Url = Backend.Program.Address(app);
    }

    public void SetPaid(string email, bool paid) => Backend.Store.SetPaid(DataFolder, email, paid);

    public void Dispose()
    {
        System.Threading.Tasks.Task.Run(() => app.StopAsync()).GetAwaiter().GetResult();
        ((IDisposable)app).Dispose();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}

public static class Fixtures
{
    public static string TempFolder(string prefix)
    {
        string dir = Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Boots the app as the start does (NativeScreens first) on a fresh data folder; returns that folder.
    public static string Boot(string backendUrl)
    {
        string data = TempFolder("app-data");
        Scenes.Boot(data, backendUrl);
        return data;
    }

    // Shorthands for the tests that drive the screens: an action of the start's input, an object by its path from a scene
    // root, its text, a repository on "Dependencies", the router, and the backend's stored rows.
    public static void Do(string action) => Player.Do(action, Console.Out);
    public static GameObject Shown(string path) => GameObject.Find("/" + path);
    public static string Text(string path) => Shown(path)?.GetComponent<TMPro.TMP_Text>()?.text;
    public static T Dep<T>() where T : Component => GameObject.FindGameObjectWithTag("Dependencies").GetComponent<T>();
    public static MainRouter Router => UnityEngine.Object.FindAnyObjectByType<MainRouter>();

    // A point of the start's input lines (tap, drag): `X Y` on the screen, or `x y z` in the scene.
    public static string ScreenPoint(Vector3 p) => FormattableString.Invariant($"{p.x} {p.y}");
    public static string ScenePoint(Vector3 p) => FormattableString.Invariant($"{p.x} {p.y} {p.z}");
    // A user's tap, or drag from one point to another, where these scene points show.
    public static void Tap(Vector3 world) => Do("tap " + ScenePoint(world));
    public static void Drag(Vector3 from, Vector3 to) => Do("drag " + ScenePoint(from) + ", " + ScenePoint(to));

    public static JsonArray Rows(TestBackend b, string table)
    {
        string path = Path.Combine(b.DataFolder, "tables", table + ".json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsArray() : new JsonArray();
    }

    public static JsonObject Row(TestBackend b, string table, string id) =>
        Rows(b, table).OfType<JsonObject>().FirstOrDefault(r => (string)r["id"] == id);

    // What a granted licence fetch leaves: the expiry kept on disk, the plan, this device as editor, listeners told "not read-only".
    public static void Grant()
    {
        var subscriptions = Dep<SubscriptionRepository>();
        subscriptions.database.saveSubscriptionInfo(new SubscriptionInfoModel(DateTime.Now.AddYears(1)));
        subscriptions.planName = SubscriptionRepository.lastKnownPlan = "pro";
        SubscriptionRepository.LicenseExpired = false;
        DeviceRole.SetIsEditor(true);
        foreach (var listener in subscriptions.subscriptionListeners) listener?.subscriptionLevelHasChanged(false);
        subscriptions.isReadOnly = false;
    }

    // Waits until an opened two-jaw case is loaded in the workspace (a case file's hand-off done, its loader hidden) and its file is free.
    public static void WaitForJaws()
    {
        JawModelInitializer jaws = null;
        WorkspaceLoader loader = null;
        Xunit.Assert.True(RunUntil(() => (jaws = UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>()) != null
            && jaws.modelHandlers.Count == 2 && jaws.modelHandlers.All(m => m.dMesh != null) && !jaws.progressBar.activeSelf
            && !(loader = UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>()).visFileBusy && !loader.loaderGO.activeSelf, 1200));
    }

    // The case list's card of that case.
    public static PatientCellScript Card(string name) =>
        UnityEngine.Object.FindObjectsOfType<PatientCellScript>().FirstOrDefault(c => c.gameObject.activeInHierarchy && c.nameText.text == name);

    // Boots the app from the start with this account on the backend and signs in from the viewer screen as the user does;
    // the backend refuses the licence, so the sign-in ends on its "License expired" alert. Returns the app's data folder.
    public static string SignIn(TestBackend b, string email, string password)
    {
        System.Threading.Tasks.Task.Run(() => new HttpClient().PostAsync(b.Url + "auth/v1/signup",
            new StringContent("{\"email\":\"" + email + "\",\"password\":\"" + password + "\"}", Encoding.UTF8, "application/json"))).Wait();
        // The app an earlier test left running quits first (its handlers on static events go with it), as before a new launch.
        Application.Quit();
        string data = Boot(b.Url);
        Xunit.Assert.True(RunUntil(() => Shown("MainRouter/viewerDragAndDropScreen") != null, 600));
        Do("click MainRouter/viewerDragAndDropScreen/loginButton");
        Do("type MainRouter/signInScreen/emailField " + email);
        Do("type MainRouter/signInScreen/passwordField " + password);
        Do("click MainRouter/signInScreen/loginButton");
        Xunit.Assert.True(RunUntil(() => Shown("MainRouter/okAlert") != null, 600));
        return data;
    }

    // Behind the gate: the signed-in app with the state a granted licence leaves (the plan and its expiry kept on disk,
    // this device as editor, not read-only), on the case list with the terms accepted. Returns the app's data folder.
    public static string GrantedCaseList(TestBackend b, string email, string password)
    {
        string data = SignIn(b, email, password);
        Xunit.Assert.True(Synced(() =>
        {
            Do("click MainRouter/okAlert/okButton");
            Router.showMainScreen();
            Grant();
            Xunit.Assert.True(RunUntil(() => Shown("MainRouter/tacAlert") != null, 60));
            Do("click MainRouter/tacAlert/acceptButton");
        }));
        return data;
    }

    // Runs the action that shows the case list, then frames until the sync cycle that the list starts has ended (a sync asked
    // for while one runs is skipped).
    public static bool Synced(Action showList)
    {
        bool ended = false;
        Action<string, float> progress = (message, value) => ended |= value < 0;
        var running = typeof(CaseSyncManager).GetField("syncCycleRunning", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        CaseSyncManager.OnSyncProgress += progress;
        try { showList(); return RunUntil(() => ended && !(bool)running.GetValue(UnityEngine.Object.FindAnyObjectByType<CaseSyncManager>()), 600); }
        finally { CaseSyncManager.OnSyncProgress -= progress; }
    }

    // The new-case job from the case list: a name, an upper and a lower scan, save; waits for both jaws in the workspace.
    public static void CreateCase(string name)
    {
        string scans = TempFolder("scans");
        Do("click MainRouter/MainScreen/createPatientButton");
        Do("type MainRouter/addNewPatientScreen/patientNameField " + name);
        Do("pick " + UpperJawScanStl(scans));
        Do("click MainRouter/addNewPatientScreen/selectUpperJawButton");
        Do("pick " + JawScanStl(scans, "lower.stl"));
        Do("click MainRouter/addNewPatientScreen/selectLowerJawButton");
        var pickers = Router.addNewPatientScreen.GetComponentsInChildren<JawPickerController>();
        Xunit.Assert.True(RunUntil(() => pickers.All(j => j.previewImage.sprite != null), 300));
        Do("click MainRouter/addNewPatientScreen/saveChangesButton");
        WaitForJaws();
    }

    // Runs frames (paced by Player.FrameMilliseconds, so network calls and threads get time) until the condition holds; gives up
    // once maxFrames frames have run and ten times their time has passed (on a busy machine threads fall behind the frames).
    public static bool RunUntil(Func<bool> condition, int maxFrames)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < maxFrames || clock.Elapsed.TotalMilliseconds < 10 * maxFrames * Player.FrameMilliseconds; i++)
        {
            if (condition()) return true;
            if (Host.IsQuitting) return false;
            Player.Frames(1);
        }
        return condition();
    }

    // Waits until the licence watchdog has been refused and the start-up licence alert is the one on screen.
    public static bool LicenceChecksRefused()
    {
        var kicked = typeof(LicenseWatchdog).GetField("_wasKicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        return RunUntil(() =>
        {
            var watchdog = UnityEngine.Object.FindAnyObjectByType<LicenseWatchdog>();
            return watchdog != null && (bool)kicked.GetValue(watchdog)
                && (GameObject.Find("/MainRouter/okAlert/subtitleText")?.GetComponent<TMPro.TMP_Text>().text.Contains("export and cloud sync are disabled") ?? false);
        }, 1200);
    }

    // A dome-shaped open sheet: rings around the y axis, rim at y = 0.
    public static DMesh3 Dome(double radius, int rings, int sectors)
    {
        var mesh = new DMesh3();
        int top = mesh.AppendVertex(new Vector3d(0, radius * 0.5, 0));
        for (int r = 1; r <= rings; r++)
            for (int s = 0; s < sectors; s++)
            {
                double rr = radius * r / rings, a = 2 * Math.PI * s / sectors;
                mesh.AppendVertex(new Vector3d(rr * Math.Cos(a), 0.5 * (radius * radius - rr * rr) / radius, rr * Math.Sin(a)));
            }
        int V(int r, int s) => r == 0 ? top : 1 + (r - 1) * sectors + (s % sectors);
        for (int s = 0; s < sectors; s++) mesh.AppendTriangle(top, V(1, s + 1), V(1, s));
        for (int r = 1; r < rings; r++)
            for (int s = 0; s < sectors; s++)
            {
                mesh.AppendTriangle(V(r, s), V(r, s + 1), V(r + 1, s + 1));
                mesh.AppendTriangle(V(r, s), V(r + 1, s + 1), V(r + 1, s));
            }
        return mesh;
    }

    // The jaw scan's teeth: round bumps of this radius and height, in a row along x at z = 0, on a low open dome (low enough
    // that the scan's centroid stays under 1 mm, where the app's jaw type detector tells a lower jaw by its normals).
    public static readonly double[] TeethX = { -15, -5, 5, 15 };
    public const double ToothRadius = 4.0, ToothHeight = 6.0;
    // The upper scan's rim height: its tips reach about 0.2 mm into the lower tips.
    public const double UpperRim = 11.8;

    public static double JawHeight(double x, double z)
    {
        double h = 0.8 - (x * x / (26.0 * 26.0) + z * z / (14.0 * 14.0));
        foreach (double tx in TeethX)
        {
            double d = Math.Sqrt((x - tx) * (x - tx) + z * z);
            if (d < ToothRadius) h = Math.Max(h, ToothHeight * Math.Sqrt(1 - d * d / (ToothRadius * ToothRadius)));
        }
        return h;
    }

    // An open jaw scan sheet, 48 x 24 mm, teeth pointing up (+y).
    public static DMesh3 JawScan()
    {
        var mesh = new DMesh3();
        int nx = 121, nz = 61;
        var ids = new int[nx, nz];
        for (int i = 0; i < nx; i++)
            for (int k = 0; k < nz; k++)
            {
                double x = -24 + i * 0.4, z = -12 + k * 0.4;
                ids[i, k] = mesh.AppendVertex(new Vector3d(x, JawHeight(x, z), z));
            }
        for (int i = 0; i + 1 < nx; i++)
            for (int k = 0; k + 1 < nz; k++)
            {
                mesh.AppendTriangle(ids[i, k], ids[i, k + 1], ids[i + 1, k + 1]);
                mesh.AppendTriangle(ids[i, k], ids[i + 1, k + 1], ids[i + 1, k]);
            }
        return mesh;
    }

    public static IEnumerable<Vector3d[]> Triangles(DMesh3 mesh) =>
        mesh.TriangleIndices().Select(t => { var i = mesh.GetTriangle(t); return new[] { mesh.GetVertex(i.a), mesh.GetVertex(i.b), mesh.GetVertex(i.c) }; });

    public static void WriteBinaryStl(string path, IEnumerable<Vector3d[]> triangles)
    {
        var list = triangles.ToList();
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(new byte[80]);
            w.Write(list.Count);
            foreach (var t in list)
            {
                w.Write(0f); w.Write(0f); w.Write(0f);
                foreach (var p in t) { w.Write((float)p.x); w.Write((float)p.y); w.Write((float)p.z); }
                w.Write((ushort)0);
            }
        }
    }

    // The jaw scan written as binary STL into the folder; returns its path.
    public static string JawScanStl(string folder, string name = "lower.stl")
    {
        string path = Path.Combine(folder, name);
        WriteBinaryStl(path, Triangles(JawScan()));
        return path;
    }

    // A jaw object as the app's model template carries it, with the objects its fields name (outside any workspace).
    public static ModelHandler NewJaw()
    {
        var go = new GameObject("jaw", typeof(MeshFilter), typeof(MeshRenderer), typeof(ModelPreciseClickDetector));
        go.SetActive(false);
        go.AddComponent<JawComposite>();
        var jawBase = go.AddComponent<JawBase>();
        var mh = go.AddComponent<ModelHandler>();
        mh.compareObjectGO = new GameObject("compare");
        jawBase.baseModelHolderGO = new GameObject("base", typeof(MeshFilter), typeof(MeshRenderer), typeof(ModelPreciseClickDetector));
        jawBase.jawHeightSetterGO = new GameObject("height", typeof(LeanSelectable), typeof(LeanDragTranslateAlongY));
        jawBase.jawRotationSetterGO = new GameObject("rotation", typeof(LeanSelectable));
        jawBase.lettersWithBase = new GameObject("letters");
        go.SetActive(true);
        return mh;
    }

    // The edit grant that a granted licence leaves cached in the app (EditorSeatGate's signed capabilities, valid for this device).
    public static void GrantEdit()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        typeof(EditorSeatGate).GetField("cached", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null,
            new SignedCapPayload { uid = "u1", device_id = SystemInfo.deviceUniqueIdentifier, tier = "pro", can_edit = true, can_export = true, can_sync = true,
                can_segment = true, iat = now, exp = now + 3600 });
    }

    // Opens a new case with this lower jaw scan in the Workspace scene as the case list does (TransitionHelper.showPatient,
    // which hands the scan to JawModelFileSelector), from a booted app; returns the jaw once loaded and shown.
    public static ModelHandler OpenJawScan(string lowerStl, string visPath = null)
    {
        var patient = new Patient(Guid.NewGuid().ToString("N"), "Test patient", null, lowerStl,
            visPath ?? Path.ChangeExtension(lowerStl, ".vis"), null);
        UnityEngine.Object.FindAnyObjectByType<TransitionHelper>().showPatient(patient, false);
        JawModelInitializer init = null;
        if (!RunUntil(() => (init = UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>()) != null
                && init.modelHandlers.Count > 0 && init.modelHandlers[0].dMesh != null && !init.progressBar.activeSelf
                && init.modelHandlers[0].GetComponent<MeshFilter>().mesh.vertexCount > 0, 1200))
            throw new InvalidOperationException("The jaw scan did not load in the workspace");
        return init.modelHandlers[0];
    }

    // Segments the loaded jaw into the TeethX teeth as the segmentation stages do: a seed point per tooth
    // (ToothSeparationPoint), its outline from a loop of jaw vertices around it, then TeethBuilder builds the teeth.
    public static JawComposite SegmentJaw(ModelHandler mh)
    {
        JawComposite jc = mh.GetComponent<JawComposite>();
        // The graph of the jaw's vertices, as the seed points stage computes it (calculateModelGraphWithCallback).
        if (mh.modelGraph == null)
        {
            mh.fillHolesForSegmentation();
            mh.dMesh = new DMesh3(mh.dMesh, true);
            mh.rebuildFoundationObjectsFromDmesh(true);
            mh.readyToUpdateMesh = true;
        }
        mh.modelGraph.markBoundaryVertices();
        var stage = UnityEngine.Object.FindAnyObjectByType<SeparationToothPointsSelectionStageController>(FindObjectsInactive.Include);
        bool upper = mh.jawType == ModelHandler.ModelJawType.UPPER;
        string[] names = upper ? SeparationToothPointsSelectionStageController.teethNamesUpper
            : SeparationToothPointsSelectionStageController.teethNamesLower;
        // An upper scan is the lower one turned over: its tips point down from its rim.
        double tip = upper ? UpperRim - ToothHeight : ToothHeight, rim = upper ? UpperRim : 0;
        var centers = new List<Vector3d>();
        var sizes = new List<float>();
        for (int i = 0; i < TeethX.Length; i++)
        {
            var p = new ToothSeparationPoint(stage, mh, jc.toothControlPointsGroupGO, jc.jawIndex, i);
            p.setCenterPoint(new Vector3((float)TeethX[i], (float)tip, 0), upper ? Vector3.down : Vector3.up);
            p.expansionCoreSize = (float)ToothRadius; // the stage stores half the core diameter
            jc.toothSeparationPoints[names[6 + i]] = p;
            jc.createOutlineBaseObjects(names[6 + i], p);
            centers.Add(new Vector3d(TeethX[i], tip, 0));
            sizes.Add(p.expansionCoreSize);
        }
        for (int i = 0; i < TeethX.Length; i++)
        {
            var flow = new List<Vrtx>();
            for (int a = 0; a < 48; a++)
            {
                double t = a * Math.PI * 2 / 48;
                var v = mh.modelGraph.getNearestToPoint(new Vector3d(TeethX[i] + (ToothRadius + 0.4) * Math.Cos(t), rim, (ToothRadius + 0.4) * Math.Sin(t)));
                if (flow.Count == 0 || flow[flow.Count - 1].id != v.id) flow.Add(v);
            }
            jc.calcualteOutline(i, flow, centers, sizes);
        }
        var builder = new TeethBuilder();
        builder.setup(mh.gameObject, new GameObject("progress"));
        bool? built = null;
        builder.buildAllTeeth(ok => built = ok);
        if (!RunUntil(() => built != null, 1200) || built != true)
            throw new InvalidOperationException("Building the teeth failed");
        return jc;
    }

    // The upper jaw scan: the lower one turned over (winding kept outward) with its rim at UpperRim.
    public static string UpperJawScanStl(string folder, string name = "upper.stl")
    {
        string path = Path.Combine(folder, name);
        WriteBinaryStl(path, TurnedOver(Triangles(JawScan())));
        return path;
    }

    public static IEnumerable<Vector3d[]> TurnedOver(IEnumerable<Vector3d[]> lower) =>
        lower.Select(t => new[] { t[0], t[2], t[1] }.Select(p => new Vector3d(p.x, UpperRim - p.y, p.z)).ToArray());

    // Opens a new case with an upper and a lower jaw scan in the Workspace scene, as OpenJawScan does for one; returns both jaws
    // (upper, lower) once loaded and shown.
    public static (ModelHandler upper, ModelHandler lower) OpenJawScans(string upperStl, string lowerStl)
    {
        var patient = new Patient(Guid.NewGuid().ToString("N"), "Test patient", upperStl, lowerStl, Path.ChangeExtension(lowerStl, ".vis"), null);
        UnityEngine.Object.FindAnyObjectByType<TransitionHelper>().showPatient(patient, false);
        JawModelInitializer init = null;
        if (!RunUntil(() => (init = UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>()) != null && init.modelHandlers.Count == 2
                && init.modelHandlers.TrueForAll(m => m.dMesh != null && m.GetComponent<MeshFilter>().mesh.vertexCount > 0) && !init.progressBar.activeSelf, 1200))
            throw new InvalidOperationException("The jaw scans did not load in the workspace");
        return (init.getMHByJawType(ModelHandler.ModelJawType.UPPER), init.getMHByJawType(ModelHandler.ModelJawType.LOWER));
    }
}
