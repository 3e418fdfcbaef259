// Cloud jobs started from the scenes' icons and panels (the cloud icon's manual sync, the photo gallery) and the cache manifest's
// eviction on launch, against the backend stand-in.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Example;
using UnityEngine;
using Xunit;
using static Fixtures;

public class CloudRestJobsTests
{
    const string Email = "rest@clinic.test", Password = "secret123";

    static JsonNode Send(TestBackend b, string path, string json, string token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, b.Url + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        string body = System.Threading.Tasks.Task.Run(() => new HttpClient().SendAsync(request).Result.Content.ReadAsStringAsync()).Result;
        return string.IsNullOrEmpty(body) ? null : JsonNode.Parse(body);
    }

    // A case made on another device of the same account (the new-case RPC with its own token).
    static void CaseMadeElsewhere(TestBackend b, string name)
    {
        string token = (string)Send(b, "auth/v1/token?grant_type=password", "{\"email\":\"" + Email + "\",\"password\":\"" + Password + "\"}")["access_token"];
        Send(b, "rest/v1/rpc/create_case_free", "{\"p_case_label\":\"" + name + "\",\"p_device_id\":\"other-device\"}", token);
    }

    static void GrantedCaseList(TestBackend b) => Fixtures.GrantedCaseList(b, Email, Password);

    static string StoredPhoto(TestBackend b, string caseId, string file) =>
        Path.Combine(b.DataFolder, "storage", "cases-backup", (string)JsonNode.Parse(File.ReadAllText(Path.Combine(b.DataFolder, "tables", "users.json")))[0]["id"], caseId, "photos", file);

    // A new case from the case list (a name, an upper and a lower scan), closed back to the list (the refused licence
    // checks there, then the grant again) and opened again from its card, as a user opens a cloud case.
    static Patient CreatedCaseOpenedFromTheList(string name)
    {
        CreateCase(name);
        Do("click Canvas/topPanel/exitApp");
        Assert.True(Fixtures.LicenceChecksRefused());
        Do("click MainRouter/okAlert/okButton");
        Grant();
        Assert.True(Fixtures.RunUntil(() => Shown("MainRouter/MainScreen") != null, 60));
        PatientCellScript card = null;
        Assert.True(Fixtures.RunUntil(() => (card = Card(name)) != null, 300));
        Player.Click(card.gameObject);
        Player.Click(card.openButton.gameObject);
        WaitForJaws();
        return Dep<PatientRepository>().getPatients().Single(p => p.name == name);
    }

    static void ClickNamed(string name)
    {
        Transform t = null;
        Assert.True(Fixtures.RunUntil(() => (t = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(x => x.name == name && x.gameObject.activeInHierarchy)) != null, 300));
        Player.Click(t.gameObject);
    }

    [Fact]
    public void TappingTheCloudIconOnTheCaseListSyncsAndListsACaseMadeElsewhere()
    {
        using (var b = new TestBackend())
        {
            GrantedCaseList(b);
            CaseMadeElsewhere(b, "Adam Bily");
            Player.Frames(60);
            Assert.Null(Card("Adam Bily"));
            Do("click MainRouter/MainScreen/cloudSyncButton");
            Assert.True(Fixtures.RunUntil(() => Card("Adam Bily") != null, 600));
        }
    }

    [Fact]
    public void OnLaunchTheCacheDropsTheLeastRecentlyOpenedCleanCopiesBeyondItsLimitAndKeepsUnsavedOnes()
    {
        using (var b = new TestBackend())
        {
            string data = Fixtures.TempFolder("app-data"), cases = Path.Combine(data, "persistent", "patients");
            Directory.CreateDirectory(cases);
            var manifest = new PatientSyncManifest();
            for (int i = 0; i < CaseSyncManager.MaxLocalCases + 2; i++)
            {
                string vis = Path.Combine(cases, "case" + i + ".vis");
                File.WriteAllText(vis, "vis");
                manifest.entries.Add(new PatientSyncEntry { patientId = "case" + i, localVisPath = vis, lastOpenedAt = DateTime.UtcNow.AddDays(i - 100).ToString("o"), needsUpload = i == 0 });
            }
            File.WriteAllText(Path.Combine(data, "persistent", "patient_sync_manifest.json"), JsonUtility.ToJson(manifest));

            Application.Quit();
            Scenes.Boot(data, b.Url);
            Player.Frames(5);
            Assert.True(File.Exists(Path.Combine(cases, "case0.vis"))); // unsaved changes are never dropped
            Assert.False(File.Exists(Path.Combine(cases, "case1.vis")));
            Assert.False(File.Exists(Path.Combine(cases, "case2.vis")));
            Assert.True(File.Exists(Path.Combine(cases, "case3.vis")));
            Assert.Null(LocalCacheManager.instance.GetLocalVisPath("case1"));
            Assert.Equal(Path.Combine(cases, "case3.vis"), LocalCacheManager.instance.GetLocalVisPath("case3"));

            // Pruning again (as the next launch does) drops nothing more: the copies dropped before count no longer.
            LocalCacheManager.instance.PruneOldEntries();
            Assert.True(File.Exists(Path.Combine(cases, "case3.vis")));
        }
    }

    [Fact]
    public void AGalleryPhotoIsMadeTheCaseAvatarAndDeletedHereAndInTheCloud()
    {
        TeldezoFeatureFlags.GalleryEnabled = TeldezoFeatureFlags.CloudPhotosEnabled = true;
        try
        {
            using (var b = new TestBackend())
            {
                GrantedCaseList(b);
                Patient p = CreatedCaseOpenedFromTheList("Eva Mala");
                var gallery = UnityEngine.Object.FindAnyObjectByType<PhotoGallerySyncManager>();
                Do("click Canvas/galleryCaptureButton");
                Assert.True(Fixtures.RunUntil(() => gallery.GetLocalPhotoFiles(p.id).Count == 1, 300));
                string photo = gallery.GetLocalPhotoFiles(p.id)[0], name = Path.GetFileName(photo);
                Assert.True(Fixtures.RunUntil(() => File.Exists(StoredPhoto(b, p.supabaseId, name)), 300));

                // An older photo of the case, next to the newest one.
                string older = Path.Combine(Path.GetDirectoryName(photo), "older.jpg");
                File.Copy(photo, older);
                File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(-1));

                Do("click Canvas/galleryButton");
                ClickNamed("PhotoCell_0");
                ClickNamed("Btn_★ Avatar");
                ClickNamed("Btn_Yes");
                Assert.True(Fixtures.RunUntil(() => (string)Row(b, "patients", p.supabaseId)["avatar_photo"] == name, 300));

                // The arrow pages on behind the prompt; Yes deletes the photo that was shown when Delete was pressed.
                ClickNamed("Btn_Delete");
                Do("key RightArrow");
                ClickNamed("Btn_Yes");
                Assert.True(Fixtures.RunUntil(() => !File.Exists(photo) && !File.Exists(StoredPhoto(b, p.supabaseId, name)), 300));
                Assert.True(File.Exists(older));
            }
        }
        finally { TeldezoFeatureFlags.GalleryEnabled = TeldezoFeatureFlags.CloudPhotosEnabled = false; }
    }
}
