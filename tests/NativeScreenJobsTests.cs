// The native-screen jobs (launch routing, version gate, sign-up, sign-in, password reset, sign-out, the subscription screen, terms and legal
// acceptance, the web pages, the viewer drop screen, shortcuts, the error report), run from the start against the
// backend stand-in (which refuses every licence).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Fixtures;

public class NativeScreenJobsTests
{
    /// <summary>
    /// Shared by SignUp and the UI sign-in. The 9-character password passes the 6-character minimum
    /// that the form test checks.
    /// </summary>
    const string Email = "ana@clinic.test", Password = "secret123";

    /// <summary>
    /// Returns false once 600 frames pass, so a missed condition fails its assert instead of
    /// hanging.
    /// </summary>
    static bool Until(Func<bool> condition) => Fixtures.RunUntil(condition, 600);

    /// <summary>
    /// Overwrites tables/&lt;table&gt;.json in the backend's data folder. Tests write it before
    /// booting so the app reads the new rows.
    /// </summary>
    static void WriteTable(TestBackend b, string table, string json) => File.WriteAllText(Path.Combine(b.DataFolder, "tables", table + ".json"), json);

    /// <summary>
    /// Creates the account over HTTP, without the UI. The body is built by concatenation, so Email
    /// and Password must not contain quotes. EnsureSuccessStatusCode throws if the backend refuses.
    /// </summary>
    static void SignUp(TestBackend b) =>
        new HttpClient().PostAsync(b.Url + "auth/v1/signup", new StringContent("{\"email\":\"" + Email + "\",\"password\":\"" + Password + "\"}", Encoding.UTF8, "application/json"))
            .Result.EnsureSuccessStatusCode();

    // A fresh app on the viewer drop screen, where launch routing puts a user who is not signed in.
    static string BootToViewer(TestBackend b)
    {
        // The returned data folder lets later Scenes.Boot calls relaunch the app with the same
        // stored login and preferences.
        string data = Fixtures.Boot(b.Url);
        Assert.True(Until(() => Shown("MainRouter/viewerDragAndDropScreen") != null));
        return data;
    }

    /// <summary>
    /// Only fills both fields; the caller decides how to submit.
    /// </summary>
    static void TypeSignIn(string email, string password)
    {
        Do("type MainRouter/signInScreen/emailField " + email);
        Do("type MainRouter/signInScreen/passwordField " + password);
    }

    // Signs in from the viewer screen; the refused licence ends it on the "License expired" alert with the login kept.
    static string SignIn(TestBackend b)
    {
        string data = BootToViewer(b);
        Do("click MainRouter/viewerDragAndDropScreen/loginButton");
        TypeSignIn(Email, Password);
        Do("click MainRouter/signInScreen/loginButton");
        // The account exists only if the caller ran SignUp first; otherwise this alert has a
        // different title.
        Assert.True(Until(() => Shown("MainRouter/okAlert") != null));
        Assert.Equal("License expired", Text("MainRouter/okAlert/titleText"));
        return data;
    }

    // Signed in and relaunched: the refused licence opens the case list read-only after its alert.
    static string CaseList(TestBackend b)
    {
        // Signs up, signs in, then relaunches with the stored login. The refused licence must show
        // its alert, and dismissing it lands on MainScreen.
        SignUp(b);
        string data = SignIn(b);
        Scenes.Boot(data, b.Url);
        Assert.True(Fixtures.LicenceChecksRefused());
        Do("click MainRouter/okAlert/okButton");
        Assert.True(Until(() => Shown("MainRouter/MainScreen") != null));
        return data;
    }

    [Fact]
    public void LaunchRoutesByTheStoredLoginAndAnUpdateSignsOut()
    {
        using (var b = new TestBackend())
        {
            SignUp(b);
            string data = SignIn(b);
            Assert.NotNull(Dep<AuthorizationRepository>().database.getUserAuthInfo());

            // The same login after an app update: the launch signs out and asks for sign-in.
            PlayerPrefs.SetString("last_app_version", "0.9");
            PlayerPrefs.Save();
            Scenes.Boot(data, b.Url);
            Assert.True(Until(() => Shown("MainRouter/signInScreen") != null));
            Assert.Null(Dep<AuthorizationRepository>().database.getUserAuthInfo());

            // No login stored: the viewer drop screen.
            Scenes.Boot(data, b.Url);
            Assert.True(Until(() => Shown("MainRouter/viewerDragAndDropScreen") != null));
            Assert.Equal("Drag & drop or click here", Text("MainRouter/viewerDragAndDropScreen/dragAndDropLabel"));
        }
    }

    [Fact]
    public void LaunchWithoutTheBackendKeepsTheLoginAndFollowsTheCachedLicence()
    {
        string data;
        using (var b = new TestBackend())
        {
            SignUp(b);
            // The backend is disposed here, so the relaunches below find nothing at NoBackend.
            data = SignIn(b);
        }
        const string NoBackend = "http://127.0.0.1:9/";
        var database = Dep<AuthorizationRepository>().database;
        // A cached subscription 30 days ahead lets the offline launch open the case list.
        database.saveSubscriptionInfo(new SubscriptionInfoModel(DateTime.Now.AddDays(30)));
        Scenes.Boot(data, NoBackend);
        Assert.True(Until(() => Shown("MainRouter/MainScreen") != null));

        database = Dep<AuthorizationRepository>().database;
        // A cached subscription that ended a day ago sends the launch to the viewer, yet the login
        // stays stored.
        database.saveSubscriptionInfo(new SubscriptionInfoModel(DateTime.Now.AddDays(-1)));
        Scenes.Boot(data, NoBackend);
        Assert.True(Until(() => Shown("MainRouter/viewerDragAndDropScreen") != null));
        Assert.NotNull(Dep<AuthorizationRepository>().database.getUserAuthInfo());
    }

    [Fact]
    public void VersionBelowTheMinimumBlocksTheStart()
    {
        using (var b = new TestBackend())
        {
            // A minimum of 99.0 lies above the running version, so the gate must block the start.
            WriteTable(b, "client_requirements", "{\"min\":\"99.0\",\"latest\":\"99.1\"}");
            Fixtures.Boot(b.Url);
            Assert.True(Until(() => GameObject.Find("UpdateGateCanvas") != null));
            // Sixty frames let the gate set its Status text before it is read.
            Player.Frames(60);
            Assert.Equal("UPDATE REQUIRED", GameObject.Find("UpdateGateCanvas").GetComponentsInChildren<TMP_Text>().First(t => t.name == "Status").text);
            // The app stays on the splash screen and never reaches routing.
            Assert.NotNull(Shown("MainRouter/splashScreen"));
            Assert.Null(Shown("MainRouter/viewerDragAndDropScreen"));
        }
    }

    [Fact]
    public void SignUpWithAProfessionThenSignInAndTheSessionChecksValid()
    {
        using (var b = new TestBackend())
        {
            BootToViewer(b);
            Do("click MainRouter/viewerDragAndDropScreen/loginButton");
            Do("click MainRouter/signInScreen/showSignUpScreen");
            Do("type MainRouter/signUpScreen/emailField " + Email);
            Do("type MainRouter/signUpScreen/passwordField " + Password);
            Do("type MainRouter/signUpScreen/passwordConfirmField " + Password);
            // The toggle is the terms agreement; without it sign-up is refused, as the form test
            // shows.
            Do("click MainRouter/signUpScreen/toggle");
            Do("click MainRouter/signUpScreen/proffessionField");
            Do("click MainRouter/signUpScreen/proffessionField/Dropdown List/Item 1: Student");
            Do("click MainRouter/signUpScreen/signUpButton");
            Assert.True(Until(() => Shown("MainRouter/okAlert") != null));
            Assert.Equal("Your account was succesfully created", Text("MainRouter/okAlert/subtitleText"));
            Do("click MainRouter/okAlert/okButton");
            // Single also proves that sign-up created exactly one profile row.
            var profile = Rows(b, "profiles").OfType<JsonObject>().Single();
            Assert.Equal(Email, (string)profile["email"]);
            Assert.Equal("Student", (string)profile["profession"]);

            TypeSignIn(Email, Password);
            Do("click MainRouter/signInScreen/loginButton");
            Assert.True(Until(() => Shown("MainRouter/okAlert") != null));
            // The stored login belongs to the user whose profile was just created.
            Assert.Equal((string)profile["id"], Dep<AuthorizationRepository>().database.getUserAuthInfo().localId);
            var check = Dep<AuthorizationRepository>().validateSession();
            Assert.True(Until(() => check.IsCompleted));
            // The refused licence does not affect the session check, which still resolves Valid.
            Assert.Equal(NetworkingDataSource.SessionState.Valid, check.Result);
        }
    }

    [Fact]
    public void SignInWithTabAndEnter()
    {
        using (var b = new TestBackend())
        {
            SignUp(b);
            BootToViewer(b);
            Do("click MainRouter/viewerDragAndDropScreen/loginButton");
            TypeSignIn(Email, Password);
            Do("key Tab"); // to the e-mail field
            Do("key Tab"); // to the password field
            // Return submits from the password field, giving the same result as clicking
            // loginButton.
            Do("key Return");
            Assert.True(Until(() => Shown("MainRouter/okAlert") != null));
            Assert.Equal("License expired", Text("MainRouter/okAlert/titleText"));
            Assert.NotNull(Dep<AuthorizationRepository>().database.getUserAuthInfo());
        }
    }

    [Fact]
    public void WrongPasswordAndIncompleteFormsAreRefusedWithTheAppsMessages()
    {
        using (var b = new TestBackend())
        {
            SignUp(b);
            BootToViewer(b);
            Do("click MainRouter/viewerDragAndDropScreen/loginButton");
            string SignInAlert(string email, string password)
            {
                TypeSignIn(email, password);
                Do("click MainRouter/signInScreen/loginButton");
                Assert.True(Until(() => Shown("MainRouter/okAlert") != null));
                string text = Text("MainRouter/okAlert/titleText") + ": " + Text("MainRouter/okAlert/subtitleText");
                Do("click MainRouter/okAlert/okButton");
                return text;
            }
            Assert.Equal("Sign-in failed: Incorrect email or password.", SignInAlert(Email, "wrong-one"));
            // An empty form gets the same message as a wrong password.
            Assert.Equal("Sign-in failed: Incorrect email or password.", SignInAlert("", ""));
            Assert.Null(Dep<AuthorizationRepository>().database.getUserAuthInfo());

            Do("click MainRouter/signInScreen/showSignUpScreen");
            string SignUpAlert(string email, string password, string confirm)
            {
                Do("type MainRouter/signUpScreen/emailField " + email);
                Do("type MainRouter/signUpScreen/passwordField " + password);
                Do("type MainRouter/signUpScreen/passwordConfirmField " + confirm);
                Do("click MainRouter/signUpScreen/signUpButton");
                Assert.True(Until(() => Shown("MainRouter/okAlert") != null));
                string text = Text("MainRouter/okAlert/subtitleText");
                Do("click MainRouter/okAlert/okButton");
                return text;
            }
            // The sign-up checks run in this order: e-mail format, password length, matching
            // confirmation, then the terms toggle, which is never clicked here.
            Assert.Equal("Email is not in valid format", SignUpAlert("", "", ""));
            Assert.Equal("Password has to be at least 6 characters long", SignUpAlert("new@clinic.test", "", ""));
            Assert.Equal("Password does not match", SignUpAlert("new@clinic.test", Password, Password + "x"));
            Assert.Equal("Agree to Terms of Use and Privacy policy to continue", SignUpAlert("new@clinic.test", Password, Password));
            // Only the user made by SignUp exists, so none of the refused forms created an
            // account.
            Assert.Single(Rows(b, "users"));
        }
    }

    [Fact]
    public void PasswordResetOfAnUnknownAndAKnownAddress()
    {
        using (var b = new TestBackend())
        {
            SignUp(b);
            BootToViewer(b);
            Do("click MainRouter/viewerDragAndDropScreen/loginButton");
            // The unknown address runs first. Both addresses get the same alert, so the screen
            // does not reveal which addresses have accounts.
            foreach (string address in new[] { "nobody@clinic.test", Email })
            {
                Do("click MainRouter/signInScreen/forgotPasswordButton");
                Do("type MainRouter/passwordResetScreen/emailField " + address);
                Do("click MainRouter/passwordResetScreen/continueButton");
                Assert.True(Until(() => Shown("MainRouter/okAlert") != null));
                Assert.Equal("Reset succesfull", Text("MainRouter/okAlert/titleText"));
                Do("click MainRouter/okAlert/okButton");
                Assert.NotNull(Shown("MainRouter/signInScreen"));
            }
            // Only the known address produced an outgoing recovery mail.
            var mail = Rows(b, "mail_outbox").OfType<JsonObject>().Single();
            Assert.Equal(Email, (string)mail["to"]);
            Assert.Equal("recovery", (string)mail["kind"]);
        }
    }

    [Fact]
    public void SignOutFromTheSettingsMenu()
    {
        using (var b = new TestBackend())
        {
            string data = CaseList(b);
            // The terms alert appears on the case list and blocks other clicks, so it is accepted
            // first.
            Do("click MainRouter/tacAlert/acceptButton");
            Do("click MainRouter/MainScreen/subscriptionInfoButton");
            Do("click MainRouter/SettingsDropdownMenu/Card/SignOutItem");
            Assert.True(Until(() => Shown("MainRouter/signInScreen") != null));
            Assert.Null(Dep<AuthorizationRepository>().database.getUserAuthInfo());

            // Signing out removed the stored login, so the next launch routes to the viewer.
            Scenes.Boot(data, b.Url);
            Assert.True(Until(() => Shown("MainRouter/viewerDragAndDropScreen") != null));
        }
    }

    [Fact]
    public void SubscriptionScreenFromTheSettingsMenuLeadsBackToTheCaseList()
    {
        using (var b = new TestBackend())
        {
            CaseList(b);
            Do("click MainRouter/tacAlert/acceptButton");
            Do("click MainRouter/MainScreen/subscriptionInfoButton");
            Do("click MainRouter/SettingsDropdownMenu/Card/SubscriptionItem");
            Assert.NotNull(Shown("MainRouter/subscriptionScreen"));
            // The subscription screen replaces the case list, and showMainScreen swaps them back.
            Assert.Null(Shown("MainRouter/MainScreen"));
            Do("click MainRouter/subscriptionScreen/showMainScreen");
            Assert.NotNull(Shown("MainRouter/MainScreen"));
            Assert.Null(Shown("MainRouter/subscriptionScreen"));
        }
    }

    [Fact]
    public void TermsAcceptanceIsKeptAcrossARestart()
    {
        using (var b = new TestBackend())
        {
            string data = CaseList(b);
            Assert.True(Until(() => Shown("MainRouter/tacAlert") != null));
            Do("click MainRouter/MainScreen/createPatientButton");
            // While the terms alert is shown, clicking createPatientButton opens nothing.
            Assert.Null(Shown("MainRouter/addNewPatientScreen"));
            Do("click MainRouter/tacAlert/acceptButton");
            Assert.Null(Shown("MainRouter/tacAlert"));

            Scenes.Boot(data, b.Url);
            Assert.True(Fixtures.LicenceChecksRefused());
            Do("click MainRouter/okAlert/okButton");
            Assert.True(Until(() => Shown("MainRouter/MainScreen") != null));
            // Sixty frames give the alert time to appear if the acceptance had not been kept.
            Player.Frames(60);
            Assert.Null(Shown("MainRouter/tacAlert"));
        }
    }

    [Fact]
    public void PendingLegalDocumentIsAcceptedAndTheBackendRecordsIt()
    {
        using (var b = new TestBackend())
        {
            // A single terms document at version 3 that requires acceptance.
            WriteTable(b, "legal_documents", "[{\"doc_type\":\"terms\",\"version\":3,\"url\":\"https://legal.example/terms-v3\",\"requires_acceptance\":true,\"summary_of_changes\":\"New terms.\"}]");
            SignUp(b);
            SignIn(b);
            Do("click MainRouter/okAlert/okButton");
            // Behind the licence gate: what the sign-in screen does once the licence is granted.
            var signIn = Router.signInScreen.GetComponent<SignInScreenViewController>();
            // The refused licence stops sign-in before the legal step, so the test runs that step
            // with the sign-in screen's subscriptionRepository. showMainScreen is the continuation
            // and hideLoading is the other callback.
            _ = LegalGate.RunThenAsync(signIn.subscriptionRepository, () => Router.showMainScreen(), () => Router.hideLoading());
            Assert.True(Until(() => LegalGateOverlay.IsShown));
            // The main screen is held back until the document is accepted.
            Assert.Null(Shown("MainRouter/MainScreen"));
            // This button opens the document's url through Host.
            Player.Click(GameObject.Find("Open terms"));
            Assert.Contains("https://legal.example/terms-v3", Host.OpenedUrls);

            Player.Click(GameObject.Find("AcceptBtn"));
            Assert.True(Until(() => Shown("MainRouter/MainScreen") != null));
            Assert.False(LegalGateOverlay.IsShown);
            // Accepting records one row with the document type and version.
            var accepted = Rows(b, "legal_acceptances").OfType<JsonObject>().Single();
            Assert.Equal("terms", (string)accepted["doc_type"]);
            Assert.Equal(3, (int)accepted["version"]);
        }
    }

    [Fact]
    public void TermsPrivacyAndAboutPagesOpen()
    {
        using (var b = new TestBackend())
        {
            BootToViewer(b);
            Do("click MainRouter/viewerDragAndDropScreen/loginButton");
            Do("click MainRouter/signInScreen/signUpButton");
            // The sign-in screen's signUpButton opens the registration url first.
            Assert.Equal(LicenseLinks.RegisterUrl, Host.OpenedUrls.Last());
            Do("click MainRouter/signInScreen/showSignUpScreen");
            Do("click MainRouter/signUpScreen/termsOfUseButton");
            Do("click MainRouter/signUpScreen/privacyPolicyButton");
            // The terms and privacy buttons then open the second and third urls, in that order.
            Assert.Equal(new[] { "https://www.teldezo.example/terms/", "https://www.teldezo.example/privacy/" }, Host.OpenedUrls.Skip(1));

            Do("click MainRouter/signUpScreen/logInButton");
            Do("click MainRouter/signInScreen/showAbout");
            // The About card shows the running Application.version.
            Assert.Equal("Version " + Application.version, Text("AboutScreen/Overlay/Card/Version"));
            Do("click AboutScreen/Overlay/Card/TermsBtn");
            Do("click AboutScreen/Overlay/Card/PrivacyBtn");
            Assert.Equal(5, Host.OpenedUrls.Count);
            // The About card's Terms and Privacy buttons open the same two urls again, for 5 urls
            // in all.
            Assert.Equal(Host.OpenedUrls.Skip(1).Take(2), Host.OpenedUrls.Skip(3));
            Do("click AboutScreen/Overlay/Card/CloseBtn");
            Assert.Null(Shown("AboutScreen"));
            Assert.NotNull(Shown("MainRouter/signInScreen"));
        }
    }

    [Fact]
    public void VisPickedOnTheViewerScreenOpensReadOnlyAndADroppedStlIsRefused()
    {
        using (var b = new TestBackend())
        {
            // A case file saved by the workspace.
            string folder = Fixtures.TempFolder("viewer-case");
            BootToViewer(b);
            // Opens a jaw scan in a workspace bound to case.vis, which saveWorkspace then writes.
            Fixtures.OpenJawScan(Fixtures.JawScanStl(folder), Path.Combine(folder, "case.vis"));
            UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>().saveWorkspace();
            Assert.True(new FileInfo(Path.Combine(folder, "case.vis")).Length > 0);

            BootToViewer(b);
            // A dropped STL is not accepted here; the unsupported-file dialog appears instead.
            Do("drop " + Fixtures.JawScanStl(folder, "scan.stl"));
            Assert.NotNull(Shown("MainRouter/viewerDragAndDropScreen/unsupportedFileDialog"));

            Do("pick " + Path.Combine(folder, "case.vis"));
            // The picked vis file is opened through the drag-and-drop button.
            Do("click MainRouter/viewerDragAndDropScreen/dragAndDropButton");
            JawModelInitializer jaws = null;
            // Waits for at most 1200 frames, until a single jaw is loaded and its mesh has
            // vertices.
            Assert.True(Fixtures.RunUntil(() => (jaws = UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>()) != null
                && jaws.modelHandlers.Count == 1 && jaws.modelHandlers[0].GetComponent<MeshFilter>().mesh.vertexCount > 0, 1200));
            var loader = UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>();
            // A case opened from the viewer is read-only, and the unsupported-vis dialog stays
            // hidden.
            Assert.True(loader.getIosAppInfo().isReadOnly);
            Assert.False(loader.unsupportedVisFileDialog.activeSelf);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ShortcutsUseControlAndTheEditorOnlyKeysStayOffInThePlayer()
    {
        using (var b = new TestBackend())
        {
            BootToViewer(b);
            // The run counts as a player, not the editor, so editor-only keys must stay off.
            Assert.False(OSHelper.isEditor());
            var keys = new GameObject("keys").AddComponent<KeyboardInputHandler>();
            int undo = 0, redo = 0;
            keys.undoTapped += () => undo++;
            keys.redoTapped += () => redo++;
            // Z alone, without Control, must trigger nothing.
            Do("key Z");
            Do("press LeftControl");
            Do("key Z");
            Do("key Y");
            // K and L with Control held must not add to either count.
            Do("key K");
            Do("key L");
            Do("release LeftControl");
            Assert.Equal((1, 1), (undo, redo));
        }
    }

    [Fact]
    public void AnErrorIsReportedToTheBackend()
    {
        using (var b = new TestBackend())
        {
            SignUp(b);
            SignIn(b);
            // A logged exception is enough to trigger the report.
            Debug.LogException(new InvalidOperationException("case index out of range"));
            Assert.True(Until(() => Rows(b, "client_errors").Count > 0));
            // The filter picks this test's report by its message, because other rows may exist in
            // the table.
            var report = Rows(b, "client_errors").OfType<JsonObject>().Single(r => ((string)r["p_message"]).Contains("case index out of range"));
            Assert.StartsWith("DV-", (string)report["p_ref_code"]);
            Assert.Equal(Application.version, (string)report["p_app_version"]);
            // The report carries the signed-in user's id.
            Assert.Equal(Dep<AuthorizationRepository>().database.getUserAuthInfo().localId, (string)report["user_id"]);
        }
    }
}
