// Case list, cloud sync and licence jobs, run from the start against the backend stand-in (which refuses every licence).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Example;
using TMPro;
using UnityEngine;
using Xunit;
using static Fixtures;

/// <summary>
/// Each test owns its backend through a using block, so the backend is disposed when the test ends,
/// even on failure.
/// </summary>
public class CloudJobsTests
{
    /// <summary>
    /// The one account every test uses. SignUp and OtherDevice share it, so the other device acts
    /// as the same doctor.
    /// </summary>
    const string Email = "doc@clinic.test", Password = "secret123";

    /// <summary>
    /// Registers the account on the auth endpoint from the thread pool, and Wait blocks until the
    /// request finishes. The response is not read.
    /// </summary>
    static void SignUp(TestBackend b) =>
        System.Threading.Tasks.Task.Run(() => new HttpClient().PostAsync(b.Url + "auth/v1/signup", new StringContent("{\"email\":\"" + Email + "\",\"password\":\"" + Password + "\"}", Encoding.UTF8, "application/json")))
            .Wait();

    // Another device of the same account, talking to the backend as the app does (token, RPCs, rows, storage).
    class OtherDevice
    {
        readonly TestBackend b;
        readonly string token;
        /// <summary>
        /// The device id this client sends with its RPCs. The lock test expects it in
        /// locked_by_device.
        /// </summary>
        public readonly string Id = "other-device";
        /// <summary>
        /// Signs in with the password grant. The access_token from the reply becomes the Bearer
        /// header on every later call.
        /// </summary>
        public OtherDevice(TestBackend b)
        {
            this.b = b;
            token = (string)Send(HttpMethod.Post, "auth/v1/token?grant_type=password", "{\"email\":\"" + Email + "\",\"password\":\"" + Password + "\"}")["access_token"];
        }
        public JsonNode Send(HttpMethod method, string path, string json)
        {
            // A null json sends the request with no body.
            var request = new HttpRequestMessage(method, b.Url + path) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
            // token is still null during the constructor's own sign-in call, so that one request
            // goes out without an Authorization header.
            if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // return=representation asks the rest endpoint to answer with the affected rows, which
            // CreateCase reads patient_id from.
            request.Headers.Add("Prefer", "return=representation");
            // Runs on the thread pool and blocks on the result, so the test waits for the reply.
            // An empty body gives null instead of a parse error.
            string body = System.Threading.Tasks.Task.Run(() => new HttpClient().SendAsync(request).Result.Content.ReadAsStringAsync()).Result;
            return string.IsNullOrEmpty(body) ? null : JsonNode.Parse(body);
        }
        public string CreateCase(string name, string category) 
        {
            // create_case_free returns the new row's patient_id. A non-null category is then set
            // by a PATCH filtered on id=eq.<id>, while null leaves the row as created.
            string id = (string)Send(HttpMethod.Post, "rest/v1/rpc/create_case_free", "{\"p_case_label\":\"" + name + "\",\"p_device_id\":\"" + Id + "\"}")["patient_id"];
            if (category != null) Send(new HttpMethod("PATCH"), "rest/v1/patients?id=eq." + id, "{\"category\":\"" + category + "\"}");
            return id;
        }
        /// <summary>
        /// lock_patient answers with a bare JSON boolean, cast directly to bool.
        /// </summary>
        public bool Lock(string id) => (bool)Send(HttpMethod.Post, "rest/v1/rpc/lock_patient", "{\"p_patient_id\":\"" + id + "\",\"p_device_id\":\"" + Id + "\"}");
        // Saves a new main version of the case's file, as an upload from this device does.
        public void Upload(string id, string doctorId, byte[] vis)
        {
            // The object path is doctor/case/v_other_<32 hex digits>.vis, so each upload gets a
            // unique name. The file goes into the cases-backup bucket first, and
            // upload_vis_version then registers that path with its byte size.
            string path = doctorId + "/" + id + "/v_other_" + Guid.NewGuid().ToString("N") + ".vis";
            var request = new HttpRequestMessage(HttpMethod.Post, b.Url + "storage/v1/object/cases-backup/" + path) { Content = new ByteArrayContent(vis) };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // A failed upload throws here, so the version is never registered for a file that is
            // missing.
            System.Threading.Tasks.Task.Run(() => new HttpClient().SendAsync(request)).Result.EnsureSuccessStatusCode();
            Send(HttpMethod.Post, "rest/v1/rpc/upload_vis_version", "{\"p_patient_id\":\"" + id + "\",\"p_storage_path\":\"" + path + "\",\"p_file_size\":" + vis.Length + "}");
        }
    }

    /// <summary>
    /// Reads the notes field from a saved case file. close runs in finally, so the file is released
    /// even if the read throws.
    /// </summary>
    static string Notes(string visPath)
    {
        var vis = new VisFileReader(visPath);
        vis.openFile();
        try { return vis.readString(VisConfig.patientDescription); } finally { vis.close(); }
    }

    /// <summary>
    /// Maps a storage path such as doctor/case/file.vis to the file kept under the backend's data
    /// folder, swapping / for the platform separator.
    /// </summary>
    static string StoredFile(TestBackend b, string path) => Path.Combine(b.DataFolder, "storage", "cases-backup", path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Both go through the fixtures with this class's account. GrantedCaseList returns the app's
    /// data folder, which the relaunch tests pass back to Scenes.Boot.
    /// </summary>
    static string SignIn(TestBackend b) => Fixtures.SignIn(b, Email, Password);
    static string GrantedCaseList(TestBackend b) => Fixtures.GrantedCaseList(b, Email, Password);

    // Closes the open case as the close button does and waits for the case list.
    static void CloseCase()
    {
        Do("click Canvas/topPanel/exitApp");
        // Back on the native screens the start-up licence check and the watchdog run again and are refused: their alerts, then the grant again.
        Assert.True(Fixtures.LicenceChecksRefused());
        // Dismisses the refusal alert and grants again inside Fixtures.Synced, then waits up to 60
        // frames for the case list.
        Assert.True(Fixtures.Synced(() => { Do("click MainRouter/okAlert/okButton"); Grant(); }));
        Assert.True(Fixtures.RunUntil(() => Shown("MainRouter/MainScreen") != null, 60));
    }

    // Taps the case's card, then its open button.
    static void OpenCard(string name)
    {
        // Waits up to 300 frames for the card. Clicking it selects it, which comes before clicking
        // its open button.
        PatientCellScript card = null;
        Assert.True(Fixtures.RunUntil(() => (card = Card(name)) != null, 300));
        Player.Click(card.gameObject);
        Player.Click(card.openButton.gameObject);
    }

    [Fact]
    public void RefusedLicenceStopsSignInAndRelaunchOpensTheCaseListReadOnly()
    {
        using (var b = new TestBackend())
        {
            // With the licence refused, sign-in ends on the expired alert and stays on the sign-in
            // screen; the case list never shows.
            string data = SignIn(b);
            Assert.Equal("License expired", Text("MainRouter/okAlert/titleText"));
            Assert.NotNull(Shown("MainRouter/signInScreen"));
            Assert.Null(Shown("MainRouter/MainScreen"));

            // Quitting and booting again on the same data folder relaunches the app. Both start-up
            // checks are refused, the alert lists what is disabled, and after OK the case list
            // opens with getLicense() reading true.
            Application.Quit();
            Scenes.Boot(data, b.Url);
            Assert.True(Fixtures.LicenceChecksRefused());
            Assert.Contains("editing, export and cloud sync are disabled", Text("MainRouter/okAlert/subtitleText"));
            Do("click MainRouter/okAlert/okButton");
            Assert.True(Fixtures.RunUntil(() => Shown("MainRouter/MainScreen") != null, 60));
            Assert.True(Dep<SubscriptionRepository>().getLicense());
        }
    }

    [Fact]
    public void RefusedSignInThenACaseImportedInTheViewerOpensReadOnly()
    {
        using (var b = new TestBackend())
        {
            // A case file is made first, in the same data folder: boot, open a scan saving to
            // case.vis, then save. Sign-in is then refused, and the viewer button opens that file
            // from the sign-in screen.
            string vis = Path.Combine(Fixtures.TempFolder("import"), "case.vis");
            Fixtures.Boot(b.Url);
            Fixtures.OpenJawScan(JawScanStl(Path.GetDirectoryName(vis)), vis);
            UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>().saveWorkspace();
            SignIn(b);
            Do("click MainRouter/okAlert/okButton");
            Do("click MainRouter/signInScreen/viewerButton");
            Do("pick " + vis);
            Do("click MainRouter/viewerDragAndDropScreen/dragAndDropButton");
            // The import button is found by object name, waiting up to 300 frames.
            Assert.True(Fixtures.RunUntil(() => Named("Btn_Import to case list") != null, 300));
            Player.Click(Named("Btn_Import to case list"));
            WorkspaceLoader loader = null;
            // The workspace counts as loaded once one model handler exists, no vis file work is
            // running and the loader overlay is hidden, waiting up to 1200 frames.
            Assert.True(Fixtures.RunUntil(() => (loader = UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>()) != null
                && loader.jawModelInitializer.modelHandlers.Count == 1 && !loader.visFileBusy && !loader.loaderGO.activeSelf, 1200));
            // The imported case is listed under the file's patient name and opens read-only, so
            // trySaveWorkspace returns false.
            Assert.Equal("Test patient", Dep<PatientRepository>().getPatients().Single().name);
            Assert.True(loader.getIosAppInfo().isReadOnly);
            Assert.False(loader.trySaveWorkspace());
            // Even read-only, choosing the vis export leaves its button reading Continue.
            Do("click Canvas/exportOpenButton");
            Do("click Canvas/exportPanel/typeSelector/visPanel/panelButton");
            Assert.Equal("Continue", UnityEngine.Object.FindAnyObjectByType<ExportPanelController>().exportButtonText.text);
        }
    }

    [Fact]
    public void CreateCaseFromUpperAndLowerScansRegistersItAndOpensTheWorkspace()
    {
        using (var b = new TestBackend())
        {
            // CreateCase here is the fixtures' version, reached through using static, not
            // OtherDevice's.
            GrantedCaseList(b);
            CreateCase("Jan Novak");

            Patient p = Dep<PatientRepository>().getPatients().Single();
            Assert.Equal("Jan Novak", p.name);
            Assert.Equal("Jan Novak", Text("Canvas/nameAndLockPanel/nameAndLock/nameText"));
            // The case has a backend row under its cloud id, and both jaw files exist locally.
            JsonObject row = Row(b, "patients", p.supabaseId);
            Assert.NotNull(row);
            Assert.True(File.Exists(FileLoaderDataSource.getAbsolutePath(p.upperJawUrl)));
            Assert.True(File.Exists(FileLoaderDataSource.getAbsolutePath(p.lowerJawUrl)));
        }
    }

    [Fact]
    public void OpenAndCloseACloudCaseTakesAndReleasesTheLockAndUploadsTheSave()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            // Closing uploads the save: the row's vis_path points to a stored file byte-identical
            // to the local case file, and both step counts are 1 for a fresh case.
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            JsonObject row = Row(b, "patients", p.supabaseId);
            Assert.False(string.IsNullOrEmpty((string)row["vis_path"]));
            Assert.Equal(File.ReadAllBytes(FileLoaderDataSource.getAbsolutePath(p.visFileUrl)), File.ReadAllBytes(StoredFile(b, (string)row["vis_path"])));
            Assert.Equal(1, (int)row["upper_steps"]);
            Assert.Equal(1, (int)row["lower_steps"]);

            // Opening from the card puts this machine's device id in locked_by_device. After
            // closing, the row is polled up to 300 frames until the lock is cleared.
            OpenCard("Eva Mala");
            WaitForJaws();
            Assert.Equal(SystemInfo.deviceUniqueIdentifier, (string)Row(b, "patients", p.supabaseId)["locked_by_device"]);
            CloseCase();
            Assert.True(Fixtures.RunUntil(() => Row(b, "patients", p.supabaseId)["locked_by_device"] == null, 300));
            Assert.NotNull(Card("Eva Mala"));
        }
    }

    [Fact]
    public void TheSecondCardOfARowOpensItsCase()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            CreateCase("Jan Novak");
            CloseCase();
            // The row lists the latest case first.
            const string Second = "click MainRouter/MainScreen/patientCellParent/categoryRowPrefab(Clone)/contentParent/patientCellPrefab(Clone)[2]";
            // Selector [2] is the second card clone. Since the row lists the latest case first,
            // that card belongs to the case created first.
            Do(Second);
            Do(Second + "/openButton");
            WaitForJaws();
            Assert.Equal("Eva Mala", UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>().getIosAppInfo().patientName);
        }
    }

    [Fact]
    public void StartupSyncListsCloudCasesByCategoryAndSearchFiltersThem()
    {
        using (var b = new TestBackend())
        {
            // The account is registered directly so another device can create cases before this
            // app signs in. One case gets a category and the other gets none.
            SignUp(b);
            var other = new OtherDevice(b);
            other.CreateCase("Adam Bily", "Active Cases");
            other.CreateCase("Berta Cerna", null);
            GrantedCaseList(b);
            Assert.True(Fixtures.RunUntil(() => Card("Adam Bily") != null && Card("Berta Cerna") != null, 600));
            // Each row's header text starts with its category, and the uncategorised case lands
            // under New Cases.
            Assert.StartsWith("Active Cases", Card("Adam Bily").GetComponentInParent<CategoryRowScript>().GetComponentInChildren<TMP_Text>().text);
            Assert.StartsWith("New Cases", Card("Berta Cerna").GetComponentInParent<CategoryRowScript>().GetComponentInChildren<TMP_Text>().text);

            // The mixed-case query still matches, so the search ignores case and hides the
            // non-matching card.
            Do("type MainRouter/MainScreen/searchField bERt");
            Assert.True(Fixtures.RunUntil(() => Card("Adam Bily") == null, 60));
            Assert.NotNull(Card("Berta Cerna"));
        }
    }

    [Fact]
    public void CategoryChangedOnTheCardReachesTheCloudRow()
    {
        using (var b = new TestBackend())
        {
            SignUp(b);
            string id = new OtherDevice(b).CreateCase("Adam Bily", null);
            GrantedCaseList(b);
            Assert.True(Fixtures.RunUntil(() => Card("Adam Bily") != null, 600));
            Player.Click(Card("Adam Bily").gameObject);
            // The status button opens the category picker.
            Player.Click(Card("Adam Bily").statusButton.gameObject);
            // The one choice for a new case, its button labelled "Active Cases" (Demo, Local Only and its own category are never offered).
            Assert.Single(Router.categoryPicker.buttonContainer.GetComponentsInChildren<UnityEngine.UI.Button>());
            Assert.Equal("Active Cases", Text("MainRouter/categoryPicker/buttonContainer/buttonTemplate(Clone)"));
            Do("click MainRouter/categoryPicker/buttonContainer/buttonTemplate(Clone)");
            // The picked category reaches the backend row, polled up to 300 frames, and the local
            // record.
            Assert.True(Fixtures.RunUntil(() => (string)Row(b, "patients", id)["category"] == "Active Cases", 300));
            Assert.Equal("Active Cases", Dep<PatientRepository>().getPatients().Single().category);
        }
    }

    [Fact]
    public void DeletedCaseLeavesTheListAndIsArchivedInTheCloud()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            string folder = Path.GetDirectoryName(FileLoaderDataSource.getAbsolutePath(p.visFileUrl));
            // The same alert asked first with its own title (free up space, cancelled) leaves the delete prompt its title.
            Do("click MainRouter/MainScreen/subscriptionScreenButton");
            Do("click MainRouter/SettingsDropdownMenu/Card/FreeUpSpaceItem");
            // Free up space reuses the delete alert. Its title is recorded and the alert
            // cancelled, so the later check shows the delete prompt sets its own title.
            string freeUpTitle = Text("MainRouter/deleteAlert/titleText");
            Do("click MainRouter/deleteAlert/cancelButton");
            Player.Click(Card("Eva Mala").gameObject);
            Player.Click(Card("Eva Mala").editButton.gameObject);
            Do("click MainRouter/addNewPatientScreen/deleteProfileButton");
            Assert.NotEqual(freeUpTitle, Text("MainRouter/deleteAlert/titleText"));
            Do("click MainRouter/deleteAlert/deleteButton");
            // Deleting marks the row pending_archive rather than removing it. It drops the local
            // record and its folder, and the card disappears.
            Assert.True(Fixtures.RunUntil(() => (string)Row(b, "patients", p.supabaseId)["status"] == "pending_archive", 300));
            Assert.Empty(Dep<PatientRepository>().getPatients());
            Assert.False(Directory.Exists(folder));
            Assert.Null(Card("Eva Mala"));
        }
    }

    /// <summary>
    /// The first users row's id, which is the top folder of every storage path.
    /// </summary>
    static string DoctorId(TestBackend b) => (string)Rows(b, "users")[0]["id"];

    [Fact]
    public void NewerCloudVersionOnOpenOffersDownloadWhichBacksUpTheLocalCopyFirst()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            byte[] saved = File.ReadAllBytes(FileLoaderDataSource.getAbsolutePath(p.visFileUrl));
            // The other device uploads the same bytes as a new main version. Only the newer
            // vis_path matters here, not the content.
            new OtherDevice(b).Upload(p.supabaseId, DoctorId(b), saved);
            string newer = (string)Row(b, "patients", p.supabaseId)["vis_path"];

            OpenCard("Eva Mala");
            // Opening sees the newer version and shows the alert. Download first stores the local
            // copy as a version whose path contains predownload, then records the newer path as
            // the synced one.
            Assert.True(Fixtures.RunUntil(() => Router.syncNewerVersionAlert.gameObject.activeInHierarchy, 300));
            Player.Click(Router.syncNewerVersionAlert.downloadButton.gameObject);
            WaitForJaws();
            Assert.Contains(Rows(b, "vis_versions").OfType<JsonObject>(), v => ((string)v["storage_path"]).Contains("predownload"));
            Assert.Equal(newer, LocalCacheManager.instance.GetSyncedVisPath(p.supabaseId));
        }
    }

    [Fact]
    public void CaseLockedOnAnotherDeviceAsksBeforeOpening()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            // The other device takes the lock first. Opening then asks, nothing loads until
            // openAnyway is clicked, and the lock stays with the other device afterwards.
            Assert.True(new OtherDevice(b).Lock(p.supabaseId));

            OpenCard("Eva Mala");
            Assert.True(Fixtures.RunUntil(() => Router.openOnDeviceAlert.gameObject.activeInHierarchy, 300));
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>());
            Do("click MainRouter/openOnDeviceAlert/openAnywayButton");
            WaitForJaws();
            Assert.Equal("other-device", (string)Row(b, "patients", p.supabaseId)["locked_by_device"]);
        }
    }

    [Fact]
    public void FreeingLocalSpaceDropsCloudCopiesAndOpeningDownloadsThemAgain()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            string vis = FileLoaderDataSource.getAbsolutePath(p.visFileUrl);
            byte[] saved = File.ReadAllBytes(vis);

            // Free up space is confirmed. The ok alert's title shows once the local copies are
            // dropped.
            Do("click MainRouter/MainScreen/subscriptionScreenButton");
            Do("click MainRouter/SettingsDropdownMenu/Card/FreeUpSpaceItem");
            Do("click MainRouter/deleteAlert/deleteButton");
            Assert.True(Fixtures.RunUntil(() => Text("MainRouter/okAlert/titleText") == "Local space freed", 300));
            // Accepts either a deleted file or an empty one. Reopening must then download the
            // original bytes again.
            Assert.False(File.Exists(vis) && new FileInfo(vis).Length > 0);
            Do("click MainRouter/okAlert/okButton");

            OpenCard("Eva Mala");
            WaitForJaws();
            Patient reopened = Dep<PatientRepository>().getPatients().Single();
            Assert.Equal(saved, File.ReadAllBytes(FileLoaderDataSource.getAbsolutePath(reopened.visFileUrl)));
        }
    }

    /// <summary>
    /// The Title text of the first CreditConfirmOverlay found, or null when there is none.
    /// </summary>
    static string DialogTitle() =>
        UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "CreditConfirmOverlay")?.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "Title")?.text;

    [Fact]
    public void RefusedLicenceCallsShowTheirRefusalEvenBehindTheLocalGrant()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            string caseId = Dep<PatientRepository>().getPatients().Single().supabaseId;

            // Editor seat: the server's signed grant is refused, so an edit is stopped and the licence dialog shows.
            Assert.False(EditorSeatGate.RequireEdit());
            // RequireEdit returns false at once. The dialog title is then polled, and Cached stays
            // null.
            Assert.True(Fixtures.RunUntil(() => DialogTitle() == "License check required", 300));
            Assert.Null(EditorSeatGate.Cached);

            // Edit session: the server refuses it and later edits stay blocked.
            EditSession.Begin(caseId);
            // Begin only starts the check, and the state is polled until Denied with reason
            // licence_required.
            Assert.True(Fixtures.RunUntil(() => EditSession.Current == EditSession.State.Denied, 300));
            Assert.Equal("licence_required", EditSession.DeniedReason);

            // Charge on edit: no credit, the app is told to send the user to purchase.
            var charge = CreditGate.EnsureCaseChargedAsync(caseId);
            // The charge is a task polled for completion. With no credit it yields NeedPurchase,
            // and the row's charged flag stays false.
            Assert.True(Fixtures.RunUntil(() => charge.IsCompleted, 300));
            Assert.Equal(CreditGate.Result.NeedPurchase, charge.Result);
            Assert.False((bool)Row(b, "patients", caseId)["charged"]);

            // Checkout: the server gives no payment page, so none is opened.
            var opened = new System.Collections.Generic.List<string>();
            // The log hook collects OpenURL and [Purchase] messages. The test waits for any
            // message, unhooks, and requires that none opened a URL.
            Application.LogCallback log = (message, trace, type) => { if (message.StartsWith("OpenURL:") || message.StartsWith("[Purchase]")) opened.Add(message); };
            Application.logMessageReceived += log;
            PurchaseFlow.Begin("credits_10");
            Assert.True(Fixtures.RunUntil(() => opened.Count > 0, 300));
            Application.logMessageReceived -= log;
            Assert.DoesNotContain(opened, m => m.StartsWith("OpenURL:"));
        }
    }

    [Fact]
    public void PromoCodeIsRefusedWithTheAppsMessageAndAnEmptyCodeIsNotSent()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            // The subscription screen's promo panel, from the case list's settings menu.
            Do("click MainRouter/MainScreen/subscriptionScreenButton");
            Do("click MainRouter/SettingsDropdownMenu/Card/SubscriptionItem");
            var redeemer = Router.subscriptionScreen.GetComponentInChildren<PromoCodeRedeemer>();
            // Redeem with an empty field shows the local prompt. A typed code then gets the
            // refusal text from the backend's answer, polled up to 300 frames.
            Do("click MainRouter/subscriptionScreen/PromoPanel/redeemButton");
            Assert.Equal("Enter a promo code.", redeemer.resultLabel.text);

            Do("type MainRouter/subscriptionScreen/PromoPanel/codeInputField SPRING50");
            Do("click MainRouter/subscriptionScreen/PromoPanel/redeemButton");
            Assert.True(Fixtures.RunUntil(() => redeemer.resultLabel.text == "This promo code is not valid.", 300));
        }
    }

    /// <summary>
    /// The first object with exactly that name among all transforms, or null when none exists.
    /// </summary>
    static GameObject Named(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;

    [Fact]
    public void ImportingTheFileOfACaseAlreadyListedOffersOpenOrCopy()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            string file = Path.Combine(Fixtures.TempFolder("mail"), "Eva Mala.vis");
            // A copy of a listed case's file is imported. The app asks first, and importing as a
            // copy adds a second record with no cloud id and the same bytes.
            File.Copy(FileLoaderDataSource.getAbsolutePath(p.visFileUrl), file);

            Do("pick " + file);
            Do("click MainRouter/MainScreen/importExistingCaseButton");
            Assert.True(Fixtures.RunUntil(() => Named("ChoiceDialogOverlay") != null, 300));
            Assert.Contains(Named("ChoiceDialogOverlay").GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text == "Case already in your list");
            Player.Click(Named("Btn_Import as copy"));
            WaitForJaws();
            var patients = Dep<PatientRepository>().getPatients();
            Assert.Equal(2, patients.Count);
            Patient copy = patients.Single(x => x.id != p.id);
            Assert.True(string.IsNullOrEmpty(copy.supabaseId));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(FileLoaderDataSource.getAbsolutePath(copy.visFileUrl)));
        }
    }

    [Fact]
    public void CaseFoldersMissingFromTheListAreRecoveredOnlyForTheirOwner()
    {
        using (var b = new TestBackend())
        {
            string data = GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            string folder = Path.GetDirectoryName(FileLoaderDataSource.getAbsolutePath(p.visFileUrl));
            // Two extra folders with fresh GUID names sit beside the case folder, each holding a
            // copy of the case file. One is marked for this account and one for another.
            string lost = Path.Combine(Path.GetDirectoryName(folder), Guid.NewGuid().ToString());
            string foreign = Path.Combine(Path.GetDirectoryName(folder), Guid.NewGuid().ToString());
            foreach (string dir in new[] { lost, foreign })
            {
                Directory.CreateDirectory(dir);
                File.Copy(FileLoaderDataSource.getAbsolutePath(p.visFileUrl), Path.Combine(dir, "Eva Mala.vis"));
            }
            CaseOwnerMarker.Write(lost, DoctorId(b));
            CaseOwnerMarker.Write(foreign, "another-account");

            // After the relaunch, the list holds the original case and the recovered folder, whose
            // id is the folder name. The foreign folder is not listed.
            Application.Quit();
            Scenes.Boot(data, b.Url);
            Assert.True(Fixtures.LicenceChecksRefused());
            Do("click MainRouter/okAlert/okButton");
            var ids = Dep<PatientRepository>().getPatients().Select(x => x.id).ToList();
            Assert.Equal(2, ids.Count);
            Assert.Contains(Path.GetFileName(lost), ids);
            Assert.DoesNotContain(Path.GetFileName(foreign), ids);
        }
    }

    [Fact]
    public void TrialCaseStaysOnTheDeviceUntilMovedOutOfLocalOnlyWhichUploadsIt()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            // The plan is set to trial on both the repository and its static last-known value. The
            // new case then stays local, with no cloud id and no backend row.
            Dep<SubscriptionRepository>().planName = SubscriptionRepository.lastKnownPlan = "trial";
            CreateCase("Tom Trial");
            Patient p = Dep<PatientRepository>().getPatients().Single();
            Assert.True(string.IsNullOrEmpty(p.supabaseId));
            Assert.Empty(Rows(b, "patients"));
            CloseCase();
            Assert.StartsWith("Local Only", Card("Tom Trial").GetComponentInParent<CategoryRowScript>().GetComponentInChildren<TMP_Text>().text);

            Player.Click(Card("Tom Trial").gameObject);
            Player.Click(Card("Tom Trial").statusButton.gameObject);
            // The picker's first button moves the case out of Local Only. The test polls up to 600
            // frames until the case has a cloud id and its row has a vis_path whose stored bytes
            // match the local file.
            Player.Click(Router.categoryPicker.buttonContainer.GetComponentsInChildren<UnityEngine.UI.Button>().First().gameObject);
            Func<Patient> listed = () => Dep<PatientRepository>().getPatients().Single();
            Assert.True(Fixtures.RunUntil(() => !string.IsNullOrEmpty(listed().supabaseId) && Row(b, "patients", listed().supabaseId)?["vis_path"] != null, 600));
            Assert.Equal(File.ReadAllBytes(FileLoaderDataSource.getAbsolutePath(p.visFileUrl)), File.ReadAllBytes(StoredFile(b, (string)Row(b, "patients", listed().supabaseId)["vis_path"])));
        }
    }

    [Fact]
    public void NotesSavedInTheOpenCaseAreUploadedInANewCloudVersion()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            // The content version before editing. Saving the notes must raise it.
            long version = (long)Row(b, "patients", p.supabaseId)["vis_content_version"];
            OpenCard("Eva Mala");
            WaitForJaws();

            Do("click Canvas/nameAndLockPanel/showPanel");
            // Types the notes, selects them by clicking the field, wraps them in bold and closes
            // the panel, which saves them.
            Do("type Canvas/patientDescriptionPanel/inputField Crowding in the lower front.");
            // A tap in the field selects its text, which the bold button wraps.
            Do("click Canvas/patientDescriptionPanel/inputField");
            Do("click Canvas/patientDescriptionPanel/insertBold");
            Do("click Canvas/patientDescriptionPanel/closeButton");
            // (The cloud row's notes are not checked: the upload this save starts carries the notes read before the push and may land after it.)
            Assert.True(Fixtures.RunUntil(() => (long)Row(b, "patients", p.supabaseId)["vis_content_version"] > version, 1800));
            // The newest stored file's notes are the text wrapped in <b> tags.
            Assert.Equal("<b>Crowding in the lower front.</b>", Notes(StoredFile(b, (string)Row(b, "patients", p.supabaseId)["vis_path"])));
        }
    }

    [Fact]
    public void DashboardLinkOpensTheCaseAndAnUnknownCaseIsRefusedWithTheAppsMessage()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();

            // A case link carrying the cloud id opens the case and takes the lock.
            Do("link teldezo://case/" + p.supabaseId);
            WaitForJaws();
            Assert.Equal(SystemInfo.deviceUniqueIdentifier, (string)Row(b, "patients", p.supabaseId)["locked_by_device"]);
            CloseCase();

            // A random GUID gets the Case not found dialog within 1800 frames, and no workspace
            // opens.
            Do("link teldezo://case/" + Guid.NewGuid());
            Assert.True(Fixtures.RunUntil(() => Named("ChoiceDialogOverlay") != null, 60 * 30));
            Assert.Contains(Named("ChoiceDialogOverlay").GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text == "Case not found");
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>());
        }
    }

    [Fact]
    public void RegainingFocusSyncsInTheBackgroundAndListsACaseMadeElsewhere()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            new OtherDevice(b).CreateCase("Adam Bily", null);
            // After 60 frames without a focus change, the case made elsewhere is still not listed.
            // Losing and regaining focus starts the sync that lists it.
            Player.Frames(60);
            Assert.Null(Card("Adam Bily"));
            Do("focus off");
            Do("focus on");
            Assert.True(Fixtures.RunUntil(() => Card("Adam Bily") != null, 600));
        }
    }

    [Fact]
    public void LockingAFinishedProjectIsKeptInItsFileAndUnlockingClearsTheCloudExportMark()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            Do("click Canvas/nameAndLockPanel/projectLockedSwitch/onButton");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            // The project is locked before closing, then the other device sets is_exported on the
            // row. A focus change pulls that mark into the local record.
            new OtherDevice(b).Send(new HttpMethod("PATCH"), "rest/v1/patients?id=eq." + p.supabaseId, "{\"is_exported\":true}");
            Do("focus off");
            Do("focus on"); // the background sync pulls the cloud's export mark
            Assert.True(Fixtures.RunUntil(() => Dep<PatientRepository>().getPatients().Single().isExported, 600));

            OpenCard("Eva Mala");
            WaitForJaws();
            var status = UnityEngine.Object.FindAnyObjectByType<ProjectStatusRepository>(FindObjectsInactive.Include);
            // The lock was saved in the case file, so the reopened case is locked. Switching it
            // off clears is_exported on the row.
            Assert.True(status.isProjectLocked());
            Do("click Canvas/nameAndLockPanel/projectLockedSwitch/offButton");
            Assert.False(status.isProjectLocked());
            Assert.True(Fixtures.RunUntil(() => (bool)Row(b, "patients", p.supabaseId)["is_exported"] == false, 300));
        }
    }

    [Fact]
    public void TheOpenCasesCategoryIsChangedFromTheWorkspace()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            // Picking a category from the workspace changes the local record at once and closes
            // the picker.
            Do("click Canvas/nameAndLockPanel/viewerStatusChanger");
            Do("click Canvas/ViewerCategoryPicker/Card/Active CasesBtn");
            Assert.Equal("Active Cases", Dep<PatientRepository>().getPatients().Single().category);
            Assert.Null(GameObject.Find("/Canvas/ViewerCategoryPicker"));
            // The next sync (on the way back to the case list) puts the change on the backend row and keeps it.
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            Assert.True(Fixtures.RunUntil(() => (string)Row(b, "patients", p.supabaseId)["category"] == "Active Cases", 600));
            Assert.Equal("Active Cases", p.category);
        }
    }

    [Fact]
    public void WithTheLicenceRefusedACaseOpensReadOnlyAndClosingUploadsNothing()
    {
        using (var b = new TestBackend())
        {
            string data = GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            // The vis_versions count before the relaunch. A read-only close must not add to it,
            // though the lock is still released.
            int versions = Rows(b, "vis_versions").Count;

            Application.Quit();
            Scenes.Boot(data, b.Url);
            Assert.True(Fixtures.LicenceChecksRefused());
            Do("click MainRouter/okAlert/okButton");
            OpenCard("Eva Mala");
            WaitForJaws();
            var loader = UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>();
            Assert.True(loader.getIosAppInfo().isReadOnly);
            Assert.False(loader.canSave);
            Assert.False(loader.trySaveWorkspace());
            Do("click Canvas/topPanel/exitApp");
            Assert.True(Fixtures.LicenceChecksRefused());
            Assert.Equal(versions, Rows(b, "vis_versions").Count);
            Assert.True(Fixtures.RunUntil(() => Row(b, "patients", p.supabaseId)["locked_by_device"] == null, 300));
        }
    }

    [Fact]
    public void LoggedErrorsShowAsAtMostFivePanelsAndAClosedPanelMakesRoomForTheNext()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            var handler = Router.GetComponentInChildren<ErrorHandler>();
            // Six distinct errors plus a repeat of the first are logged. Five panels show, the
            // first error at the top.
            for (int i = 1; i <= 6; i++) Debug.LogError("Case list failure " + i);
            Debug.LogError("Case list failure 1");
            Player.Frames(5);
            var panels = handler.GetComponentsInChildren<ErrorMessageHandler>();
            Assert.Equal(5, panels.Length);
            Assert.Contains("Case list failure 1", panels[0].text.text);

            // Closing the first panel lets the sixth error in. The repeated first error never gets
            // a panel, so closing another one leaves four.
            Do("click MainRouter/ErrorHandler/errorMessagePrefab(Clone)/DestroyThis");
            Player.Frames(5);
            panels = handler.GetComponentsInChildren<ErrorMessageHandler>();
            Assert.Equal(5, panels.Length);
            Assert.Contains(panels, x => x.text.text.Contains("Case list failure 6"));
            // The repeated error is not shown again: closing one more leaves four.
            Do("click MainRouter/ErrorHandler/errorMessagePrefab(Clone)[2]/DestroyThis");
            Player.Frames(5);
            Assert.Equal(4, handler.GetComponentsInChildren<ErrorMessageHandler>().Length);
        }
    }

    [Fact]
    public void LicenceWatchdogRecheckRefusedTurnsTheCaseListReadOnly()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            Assert.False(Dep<SubscriptionRepository>().getLicense());
            // The native screens' watchdog checks on waking, then every 15 minutes: they pass in a frame (a relaunch would race the start-up check).
            UnityEngine.StandIn.Host.FrameSeconds = 900f; Player.Frames(1); UnityEngine.StandIn.Host.FrameSeconds = 1f / 60f;
            // One 900-second frame, the watchdog's 15-minute interval, triggers the recheck, and
            // the frame length then returns to 1/60 s. The refusal alert follows, and getLicense
            // turns from false to true.
            Assert.True(Fixtures.RunUntil(() => Text("MainRouter/okAlert/subtitleText")?.Contains("editing and cloud sync are disabled until you renew") == true, 300));
            Assert.True(Dep<SubscriptionRepository>().getLicense());
        }
    }

    [Fact]
    public void WithPhotosSwitchedOnACapturedViewIsKeptInTheCaseGalleryAndUploaded()
    {
        // Both feature flags are static. They are switched on for this test and off again in
        // finally.
        TeldezoFeatureFlags.GalleryEnabled = TeldezoFeatureFlags.CloudPhotosEnabled = true;
        try
        {
            using (var b = new TestBackend())
            {
                GrantedCaseList(b);
                CreateCase("Eva Mala");
                CloseCase();
                Patient p = Dep<PatientRepository>().getPatients().Single();
                OpenCard("Eva Mala");
                WaitForJaws();

                // The capture button saves one photo locally, which must then appear under the
                // case's photos folder in storage.
                Do("click Canvas/galleryCaptureButton");
                var gallery = UnityEngine.Object.FindAnyObjectByType<PhotoGallerySyncManager>();
                Assert.True(Fixtures.RunUntil(() => gallery.GetLocalPhotoFiles(p.id).Count == 1, 300));
                string photo = Path.GetFileName(gallery.GetLocalPhotoFiles(p.id)[0]);
                Assert.True(Fixtures.RunUntil(() => File.Exists(StoredFile(b, DoctorId(b) + "/" + p.supabaseId + "/photos/" + photo)), 300));
            }
        }
        finally { TeldezoFeatureFlags.GalleryEnabled = TeldezoFeatureFlags.CloudPhotosEnabled = false; }
    }

    [Fact]
    public void WebViewerBakeIsUploadedAndAFinishedStlExportIsRecordedAsAnExportVersion()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CreateCase("Eva Mala");
            CloseCase();
            Patient p = Dep<PatientRepository>().getPatients().Single();
            OpenCard("Eva Mala");
            WaitForJaws();

            // The web-viewer bake (as on close when the plan changed) lands next to the case's versions.
            UnityEngine.Object.FindAnyObjectByType<TimelineController>(FindObjectsInactive.Include).bakeAndUploadVisWeb();
            // bakeAndUploadVisWeb is called directly, and viewer.visweb must land in the case's
            // storage folder within 600 frames.
            Assert.True(Fixtures.RunUntil(() => File.Exists(StoredFile(b, DoctorId(b) + "/" + p.supabaseId + "/viewer.visweb")), 600));

            // The export manager's "done" callback.
            UnityEngine.Object.FindAnyObjectByType<TimelineController>(FindObjectsInactive.Include).exportCompleted();
            // exportCompleted records one version ending in _export.vis. It is flagged as
            // exported, its file is stored, and the case row is marked exported.
            Assert.True(Fixtures.RunUntil(() => Rows(b, "vis_versions").OfType<JsonObject>().Any(v => ((string)v["storage_path"]).EndsWith("_export.vis")), 600));
            JsonObject export = Rows(b, "vis_versions").OfType<JsonObject>().Single(v => ((string)v["storage_path"]).EndsWith("_export.vis"));
            Assert.True((bool)export["is_exported"]);
            Assert.True(File.Exists(StoredFile(b, (string)export["storage_path"])));
            Assert.True((bool)Row(b, "patients", p.supabaseId)["is_exported"]);
        }
    }
}
