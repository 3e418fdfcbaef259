/*
 * Handles leaving the current workspace. exitApp bakes any unsaved changes, saves the workspace,
 * then starts the SyncAndExit coroutine. That coroutine uploads the patient's vis file through
 * CaseSyncManager behind a progress overlay built in code, notifies the sync manager, releases the
 * server-side patient lock and calls FinishExit. FinishExit makes sure a preview file path exists
 * and asks ScreenshotCapturer to capture it with this object as the CaptureDelegate, or falls back
 * to screenshotaken, which navigates away. The overlay's button, SetProgress and the waiting loop
 * share the overlay fields and syncCancelled.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class ApplicationExiter : MonoBehaviour, CaptureDelegate
{
    /// <summary>
    /// Upper bound on how long SyncAndExit waits in its loop; it also scales the time-based
    /// progress bar, so reaching it puts the bar at 0.85.
    /// </summary>
    private const float UPLOAD_TIMEOUT_SECONDS = 30f;
    /// <summary>
    /// Looked up on every access rather than cached; SendUnlockAsync appends a relative path
    /// directly, so baseUrl is expected to end with a slash, and a missing NetworkingDataSource
    /// throws inside that method's catch.
    /// </summary>
    private static string SUPABASE_URL => FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include).baseUrl;
    private const string SUPABASE_KEY = "YOUR_SUPABASE_KEY";
    /// <summary>
    /// One static client shared by every unlock request from any instance.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient();

    // Progress overlay, created lazily on first use.
    private GameObject syncOverlay;
    private Image progressBarFill;
    private TMP_Text syncLabel;
    /// <summary>
    /// Set by the overlay's continue button and polled each frame by SyncAndExit; reset before
    /// every wait so an earlier press cannot end a new one.
    /// </summary>
    private bool syncCancelled;

    public void exitApp(){
        WorkspaceLoader wsLoader = GetComponent<WorkspaceLoader>();

        // Show the overlay first so the user gets feedback while bake and save run.
        bool supabaseEnabled = UnityEngine.Application.internetReachability != NetworkReachability.NotReachable;
        // Only the reachability check decides this; when offline, SyncAndExit builds its own
        // overlay later.
        if (supabaseEnabled) {
            try {
                // A failing overlay only loses the feedback; bake, save and exit still run.
                CreateSyncOverlay();
                SetProgress("Preparing preview...", 0.05f);
            } catch (System.Exception overlayEx) {
                Debug.LogWarning("[ApplicationExiter] overlay před bakem selhal (non-fatal): " + overlayEx.Message);
            }
        }

        // Final synchronous bake before save; only re-bakes when there are unsaved modifications.
        try {
            var sm = GetComponent<StateManager>();
            // If any link in this null-conditional chain is missing, the bake is skipped without a
            // log.
            sm?.alignStageController?.timelineController?.bakeAndUploadVisWebIfDirty();
        } catch (System.Exception e) {
            Debug.LogWarning("[ApplicationExiter] VisWeb bake on close failed (non-fatal): " + e.Message);
        }

        try {
            // A failed save is only logged, so the upload and exit still proceed with whatever is
            // already on disk.
            wsLoader.saveWorkspace(null);
        } catch (Exception e) {
            Debug.LogWarning("[ApplicationExiter] Save failed (permission?): " + e.Message);
        }

        // The coroutine belongs to this MonoBehaviour, so it stops if the component or its
        // GameObject is destroyed or deactivated before it finishes.
        StartCoroutine(SyncAndExit(wsLoader));
    }

    // Waits for the upload to finish (at most UPLOAD_TIMEOUT_SECONDS) while showing
    // progress; if it does not finish in time, the background sync takes over.
    private IEnumerator SyncAndExit(WorkspaceLoader loader)
    {
        IosAppInfo iosInfo = loader.getIosAppInfo();
        string patientId = iosInfo != null ? iosInfo.patientSupabaseId : null;

        // Without a patient id there is nothing to upload or unlock, so the exit goes straight to
        // the preview step; ReleaseLock and OnPatientClosed are not called.
        if (string.IsNullOrEmpty(patientId))
        {
            FinishExit(loader);
            yield break;
        }

        string visPath = iosInfo.visFileUrl;
        // A missing vis file likewise skips the upload, the sync manager notice and the lock
        // release.
        if (string.IsNullOrEmpty(visPath) || !File.Exists(visPath))
        {
            FinishExit(loader);
            yield break;
        }

        // Offline: show "saved locally" briefly, then exit.
        if (UnityEngine.Application.internetReachability == NetworkReachability.NotReachable)
        {
            CreateSyncOverlay();
            // offlineStyle switches the fill to orange, shown at full width.
            SetProgress("Offline — saved locally", 1f, true);
            Debug.Log("[ApplicationExiter] Offline — changes saved locally, will upload on next connection.");
            yield return new WaitForSeconds(1.2f);
            if (syncOverlay != null) Destroy(syncOverlay);
            FinishExit(loader);
            yield break;
        }

        syncCancelled = false;
        CreateSyncOverlay();
        SetProgress("Saving to cloud...", 0.1f);

        // Started without awaiting; the loop below polls IsCompleted each frame, so the upload
        // keeps running even after the coroutine stops waiting for it.
        Task uploadTask = UploadVisAsync(patientId, visPath);
        float elapsed = 0f;

        while (!uploadTask.IsCompleted && elapsed < UPLOAD_TIMEOUT_SECONDS && !syncCancelled)
        {
            elapsed += Time.deltaTime;
            // Progress is driven by elapsed time, not by upload state: after 15 s it shows 0.1 +
            // 0.75 × 0.5 = 0.475, rising linearly to 0.85 at the timeout.
            float progress01 = Mathf.Lerp(0.1f, 0.85f, elapsed / UPLOAD_TIMEOUT_SECONDS);
            SetProgress("Saving to cloud...", progress01);
            yield return null;
        }

        // Order of checks matters: a cancel wins even if the upload finished in the same frame,
        // success needs a completed task with no Exception, the timeout comes next, and the last
        // branch covers a task that faulted before the timeout.
        if (syncCancelled)
        {
            // User chose "continue in background".
            Debug.Log("[ApplicationExiter] User chose to continue in background — upload will finish via background sync.");
        }
        else if (uploadTask.IsCompleted && uploadTask.Exception == null)
        {
            SetProgress("Saved", 1f);
            Debug.Log("[ApplicationExiter] Upload completed before exit.");
            yield return new WaitForSeconds(0.8f);
        }
        else if (elapsed >= UPLOAD_TIMEOUT_SECONDS)
        {
            // Slow connection — the upload is left to finish later.
            SetProgress("Slow connection — will finish later", 0.9f);
            Debug.LogWarning("[ApplicationExiter] Upload timeout — will retry on next launch.");
            yield return new WaitForSeconds(0.8f);
        }
        else
        {
            SetProgress("Will retry later...", 0.9f);
            Debug.LogWarning("[ApplicationExiter] Upload failed — queued for retry.");
            yield return new WaitForSeconds(0.8f);
        }

        // Every branch above reaches this point, so the overlay is removed before the lock release
        // and FinishExit.
        if (syncOverlay != null) Destroy(syncOverlay);

        // Notify the sync manager that the patient was closed.
        CaseSyncManager sync = FindDDOL<CaseSyncManager>("DataSources");
        if (sync != null)
        {
            sync.OnPatientClosed(patientId);
        }

        // The unlock is fire-and-forget, so FinishExit below does not wait for the server
        // response.
        ReleaseLock(loader);
        FinishExit(loader);
    }

    /// <summary>
    /// Always ends in either captureImage or screenshotaken, so navigation happens even when the
    /// preview step fails; any exception, including a missing ScreenshotCapturer, is logged and
    /// routed to screenshotaken.
    /// </summary>
    private void FinishExit(WorkspaceLoader loader)
    {
        // Ensure preview path is a valid FILE (not folder).
        try {
            string previewPath = loader.getIosAppInfo().previewUrl;
            // A path that is empty or names a directory cannot take the capture, so one is derived
            // from the vis file's location.
            if (string.IsNullOrEmpty(previewPath) || Directory.Exists(previewPath)) {
                // Generate preview path adjacent to current visfile
                string visPath = loader.getIosAppInfo().visFileUrl;
                if (!string.IsNullOrEmpty(visPath) && File.Exists(visPath)) {
                    string dir = Path.GetDirectoryName(visPath);
                    // Example: a vis file at /data/p1/case.vis gives /data/p1/model_preview; the
                    // new path lives only in this local variable, and the app info keeps its old
                    // previewUrl.
                    previewPath = Path.Combine(dir, "model_preview");
                    // Create an empty file at the generated path
                    if (!File.Exists(previewPath)) File.Create(previewPath).Dispose();
                    Debug.Log("[ApplicationExiter] Generated preview path: " + previewPath);
                }
            }
            // Still invalid when the vis file was missing too; navigation then happens without a
            // screenshot.
            if (string.IsNullOrEmpty(previewPath) || Directory.Exists(previewPath)) {
                Debug.Log("[ApplicationExiter] No valid preview path, skipping screenshot.");
                screenshotaken();
                return;
            }
            // Passes itself as the CaptureDelegate; nothing else in this method runs after this
            // call.
            GetComponent<ScreenshotCapturer>().captureImage(previewPath, this);
        } catch (System.Exception ex) {
            Debug.LogWarning("[ApplicationExiter] FinishExit failed: " + ex.Message);
            screenshotaken();
        }
    }

    /// <summary>
    /// Rethrows after logging so the returned Task ends faulted, which SyncAndExit reads through
    /// uploadTask.Exception to choose its retry message.
    /// </summary>
    private async Task UploadVisAsync(string patientId, string visPath)
    {
        try
        {
            CaseSyncManager sync = FindDDOL<CaseSyncManager>("DataSources");
            if (sync != null)
                await sync.UploadPatientVisAsync(patientId, visPath);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ApplicationExiter] Upload failed: " + e.Message);
            throw;
        }
    }

    /// <summary>
    /// Shorter exit path with no bake, upload or lock release and no try/catch, so an exception
    /// from saveWorkspace reaches the caller before any navigation.
    /// </summary>
    public void exitAppToSubscription(){
        WorkspaceLoader wsLoader = GetComponent<WorkspaceLoader>();
        wsLoader.saveWorkspace(null);
        string previewPath = wsLoader.getIosAppInfo().previewUrl;
        if (string.IsNullOrEmpty(previewPath) || Directory.Exists(previewPath)) {
            screenshotaken();
            return;
        }
        GetComponent<ScreenshotCapturer>().captureImage(previewPath, this);
    }

    public void exitAppDontSave(){
        // Unloads the Unity runtime without saving the workspace.
        Application.Unload();
    }

    /// <summary>
    /// Goes to the Viewer Homepage via TransitionHelper; if it cannot be found,
    /// loads the native screens scene directly.
    /// </summary>
    public void goToViewerHomepageOrExit()
    {
        TransitionHelper th = FindDDOL<TransitionHelper>("TransitionHelper");
        if (th != null)
        {
            th.showViewerHomepage();
            return;
        }
        Debug.LogWarning("[ApplicationExiter] TransitionHelper not found — direct scene load fallback");
        SceneManager.LoadScene("NativeScreens");
    }

    /// <summary>
    /// Called after the screenshot (or when it is skipped). Shows patient handling via
    /// TransitionHelper; if it cannot be found, logs an error and loads the scene directly.
    /// </summary>
    public void screenshotaken(){
        TransitionHelper th = FindDDOL<TransitionHelper>("TransitionHelper");
        if (th != null)
        {
            th.showPatientHandling();
            return;
        }

        Debug.LogError("[ApplicationExiter] TransitionHelper not found — direct scene load fallback");
        SceneManager.LoadScene("NativeScreens");
    }

    /// <summary>
    /// Finds a component: first FindAnyObjectByType for T (including inactive objects), then
    /// GameObject.Find by name, then Resources.FindObjectsOfTypeAll.
    /// </summary>
    private static T FindDDOL<T>(string gameObjectName) where T : Component
    {
        // Inactive objects are searched too, so a disabled component is still returned.
        T found = FindAnyObjectByType<T>(FindObjectsInactive.Include);
        if (found != null) return found;

        GameObject byName = GameObject.Find(gameObjectName);
        if (byName != null)
        {
            found = byName.GetComponent<T>();
            if (found != null) return found;
        }

        // Last resort; this also lists objects outside any loaded scene, such as prefab assets,
        // and the first one is returned.
        T[] all = Resources.FindObjectsOfTypeAll<T>();
        if (all.Length > 0) return all[0];
        return null;
    }

    /// <summary>
    /// Every early return or failure is only logged, so the exit continues whether or not the lock
    /// was released.
    /// </summary>
    private void ReleaseLock(WorkspaceLoader loader)
    {
        try
        {
            string supabaseId = loader.getIosAppInfo()?.patientSupabaseId;
            if (string.IsNullOrEmpty(supabaseId))
            {
                Debug.Log("[ApplicationExiter] No supabaseId — skipping unlock.");
                return;
            }

            // Token from local file
            string saveFilePath = Path.Combine(UnityEngine.Application.persistentDataPath, "folderv1", "user.save");
            if (!File.Exists(saveFilePath))
            {
                Debug.LogWarning("[ApplicationExiter] Token file not found — unlock skipped.");
                return;
            }

            string token = null;
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                using (FileStream file = File.Open(saveFilePath, FileMode.Open))
                {
                    TeldezoUser user = (TeldezoUser)bf.Deserialize(file);
                    token = user?.token;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ApplicationExiter] Could not read token: " + e.Message);
                return;
            }

            if (string.IsNullOrEmpty(token))
            {
                Debug.LogWarning("[ApplicationExiter] No auth token — unlock skipped.");
                return;
            }

            // Sent together with the patient id in the unlock request body.
            string deviceId = SystemInfo.deviceUniqueIdentifier;
            Debug.Log($"[ApplicationExiter] Releasing lock for {supabaseId} on device {deviceId}");

            // SendUnlockAsync catches all of its own exceptions, so the discarded Task never ends
            // faulted.
            SendUnlockAsync(token, supabaseId, deviceId); // fire-and-forget
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ApplicationExiter] Could not release lock: " + e.Message);
        }
    }

    private static async Task SendUnlockAsync(string token, string patientId, string deviceId)
    {
        try
        {
            // Calls the unlock_patient RPC under the REST path, passing the patient and device ids
            // as JSON parameters.
            string url = SUPABASE_URL + "rest/v1/rpc/unlock_patient";
            string body = "{\"p_patient_id\":\"" + patientId + "\",\"p_device_id\":\"" + deviceId + "\"}";

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("apikey", SUPABASE_KEY);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

            // The request is cancelled after 15 seconds; the resulting cancellation exception
            // lands in the catch below as a logged warning.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                var response = await httpClient.SendAsync(request, cts.Token);
                if (response.IsSuccessStatusCode)
                    Debug.Log("[ApplicationExiter] Lock released successfully.");
                else
                {
                    // On a non-success status the response body is read and logged.
                    string resp = await response.Content.ReadAsStringAsync();
                    Debug.LogWarning("[ApplicationExiter] Unlock failed: " + resp);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ApplicationExiter] Unlock HTTP failed: " + e.Message);
        }
    }

    // --- Sync overlay (created lazily on first use) ---

    private void CreateSyncOverlay()
    {
        // A second call keeps the existing overlay; with no Canvas nothing is built, the overlay
        // fields stay unset and SetProgress does nothing.
        if (syncOverlay != null) return;
        Canvas canvas = FindObjectOfType<Canvas>();
        if (canvas == null) return;

        // Stretched over the whole canvas with a semi-transparent black Image whose raycastTarget
        // blocks clicks on the UI beneath.
        syncOverlay = new GameObject("SyncOverlay");
        syncOverlay.transform.SetParent(canvas.transform, false);
        RectTransform overlayRect = syncOverlay.AddComponent<RectTransform>();
        overlayRect.anchorMin = Vector2.zero;
        overlayRect.anchorMax = Vector2.one;
        overlayRect.sizeDelta = Vector2.zero;
        Image overlayBg = syncOverlay.AddComponent<Image>();
        overlayBg.color = new Color(0f, 0f, 0f, 0.65f);
        overlayBg.raycastTarget = true;

        // Card — dark rounded-style panel
        GameObject card = new GameObject("Card");
        card.transform.SetParent(syncOverlay.transform, false);
        RectTransform cardRect = card.AddComponent<RectTransform>();
        cardRect.anchorMin = new Vector2(0.5f, 0.5f);
        cardRect.anchorMax = new Vector2(0.5f, 0.5f);
        // Fixed 360 × 170 card centred on the screen.
        cardRect.sizeDelta = new Vector2(360, 170);
        Image cardBg = card.AddComponent<Image>();
        cardBg.color = new Color32(26, 30, 46, 240);
        cardBg.sprite = CreditConfirmDialog.GetRoundedRectSprite(360, 170, 22);
        cardBg.type = Image.Type.Simple;

        // Status label — top
        GameObject labelObj = new GameObject("Label");
        labelObj.transform.SetParent(card.transform, false);
        RectTransform labelRect = labelObj.AddComponent<RectTransform>();
        // The label fills the card's upper half, inset 20 pixels at each side and 8 pixels below
        // the top edge.
        labelRect.anchorMin = new Vector2(0f, 0.5f);
        labelRect.anchorMax = new Vector2(1f, 1f);
        labelRect.offsetMin = new Vector2(20, 0);
        labelRect.offsetMax = new Vector2(-20, -8);
        syncLabel = labelObj.AddComponent<TextMeshProUGUI>();
        syncLabel.text = "Saving to cloud...";
        syncLabel.fontSize = 16f;
        syncLabel.color = Color.white;
        syncLabel.alignment = TextAlignmentOptions.Center;

        // Progress bar — track + fill (inside card, above button)
        GameObject barBg = new GameObject("BarBg");
        barBg.transform.SetParent(card.transform, false);
        RectTransform barBgRect = barBg.AddComponent<RectTransform>();
        barBgRect.anchorMin = new Vector2(0f, 0f);
        barBgRect.anchorMax = new Vector2(1f, 0f);
        barBgRect.pivot = new Vector2(0.5f, 0f);
        // Stretched across the card's bottom with −40 width, leaving 20 pixels per side; 6 pixels
        // high and 78 pixels up, clear of the button that spans 16 to 54 pixels.
        barBgRect.sizeDelta = new Vector2(-40, 6);
        barBgRect.anchoredPosition = new Vector2(0f, 78f);
        Image barBgImg = barBg.AddComponent<Image>();
        barBgImg.color = new Color(1f, 1f, 1f, 0.15f);

        GameObject barFillObj = new GameObject("BarFill");
        barFillObj.transform.SetParent(barBg.transform, false);
        RectTransform barFillRect = barFillObj.AddComponent<RectTransform>();
        // The fill is pinned to the track's left edge with zero width; SetProgress widens it.
        barFillRect.anchorMin = new Vector2(0f, 0f);
        barFillRect.anchorMax = new Vector2(0f, 1f);
        barFillRect.pivot = new Vector2(0f, 0.5f);
        barFillRect.sizeDelta = new Vector2(0, 0);
        progressBarFill = barFillObj.AddComponent<Image>();
        progressBarFill.color = new Color32(56, 142, 255, 255);

        // Cancel button — lets user continue in background
        GameObject btnObj = new GameObject("ContinueBtn");
        btnObj.transform.SetParent(card.transform, false);
        RectTransform btnRect = btnObj.AddComponent<RectTransform>();
        btnRect.anchorMin = new Vector2(0.5f, 0f);
        btnRect.anchorMax = new Vector2(0.5f, 0f);
        btnRect.pivot = new Vector2(0.5f, 0f);
        btnRect.sizeDelta = new Vector2(240, 38);
        btnRect.anchoredPosition = new Vector2(0f, 16f);
        Image btnBg = btnObj.AddComponent<Image>();
        btnBg.color = new Color(0.3f, 0.32f, 0.38f, 1f);
        btnBg.sprite = CreditConfirmDialog.GetRoundedRectSprite(240, 38, 12);
        btnBg.type = Image.Type.Simple;

        Button btn = btnObj.AddComponent<Button>();
        // Only sets the flag; SyncAndExit sees it on its next frame and leaves the upload running
        // in the background.
        btn.onClick.AddListener(() => { syncCancelled = true; });

        GameObject btnLabelObj = new GameObject("Label");
        btnLabelObj.transform.SetParent(btnObj.transform, false);
        RectTransform btnLabelRect = btnLabelObj.AddComponent<RectTransform>();
        btnLabelRect.anchorMin = Vector2.zero;
        btnLabelRect.anchorMax = Vector2.one;
        btnLabelRect.offsetMin = Vector2.zero;
        btnLabelRect.offsetMax = Vector2.zero;
        TextMeshProUGUI btnLabel = btnLabelObj.AddComponent<TextMeshProUGUI>();
        btnLabel.text = "Continue in background";
        btnLabel.fontSize = 13f;
        btnLabel.color = Color.white;
        btnLabel.alignment = TextAlignmentOptions.Center;
    }

    private void SetProgress(string message, float progress01, bool offlineStyle = false)
    {
        // Each part is skipped when the overlay was never built.
        if (syncLabel != null) syncLabel.text = message;
        if (progressBarFill != null)
        {
            RectTransform rt = progressBarFill.GetComponent<RectTransform>();
            // Width comes from the track's rect: on the 360-wide card the track is 320 wide, so
            // progress 0.5 gives a 160-pixel fill, and values outside 0..1 are clamped.
            float barWidth = ((RectTransform)rt.parent).rect.width;
            rt.sizeDelta = new Vector2(barWidth * Mathf.Clamp01(progress01), rt.sizeDelta.y);
            // Orange fill = "only locally" (offline branch), blue normal.
            progressBarFill.color = offlineStyle
                ? new Color32(232, 168, 32, 255)
                : new Color32(56, 142, 255, 255);
        }
    }
}
