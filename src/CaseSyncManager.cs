using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Orchestrates local-first pull/push sync between the device's `.vis` cache and Supabase.
/// </summary>
public class CaseSyncManager : MonoBehaviour {
    [HeaderAttribute("Dependencies")]
    public NetworkingDataSource networkingDataSource;

    public LocalCacheManager cacheManager;
    public SerializeDatabase database;
    public MainRouter mainRouter;

    /// <summary>Working patient list; set by RunStartupSync / RebindPatientList.</summary>
    [HideInInspector]
    public List<Patient> patients;

    private bool isSyncing = false;
    /// <summary>
    /// True while a sync cycle (startup or background) is running.
    /// </summary>
    private bool syncCycleRunning = false;
    /// <summary>
    /// Set when the server rejects uploads for this device/account (license gate). Once set,
    /// no further upload attempts are made and patients stay local-only. Reset at the start
    /// of each startup sync and on a manual force upload.
    /// </summary>
    private bool serverSyncDenied = false;

    private int activeUploadCount = 0;
    private int uploadActivityToken = 0;
    private bool uploadIndicatorShown = false;
    private bool forceUploadRunning = false;

    /// <summary>Human-readable reason the most recent download failed, or null if it
    /// succeeded — set by EnsureVisDownloadedAsync so the UI can explain *why* a case
    /// won't open instead of failing silently.</summary>
    public string lastDownloadError;

    // supabaseId of the patients being actively downloaded right now.
    private HashSet<string> activeDownloads = new HashSet<string>();

    // The supabaseId of the case the user currently has OPEN (null = none open).
    // While set: no background sync, and the open case is never pulled or pushed in the background.
    private string currentlyOpenPatientId = null;

    public static event System.Action<string> OnPatientSyncStatusChanged;

    private static bool IsSyncDeniedError(Exception ex)
    {
        return ex != null && ex.Message != null && ex.Message.Contains("sync_denied");
    }

    private string DoctorId => database.getUserAuthInfo()?.localId;

    private string Token => database.getUserAuthInfo()?.token;

    /// <summary>True while this patient's .vis is being downloaded.</summary>
    public bool IsPatientDownloading(string patientId)
    {
        return !string.IsNullOrEmpty(patientId) && activeDownloads.Contains(patientId);
    }

    public bool IsPatientCurrentlyOpen(string patientId)
    {
        return !string.IsNullOrEmpty(patientId) && patientId == currentlyOpenPatientId;
    }

    public bool IsAnyCaseOpen => !string.IsNullOrEmpty(currentlyOpenPatientId);

    // Retry tuning. Starts fast in case of a transient failure, backs off up to 10 min.
    private const float RETRY_BASE_SECONDS = 30f;
    private const float RETRY_MAX_SECONDS = 600f;
    private UnityEngine.Coroutine retryCoroutine;
    private bool wasOffline = false;

    // Durable delete queue — soft-delete DB PATCHes that failed (offline) and must
    // be confirmed by the server on reconnect.
    private const string PREF_KEY_DELETE_QUEUE = "teldezo_delete_queue";

    // Plain ID|ID string — never JSON-serialised to avoid Slovak diacritic corruption.
    // Durable category-change queue — supabaseId → newCategory string. Survives app restart.
    private const string PREF_KEY_CATEGORY_QUEUE = "teldezo_category_queue";
    // Durable notes queue — supabaseId → notesText.
    private const string PREF_KEY_NOTES_QUEUE = "teldezo_notes_queue";
    // Durable steps queue — supabaseId → "upper,lower"
    private const string PREF_KEY_STEPS_QUEUE = "teldezo_steps_queue";
    private HashSet<string> localCategoryDirty = new HashSet<string>();

    public void MarkCategoryDirty(string patientId)
    {
        localCategoryDirty.Add(patientId);
    }

    // ── Durable category queue helpers ──────────────────────────────────────────

    /// <summary>Enqueue a category change so it survives restart and is always pushed.</summary>
    public void EnqueueCategoryChange(string supabaseId, string newCategory)
    {
        var queue = LoadCategoryQueue();
        queue[supabaseId] = newCategory;
        SaveCategoryQueue(queue);
        if (patients != null)
        {
            var p = patients.FirstOrDefault(p => p.supabaseId == supabaseId);
            if (p != null) SetSyncStatus(p, "pending_category");
        }
        Debug.Log($"[CaseSyncManager] Enqueued category change: {supabaseId} → {newCategory} ({queue.Count} pending)");
    }

    public void RemoveFromCategoryQueue(string supabaseId)
    {
        var queue = LoadCategoryQueue();
        if (queue.Remove(supabaseId))
        {
            SaveCategoryQueue(queue);
            localCategoryDirty.Remove(supabaseId);
            if (patients != null)
            {
                var p = patients.FirstOrDefault(p => p.supabaseId == supabaseId);
                if (p != null)
                {
                    // Restore to synced/cloud status
                    string restored = !string.IsNullOrEmpty(p.visFileUrl) ? "synced" : "cloud";
                    SetSyncStatus(p, restored);
                }
            }
        }
    }

    private Dictionary<string, string> LoadCategoryQueue()
    {
        var result = new Dictionary<string, string>();
        string raw = PlayerPrefs.GetString(PREF_KEY_CATEGORY_QUEUE, "");
        if (string.IsNullOrEmpty(raw)) return result;
        // The entry format is id:escaped-category joined by '|'. An entry whose colon comes first
        // or last is skipped as malformed.
        foreach (var pair in raw.Split('|'))
        {
            int colon = pair.IndexOf(':');
            if (colon > 0 && colon < pair.Length - 1)
                result[pair.Substring(0, colon)] = Uri.UnescapeDataString(pair.Substring(colon + 1));
        }
        return result;
    }

    private void SaveCategoryQueue(Dictionary<string, string> queue)
    {
        if (queue.Count == 0)
        {
            PlayerPrefs.DeleteKey(PREF_KEY_CATEGORY_QUEUE);
        }
        else
        {
            var parts = new List<string>();
            foreach (var kvp in queue)
                parts.Add($"{kvp.Key}:{Uri.EscapeDataString(kvp.Value ?? "")}");
            PlayerPrefs.SetString(PREF_KEY_CATEGORY_QUEUE, string.Join("|", parts));
        }
        PlayerPrefs.Save();
    }

    // ── Durable notes queue helpers ──────────────────────────────────────────────

    /// <summary>Enqueue a notes change so it survives restart and is always pushed.</summary>
    public void EnqueueNotesChange(string supabaseId, string notesText)
    {
        var queue = LoadNotesQueue();
        queue[supabaseId] = notesText ?? "";
        SaveNotesQueue(queue);
        Debug.Log($"[CaseSyncManager] Notes change queued for {supabaseId}");
    }

    // Notes delimiter — § (does not appear in Supabase IDs or typical notes content).
    // Format per entry: supabaseId\tescapedNotes  joined by §
    private Dictionary<string, string> LoadNotesQueue()
    {
        var result = new Dictionary<string, string>();
        string raw = PlayerPrefs.GetString(PREF_KEY_NOTES_QUEUE, "");
        if (string.IsNullOrEmpty(raw)) return result;
        foreach (var entry in raw.Split('§'))
        {
            int tab = entry.IndexOf('\t');
            // The id runs up to the first tab. The notes after it are percent-escaped, so tabs and
            // '§' inside notes cannot split an entry.
            if (tab > 0)
                result[entry.Substring(0, tab)] = Uri.UnescapeDataString(entry.Substring(tab + 1));
        }
        return result;
    }

    private void SaveNotesQueue(Dictionary<string, string> queue)
    {
        if (queue.Count == 0)
        {
            PlayerPrefs.DeleteKey(PREF_KEY_NOTES_QUEUE);
        }
        else
        {
            var parts = new List<string>();
            foreach (var kvp in queue)
                parts.Add($"{kvp.Key}\t{Uri.EscapeDataString(kvp.Value ?? "")}");
            PlayerPrefs.SetString(PREF_KEY_NOTES_QUEUE, string.Join("§", parts));
        }
        PlayerPrefs.Save();
    }

    private async Task FlushNotesQueueAsync(string token)
    {
        var queue = LoadNotesQueue();
        if (queue.Count == 0) return;

        Debug.Log($"[CaseSyncManager] Flushing {queue.Count} pending notes change(s)...");
        var succeeded = new List<string>();

        foreach (var kvp in queue)
        {
            try
            {
                string path = $"rest/v1/patients?id=eq.{kvp.Key}";
                // JSON-escape the notes value
                string escaped = kvp.Value
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r")
                    .Replace("\t", "\\t");
                string json = "{\"notes\":\"" + escaped + "\"}";
                await networkingDataSource.PatchAsync(json, path, token);
                succeeded.Add(kvp.Key);
                Debug.Log($"[CaseSyncManager] Flushed notes for {kvp.Key}");
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] Notes flush failed for {kvp.Key}: {ex.Message}");
            }
        }

        if (succeeded.Count > 0)
        {
            // Only confirmed ids are removed. Failed ones stay queued for the next flush.
            foreach (var id in succeeded) queue.Remove(id);
            SaveNotesQueue(queue);
        }
    }

    // ── Durable steps queue helpers ─────────────────────────────────────────────

    public void EnqueueStepCounts(string supabaseId, int upper, int lower)
    {
        var queue = LoadStepsQueue();
        queue[supabaseId] = $"{upper},{lower}";
        SaveStepsQueue(queue);
    }

    private Dictionary<string, string> LoadStepsQueue()
    {
        var result = new Dictionary<string, string>();
        string raw = PlayerPrefs.GetString(PREF_KEY_STEPS_QUEUE, "");
        if (string.IsNullOrEmpty(raw)) return result;
        foreach (var pair in raw.Split('|'))
        {
            int colon = pair.IndexOf(':');
            if (colon > 0 && colon < pair.Length - 1)
                result[pair.Substring(0, colon)] = pair.Substring(colon + 1);
        }
        return result;
    }

    private void SaveStepsQueue(Dictionary<string, string> queue)
    {
        if (queue.Count == 0)
        {
            PlayerPrefs.DeleteKey(PREF_KEY_STEPS_QUEUE);
        }
        else
        {
            var parts = new List<string>();
            foreach (var kvp in queue)
                parts.Add($"{kvp.Key}:{kvp.Value}");
            PlayerPrefs.SetString(PREF_KEY_STEPS_QUEUE, string.Join("|", parts));
        }
        PlayerPrefs.Save();
    }

    private async Task FlushStepsQueueAsync(string token)
    {
        var queue = LoadStepsQueue();
        if (queue.Count == 0) return;

        Debug.Log($"[CaseSyncManager] Flushing {queue.Count} pending step count(s)...");
        var succeeded = new List<string>();

        foreach (var kvp in queue)
        {
            try
            {
                var parts = kvp.Value.Split(',');
                // A malformed entry is skipped but kept, because it is never added to succeeded.
                if (parts.Length != 2) continue;
                string path = $"rest/v1/patients?id=eq.{kvp.Key}";
                string json = "{\"upper_steps\":" + parts[0] + ",\"lower_steps\":" + parts[1] + "}";
                await networkingDataSource.PatchAsync(json, path, token);
                succeeded.Add(kvp.Key);
                Debug.Log($"[CaseSyncManager] Flushed steps for {kvp.Key}: upper={parts[0]}, lower={parts[1]}");
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] Steps flush failed for {kvp.Key}: {ex.Message}");
            }
        }

        if (succeeded.Count > 0)
        {
            foreach (var id in succeeded) queue.Remove(id);
            SaveStepsQueue(queue);
        }
    }

    // Durable sync owner — the doctor_id whose sync state is currently on disk.
    private const string PREF_KEY_SYNC_OWNER = "teldezo_sync_owner_doctor";

    /// <summary>
    /// Makes sure the durable sync state belongs to the signed-in doctor. If the owner has
    /// changed since the last run, the cache manager's sync state, the durable
    /// category/notes/step queues (PlayerPrefs), session version caches and dirty flags are
    /// dropped — they described a different doctor's cases. The sync owner is then
    /// recorded as the current doctor so ordinary restarts with the same account keep
    /// all of that state untouched.
    /// </summary>
    private void EnsureSyncStateBelongsToDoctor(string doctorId)
    {
        if (string.IsNullOrEmpty(doctorId)) return;   // not logged in — nothing to validate against

        // An empty owner means first run. State is kept and the owner is only recorded, so
        // existing queues are not dropped on upgrade.
        string owner = PlayerPrefs.GetString(PREF_KEY_SYNC_OWNER, "");
        if (owner == doctorId) return;                // same doctor as before — keep state

        if (!string.IsNullOrEmpty(owner))
        {
            Debug.LogWarning($"[CaseSyncManager] Sync owner changed ({owner} → {doctorId}); dropping stale sync state.");
            cacheManager?.ClearAllSyncState();

            PlayerPrefs.DeleteKey(PREF_KEY_CATEGORY_QUEUE);
            PlayerPrefs.DeleteKey(PREF_KEY_NOTES_QUEUE);
            PlayerPrefs.DeleteKey(PREF_KEY_STEPS_QUEUE);
            PlayerPrefs.Save();

            localCategoryDirty.Clear();
            sessionVersionIdByPatient.Clear();
            sessionStoragePathByPatient.Clear();
            NotifyProgress("", -1f);
            activeUploadCount = 0;
            // Bumping the token cancels any pending indicator hide from the previous doctor's
            // uploads.
            uploadActivityToken++;
            uploadIndicatorShown = false;
        }

        PlayerPrefs.SetString(PREF_KEY_SYNC_OWNER, doctorId);
        PlayerPrefs.Save();
    }
    private const int DEFAULT_MAX_LOCAL_CASES = 50;
    private const string PREF_KEY_MAX_CASES   = "teldezo_max_local_cases";
    public static int MaxLocalCases
    {
        get => PlayerPrefs.GetInt(PREF_KEY_MAX_CASES, DEFAULT_MAX_LOCAL_CASES);
        set { PlayerPrefs.SetInt(PREF_KEY_MAX_CASES, value); PlayerPrefs.Save(); }
    }

    // Current retry delay in seconds (grows on failure, resets on success).
    private float currentRetryDelay = RETRY_BASE_SECONDS;

    // Tracks consecutive token validation failures. After N failures we assume
    // the device has disconnected and prompt the user to sign in again.
    private int consecutiveTokenFailures = 0;

    // True once the user has actually changed something this session (save, action,
    // note, step). Upload decisions live ONLY on edit events.
    private bool sessionHasChanges = false;

    /// <summary>
    /// The editor calls this on every user change — the single source of upload intent.
    /// </summary>
    public void MarkSessionDirty()
    {
        sessionHasChanges = true;
    }
    // Handle for the single in-flight background upload. Stored so the open/close
    // paths can await it instead of letting it race a concurrent upload.
    private Task activeUploadTask = null;
    // True when a background save arrived while an upload was still running — the
    // completion continuation will loop once more after it finishes.
    private bool pendingUploadRequested = false;
    // Background uploads are debounced to at most one per this many seconds per
    // session. Editing can save frequently; pushing every save would flood the server.
    private const float BACKGROUND_UPLOAD_DEBOUNCE_SECONDS = 30f;
    private DateTime lastBackgroundUpload = DateTime.MinValue;
    // Trailing-edge flush — when a save arrives within the debounce window we cannot
    // upload now, but we must not wait for the NEXT save either. The pending save is
    // remembered and a flush coroutine uploads once the window has elapsed.
    private string debouncedPatientId = null;
    private string debouncedVisPath = null;
    private UnityEngine.Coroutine debounceFlushCoroutine = null;

    private void Start()
    {
        if (networkingDataSource == null)
            networkingDataSource = FindObjectOfType<NetworkingDataSource>();
        if (cacheManager == null)
            cacheManager = FindObjectOfType<LocalCacheManager>();
        if (cacheManager != null)
            cacheManager.OnPatientEvicted += OnVisFileEvicted;
        StartCoroutine(PeriodicSyncCoroutine());
    }

    private void OnDestroy()
    {
        if (cacheManager != null)
            cacheManager.OnPatientEvicted -= OnVisFileEvicted;
    }

    /// <summary>Called when the cache manager evicted a patient's local .vis.</summary>
    private void OnVisFileEvicted(string patientId)
    {
        if (patients == null) return;
        // The cache may report either id, so both are checked.
        var patient = patients.FirstOrDefault(p => p.id == patientId || p.supabaseId == patientId);
        if (patient == null) return;
        patient.visFileUrl = null;
        SetSyncStatus(patient, "cloud");
        SavePatients();
        OnCategoriesUpdated?.Invoke();
        Debug.Log($"[CaseSyncManager] Patient evicted from local cache: {patient.name}");
    }

    private void Update()
    {
        // Only the transition from offline to online triggers the push, not every online frame.
        bool offline = !IsOnline();
        if (wasOffline && !offline)
        {
            Debug.Log("[CaseSyncManager] Internet recovered — triggering dirty upload.");
            // Reconnecting resets the backoff, so the next retry after reconnect waits the base 30
            // s.
            currentRetryDelay = RETRY_BASE_SECONDS;
            _ = PushDirtyQueueAsync();
            _ = FlushDeleteQueueAsync();
        }
        wasOffline = offline;
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus) return;
        if (!IsOnline() || patients == null) return;
        var user = database?.getUserAuthInfo();
        if (user == null || string.IsNullOrEmpty(user.localId)) return;
        Debug.Log("[CaseSyncManager] App gained focus — triggering lightweight sync.");
        RunBackgroundSync(user.localId);
    }

    private IEnumerator PeriodicSyncCoroutine()
    {
        // Give the app time to fully start before the first background sync.
        yield return new UnityEngine.WaitForSecondsRealtime(15f);
        // Backoff for infrequent updates: idle → 30s, growing ×1.5 up to 180s;
        // while a case is open the interval is pinned at 30s and no sync runs.
        float idleInterval = 30f;
        while (true)
        {
            bool editing = !string.IsNullOrEmpty(currentlyOpenPatientId);
            // An open case polls every 30 s but never syncs. Idle polling grows 30 → 45 → 67.5 …
            // up to 180 s and resets when a case is opened.
            yield return new UnityEngine.WaitForSecondsRealtime(editing ? 30f : idleInterval);
            if (this == null) yield break;
            if (!string.IsNullOrEmpty(currentlyOpenPatientId)) { idleInterval = 30f; continue; }
            idleInterval = UnityEngine.Mathf.Min(idleInterval * 1.5f, 180f);
            if (!IsOnline()) continue;
            if (patients == null) continue;          // not signed in / startup sync not done yet
            var user = database?.getUserAuthInfo();
            if (user == null) continue;
            if (string.IsNullOrEmpty(user.token)) continue;

            RunBackgroundSync(user.localId);
        }
    }

    /// <summary>
    /// Lightweight background sync — category sync, discovery, status refresh, queue flushes
    /// and (optionally) a dirty push. Skips if a sync cycle is running or a case is open.
    /// </summary>
    private async void RunBackgroundSync(string doctorId)
    {
        // Never run background sync while a case is open (user is editing).
        if (!string.IsNullOrEmpty(currentlyOpenPatientId))
        {
            Debug.Log("[CaseSyncManager] Background sync skipped — a case is open (editing).");
            return;
        }
        // One sync cycle at a time.
        if (syncCycleRunning)
        {
            Debug.Log("[CaseSyncManager] Background sync skipped — a sync cycle is already running.");
            return;
        }

        syncCycleRunning = true;
        try
        {
            // A destroyed MonoBehaviour compares equal to null after an await, so each step checks
            // before touching fields.
            if (this == null) return;   // object destroyed between coroutine ticks
            Debug.Log($"[CaseSyncManager] ── Background sync ──");

            string token = await GetValidTokenAsync();
            if (this == null) return;
            if (string.IsNullOrEmpty(token))
            {
                // A token failure counts toward sign-out only when the whole token check fails.
                // Any success resets the counter below, so three failures in a row are needed.
                consecutiveTokenFailures++;
                Debug.LogWarning($"[CaseSyncManager] BG sync: no valid token (failure #{consecutiveTokenFailures}), skipping.");
                // The alert fires on the third failure and again on every later failure until a
                // token is obtained.
                if (consecutiveTokenFailures >= 3 && mainRouter != null)
                {
                    Debug.LogError("[CaseSyncManager] Device appears disconnected — redirecting to sign-in.");
                    mainRouter.showOkAlert(
                        "Session Expired",
                        "Your device has been disconnected. Please sign in again.",
                        () => { if (mainRouter != null) mainRouter.showSignInScreen(); }
                    );
                }
                return;
            }
            consecutiveTokenFailures = 0;

            // Phase 0.5b — re-fetch server categories FIRST (pull only), mirrors Phase 0.5
            try { if (this != null) await SyncCategoriesFromCloudAsync(token, doctorId); }
            catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] BG category sync: {ex.Message}"); }

            // Phase 0.7b — push any local category changes still in the durable queue
            if (this == null) return;
            try { if (this != null) await FlushCategoryQueueAsync(token); }
            catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] BG category flush: {ex.Message}"); }

            // The in-memory dirty set is rebuilt from the durable queue after the flush. Only ids
            // whose push is still pending keep blocking cloud category overrides in discovery.
            var pending = LoadCategoryQueue();
            localCategoryDirty.Clear();
            foreach (var kvp in pending) localCategoryDirty.Add(kvp.Key);

            // Phase 1.5b — discover new cloud patients
            try { if (this != null) await DiscoverNewCloudPatientsAsync(token, doctorId); }
            catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] BG discovery: {ex.Message}"); }

            // Phase 1b — refresh UI sync status for patients WITHOUT downloading
            try { if (this != null) await RefreshSyncStatusAsync(token); }
            catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] BG status refresh: {ex.Message}"); }

            // Phase 2 — flush notes queue
            try { if (this != null) await FlushNotesQueueAsync(token); }
            catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] BG notes flush: {ex.Message}"); }

            // Phase 2b — flush steps queue
            try { if (this != null) await FlushStepsQueueAsync(token); }
            catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] BG steps flush: {ex.Message}"); }

            // Phase 3 — push dirty vis files (gated by SyncBackgroundPush)
            if (TeldezoFeatureFlags.SyncBackgroundPush)
            {
                try { if (this != null) await PushDirtyQueueAsync(); }
                catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] BG push: {ex.Message}"); }
            }

            if (this != null) Debug.Log($"[CaseSyncManager] ── Background sync done ──");
        }
        catch (Exception ex)
        {
            if (this != null) Debug.LogWarning($"[CaseSyncManager] Background sync failed: {ex.Message}");
        }
        finally
        {
            // The cycle flag is cleared in finally, so a failed cycle never blocks later syncs.
            syncCycleRunning = false;
        }
    }

    /// <summary>
    /// Returns a valid (non-expired) access token, refreshing it first if near expiry.
    /// This prevents silent background failures.
    /// </summary>
    private async System.Threading.Tasks.Task<string> GetValidTokenAsync()
    {
        var user = database?.getUserAuthInfo();
        if (user == null || string.IsNullOrEmpty(user.token)) return null;

        // Simple JWT expiry check — decode payload (base64) to read exp claim.
        try
        {
            string[] parts = user.token.Split('.');
            if (parts.Length == 3)
            {
                // Pad base64 to multiple of 4
                string payloadB64 = parts[1];
                // Base64url drops padding, and Convert.FromBase64String needs a length that is a
                // multiple of 4. For example, a 22-character payload gets 2 '=' (4 - 22 % 4 = 2),
                // and a length that is already a multiple gives pad 4, which adds nothing.
                int pad = 4 - payloadB64.Length % 4;
                if (pad < 4) payloadB64 += new string('=', pad);
                // JWT uses the URL-safe alphabet, so '-' and '_' are mapped back to '+' and '/'
                // before decoding.
                payloadB64 = payloadB64.Replace('-', '+').Replace('_', '/');
                byte[] bytes = Convert.FromBase64String(payloadB64);
                string json = System.Text.Encoding.UTF8.GetString(bytes);
                // Find "exp":NNNNNNNNNN in the JSON string
                int expIdx = json.IndexOf("\"exp\":");
                if (expIdx >= 0)
                {
                    // The offset is 6, the length of "exp": including both quotes and the colon.
                    // The number runs up to the next ',' or '}'.
                    int start = expIdx + 6;
                    int end = json.IndexOfAny(new char[] { ',', '}' }, start);
                    if (end > start && long.TryParse(json.Substring(start, end - start).Trim(), out long exp))
                    {
                        var expiry = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
                        double minsLeft = (expiry - DateTime.UtcNow).TotalMinutes;
                        Debug.Log($"[CaseSyncManager] Token expires in {minsLeft:F1} min");
                        // Refresh starts inside the last 5 minutes, so a token does not expire
                        // during a long upload that begins with it.
                        if (minsLeft < 5)
                        {
                            Debug.Log("[CaseSyncManager] Token near expiry — refreshing...");
                            string newToken = await networkingDataSource.TryRefreshTokenAsync();
                            if (!string.IsNullOrEmpty(newToken)) return newToken;
                            // Under TokenRefreshSingleFlight, an already-expired token is not
                            // returned after a failed refresh, and callers see "no token".
                            // Otherwise the old token is returned and the server decides.
                            if (TeldezoFeatureFlags.TokenRefreshSingleFlight && minsLeft <= 0)
                            {
                                Debug.LogWarning("[CaseSyncManager] Token refresh failed and token already expired — no valid token.");
                                return null;
                            }
                            Debug.LogWarning("[CaseSyncManager] Token refresh failed — using existing");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Token expiry check failed: {ex.Message}");
        }

        return user.token;
    }

    // ==================================================
    // Startup sync
    // ==================================================

    /// <summary>
    /// Re-points this manager's working list at the live list instance the UI holds
    /// (a fresh load replaces the whole patient list) and re-validates the on-disk
    /// sync state against the signed-in doctor.
    /// </summary>
    public void RebindPatientList(List<Patient> patientList)
    {
        if (patientList == null) return;          // failed login: keep the current list
        patients = patientList;
        // Re-validate the on-disk sync state against the signed-in doctor.
        EnsureSyncStateBelongsToDoctor(DoctorId);
    }

    /// <summary>
    /// Called after startApp() completes and the patient list is populated.
    /// 1. Link unlinked patients, sync categories and flush the durable queues
    /// 2. Pull phase: fetch cloud metadata, flush deletes, discover new cloud patients
    /// 3. Upload phase: push the dirty queue and upload unsynced .vis files
    /// </summary>
    public async void RunStartupSync(List<Patient> patientList)
    {
        // The list is bound before the online check, so an offline start still has a working list
        // for the background loop and the hooks.
        patients = patientList;

        // Re-validate the on-disk sync state against the signed-in doctor before
        // anything below reads it.
        EnsureSyncStateBelongsToDoctor(DoctorId);

        // Repair stale manifest paths (e.g. iOS container UUID changes) before any file checks run.
        RepairManifestPaths();

        if (!IsOnline())
        {
            Debug.Log("[CaseSyncManager] Offline — skipping startup sync.");
            return;
        }

        var user = database?.getUserAuthInfo();
        if (user == null || string.IsNullOrEmpty(user.token))
        {
            Debug.LogWarning("[CaseSyncManager] Not logged in, skipping startup sync.");
            return;
        }

        // Never start a second sync cycle while one is running.
        if (syncCycleRunning)
        {
            Debug.Log("[CaseSyncManager] Startup sync skipped — a sync cycle is already running.");
            return;
        }

        string token = await GetValidTokenAsync();
        if (string.IsNullOrEmpty(token))
        {
            Debug.LogWarning("[CaseSyncManager] Could not obtain valid token, skipping sync.");
            return;
        }

        syncCycleRunning = true;
        // The denial flag is reset once per startup, so a newly granted license takes effect on
        // the next launch without a manual retry.
        serverSyncDenied = false;   // reset per sync cycle (fresh workspace / login)
        try
        {
            Debug.Log("[CaseSyncManager] ===== Starting sync =====");
            NotifyProgress("Syncing...", 0.1f);

            // Durable local queues are the source of truth for device changes. Re-mark
            // them dirty in this session so UI/state survives restart and background ticks.
            var pendingCategoryQueue = LoadCategoryQueue();
            localCategoryDirty.Clear();
            foreach (var kvp in pendingCategoryQueue)
            {
                localCategoryDirty.Add(kvp.Key);
                var p = patients?.FirstOrDefault(p => p.supabaseId == kvp.Key);
                if (p != null) SetSyncStatus(p, "pending_category");
            }

            // Phase 0: link any remaining patients with no supabaseId (retroactive linking)
            Debug.Log("[CaseSyncManager] Phase 0: Linking unlinked patients...");
            // Linking runs first so newly linked cases take part in every later phase, including
            // the pull and push.
            await LinkUnlinkedPatientsAsync(user.token, user.localId);

            // Phase 0.5: pull server categories BEFORE any push (never clobber cloud)
            Debug.Log("[CaseSyncManager] Phase 0.5: Syncing categories from cloud...");
            try { await SyncCategoriesFromCloudAsync(user.token, user.localId); }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Category sync failed, continuing: {ex.Message}"); }

            // Phase 0.7: flush durable category queue — changes whose push failed before restart
            Debug.Log("[CaseSyncManager] Phase 0.7: Flushing pending category changes...");
            try { await FlushCategoryQueueAsync(user.token); }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Category flush failed, continuing: {ex.Message}"); }

            // Phase 0.8: flush notes queue — notes edits that didn't reach cloud before quit
            try { await FlushNotesQueueAsync(user.token); }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Notes flush failed, continuing: {ex.Message}"); }

            // Phase 0.9: flush steps queue — step count changes that didn't reach cloud before quit
            try { await FlushStepsQueueAsync(user.token); }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Steps flush failed, continuing: {ex.Message}"); }

            // Phase 1: pull — check cloud metadata
            NotifyProgress("Checking cloud...", 0.3f);
            Debug.Log("[CaseSyncManager] Phase 1: Pull phase...");
            try { await PullPhaseAsync(user.token); }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Pull phase failed, continuing: {ex.Message}"); }

            // Phase 1a: flush delete queue BEFORE new-patient discovery — otherwise discovery
            // re-creates the local copy of a patient whose soft-delete hasn't reached the cloud yet.
            try { await FlushDeleteQueueAsync(); }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Delete-queue flush failed, continuing: {ex.Message}"); }

            // Phase 1.5: discover new cloud patients created on other devices
            Debug.Log("[CaseSyncManager] Phase 1.5: Discovering new cloud patients...");
            try { await DiscoverNewCloudPatientsAsync(token, user.localId); }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Discovery failed, continuing: {ex.Message}"); }

            // Phase 2: push dirty queue (files not yet uploaded)
            NotifyProgress("Uploading changes...", 0.6f);
            Debug.Log("[CaseSyncManager] Phase 2: Push dirty queue...");
            await PushDirtyQueueAsync();

            // Phase 3: upload linked local patients whose .vis never reached the cloud
            Debug.Log("[CaseSyncManager] Phase 3: Upload unlinked vis files...");
            await UploadUnlinkedVisFiles();

            NotifyProgress("Sync complete", 1.0f);
            Debug.Log("[CaseSyncManager] ===== Sync complete =====");

            // Download avatar thumbnails in the background.
            if (TeldezoFeatureFlags.CloudPhotosEnabled)
                _ = DownloadAvatarThumbnailsAsync(token, user.localId);

            // The "Sync complete" message stays visible for 1.5 s before it is cleared.
            await System.Threading.Tasks.Task.Delay(1500);
            NotifyProgress("", -1f);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[CaseSyncManager] Sync failed: {ex.Message}\n{ex.StackTrace}");
            NotifyProgress("Sync failed", -1f);
        }
        finally
        {
            syncCycleRunning = false;
        }
    }

    /// <summary>Downloads avatar photos for all synced patients from
    /// &lt;doctorId&gt;/&lt;supabaseId&gt;/photos/ and shrinks them to thumbnails.
    /// Silent, no UI indicator. Skips patients that already have a local file.</summary>
    private async System.Threading.Tasks.Task DownloadAvatarThumbnailsAsync(string token, string doctorId)
    {
        if (patients == null) return;
        int downloaded = 0;
        foreach (var patient in patients)
        {
            if (string.IsNullOrEmpty(patient.avatarPhoto) || string.IsNullOrEmpty(patient.supabaseId)) continue;
            try
            {
                // Skip if local file already exists — even if small (may be a valid cached thumbnail)
                string localDir = System.IO.Path.Combine(
                    Application.persistentDataPath, "patients", patient.id, "photos");
                string localPath = System.IO.Path.Combine(localDir, patient.avatarPhoto);
                // A non-empty local file is taken as already present, so thumbnails shrunk on an
                // earlier run are not downloaded again.
                if (System.IO.File.Exists(localPath) && new System.IO.FileInfo(localPath).Length > 0)
                    continue;

                System.IO.Directory.CreateDirectory(localDir);
                string storagePath = doctorId + "/" + patient.supabaseId + "/photos/" + patient.avatarPhoto;
                await networkingDataSource.DownloadFileAsync(token, storagePath, localPath, CancellationToken.None);

                // Resize to ~200px thumbnail for UI display (saves memory vs full resolution)
                ResizeToThumbnail(localPath, 200);

                downloaded++;
                Debug.Log($"[CaseSyncManager] Avatar thumb downloaded: {patient.name} → {patient.avatarPhoto}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] Avatar thumb download failed for {patient.name}: {ex.Message}");
            }
        }
        if (downloaded > 0)
        {
            Debug.Log($"[CaseSyncManager] Downloaded {downloaded} avatar thumbnail(s)");
            OnCategoriesUpdated?.Invoke(); // Force UI refresh for newly downloaded avatars
        }
    }

    /// <summary>Resizes a JPG to maxWidth while keeping aspect ratio.</summary>
    private void ResizeToThumbnail(string path, int maxWidth)
    {
        try
        {
            byte[] data = System.IO.File.ReadAllBytes(path);
            var src = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(src, data)) return;
            // An image no wider than maxWidth is left as is. For example, a 1600×1200 image at
            // maxWidth 200 becomes 200×150 (scale 0.125).
            if (src.width <= maxWidth) { Destroy(src); return; } // Already small
            float scale = (float)maxWidth / src.width;
            int newW = maxWidth;
            int newH = Mathf.RoundToInt(src.height * scale);
            RenderTexture rt = RenderTexture.GetTemporary(newW, newH);
            RenderTexture.active = rt;
            Graphics.Blit(src, rt);
            var resized = new Texture2D(newW, newH, TextureFormat.RGB24, false);
            resized.ReadPixels(new Rect(0, 0, newW, newH), 0, 0);
            resized.Apply();
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);
            byte[] thumbBytes = ImageConversion.EncodeToJPG(resized, 75);
            System.IO.File.WriteAllBytes(path, thumbBytes);
            Destroy(src);
            Destroy(resized);
        }
        catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] Thumbnail resize failed: {ex.Message}"); }
    }

    /// <summary>
    /// Flushes all pending local category changes to Supabase.
    /// Called on startup and by the background sync — ensures category changes made
    /// while offline are never lost.
    /// </summary>
    private async System.Threading.Tasks.Task FlushCategoryQueueAsync(string token)
    {
        var queue = LoadCategoryQueue();
        if (queue.Count == 0)
        {
            Debug.Log("[CaseSyncManager] No pending category changes.");
            return;
        }

        Debug.Log($"[CaseSyncManager] Flushing {queue.Count} pending category change(s)...");
        var succeeded = new System.Collections.Generic.List<string>();

        foreach (var kvp in queue)
        {
            string supabaseId = kvp.Key;
            string category   = kvp.Value;
            try
            {
                // PATCH via PostgREST directly
                string url = networkingDataSource.baseUrl + "rest/v1/patients?id=eq." + supabaseId;
                string json = $"{{\"category\":\"{category.Replace("\"", "\\\"")}\"}}";
                var req = new System.Net.Http.HttpRequestMessage(
                    new System.Net.Http.HttpMethod("PATCH"), url);
                req.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                req.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                req.Content = new System.Net.Http.StringContent(
                    json, System.Text.Encoding.UTF8, "application/json");
                var client = new System.Net.Http.HttpClient();
                var response = await client.SendAsync(req);
                if (response.IsSuccessStatusCode)
                {
                    Debug.Log($"[CaseSyncManager] Flushed category: {supabaseId} → {category}");
                    succeeded.Add(supabaseId);
                    localCategoryDirty.Remove(supabaseId);
                }
                else
                {
                    string err = await response.Content.ReadAsStringAsync();
                    Debug.LogWarning($"[CaseSyncManager] Category flush failed for {supabaseId}: {err}");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] Category flush error for {supabaseId}: {ex.Message}");
            }
        }

        if (succeeded.Count > 0)
        {
            foreach (var id in succeeded) queue.Remove(id);
            SaveCategoryQueue(queue);
            Debug.Log($"[CaseSyncManager] {succeeded.Count}/{succeeded.Count + queue.Count} category changes flushed.");
        }
    }

    /// <summary>
    /// Fetches category_labels from Supabase and updates MainScreenController.
    /// Called in Phase 0.5 — before any push, so local must learn cloud state first.
    /// </summary>
    private async System.Threading.Tasks.Task SyncCategoriesFromCloudAsync(string token, string doctorId)
    {
        if (networkingDataSource == null) return;
        string json = await networkingDataSource.FetchCategoryLabelsAsync(token, doctorId);
        if (string.IsNullOrEmpty(json) || json == "[]")
        {
            Debug.Log("[CaseSyncManager] No category_labels found, using defaults.");
            return;
        }

        var labels = ParseCategoryLabelsFromResponse(json);
        if (labels == null || labels.Count == 0)
        {
            Debug.Log("[CaseSyncManager] category_labels empty or parse failed.");
            return;
        }

        // Find MainScreenController via MainRouter or scene search.
        MainScreenController ctrl = null;
        if (mainRouter != null) ctrl = mainRouter.GetComponentInChildren<MainScreenController>(true);
        if (ctrl == null)
        {
            var go = GameObject.Find("MainScreen");
            if (go != null) ctrl = go.GetComponent<MainScreenController>();
        }

        if (ctrl != null)
        {
            ctrl.UpdateCategoriesFromCloud(labels);

            // Remap local patient categories too if label names changed
            // e.g. "Active Cases" → "Aktívne Prípady". Without this the GetPatientsByCategory
            // filter never matches the new key and patients disappear from the tab.
            if (RemapLocalPatientCategories(labels))
            {
                SavePatients();
                Debug.Log("[CaseSyncManager] Patient categories remapped to new labels.");
            }

            // Notify UI that cloud label update arrived so the active tab refreshes immediately.
            OnCategoriesUpdated?.Invoke();
        }
        else
        {
            Debug.LogWarning("[CaseSyncManager] MainScreenController not found, categories not updated.");
        }
    }

    /// <summary>
    /// If category_labels rename a category key (e.g. "Active Cases" → "Aktívne Prípady"),
    /// patients stored under the old key must be updated or they vanish from the tab filter.
    /// Patients with a pending change in the category queue are left alone.
    /// </summary>
    private bool RemapLocalPatientCategories(System.Collections.Generic.Dictionary<string, string> labels)
    {
        if (patients == null || labels == null) return false;

        // Build old-name→new-name map by comparing with the defaults.
        var oldKeyToNew = new System.Collections.Generic.Dictionary<string, string>();
        var defaultKeys = new System.Collections.Generic.Dictionary<string, string>
        {
            { "new_cases",              "New Cases" },
            { "active_cases",           "Active Cases" },
            { "discontinued_cases",     "Discontinued Cases" },
            { "demo_cases",             "Demo Cases" }
        };
        foreach (var kvp in labels)
        {
            // "__order__" and "__deleted__" are control entries in the labels object, not category
            // renames.
            if (kvp.Key == "__order__" || kvp.Value == "__deleted__") continue;
            // Only built-in keys whose label differs from the default are remapped. For example,
            // active_cases → "Aktívne Prípady" moves patients stored as "Active Cases".
            if (defaultKeys.TryGetValue(kvp.Key, out string defaultName) && kvp.Value != defaultName)
                oldKeyToNew[defaultName] = kvp.Value;
        }
        if (oldKeyToNew.Count == 0) return false;

        // Also check the category queue — patients with pending category changes
        // should keep their queued category, not be overwritten by cloud.
        bool changed = false;
        var queue = LoadCategoryQueue();

        foreach (var patient in patients)
        {
            // Skip patients with pending category changes — preserve their queued category.
            if (!string.IsNullOrEmpty(patient.supabaseId) && queue.ContainsKey(patient.supabaseId)) continue;

            if (!string.IsNullOrEmpty(patient.category) && oldKeyToNew.TryGetValue(patient.category, out string newName))
            {
                Debug.Log($"[CaseSyncManager] Remapping '{patient.name}': '{patient.category}' → '{newName}'");
                patient.category = newName;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Parses the "category_labels" object from Supabase REST response.
    /// Example: `{"category_labels":{"active_cases":"Aktívne Prípady","new_cases":"New Cases"}}`
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> ParseCategoryLabelsFromResponse(string json)
    {
        var result = new System.Collections.Generic.Dictionary<string, string>();
        try
        {
            string key = "\"category_labels\":";
            int keyIdx = json.IndexOf(key);
            if (keyIdx < 0) return result;

            int objStart = json.IndexOf('{', keyIdx + key.Length);
            if (objStart < 0) return result;

            int depth = 0; int objEnd = -1;
            for (int i = objStart; i < json.Length; i++)
            {
                if (json[i] == '{') depth++;
                // This brace depth counter finds the end of the nested labels object. Braces
                // inside quoted strings are counted too.
                if (json[i] == '}') { depth--; if (depth == 0) { objEnd = i; break; } }
            }
            if (objEnd < 0) return result;

            string inner = json.Substring(objStart + 1, objEnd - objStart - 1).Trim();
            if (string.IsNullOrEmpty(inner)) return result;

            // Split on commas not inside quotes
            var pairs = SplitJsonPairs(inner);
            foreach (var pair in pairs)
            {
                // Pairs are split at the first colon, so a colon inside a key would cut the key
                // short.
                int colonIdx = pair.IndexOf(':');
                if (colonIdx < 0) continue;
                string k = pair.Substring(0, colonIdx).Trim().Trim('"');
                string v = pair.Substring(colonIdx + 1).Trim().Trim('"');
                if (!string.IsNullOrEmpty(k)) result[k] = v;
            }
            Debug.Log($"[CaseSyncManager] Parsed {result.Count} category labels from cloud");
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Failed to parse category_labels: {ex.Message}");
        }
        return result;
    }

    private System.Collections.Generic.List<string> SplitJsonPairs(string inner)
    {
        var pairs = new System.Collections.Generic.List<string>();
        bool inString = false;
        int start = 0;
        for (int i = 0; i < inner.Length; i++)
        {
            // Commas inside quoted values do not split pairs. Escaped quotes are not tracked, so
            // the quote toggle is naive.
            if (inner[i] == '"') inString = !inString;
            if (inner[i] == ',' && !inString)
            {
                pairs.Add(inner.Substring(start, i - start));
                start = i + 1;
            }
        }
        if (start < inner.Length) pairs.Add(inner.Substring(start));
        return pairs;
    }

    // ==================================================
    // Manual fullsync (user-triggered)
    // ==================================================

    /// <summary>
    /// Force upload the CURRENTLY OPEN case — called by the manual "Upload changes"
    /// button. Works regardless of the auto-upload setting.
    /// Waits for any in-flight background upload first so two uploads never race.
    /// </summary>
    public async void ForceUploadOpenCase(string caseId, string localVisPath)
    {
        // With SyncUploadFeedback off, the button runs a full force sync instead of the
        // single-case upload.
        if (!TeldezoFeatureFlags.SyncUploadFeedback) { ForceSync(); return; }
        if (forceUploadRunning)
        {
            Debug.Log("[CaseSyncManager] Force upload skipped — already running.");
            return;
        }
        if (string.IsNullOrEmpty(caseId))
        {
            NotifyProgress("", -1f);
            return;
        }
        if (string.IsNullOrEmpty(localVisPath) || !File.Exists(localVisPath))
        {
            Debug.LogWarning("[CaseSyncManager] Force upload skipped — no local file.");
            NotifyProgress("Sync failed — no local file", -1f);
            return;
        }
        if (!IsOnline())
        {
            Debug.Log("[CaseSyncManager] Force upload skipped — offline.");
            NotifyProgress("", -1f);
            return;
        }

        var linkedPatient = FindPatient(caseId);
        if (linkedPatient != null && linkedPatient.isExported)
        {
            Debug.LogWarning("[CaseSyncManager] Force upload blocked — case is exported (read-only).");
            NotifyProgress("Sync failed — case is exported", -1f);
            return;
        }
        // Trial plans under seat-based licensing stay local-only, so nothing is uploaded.
        if (TeldezoFeatureFlags.SeatBasedLicensing && SubscriptionRepository.IsTrialPlan)
        {
            Debug.Log("[CaseSyncManager] Force upload skipped — trial plan is local-only.");
            NotifyProgress("", -1f);
            return;
        }

        forceUploadRunning = true;
        try
        {
            NotifyProgress("Uploading case...", 0.3f);
            // Wait for any in-flight background upload of THIS case so two uploads
            // never race on the same session path.
            var inflight = activeUploadTask;
            if (inflight != null && !inflight.IsCompleted)
            {
                Debug.Log("[CaseSyncManager] Force upload — waiting for in-flight upload.");
                // The wait for the background upload is capped at 60 s, so a stalled transfer
                // cannot hang the manual button. After that, uploadGate still serialises the two.
                await Task.WhenAny(inflight, Task.Delay(60000));
            }

            // This polls every 500 ms for up to 120 tries, about 60 s, waiting for another sync to
            // release isSyncing.
            for (int i = 0; i < 120 && isSyncing; i++)
                await Task.Delay(500);
            if (isSyncing)
            {
                Debug.Log("[CaseSyncManager] Force upload — sync busy, left to background retry.");
                NotifyProgress("", -1f);
                return;
            }

            // Force only changes WHEN upload is triggered — same upload path as normal sync.
            if (cacheManager == null || cacheManager.NeedsUpload(caseId))
            {
                serverSyncDenied = false;   // manual retry clears a license-gate denial
                // Setting these two fields makes the forced upload pass the same gates as an
                // ordinary upload: the session counts as changed and the debounce is bypassed.
                sessionHasChanges = true;
                lastBackgroundUpload = DateTime.MinValue;  // bypass the background debounce
                Task task = DoSessionUploadAsync(caseId, localVisPath, false);
                var activeTask = activeUploadTask;
                // The forced task becomes the tracked in-flight upload only when none is running.
                // The close path then waits for it instead of racing it.
                if (activeTask == null || activeTask.IsCompleted)
                    activeUploadTask = task;
                await task;
            }

            // The outcome is read from state, because DoSessionUploadAsync reports denial,
            // conflict and failure through flags rather than exceptions.
            if (serverSyncDenied)
            {
                Debug.LogWarning("[CaseSyncManager] Force upload denied by server (license gate).");
                NotifyProgress("Sync failed — not enabled for this account", -1f);
                return;
            }
            if (IsConflictPending(caseId))
            {
                // The server holds a newer MAIN version; the case stays dirty for a later retry.
                Debug.LogWarning("[CaseSyncManager] Force upload: cloud has a newer main version.");
                NotifyProgress("Sync failed — cloud has a newer version", -1f);
                return;
            }
            if (cacheManager != null && cacheManager.NeedsUpload(caseId))
            {
                Debug.LogWarning("[CaseSyncManager] Force upload not confirmed — still pending.");
                NotifyProgress("Sync failed", -1f);
                return;
            }

            NotifyProgress("Sync complete", 1.0f);
            await Task.Delay(1200);
            NotifyProgress("", -1f);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[CaseSyncManager] Force upload failed: {ex.Message}");
            NotifyProgress("Sync failed", -1f);
        }
        finally
        {
            forceUploadRunning = false;
            // The shared indicator flag is reset so a later background upload can show its own
            // progress again.
            uploadIndicatorShown = false;
        }
    }
    /// <summary>
    /// User-triggered manual sync. Pull + discover + push, identical flow to startup
    /// sync but without category/notes/steps flushers (those run on their own schedule).
    /// </summary>
    public async void ForceSync()
    {
        if (isSyncing)
        {
            Debug.Log("[CaseSyncManager] Force sync skipped — already syncing.");
            return;
        }
        if (!IsOnline())
        {
            Debug.Log("[CaseSyncManager] Force sync skipped — offline.");
            return;
        }

        var user = database?.getUserAuthInfo();
        if (user == null || string.IsNullOrEmpty(user.token)) return;

        isSyncing = true;
        try
        {
            Debug.Log("[CaseSyncManager] ===== Force sync (user-triggered) =====");
            NotifyProgress("Syncing...", 0.1f);

            NotifyProgress("Downloading changes...", 0.2f);
            try { await PullPhaseAsync(user.token); }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Force pull failed: {ex.Message}"); }

            NotifyProgress("Discovering new cases...", 0.4f);
            try { await DiscoverNewCloudPatientsAsync(user.token, user.localId); }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Force discovery failed: {ex.Message}"); }

            NotifyProgress("Uploading changes...", 0.6f);
            await PushDirtyQueueAsync();

            NotifyProgress("Uploading new cases...", 0.8f);
            await UploadUnlinkedVisFiles();

            NotifyProgress("Sync complete", 1.0f);
            Debug.Log("[CaseSyncManager] ===== Force sync complete =====");
            await Task.Delay(1500);
            NotifyProgress("", -1f);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[CaseSyncManager] Force sync failed: {ex.Message}");
            NotifyProgress("Sync failed", -1f);
        }
        finally
        {
            isSyncing = false;
        }
    }

    // ==================================================
    // Editing session: debounced background uploads
    // ==================================================

    /// <summary>
    /// Call when a new editing session opens (case opened).
    /// Clears the per-session version so the next save registers a new version in the DB.
    /// </summary>
    public void StartNewSession(string patientId = null)
    {
        if (!string.IsNullOrEmpty(patientId))
        {
            sessionVersionIdByPatient.Remove(patientId);
            sessionStoragePathByPatient.Remove(patientId);
        }
        sessionHasChanges = false;
        pendingUploadRequested = false;
        activeUploadTask = null;
        // Reset debounce so the first save of a new session always uploads.
        lastBackgroundUpload = DateTime.MinValue;
        Debug.Log("[CaseSyncManager] New editing session started.");
    }

    /// <summary>
    /// Background auto-save upload — called after a local save.
    /// Fires at most once per 30s per session; a skipped save is flushed on the trailing
    /// edge when SyncDebounceTrailing is on. Saves always write to disk locally.
    /// </summary>
    public async void TriggerBackgroundUpload(string patientId, string localVisPath)
    {
        if (!IsOnline()) return;
        // Only sessions with a real user edit upload. Merely opening and saving a case does not.
        if (!sessionHasChanges) return;

        // Skip upload for exported cases — they should be completely locked.
        var linkedPatient = FindPatient(patientId);
        if (linkedPatient != null && linkedPatient.isExported) return;

        // This is the debounce window. For example, a save 10 s after the last upload is 20 s
        // short of the 30 s window and is not uploaded now. With SyncDebounceTrailing it is
        // remembered and flushed when the window ends; otherwise it waits for a later save or the
        // close-upload.
        if ((DateTime.UtcNow - lastBackgroundUpload).TotalSeconds < BACKGROUND_UPLOAD_DEBOUNCE_SECONDS)
        {
            if (TeldezoFeatureFlags.SyncDebounceTrailing)
            {
                // Only the newest skipped save is kept. Every save writes the same session file,
                // so uploading the latest path covers the earlier ones.
                debouncedPatientId = patientId;
                debouncedVisPath = localVisPath;
                // At most one flush coroutine runs at a time. Later saves inside the window only
                // overwrite the remembered patient and path.
                if (debounceFlushCoroutine == null)
                    debounceFlushCoroutine = StartCoroutine(DebouncedUploadFlush());
                Debug.Log("[CaseSyncManager] Background upload debounced — flush scheduled.");
            }
            else
            {
                Debug.Log("[CaseSyncManager] Background upload debounced — skipping.");
            }
            return;
        }

        // Upload already running — mark that another is needed after this one
        // finishes instead of launching a second concurrent upload on the same path.
        if (activeUploadTask != null && !activeUploadTask.IsCompleted)
        {
            pendingUploadRequested = true;
            Debug.Log("[CaseSyncManager] Upload in-flight — marked pending.");
            return;
        }

        // The window starts when the upload starts, not when it finishes, so a slow upload does
        // not stretch the gap before the next one.
        lastBackgroundUpload = DateTime.UtcNow;
        activeUploadTask = DoSessionUploadAsync(patientId, localVisPath, false);
        try { await activeUploadTask; }
        catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Background upload failed: {ex.Message}"); }

        // A save arrived while that upload was running — loop once more now that the
        // in-flight one finished, so the newest state lands.
        if (pendingUploadRequested)
        {
            pendingUploadRequested = false;
            lastBackgroundUpload = DateTime.UtcNow;
            activeUploadTask = DoSessionUploadAsync(patientId, localVisPath, false);
            try { await activeUploadTask; }
            catch (System.Exception ex) { Debug.LogWarning($"[CaseSyncManager] Pending upload failed: {ex.Message}"); }
        }
    }

    // Trailing-edge debounce — uploads the last skipped save once the window elapses,
    // so a burst of saves still results in an upload without waiting for the next save.
    private IEnumerator DebouncedUploadFlush()
    {
        while (true)
        {
            // The wait is recomputed on every pass because each upload that starts moves
            // lastBackgroundUpload forward. For example, if the last upload was 12 s ago, this
            // waits 18.5 s and then checks again. If another upload started in the meantime, the
            // loop waits out the new window instead of firing early.
            double remaining = BACKGROUND_UPLOAD_DEBOUNCE_SECONDS - (DateTime.UtcNow - lastBackgroundUpload).TotalSeconds;
            if (remaining <= 0) break;
            yield return new WaitForSecondsRealtime((float)remaining + 0.5f);
        }
        // The handle is cleared before the pending save is read. A save arriving during the flush
        // can then start a fresh coroutine and will not be dropped.
        debounceFlushCoroutine = null;
        string pid = debouncedPatientId;
        string visPath = debouncedVisPath;
        debouncedPatientId = null;
        debouncedVisPath = null;
        if (string.IsNullOrEmpty(pid)) yield break;
        // A close-upload or force upload may already have pushed this case while the window was
        // open. The dirty flag is the test, so a redundant upload is skipped.
        if (cacheManager != null && !cacheManager.NeedsUpload(pid))
        {
            Debug.Log("[CaseSyncManager] Debounced flush skipped — already uploaded.");
            yield break;
        }
        Debug.Log("[CaseSyncManager] Debounced flush — uploading now.");
        // This goes back through TriggerBackgroundUpload, so the online, session-dirty, exported
        // and in-flight checks all apply again to the trailing save.
        TriggerBackgroundUpload(pid, visPath);
    }

    // ==================================================
    // Step count sync (patients table columns)
    // ==================================================

    /// <summary>
    /// Update local patient step counts.
    /// Called before upload so the latest staging depth is captured.
    /// </summary>
    public void UpdateLocalStepCounts(string patientId, int upperSteps, int lowerSteps)
    {
        if (string.IsNullOrEmpty(patientId)) return;
        var patient = FindPatient(patientId);
        if (patient != null)
        {
            patient.upperSteps = upperSteps;
            patient.lowerSteps = lowerSteps;
        }
    }

    /// <summary>
    /// PATCH step count columns on the patients table in Supabase.
    /// Reads the live TimelineController; does nothing when no timeline is loaded.
    /// </summary>
    private async System.Threading.Tasks.Task PushStepCountsAsync(string supabaseId)
    {
        if (string.IsNullOrEmpty(supabaseId)) return;
        try
        {
            // Read from live TimelineController — don't rely on potentially-zero patient.upperSteps
            var tl = UnityEngine.Object.FindAnyObjectByType<TimelineController>(FindObjectsInactive.Include);
            if (tl == null) return;
            int upper = Mathf.Max(0, tl.actualUpperJawSteps);
            int lower = Mathf.Max(0, tl.actualLowerJawSteps);

            // Always enqueue first — durable, survives restart
            EnqueueStepCounts(supabaseId, upper, lower);

            if (!IsOnline()) return; // will be flushed later by FlushStepsQueueAsync

            string path = $"rest/v1/patients?id=eq.{supabaseId}";
            string json = $"{{\"upper_steps\":{upper},\"lower_steps\":{lower}}}";
            await networkingDataSource.PatchAsync(json, path, Token);

            // Remove from queue after confirmed push
            var queue = LoadStepsQueue();
            queue.Remove(supabaseId);
            SaveStepsQueue(queue);

            Debug.Log($"[CaseSyncManager] Step counts pushed: upper={upper}, lower={lower}");
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Step count push failed (queued for retry): {ex.Message}");
        }
    }

    // ==================================================
    // Session lifecycle hooks
    // ==================================================

    private readonly System.Threading.SemaphoreSlim uploadGate = new System.Threading.SemaphoreSlim(1, 1);

    /// <summary>
    /// Called on Close button or background/app-minimize.
    /// Forces an upload regardless of rate limit.
    /// </summary>
    public async Task UploadPatientVisAsync(string patientId, string localVisPath)
    {
        if (!IsOnline())
        {
            Debug.LogWarning("[CaseSyncManager] Offline — exit upload skipped.");
            return;
        }
        if (string.IsNullOrEmpty(localVisPath) || !File.Exists(localVisPath)) return;
        // No changes this session (user just viewed/closed) — skip.
        // sessionHasChanges is set only via MarkSessionDirty.
        if (!sessionHasChanges)
        {
            Debug.Log($"[CaseSyncManager] Exit upload skipped — no changes for {patientId}.");
            return;
        }
        // Skip upload for exported cases — they should be completely locked.
        var linkedPatient = FindPatient(patientId);
        if (linkedPatient != null && linkedPatient.isExported)
        {
            Debug.LogWarning($"[CaseSyncManager] Upload blocked — case {patientId} is exported (read-only).");
            return;
        }

        // The debounced background upload may still be RUNNING at close time (slow
        // connection / large file). Wait for it first so the two uploads never race.
        var inflight = activeUploadTask;
        // The close path waits at most 15 s for an in-flight upload. After that, uploadGate still
        // orders the two, so the final upload runs after the earlier one.
        if (inflight != null && !inflight.IsCompleted)
        {
            Debug.Log("[CaseSyncManager] Waiting for in-flight background upload before exit...");
            try { await Task.WhenAny(inflight, Task.Delay(15000)); }
            catch { }
        }

        try
        {
            // The close upload is marked final, so it skips the isSyncing deferral and also
            // uploads the preview image.
            activeUploadTask = DoSessionUploadAsync(patientId, localVisPath, true);
            await activeUploadTask;
            Debug.Log($"[CaseSyncManager] Exit upload done for {patientId}.");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Exit upload failed: {ex.Message}");
        }

        // Step counts go out after the .vis upload and are not awaited. They are already queued
        // durably inside PushStepCountsAsync before any network call.
        _ = PushStepCountsSafeAsync(patientId); // fire-and-forget — must not block close
    }

    // Cached session version row ID per patient — used by the legacy (non-CAS) upload path.
    // Cleared on StartNewSession() so a fresh case open always creates a new version row.
    private readonly System.Collections.Generic.Dictionary<string, string> sessionVersionIdByPatient = new System.Collections.Generic.Dictionary<string, string>();
    // Cache of the versioned storage path per patient — one version per editing session (legacy path).
    private readonly System.Collections.Generic.Dictionary<string, string> sessionStoragePathByPatient = new System.Collections.Generic.Dictionary<string, string>();

    private async Task DoSessionUploadAsync(string patientId, string localVisPath, bool isFinal)
    {
        if (!IsOnline()) return;
        // Server already rejected uploads for this device/account (license gate).
        // No point hammering it with retries — stay local-only.
        if (serverSyncDenied)
        {
            var deniedPatient = FindPatient(patientId);
            if (deniedPatient != null) SetSyncStatus(deniedPatient, "pending");
            return;
        }
        if (string.IsNullOrEmpty(localVisPath) || !File.Exists(localVisPath)) return;

        // While a sync cycle's upload holds isSyncing, a non-final background upload is deferred
        // to the retry loop instead of queueing behind the gate. Final uploads (close, push queue)
        // still wait on the gate.
        if (isSyncing && !isFinal)
        {
            ScheduleRetry(patientId, localVisPath);
            return;
        }

        // The gate serialises every session upload (background, close, push queue, archive
        // backup), so the baseline version read below is never changed by a parallel upload of
        // this manager.
        await uploadGate.WaitAsync();
        isSyncing = true;
        var localPatient = FindPatient(patientId);
        BeginUploadActivity();
        try
        {
            string doctorId = DoctorId;
            string token = Token;
            // Returning here still runs the finally block, so the gate is released and the
            // activity counter is balanced.
            if (string.IsNullOrEmpty(doctorId) || string.IsNullOrEmpty(token)) return;

            string deviceName = SystemInfo.deviceName;

            // Include step counts + notes in every vis upload so all data
            // (edits, steps, notes) lands in ONE server call.
            int? upperSteps = null, lowerSteps = null;
            try
            {
                // Only read the live timeline when this patient is actually open (when
                // SyncStepsFromOpenCaseOnly is on) — a close-upload of patient A must
                // never read patient B's steps.
                bool allowSingletonSteps = !TeldezoFeatureFlags.SyncStepsFromOpenCaseOnly
                                           || IsPatientCurrentlyOpen(patientId);
                var tl = allowSingletonSteps
                    ? UnityEngine.Object.FindAnyObjectByType<TimelineController>(FindObjectsInactive.Include)
                    : null;
                if (tl != null)
                {
                    int liveUpper = Mathf.Max(0, tl.actualUpperJawSteps);
                    int liveLower = Mathf.Max(0, tl.actualLowerJawSteps);
                    // A live count of 0 is treated as "no timeline loaded", not as a real zero, so
                    // the stored count is used instead. Step counts are never sent as 0 from here.
                    if (liveUpper > 0) upperSteps = liveUpper;
                    if (liveLower > 0) lowerSteps = liveLower;
                }
            }
            catch (Exception) { }
            // Fallback to stored counts if live read returned 0 (scene not open)
            if (!upperSteps.HasValue)
            {
                if (localPatient?.upperSteps > 0) upperSteps = localPatient.upperSteps;
            }
            if (!lowerSteps.HasValue)
            {
                if (localPatient?.lowerSteps > 0) lowerSteps = localPatient.lowerSteps;
            }
            string notes = localPatient?.notes;
            long fileSize = new FileInfo(localVisPath).Length;

            if (!TeldezoFeatureFlags.SyncCasUpload)
            {
                await DoLegacySessionUploadAsync(patientId, localVisPath, isFinal, doctorId, token, deviceName,
                    upperSteps, lowerSteps, notes, fileSize, localPatient);
                return;
            }

            // ── CAS pass-back ──────────────────────────────────────────────
            // All content metadata rides ONE CAS RPC against the synced baseline version.
            // On conflict (baseline no longer the cloud main) the upload is stored as a
            // conflict version and the local copy is kept.
            long baseline = cacheManager.GetSyncedContentVersion(patientId);
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The GUID suffix keeps two uploads of the same case within one second from writing
            // the same object. Without it the key only has one-second resolution.
            string storagePath = TeldezoFeatureFlags.SyncUniqueStoragePath
                ? $"{doctorId}/{patientId}/v_{ts}_{System.Guid.NewGuid():N}.vis"
                : $"{doctorId}/{patientId}/v_{ts}.vis";
            // The last-saved marker is captured before the file is sent. A save that lands during
            // the upload changes it, and the case is then kept dirty below.
            string savedAtBeforeUpload = cacheManager != null ? cacheManager.GetLastSavedAt(patientId) : null;
            // The file is stored before the RPC that registers it. If the RPC then fails, the
            // object is left in storage without a version row, and the case stays pending for
            // retry.
            await networkingDataSource.UploadFileAsync(token, localVisPath, storagePath, CancellationToken.None);

            VisUploadResult casResult;
            try
            {
                casResult = await networkingDataSource.CallUploadVisVersionCasAsync(token, patientId, storagePath, baseline, null, fileSize, upperSteps, lowerSteps, notes, deviceName);
            }
            catch (Exception rpcEx)
            {
                // Edit not confirmed — keep pending.
                if (IsSyncDeniedError(rpcEx))
                {
                    serverSyncDenied = true;
                    Debug.LogWarning($"[CaseSyncManager] Sync denied by server (license gate) — keeping {patientId} local-only. {rpcEx.Message}");
                    if (localPatient != null) SetSyncStatus(localPatient, "pending");
                    return;
                }
                Debug.LogWarning($"[CaseSyncManager] CAS upload RPC failed for {patientId}: {rpcEx.Message}");
                if (localPatient != null) SetSyncStatus(localPatient, "pending");
                ScheduleRetry(patientId, localVisPath);
                return;
            }

            // An empty version id means the server did not confirm the upload. The case keeps its
            // dirty flag and the retry loop tries again.
            if (casResult == null || string.IsNullOrEmpty(casResult.version_id))
            {
                Debug.LogWarning($"[CaseSyncManager] CAS upload unconfirmed for {patientId} — keeping dirty.");
                if (localPatient != null) SetSyncStatus(localPatient, "pending");
                ScheduleRetry(patientId, localVisPath);
                return;
            }

            if (casResult.was_conflict)
            {
                if (TeldezoFeatureFlags.SyncLocalFirst)
                {
                    // The local file stays the source of truth and stays pending; the cloud
                    // main is not adopted and the local copy is never discarded.
                    Debug.LogWarning($"[CaseSyncManager] Upload conflict for {patientId} — cloud has a newer main; LOCAL COPY KEPT as source of truth (conflictPending).");
                    // Conflict-pending cases are left out of GetPushableDirtyEntries, so the retry
                    // loop will not keep re-uploading a copy the server has already refused as
                    // main.
                    cacheManager.MarkConflictPending(patientId, true);
                    if (localPatient != null) SetSyncStatus(localPatient, "update_available");
                    currentRetryDelay = RETRY_BASE_SECONDS;
                    await PruneStoragePathsAsync(token, casResult.pruned_paths);
                    return;
                }
                // SyncLocalFirst off: legacy conflict behavior — let PullPhase materialize the remote version.
                Debug.LogWarning($"[CaseSyncManager] Upload conflict for {patientId} — saved as conflict version; cloud has a newer main.");
                // Legacy conflict path: the dirty flag is cleared with no new baseline, so the
                // following pull sees the cloud main as different and downloads it over the local
                // file.
                cacheManager.OnUploadSucceeded(patientId, null, null, -1);
                if (localPatient != null) SetSyncStatus(localPatient, "update_available");
                currentRetryDelay = RETRY_BASE_SECONDS;
                await PruneStoragePathsAsync(token, casResult.pruned_paths);
                return;
            }

            if (isFinal) await UploadPreviewIfAnyAsync(token, doctorId, patientId, localVisPath);

            // The baseline becomes the content version the server assigned to this upload. The
            // next upload is compared against that number.
            cacheManager.OnUploadSucceeded(patientId, null, storagePath, casResult.content_version);
            // If a save arrived while the upload was running, the cloud no longer holds
            // the newest file — keep the case dirty so the next upload runs.
            bool savedAgain = TeldezoFeatureFlags.SyncUploadSaveGuard
                              && cacheManager != null
                              && cacheManager.GetLastSavedAt(patientId) != savedAtBeforeUpload;
            // Without this the case would be marked synced while the cloud holds an older file
            // than the disk.
            if (savedAgain)
            {
                cacheManager.MarkDirtyAgain(patientId);
                Debug.Log($"[CaseSyncManager] Newer local save during upload — case stays dirty.");
            }
            currentRetryDelay = RETRY_BASE_SECONDS;
            if (localPatient != null) SetSyncStatus(localPatient, savedAgain ? "pending" : "synced");
            await PruneStoragePathsAsync(token, casResult.pruned_paths);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Session upload failed for {patientId}: {ex.Message}");
            // Edit not confirmed — keep dirty for retry.
            if (localPatient != null) SetSyncStatus(localPatient, "pending");
            ScheduleRetry(patientId, localVisPath);
        }
        finally
        {
            isSyncing = false;
            uploadGate.Release();
            EndUploadActivity();
        }
    }

    /// <summary>
    /// Uploads the preview image that lives next to the .vis. The cloud file is
    /// &lt;doctorId&gt;/&lt;patientId&gt;/preview.jpg (single slot, overwritten on each final upload).
    /// Best-effort: no preview / zero size / any failure is treated as non-fatal.
    /// </summary>
    private async Task UploadPreviewIfAnyAsync(string token, string doctorId, string patientId, string localVisPath)
    {
        try
        {
            string dir = Path.GetDirectoryName(localVisPath);
            string localPreview = null;
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                string[] matches = Directory.GetFiles(dir, "*_preview*");
                if (matches.Length > 0) localPreview = matches[0];
            }
            // Fallback: a plain preview.jpg
            if (localPreview == null)
            {
                string legacy = Path.Combine(dir ?? "", "preview.jpg");
                if (File.Exists(legacy)) localPreview = legacy;
            }
            if (localPreview != null && File.Exists(localPreview) && new FileInfo(localPreview).Length > 0)
            {
                string previewPath = doctorId + "/" + patientId + "/preview.jpg";
                await networkingDataSource.UploadFileAsync(token, localPreview, previewPath, CancellationToken.None);
            }
        }
        catch (Exception) { /* non-critical */ }
    }

    private async Task DoLegacySessionUploadAsync(string patientId, string localVisPath, bool isFinal,
        string doctorId, string token, string deviceName,
        int? upperSteps, int? lowerSteps, string notes, long fileSize, Patient localPatient)
    {
        // Legacy (non-CAS) path: one versioned storage path and one version row per
        // editing session; repeated saves update the same row.
        bool rpcRegistered = false;
        // Legacy path: the first upload of a session creates a version row and path, and later
        // saves in the same session overwrite that file and update that same row. StartNewSession
        // clears both caches, so each case open yields one new row.
        if (!sessionVersionIdByPatient.TryGetValue(patientId, out string sessionVersionId))
            sessionVersionId = null;
        if (!sessionStoragePathByPatient.TryGetValue(patientId, out string sessionStoragePath))
            sessionStoragePath = null;

        if (sessionVersionId == null)
        {
            long newTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            sessionStoragePath = TeldezoFeatureFlags.SyncUniqueStoragePath
                ? $"{doctorId}/{patientId}/v_{newTs}_{System.Guid.NewGuid():N}.vis"
                : $"{doctorId}/{patientId}/v_{newTs}.vis";                 // legacy: 1 version/second/case
            // The path is cached before the upload. If the upload throws, the next save reuses the
            // path but still takes the create branch, because no version id was stored.
            sessionStoragePathByPatient[patientId] = sessionStoragePath;
            await networkingDataSource.UploadFileAsync(token, localVisPath, sessionStoragePath, CancellationToken.None);

            try
            {
                string versionIdOrNull = await networkingDataSource.CallUploadVisVersionAsync(
                    token, patientId, sessionStoragePath, fileSize,
                    null, false,
                    upperSteps, lowerSteps, notes,
                    deviceName, false);
                if (!string.IsNullOrEmpty(versionIdOrNull))
                {
                    sessionVersionId = versionIdOrNull;
                    sessionVersionIdByPatient[patientId] = versionIdOrNull;
                }
                rpcRegistered = true;
            }
            catch (Exception rpcEx)
            {
                if (IsSyncDeniedError(rpcEx))
                {
                    serverSyncDenied = true;
                    Debug.LogWarning($"[CaseSyncManager] Sync denied by server (license gate) — keeping {patientId} local-only.");
                    if (localPatient != null) SetSyncStatus(localPatient, "pending");
                    return;
                }
                Debug.LogWarning($"[CaseSyncManager] upload_vis_version RPC failed, fallback: {rpcEx.Message}");
                // When the versioning RPC fails, writing vis_path directly still makes other
                // devices see the new file. Success of that PATCH counts as registered.
                rpcRegistered = await UpdatePatientVisPath(patientId, sessionStoragePath);
            }
        }
        else
        {
            await networkingDataSource.UploadFileAsync(token, localVisPath, sessionStoragePath, CancellationToken.None);
            try
            {
                await networkingDataSource.CallUpdateVisVersionAsync(
                    token, sessionVersionId, sessionStoragePath, fileSize,
                    upperSteps, lowerSteps, notes);
                rpcRegistered = true;
            }
            catch (Exception rpcEx)
            {
                if (IsSyncDeniedError(rpcEx))
                {
                    serverSyncDenied = true;
                    Debug.LogWarning($"[CaseSyncManager] Sync denied by server (license gate) — keeping {patientId} local-only.");
                    if (localPatient != null) SetSyncStatus(localPatient, "pending");
                    return;
                }
                Debug.LogWarning($"[CaseSyncManager] update_vis_version RPC failed: {rpcEx.Message}");
                rpcRegistered = await UpdatePatientVisPath(patientId, sessionStoragePath);
            }
        }

        if (!rpcRegistered)
        {
            Debug.LogWarning($"[CaseSyncManager] Legacy upload for {patientId} not confirmed on server — keeping dirty for retry.");
            if (localPatient != null) SetSyncStatus(localPatient, "pending");
            ScheduleRetry(patientId, localVisPath);
            return;
        }

        if (isFinal) await UploadPreviewIfAnyAsync(token, doctorId, patientId, localVisPath);

        string serverUpdatedAt = null;
        long legacyContentVersion = -1;
        try
        {
            var meta = await networkingDataSource.GetPatientsMetadataAsync(token, new[] { patientId });
            if (meta != null && meta.Count > 0 && !string.IsNullOrEmpty(meta[0].updated_at))
                serverUpdatedAt = meta[0].updated_at;
            // A content version is adopted only under SyncLocalFirst and only when it is above 0.
            // Otherwise -1 is passed, which leaves the content-version baseline unknown.
            if (TeldezoFeatureFlags.SyncLocalFirst && meta != null && meta.Count > 0 && meta[0].vis_content_version > 0)
                legacyContentVersion = meta[0].vis_content_version;
        }
        catch (Exception) { /* non-critical: falls back to now() */ }

        cacheManager.OnUploadSucceeded(patientId, serverUpdatedAt, sessionStoragePath, legacyContentVersion);
        currentRetryDelay = RETRY_BASE_SECONDS;
        if (localPatient != null) SetSyncStatus(localPatient, "synced");
    }

    /// <summary>
    /// Called after a STL/BRACES export.
    /// Uploads the exported .vis as a separate "Exported to STL" version.
    /// Creates its OWN unique v_&lt;ts&gt;_export.vis file — never touches sessionStoragePath.
    /// </summary>
    public async Task CreateExportVersionAsync(string patientId, string localVisPath)
    {
        if (!IsOnline())
        {
            Debug.LogWarning("[CaseSyncManager] Offline — export version skipped.");
            return;
        }
        if (string.IsNullOrEmpty(localVisPath) || !File.Exists(localVisPath)) return;
        try
        {
            string doctorId = DoctorId;
            string token = Token;
            if (string.IsNullOrEmpty(doctorId) || string.IsNullOrEmpty(token)) return;

            // Each export gets its own path so it never overwrites the current session path.
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string exportPath = TeldezoFeatureFlags.SyncUniqueStoragePath
                ? $"{doctorId}/{patientId}/v_{ts}_{System.Guid.NewGuid():N}_export.vis"
                : $"{doctorId}/{patientId}/v_{ts}_export.vis";    // legacy key (collides within one second on re-export)
            await networkingDataSource.UploadFileAsync(token, localVisPath, exportPath, CancellationToken.None);

            long fileSize = new FileInfo(localVisPath).Length;
            string deviceName = SystemInfo.deviceName;
            var exportPatient = FindPatient(patientId);
            // Counts of 0 are sent as null, so an export never overwrites cloud step counts with
            // zero.
            int? upperSteps = exportPatient?.upperSteps > 0 ? exportPatient.upperSteps : (int?)null;
            int? lowerSteps = exportPatient?.lowerSteps > 0 ? exportPatient.lowerSteps : (int?)null;
            string notes = exportPatient?.notes;
            await networkingDataSource.CallUploadVisVersionAsync(
                token, patientId, exportPath, fileSize,
                "Exported to STL", false,
                upperSteps, lowerSteps, notes, deviceName,
                true);

            // Adopt the server's content version as our baseline only when it is a real
            // version (>0) and our own baseline did not move while we were asking.
            long exportContentVersion = -1;
            if (TeldezoFeatureFlags.SyncLocalFirst)
            {
                long baselineBefore = cacheManager.GetSyncedContentVersion(patientId);
                try
                {
                    var meta = await networkingDataSource.GetPatientsMetadataAsync(token, new[] { patientId });
                    if (meta != null && meta.Count > 0 && meta[0].vis_content_version > 0
                        && cacheManager.GetSyncedContentVersion(patientId) == baselineBefore)
                    {
                        exportContentVersion = meta[0].vis_content_version;
                    }
                }
                catch (Exception) { /* non-critical */ }
            }

            cacheManager.OnUploadSucceeded(patientId, null, exportPath, exportContentVersion);
            Debug.Log($"[CaseSyncManager] Export version created: {exportPath}");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Export version creation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Uploads the case viewer .visweb bake to the stable, overwritable
    /// &lt;doctorId&gt;/&lt;patientId&gt;/viewer.visweb key. Best-effort — never blocks anything.
    /// </summary>
    public async Task UploadViewerBakeAsync(string patientId, string localPath)
    {
        if (!IsOnline()) { Debug.LogWarning("[CaseSyncManager] Offline — viewer bake upload skipped."); return; }
        if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath)) return;
        try
        {
            string doctorId = DoctorId;
            string token = Token;
            if (string.IsNullOrEmpty(doctorId) || string.IsNullOrEmpty(token)) return;
            string storagePath = doctorId + "/" + patientId + "/viewer.visweb";
            await networkingDataSource.UploadFileAsync(token, localPath, storagePath, CancellationToken.None);
            Debug.Log("[CaseSyncManager] Viewer bake uploaded (stable): " + storagePath);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[CaseSyncManager] Viewer bake upload failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Step counts are NON-FATAL: the .vis content is already saved locally.
    /// Never let step-push bookkeeping throw and look like a save failure.
    /// </summary>
    private async Task PushStepCountsSafeAsync(string patientId)
    {
        try { await PushStepCountsAsync(patientId); }
        catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] Step push failed (non-fatal): {ex.Message}"); }
    }

    // ==================================================
    // Notes sync
    // ==================================================

    private UnityEngine.Coroutine notesPollingCoroutine;
    private string currentOpenPatientId;

    public void StartNotesPolling(string supabaseId)
    {
        StopNotesPolling();
        if (string.IsNullOrEmpty(supabaseId)) return;
        currentOpenPatientId = supabaseId;
        // Notes are only pushed while a case is open. No polling coroutine is started, so none is
        // pulled.
        Debug.Log($"[CaseSyncManager] Notes push-only mode for {supabaseId} (no cloud pull)");
    }

    public void StopNotesPolling()
    {
        if (notesPollingCoroutine != null) { StopCoroutine(notesPollingCoroutine); notesPollingCoroutine = null; }
        currentOpenPatientId = null;
    }

    // ==================================================
    // Unlock (Exported case re-open for edit)
    // ==================================================

    /// <summary>
    /// Clears the exported flag of a case (locally and in Supabase) and persists the list.
    /// Safe to call even if the case wasn't exported (no-op in that case).
    /// </summary>
    public async Task UnlockCaseBySupabaseIdAsync(string supabaseId)
    {
        if (string.IsNullOrEmpty(supabaseId)) return;
        Patient p = FindPatient(supabaseId);
        if (p == null) { Debug.LogWarning($"[CaseSyncManager] Unlock: patient {supabaseId} not found locally."); return; }
        if (!p.isExported) return; // Not locked — nothing to do
        await UnlockCaseAsync(p);
        SavePatients();
        Debug.Log($"[CaseSyncManager] Export lock cleared for {supabaseId} — sync re-enabled.");
    }

    /// <summary>
    /// Unlocks an exported (read-only) case by clearing the exported flags in Supabase.
    /// Called when the user confirms they want to keep editing.
    /// Always returns true — the local flag is cleared even if the PATCH fails.
    /// </summary>
    public async Task<bool> UnlockCaseAsync(Patient patient)
    {
        // Always clear the local flag first so the UI can immediately allow editing,
        // even if the network PATCH fails.
        patient.isExported = false;

        if (!IsOnline() || string.IsNullOrEmpty(patient.supabaseId))
        {
            Debug.Log($"[CaseSyncManager] Unlock: offline or no supabaseId — cleared locally only for '{patient.name}'.");
            return true;
        }

        try
        {
            string token = await GetValidTokenAsync();
            // Clear exported_at AND is_exported
            string path = $"rest/v1/patients?id=eq.{patient.supabaseId}";
            string json = "{\"is_exported\":false,\"exported_at\":null}";
            await networkingDataSource.PatchAsync(json, path, token);
            Debug.Log($"[CaseSyncManager] Case '{patient.name}' unlocked in Supabase.");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Unlock PATCH failed (local flag cleared): {ex.Message}");
            return true;
        }
    }

    // ==================================================
    // Hooks (called by other scripts after existing logic runs)
    // ==================================================

    /// <summary>
    /// Called after a .vis file was saved locally.
    /// Marks the patient dirty and triggers a background upload if online.
    /// </summary>
    public void OnVisFileSaved(string patientId, string localVisPath)
    {
        cacheManager.OnVisFileSaved(patientId, localVisPath);

        var patientObj = FindPatient(patientId);
        if (patientObj != null) SetSyncStatus(patientObj, "syncing");

        TriggerBackgroundUpload(patientId, localVisPath);
    }

    /// <summary>
    /// Called when a case is opened. Starts a fresh editing session, sets the photo sync
    /// context and tries to take the cloud lock for this device.
    /// </summary>
    public async Task<LockResult> OnPatientOpenedAsync(string patientId)
    {
        // This is set before any await, so the background sync and push treat the case as open
        // from the very first moment.
        currentlyOpenPatientId = patientId;
        cacheManager.OnPatientOpened(patientId);

        // Single editing session per open — clear version so first save always creates a new row.
        StartNewSession(patientId);

        // Set patient context for photo sync + trigger photo sync if online
        var photoSync = FindObjectOfType<PhotoGallerySyncManager>();
        if (photoSync != null)
        {
            var linkedPatient = FindPatient(patientId);
            if (linkedPatient != null)
            {
                string sId = linkedPatient.supabaseId ?? "";
                string dId = DoctorId ?? "";
                photoSync.SetPatientContext(linkedPatient.id, sId, dId);
                if (!string.IsNullOrEmpty(sId) && !string.IsNullOrEmpty(dId) && IsOnline())
                    photoSync.SyncPhotosAsync();
            }
        }

        if (!IsOnline()) return LockResult.Offline;

        try
        {
            string deviceId = SystemInfo.deviceUniqueIdentifier;
            bool acquired = await networkingDataSource.TryLockPatientAsync(Token, patientId, deviceId);
            if (acquired)
            {
                return LockResult.Acquired;
            }
            else
            {
                return LockResult.HeldByOther;
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Lock attempt failed: {ex.Message}");
            return LockResult.Offline;
        }
    }

    /// <summary>
    /// True when the cloud main differs from this device's synced baseline — compared on
    /// the content version when both sides have one, otherwise on vis_path.
    /// </summary>
    private bool CloudMainVersionDiffers(string patientId, string cloudVisPath, long cloudContentVersion = 0)
    {
        // Content versions are preferred when both sides have one. Two uploads can map to distinct
        // paths but a single version, and paths are only the fallback detector.
        if (cloudContentVersion > 0 && cacheManager.HasContentVersionBaseline(patientId))
            return cloudContentVersion != cacheManager.GetSyncedContentVersion(patientId);
        string syncedPath = cacheManager.GetSyncedVisPath(patientId);
        // With no synced path or no cloud path there is nothing to compare, so "no difference" is
        // reported. A case with an unknown baseline is never downloaded over automatically.
        if (string.IsNullOrEmpty(syncedPath) || string.IsNullOrEmpty(cloudVisPath)) return false;
        return syncedPath != cloudVisPath;
    }

    public bool IsConflictPending(string patientId)
    {
        // Conflict-pending state only counts under SyncLocalFirst. With the flag off, no case is
        // ever reported as conflicting.
        return TeldezoFeatureFlags.SyncLocalFirst && cacheManager != null && cacheManager.IsConflictPending(patientId);
    }

    /// <summary>
    /// All local unpushed work for this patient — edit dirty OR a pending conflict.
    /// </summary>
    private bool LocalHasUnpushedWork(string patientId)
    {
        return cacheManager.NeedsUpload(patientId) || IsConflictPending(patientId);
    }

    /// <summary>
    /// Push-capable dirty entries: with SyncLocalFirst, conflict-pending entries are
    /// excluded. Flag-off returns the raw dirty list.
    /// </summary>
    private List<PatientSyncEntry> GetPushableDirtyEntries()
    {
        var all = cacheManager.GetDirtyEntries();
        if (!TeldezoFeatureFlags.SyncLocalFirst) return all;
        // A conflict-pending case is left out of pushes, because the server would only store it as
        // a conflict again.
        return all.Where(e => !cacheManager.IsConflictPending(e.patientId)).ToList();
    }

    /// <summary>
    /// Brings this device's synced baseline (vis_path + content version) in line with the
    /// cloud main without changing any local file or edit state.
    /// </summary>
    public async Task AdoptCloudBaselineAsync(string patientId)
    {
        try
        {
            if (!IsOnline()) return;
            var meta = await networkingDataSource.GetPatientsMetadataAsync(Token, new[] { patientId });
            if (meta == null || meta.Count == 0) return;
            cacheManager.AdoptCloudBaseline(patientId, meta[0].vis_path, meta[0].vis_content_version);
            Debug.Log($"[CaseSyncManager] §45 baseline adopted for {patientId}: {meta[0].vis_path} (cv={meta[0].vis_content_version})");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] AdoptCloudBaseline failed (non-fatal): {ex.Message}");
        }
    }

    /// <summary>
    /// Checks the cloud main version for one patient.
    /// Returns 1 if a newer cloud version is available, 0 if already up-to-date, -1 on error.
    /// </summary>
    public async Task<int> CheckForNewerCloudVersionAsync(string patientId)
    {
        if (!IsOnline()) { Debug.Log($"[CaseSyncManager] VersionCheck: OFFLINE → returning -1"); return -1; }
        try
        {
            string token = Token;
            if (string.IsNullOrEmpty(token)) { Debug.Log($"[CaseSyncManager] VersionCheck: no token → returning -1"); return -1; }

            var metaList = await networkingDataSource.GetPatientsMetadataAsync(token, new[] { patientId });
            if (metaList == null || metaList.Count == 0) { Debug.Log($"[CaseSyncManager] VersionCheck: no cloud metadata → returning 0"); return 0; }

            var meta = metaList[0];
            Debug.Log($"[CaseSyncManager] VersionCheck: cloud vis_path={meta.vis_path}, cloud updated_at={meta.updated_at}");

            string localVisPath = ResolveExistingLocalVisPath(patientId);
            bool hasLocalFile   = !string.IsNullOrEmpty(localVisPath) && File.Exists(localVisPath);
            if (!hasLocalFile) { Debug.Log($"[CaseSyncManager] VersionCheck: no local file → returning 0"); return 0; }

            bool dirty       = cacheManager.NeedsUpload(patientId);
            bool inConflict  = IsConflictPending(patientId);

            // A dirty, non-conflicting local copy is never reported as outdated: its own pending
            // upload will decide against the cloud. A conflict-pending case is reported, because
            // the server has already said its main is newer.
            if ((!dirty || inConflict) && CloudMainVersionDiffers(patientId, meta.vis_path, meta.vis_content_version))
            {
                Debug.Log($"[CaseSyncManager] VersionCheck: cloud main version DIFFERS (vis_path) → returning 1 (newer)");
                return 1;
            }

            Debug.Log($"[CaseSyncManager] VersionCheck: local is up-to-date → returning 0");
            return 0;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Version check failed: {ex.Message}");
            return -1;
        }
    }

    public async Task<bool> DownloadNewerVersionAsync(string patientId)
    {
        if (!IsOnline()) return false;

        var token = Token;
        string localVisPath = ResolveExistingLocalVisPath(patientId);
        var localPatient = FindPatient(patientId);

        // Backup current version to cloud before overwriting — protects against
        // data loss when opening an outdated case without realizing it.
        if (!string.IsNullOrEmpty(localVisPath) && File.Exists(localVisPath))
        {
            try
            {
                string doctorId = DoctorId;
                if (!string.IsNullOrEmpty(doctorId))
                {
                    long ts = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    string backupPath = TeldezoFeatureFlags.SyncUniqueStoragePath
                        ? $"{doctorId}/{patientId}/v_{ts}_{System.Guid.NewGuid():N}_predownload.vis"
                        : $"{doctorId}/{patientId}/v_{ts}_predownload.vis";                 // legacy
                    await networkingDataSource.UploadFileAsync(token, localVisPath, backupPath, CancellationToken.None);

                    // Register the backup as a version so it appears in the version list.
                    long fileSize = new System.IO.FileInfo(localVisPath).Length;
                    try
                    {
                        await networkingDataSource.CallUploadVisVersionAsync(
                            token, patientId, backupPath, fileSize,
                            "Backup before cloud update",
                            true,
                            localPatient?.upperSteps > 0 ? localPatient.upperSteps : (int?)null,
                            localPatient?.lowerSteps > 0 ? localPatient.lowerSteps : (int?)null,
                            localPatient?.notes,
                            SystemInfo.deviceUniqueIdentifier,
                            false);
                    }
                    catch (Exception) { /* version registration is best-effort for backups */ }

                    Debug.Log($"[CaseSyncManager] Local version backed up before download: {backupPath}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] Backup upload failed (non-fatal): {ex.Message}");
            }
        }

        try
        {
            var metaList = await networkingDataSource.GetPatientsMetadataAsync(token, new[] { patientId });
            if (metaList == null || metaList.Count == 0 || string.IsNullOrEmpty(metaList[0].vis_path))
                return false;

            string remotePath = metaList[0].vis_path;
            string unifiedPath = GetUnifiedLocalVisPath(patientId);
            string unifiedDir  = Path.GetDirectoryName(unifiedPath);
            if (!Directory.Exists(unifiedDir)) Directory.CreateDirectory(unifiedDir);
            CaseOwnerMarker.Write(unifiedDir, DoctorId);

            // Atomic download — if app is killed mid-download, .vis stays intact
            string tmpPath = unifiedPath + ".tmp";
            await networkingDataSource.DownloadFileAsync(token, remotePath, tmpPath, CancellationToken.None);
            ReplaceLocalVisFile(tmpPath, unifiedPath);

            if (localPatient != null)
            {
                localPatient.visFileUrl = unifiedPath;
                SetSyncStatus(localPatient, "synced");
            }

            // The baseline becomes the downloaded cloud main, both path and content version, so
            // the next version check reports up to date.
            cacheManager.OnDownloadSucceeded(patientId, unifiedPath, metaList[0].updated_at, metaList[0].vis_path, metaList[0].vis_content_version);
            SavePatients();

            Debug.Log($"[CaseSyncManager] Newer cloud version downloaded for {patientId}");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Download newer version failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Called when the user exits the 3D workspace back to the patient list.
    /// Also flushes any pending photo uploads so captured photos are
    /// never left unsynced when navigating away from the patient.
    /// </summary>
    public async void OnPatientClosed(string patientId)
    {
        // Clear open patient BEFORE any await — makes close idempotent and ensures
        // background sync is unblocked immediately.
        currentlyOpenPatientId = null;

        try
        {
            // FindAnyObjectByType with FindObjectsInactive.Include also finds inactive objects.
            PhotoGallerySyncManager photoSync = FindAnyObjectByType<PhotoGallerySyncManager>(FindObjectsInactive.Include);
            if (photoSync != null && IsOnline())
            {
                try { await photoSync.UploadNewPhotosAsync(); }
                catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] Photo upload on close failed: {ex.Message}"); }
                // After await, Unity may have destroyed us (e.g. scene change) — null-check before use.
                if (this == null) return;
                if (photoSync != null) photoSync.ClearPatientContext();
            }
        }
        catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] Photo close cleanup failed: {ex.Message}"); }

        // Guard again after potential await — if destroyed, return before continuing.
        if (this == null) return;
        if (!IsOnline()) return;
        try
        {
            await networkingDataSource.UnlockPatientAsync(Token, patientId, SystemInfo.deviceUniqueIdentifier);
            if (this != null) Debug.Log($"[CaseSyncManager] Lock released for {patientId}");
        }
        catch (Exception ex)
        {
            if (this != null) Debug.LogWarning($"[CaseSyncManager] Could not release lock: {ex.Message}");
        }
    }

    // Returns the Patient whose visFileUrl matches the given path, or null.
    private Patient FindPatientByVisUrl(string visFileUrl)
    {
        if (string.IsNullOrEmpty(visFileUrl) || patients == null) return null;
        string target = FileLoaderDataSource.getAbsolutePath(visFileUrl);
        return patients.Find(p => !string.IsNullOrEmpty(p.visFileUrl)
            && FileLoaderDataSource.getAbsolutePath(p.visFileUrl) == target);
    }

    /// <summary>
    /// Called after a local-only .vis has been saved to disk. Uploads the local-only case
    /// to the cloud and links it. Runs only once per case (no-op if a supabaseId exists).
    /// </summary>
    public async Task<string> UpgradeOpenLocalCaseToCloudAsync(string visFileUrl)
    {
        var patient = FindPatientByVisUrl(visFileUrl);
        if (patient == null)
        {
            Debug.LogWarning($"[CaseSyncManager] UpgradeOpenLocalCaseToCloud: pacient pro vis '{visFileUrl}' nenalezen.");
            return null;
        }

        // Already has cloudId — no-op (idempotent).
        if (!string.IsNullOrEmpty(patient.supabaseId)) return patient.supabaseId;

        if (!await UpgradeToCloudAsync(patient) || string.IsNullOrEmpty(patient.supabaseId))
            return null;

        // After the upgrade, the open case is known by its new cloud id, so the open-case checks
        // in step reads and pushes match it.
        if (TeldezoFeatureFlags.SyncStepsFromOpenCaseOnly)
            currentlyOpenPatientId = patient.supabaseId;

        patient.category = "New Cases";
        SavePatients();
        // The category is queued rather than pushed here, so it reaches the new cloud row even if
        // this device goes offline right after.
        EnqueueCategoryChange(patient.supabaseId, "New Cases");
        return patient.supabaseId;
    }

    /// <summary>
    /// Upgrades a Local Only patient to Cloud synced status:
    /// 1. Creates the patient row in Supabase
    /// 2. Uploads their .vis file
    /// 3. Makes them visible to all devices via the normal pull sync
    /// </summary>
    public async Task<bool> UpgradeToCloudAsync(Patient patient)
    {
        if (!IsOnline())
        {
            Debug.LogWarning("[CaseSyncManager] UpgradeToCloudAsync called while offline — aborting.");
            return false;
        }

        if (!string.IsNullOrEmpty(patient.supabaseId))
        {
            Debug.LogWarning($"[CaseSyncManager] Patient '{patient.name}' already has supabaseId={patient.supabaseId} — upgrade skipped.");
            return true;
        }

        try
        {
            string validToken = await GetValidTokenAsync();
            if (string.IsNullOrEmpty(validToken))
            {
                Debug.LogError("[CaseSyncManager] UpgradeToCloudAsync: could not obtain valid token — aborting.");
                return false;
            }

            string caseLabel = string.IsNullOrEmpty(patient.name) ? "Case" : patient.name;
            Debug.Log($"[CaseSyncManager] Upgrading Local Only patient to cloud (case_label='{caseLabel}')…");

            CreatePatientResponse created = await networkingDataSource.CreateCaseFreeAsync(
                validToken, SystemInfo.deviceUniqueIdentifier, caseLabel);

            Debug.Log($"[CaseSyncManager] create_case_free result: success={created.success}, message={created.message}, patient_id={created.patient_id}");
            if (!created.success || string.IsNullOrEmpty(created.patient_id))
            {
                Debug.LogError($"[CaseSyncManager] create_case_free (upgrade local→cloud) failed: {created.message}");
                return false;
            }

            string newSupabaseId = created.patient_id;
            Debug.Log($"[CaseSyncManager] Cloud patient created: {newSupabaseId}");

            patient.supabaseId = newSupabaseId;
            SavePatients();

            if (patient.hasNonEmptyVisFile())
            {
                // Re-fetch a fresh token right before the heavy upload.
                string freshToken = await GetValidTokenAsync();
                string uploadToken = freshToken ?? validToken;

                string visStoragePath = DoctorId + "/" + newSupabaseId + "/patient.vis";
                string localVisPath = FileLoaderDataSource.getAbsolutePath(patient.visFileUrl);
                // Pin local edits under the new supabaseId before any pull can run,
                // so a failed upload can never let the pull overwrite real work.
                if (cacheManager != null && !string.IsNullOrEmpty(localVisPath) && File.Exists(localVisPath))
                {
                    cacheManager.MarkDirtyAgain(newSupabaseId);
                    cacheManager.FixManifestPath(newSupabaseId, localVisPath);
                }

                if (string.IsNullOrEmpty(localVisPath) || !File.Exists(localVisPath))
                {
                    Debug.LogWarning($"[CaseSyncManager] Vis file not found at '{localVisPath}' (raw='{patient.visFileUrl}') — skipping upload, patient registered OK.");
                    // Still a success — the row exists, pull sync will detect the missing vis later
                }
                else
                {
                    Debug.Log($"[CaseSyncManager] Uploading vis: {localVisPath} → {visStoragePath}");
                    await networkingDataSource.UploadFileAsync(uploadToken, localVisPath, visStoragePath, CancellationToken.None);
                    long fileSize = new System.IO.FileInfo(localVisPath).Length;
                    string versionId = await networkingDataSource.CallUploadVisVersionAsync(
                        uploadToken, newSupabaseId, visStoragePath, fileSize,
                        "imported", false, null, null, patient.notes,
                        SystemInfo.deviceModel, false);
                    Debug.Log($"[CaseSyncManager] vis uploaded for upgraded patient {newSupabaseId}, versionId={versionId}");

                    string serverUpdatedAt = null;
                    long upgradeContentVersion = -1;
                    try
                    {
                        var meta = await networkingDataSource.GetPatientsMetadataAsync(uploadToken, new[] { newSupabaseId });
                        if (meta != null && meta.Count > 0 && !string.IsNullOrEmpty(meta[0].updated_at))
                            serverUpdatedAt = meta[0].updated_at;
                        // Adopt the server's real content version as the baseline.
                        if (TeldezoFeatureFlags.SyncLocalFirst && meta != null && meta.Count > 0
                            && meta[0].vis_content_version > 0)
                            upgradeContentVersion = meta[0].vis_content_version;
                    }
                    catch (Exception) { /* non-critical: falls back to now() */ }
                    cacheManager.OnUploadSucceeded(newSupabaseId, serverUpdatedAt, visStoragePath, upgradeContentVersion);
                    // This re-pins the manifest to the existing local file, in case the upload
                    // bookkeeping pointed it elsewhere.
                    cacheManager.FixManifestPath(newSupabaseId, localVisPath);  // re-pin in case OnUploadSucceeded moved it
                }
            }

            Debug.Log($"[CaseSyncManager] Patient '{patient.name}' successfully upgraded to cloud ({newSupabaseId}).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[CaseSyncManager] UpgradeToCloudAsync failed for '{patient.name}': {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            return false;
        }
    }

    /// <summary>
    /// Called when a patient is deleted locally.
    /// Patients without a cloud link (supabaseId == null) are only removed locally.
    /// </summary>
    public async void OnPatientDeleted(string patientId, string supabaseId)
    {
        // Always remove from local cache first so the dirty queue never tries to upload
        // a deleted patient. Remove from BOTH keys — data can be keyed by either
        // supabaseId or local id.
        if (cacheManager != null)
        {
            if (!string.IsNullOrEmpty(supabaseId))
                cacheManager.RemoveEntry(supabaseId);
            cacheManager.RemoveEntry(patientId);
        }

        // Also remove from in-memory patients list and persist to disk.
        if (patients != null)
        {
            // The local list is filtered by local id. The case is gone locally whether or not the
            // cloud delete succeeds.
            patients.RemoveAll(p => p.id == patientId);
            SavePatients();
        }

        if (string.IsNullOrEmpty(supabaseId)) return; // Local-only case — nothing in DB yet

        // Try cloud soft-delete immediately; if it fails (e.g. offline),
        // queue it so it retries on reconnect.
        bool confirmed = false;
        if (IsOnline())
        {
            try
            {
                confirmed = await networkingDataSource.SoftDeletePatientAsync(Token, supabaseId);
                Debug.Log($"[CaseSyncManager] Cloud soft-delete {(confirmed ? "succeeded" : "failed")} for {supabaseId}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] Cloud delete failed: {ex.Message}");
            }
        }
        // A false result and an exception are handled alike. Both leave the delete queued until
        // the server confirms it.
        if (!confirmed)
        {
            EnqueueDelete(supabaseId);
        }
    }

    // ==================================================
    // Durable delete queue
    // ==================================================

    private void EnqueueDelete(string supabaseId)
    {
        if (string.IsNullOrEmpty(supabaseId)) return;
        // The queue is a set, so deleting the same case twice while offline stores its id once.
        var queue = new System.Collections.Generic.HashSet<string>(LoadDeleteQueue());
        if (queue.Add(supabaseId))
        {
            PlayerPrefs.SetString(PREF_KEY_DELETE_QUEUE, string.Join("|", queue));
            PlayerPrefs.Save();
        }
        // Make sure the retry coroutine is running so the delete is retried.
        ScheduleRetry(supabaseId, null);
    }

    private System.Collections.Generic.List<string> LoadDeleteQueue()
    {
        string raw = PlayerPrefs.GetString(PREF_KEY_DELETE_QUEUE, "");
        if (string.IsNullOrEmpty(raw))
            return new System.Collections.Generic.List<string>();
        return raw.Split('|').Where(s => !string.IsNullOrEmpty(s)).ToList();
    }

    private void RemoveFromDeleteQueue(string supabaseId)
    {
        var list = LoadDeleteQueue();
        if (list.RemoveAll(s => s == supabaseId) > 0)
        {
            if (list.Count == 0)
                PlayerPrefs.DeleteKey(PREF_KEY_DELETE_QUEUE);
            else
                PlayerPrefs.SetString(PREF_KEY_DELETE_QUEUE, string.Join("|", list));
            PlayerPrefs.Save();
        }
    }

    private async System.Threading.Tasks.Task FlushDeleteQueueAsync()
    {
        if (!IsOnline()) return;
        var queue = LoadDeleteQueue();
        foreach (var supabaseId in queue)
        {
            try
            {
                // Each entry leaves the queue only on a confirmed true. Failures stay queued for
                // the next reconnect or retry pass.
                if (await networkingDataSource.SoftDeletePatientAsync(Token, supabaseId))
                {
                    RemoveFromDeleteQueue(supabaseId);
                    Debug.Log($"[CaseSyncManager] Flushed queued delete for {supabaseId}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] Queued delete still failing for {supabaseId}: {ex.Message}");
            }
        }
    }

    /// <summary>True while a soft-delete for this patient is still unconfirmed.</summary>
    private bool IsPendingDelete(string supabaseId)
    {
        return !string.IsNullOrEmpty(supabaseId) && LoadDeleteQueue().Contains(supabaseId);
    }

    // ==================================================
    // Private: sync phases
    // ==================================================

    private async System.Threading.Tasks.Task PullPhaseAsync(string token)
    {
        // Include cloud-linked local patients AND any local cache entry, so a
        // cloud-visible patient is still checked for updates even if the local
        // Patient record lost its supabaseId.
        var patientIds = new System.Collections.Generic.List<string>();
        if (patients != null)
        {
            foreach (var p in patients)
                if (!string.IsNullOrEmpty(p.supabaseId))
                    patientIds.Add(p.supabaseId);
        }
        foreach (var localId in cacheManager.GetLocalPatientIds())
        {
            if (!patientIds.Contains(localId)) patientIds.Add(localId);
        }

        if (patientIds.Count == 0)
        {
            Debug.Log("[CaseSyncManager] No cloud-linked patients to check.");
            return;
        }

        Debug.Log($"[CaseSyncManager] Checking cloud metadata for {patientIds.Count} patients...");
        List<PatientMetadata> metaList;
        try
        {
            metaList = await networkingDataSource.GetPatientsMetadataAsync(token, patientIds.ToArray());
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Metadata fetch failed (RPC may not exist yet): {ex.Message}");
            return;
        }

        bool categoriesChanged = false;

        foreach (var meta in metaList)
        {
            var localPatient = FindPatient(meta.patient_id);

            // Sync category from cloud
            if (localPatient != null && !string.IsNullOrEmpty(meta.category) && localPatient.category != meta.category)
            {
                Debug.Log($"[CaseSyncManager] Category updated from cloud: {localPatient.name} → {meta.category}");
                localPatient.category = meta.category;
                categoriesChanged = true;
            }

            // Never pull-download while the case is open — the file is being actively edited.
            if (IsPatientCurrentlyOpen(meta.patient_id))
            {
                Debug.Log($"[CaseSyncManager] Skipping pull for {meta.patient_id} — currently open.");
                if (localPatient != null) SetSyncStatus(localPatient, "synced");
                continue;
            }

            // Baseline repair — a nonzero cloud version whose vis_path is the very path
            // our last reconcile/upload confirmed is our own cloud main.
            if (TeldezoFeatureFlags.SyncHealUnknownBaseline
                && cacheManager.GetSyncedContentVersion(meta.patient_id) == 0
                && meta.vis_content_version > 0 && !string.IsNullOrEmpty(meta.vis_path)
                && meta.vis_path == cacheManager.GetSyncedVisPath(meta.patient_id))
            {
                cacheManager.AdoptCloudBaseline(meta.patient_id, meta.vis_path, meta.vis_content_version);
                Debug.Log("[CaseSyncManager] Baseline healed for " + meta.patient_id
                    + " " + $"(unknown → {meta.vis_content_version}); cloud main is our own last upload.");
            }

            string localVisPath = ResolveExistingLocalVisPath(meta.patient_id);
            bool hasLocalFile   = !string.IsNullOrEmpty(localVisPath);
            bool localUnpushed  = LocalHasUnpushedWork(meta.patient_id);

            bool cloudMainDiffers = CloudMainVersionDiffers(meta.patient_id, meta.vis_path, meta.vis_content_version);

            // The order of these branches is the rule: unpushed local work is never overwritten, a
            // missing file only shows as cloud, and only a clean local copy is replaced by a newer
            // cloud main.
            if (localUnpushed)
            {
                if (cloudMainDiffers)
                {
                    Debug.LogWarning($"[CaseSyncManager] CONFLICT detected for {meta.patient_id}: local is dirty AND cloud is newer.");
                    // Preserve local dirty file by uploading it with a conflict label
                    if (hasLocalFile && !IsConflictPending(meta.patient_id))
                    {
                        try { await UploadAsConflictVersionAsync(token, meta.patient_id, localVisPath); }
                        catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] Conflict upload failed: {ex.Message}"); }
                    }
                }
                else
                {
                    // Edits pending locally but cloud unchanged — upload phase will push.
                    Debug.Log($"[CaseSyncManager] Local is dirty for {meta.patient_id} — will push in upload phase.");
                }
                // Only a conflict (a real newer main) shows as update_available.
                if (localPatient != null) SetSyncStatus(localPatient,
                    IsConflictPending(meta.patient_id) ? "update_available" : "pending");
            }
            else if (!hasLocalFile)
            {
                if (localPatient != null) SetSyncStatus(localPatient, "cloud");
                Debug.Log($"[CaseSyncManager] No local file for {meta.patient_id} — showing as cloud-only.");
            }
            else if (cloudMainDiffers)
            {
                // Cloud version changed — download so the next open edits the newest main.
                Debug.Log($"[CaseSyncManager] Cloud is newer for {meta.patient_id} — downloading...");
                if (localPatient != null) SetSyncStatus(localPatient, "syncing");
                await DownloadPatientAsync(token, meta, localPatient);
            }
            else
            {
                if (localPatient != null) SetSyncStatus(localPatient, "synced");
            }
        }

        if (categoriesChanged)
        {
            database.savePatients(patients);
            Debug.Log("[CaseSyncManager] Local categories updated from cloud.");
            OnCategoriesUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Lightweight status refresh each sync cycle — fetches metadata and updates
    /// syncStatus for all patients without downloading any files.
    /// Also propagates category, export and step-count changes from cloud.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshSyncStatusAsync(string token)
    {
        var patientIds = new System.Collections.Generic.List<string>();
        if (patients != null)
            foreach (var p in patients)
                if (!string.IsNullOrEmpty(p.supabaseId))
                    patientIds.Add(p.supabaseId);
        if (patientIds.Count == 0) return;

        List<PatientMetadata> metaList;
        try
        {
            metaList = await networkingDataSource.GetPatientsMetadataAsync(token, patientIds.ToArray());
        }
        catch (Exception) { return; } // Non-fatal — sync status will be updated next cycle

        bool categoriesChanged = false;

        foreach (var meta in metaList)
        {
            var localPatient = FindPatient(meta.patient_id);
            if (localPatient != null && !IsPatientCurrentlyOpen(meta.patient_id))
            {
                // Propagate category from cloud
                if (!string.IsNullOrEmpty(meta.category) && localPatient.category != meta.category)
                { localPatient.category = meta.category; categoriesChanged = true; }

                // Sync is_exported + exported_at from cloud so Exported badge appears
                localPatient.isExported = meta.is_exported;
                if (!string.IsNullOrEmpty(meta.exported_at))
                    localPatient.exportedAt = meta.exported_at;

                // Step counts from cloud only when meaningful (>0).
                if (meta.upper_steps > 0) localPatient.upperSteps = meta.upper_steps;
                if (meta.lower_steps > 0) localPatient.lowerSteps = meta.lower_steps;

                bool hasFile = !string.IsNullOrEmpty(ResolveExistingLocalVisPath(meta.patient_id));
                if (LocalHasUnpushedWork(meta.patient_id))
                {
                    SetSyncStatus(localPatient, IsConflictPending(meta.patient_id) ? "update_available" : "pending");
                }
                else if (!hasFile)
                {
                    SetSyncStatus(localPatient, "cloud");
                }
                else if (CloudMainVersionDiffers(meta.patient_id, meta.vis_path, meta.vis_content_version))
                {
                    Debug.Log($"[CaseSyncManager] BG: update_available for {localPatient.name} (vis_path changed)");
                    SetSyncStatus(localPatient, "update_available");
                }
                else
                {
                    SetSyncStatus(localPatient, "synced");
                }
            }
        }

        if (categoriesChanged)
        {
            database.savePatients(patients);
            OnCategoriesUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Uploads the currently dirty local .vis as a conflict snapshot so both devices'
    /// versions stay visible in version history.
    /// </summary>
    private async System.Threading.Tasks.Task UploadAsConflictVersionAsync(
        string token, string patientId, string localVisPath)
    {
        string doctorId = DoctorId;
        if (string.IsNullOrEmpty(doctorId)) return;

        long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string storagePath = TeldezoFeatureFlags.SyncUniqueStoragePath
            ? $"{doctorId}/{patientId}/conflict_{ts}_{System.Guid.NewGuid():N}.vis"
            : $"{doctorId}/{patientId}/conflict_{ts}.vis";
        await networkingDataSource.UploadFileAsync(token, localVisPath, storagePath, CancellationToken.None);
        long fileSize = new System.IO.FileInfo(localVisPath).Length;
        string deviceName = SystemInfo.deviceName;
        await networkingDataSource.CallUploadVisVersionAsync(
            token, patientId, storagePath, fileSize,
            "Konfliktní verze z " + deviceName,
            true,
            null, null, null,
            deviceName,
            false);
        if (TeldezoFeatureFlags.SyncLocalFirst)
            cacheManager.MarkConflictPending(patientId, true);
        else
            cacheManager.OnUploadSucceeded(patientId, null, null, -1);
        Debug.Log($"[CaseSyncManager] Conflict version uploaded: {storagePath}");
    }

    private async System.Threading.Tasks.Task DownloadPatientAsync(
        string token, PatientMetadata meta, Patient localPatient)
    {
        // Never download without a confirmed vis_path — vis_path is the change
        // detector between devices.
        if (string.IsNullOrEmpty(meta.vis_path))
        {
            // A case without a confirmed vis_path has nothing to download and is shown as pending.
            if (localPatient != null) SetSyncStatus(localPatient, "pending");
            return;
        }

        // Skip download if the patient is currently open — the .vis file may be
        // actively being rendered.
        if (IsPatientCurrentlyOpen(meta.patient_id))
        {
            Debug.Log($"[CaseSyncManager] Skipping download for {meta.patient_id} — patient is currently open.");
            if (localPatient != null) SetSyncStatus(localPatient, "synced");
            return;
        }

        // Always write to the unified local path — atomic download with .tmp
        string localVisPath = GetUnifiedLocalVisPath(meta.patient_id);
        string visDir = Path.GetDirectoryName(localVisPath);
        if (!Directory.Exists(visDir)) Directory.CreateDirectory(visDir);
        CaseOwnerMarker.Write(visDir, DoctorId);

        // While the id is in activeDownloads, IsPatientDownloading reports true so the UI can
        // avoid opening a half-written case. The finally block removes it on every path.
        activeDownloads.Add(meta.patient_id);
        try
        {
            // Download to .tmp first — only swap if complete.
            // If app is killed mid-download, the original .vis stays intact (no corruption).
            string tmpPath = localVisPath + ".tmp";
            await networkingDataSource.DownloadFileAsync(token, meta.vis_path, tmpPath, CancellationToken.None);
            ReplaceLocalVisFile(tmpPath, localVisPath);

            if (localPatient != null)
            {
                localPatient.visFileUrl = localVisPath;
            }

            cacheManager.OnDownloadSucceeded(meta.patient_id, localVisPath, meta.updated_at, meta.vis_path, meta.vis_content_version);
            if (localPatient != null) SetSyncStatus(localPatient, "synced");
            SavePatients();

            Debug.Log($"[CaseSyncManager] Downloaded {meta.patient_id} (atomic)");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Download failed for {meta.patient_id}: {ex.Message}");
            // Clean up .tmp on failure so it doesn't block future downloads
            string tmpPath = localVisPath + ".tmp";
            // A partial .tmp is deleted, so the next attempt starts clean.
            if (File.Exists(tmpPath)) { try { File.Delete(tmpPath); } catch { } }
            if (localPatient != null) SetSyncStatus(localPatient, "pending");
        }
        finally
        {
            activeDownloads.Remove(meta.patient_id);
        }
    }

    private async System.Threading.Tasks.Task PushDirtyQueueAsync()
    {
        // This check runs on every push entry point because the signed-in doctor can change
        // between cycles. Dirty entries left by another doctor are dropped before anything is
        // uploaded under the current token.
        EnsureSyncStateBelongsToDoctor(DoctorId);
        // Conflict-pending entries are excluded (see GetPushableDirtyEntries).
        var pushable = GetPushableDirtyEntries();
        // Skip the currently open patient in the background push — never upload a file
        // that's actively open. The close-upload path handles it after the case closes.
        // (Gated by SyncBackgroundPush.)
        if (TeldezoFeatureFlags.SyncBackgroundPush && pushable.Count > 0)
        {
            // Fall back to the WorkspaceLoader's open patient when currentlyOpenPatientId is not set.
            string openPatientId = currentlyOpenPatientId;
            if (string.IsNullOrEmpty(openPatientId))
            {
                var wld = UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>(FindObjectsInactive.Include);
                // This is a fallback for opens that did not go through OnPatientOpenedAsync. The
                // workspace loader's case is treated as open and excluded from the background
                // push.
                openPatientId = wld != null ? wld.getIosAppInfo()?.patientSupabaseId : null;
            }
            if (!string.IsNullOrEmpty(openPatientId))
            {
                int before = pushable.Count;
                pushable = pushable.Where(e => e.patientId != openPatientId).ToList();
                if (pushable.Count != before)
                    Debug.Log($"[CaseSyncManager] Push: skipping open case {openPatientId}");
            }
        }
        if (pushable.Count == 0) return;

        Debug.Log($"[CaseSyncManager] Uploading {pushable.Count} pending patient(s)...");
        foreach (var entry in pushable)
        {
            // Uploads run one after another with isFinal set. The first failure schedules a retry
            // but does not stop the rest of the queue.
            await DoSessionUploadAsync(entry.patientId, entry.localVisPath, true);
        }
    }

    // ==================================================
    // Storage GC
    // ==================================================

    /// <summary>Deletes storage files the server reported as superseded by an upload.</summary>
    private async Task PruneStoragePathsAsync(string token, string[] prunedPaths)
    {
        if (prunedPaths == null || prunedPaths.Length == 0) return;
        foreach (var p in prunedPaths)
        {
            if (string.IsNullOrEmpty(p)) continue;
            try { await networkingDataSource.DeleteStorageFileAsync(token, p); }
            catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] GC storage delete failed for {p}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Fallback registration: PATCHes patients.vis_path directly.
    /// </summary>
    private async Task<bool> UpdatePatientVisPath(string patientId, string storagePath)
    {
        try
        {
            string json = "{\"vis_path\":\"" + storagePath + "\"}";
            await networkingDataSource.PatchAsync(json,
                $"rest/v1/patients?id=eq.{patientId}", Token);
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] vis_path DB update failed: {ex.Message}");
            return false;
        }
    }

    private void ScheduleRetry(string patientId, string localVisPath)
    {
        // Only one retry loop ever runs. The ids passed in are not used; each pass re-reads the
        // durable dirty and delete queues.
        if (retryCoroutine == null)
            retryCoroutine = StartCoroutine(RetryCoroutine());
    }

    private System.Collections.IEnumerator RetryCoroutine()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(currentRetryDelay);
            if (this == null) yield break;

            // Stop when nothing is left to upload OR delete — delete-only work
            // must keep retrying with backoff until the server confirms the soft-delete.
            bool uploadQueueEmpty = cacheManager == null || GetPushableDirtyEntries().Count == 0;
            bool deleteQueueEmpty = LoadDeleteQueue().Count == 0;
            if (uploadQueueEmpty && deleteQueueEmpty)
            {
                currentRetryDelay = RETRY_BASE_SECONDS;
                retryCoroutine = null;
                yield break;
            }

            // While offline or denied the delay does not grow. Only attempts that actually ran
            // double it: 30, 60, 120, 240, 480, then capped at 600 s. Success elsewhere resets it
            // to 30.
            if (IsOnline() && !serverSyncDenied)
            {
                Debug.Log($"[CaseSyncManager] Durable retry (delay={currentRetryDelay:0}s) — pushing dirty + delete queues.");
                // Fire-and-forget so the coroutine is not blocked. A run that overlaps the next
                // pass is serialised by uploadGate.
                _ = PushDirtyQueueAsync();
                _ = FlushDeleteQueueAsync();
                currentRetryDelay = Mathf.Min(currentRetryDelay * 2f, RETRY_MAX_SECONDS);
            }
        }
    }

    // ==================================================
    // Patient discovery — pull new cloud patients as stubs
    // ==================================================

    /// <summary>
    /// Fetches all doctor patients from cloud, refreshes known ones and adds missing entries
    /// as stubs (no .vis yet). Linked patients that are no longer active in the cloud are
    /// removed locally when archived or hard-deleted; with SyncLocalFirst a local copy that
    /// is not confirmed in the cloud is kept.
    /// </summary>
    private async System.Threading.Tasks.Task DiscoverNewCloudPatientsAsync(string token, string doctorId)
    {
        if (patients == null) return;

        List<CloudPatient> cloudPatients;
        try { cloudPatients = await networkingDataSource.FetchDoctorPatientsAsync(token, doctorId); }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Discovery fetch failed: {ex.Message}");
            return;
        }

        var existingById = new System.Collections.Generic.Dictionary<string, Patient>();
        foreach (var p in patients)
            if (!string.IsNullOrEmpty(p.supabaseId)) existingById[p.supabaseId] = p;

        int discovered = 0;
        int categoriesUpdated = 0;
        foreach (var cp in cloudPatients)
        {
            // A case deleted locally but not yet confirmed in the cloud is still listed as active
            // there. Without this check discovery would re-create it locally.
            if (IsPendingDelete(cp.id))
            {
                Debug.Log($"[CaseSyncManager] Skipping discovery of {cp.id} — pending local deletion.");
                continue;
            }
            if (existingById.ContainsKey(cp.id))
            {
                // Update already-known patient so tab sorting stays fresh
                var existing = existingById[cp.id];
                // Skip cloud override if patient has a pending local category edit.
                if (localCategoryDirty.Contains(existing.id) || localCategoryDirty.Contains(cp.id))
                {
                    Debug.Log($"[CaseSyncManager] Skipping category override for {existing.name} (locally dirty)");
                    continue;
                }
                string newCat = cp.category ?? "New Cases";
                if (existing.category != newCat)
                {
                    Debug.Log($"[CaseSyncManager] Category update: {existing.name}: '{existing.category}' → '{newCat}'");
                    existing.category = newCat;
                    categoriesUpdated++;
                }
                if (!string.IsNullOrEmpty(cp.avatar_photo) && existing.avatarPhoto != cp.avatar_photo)
                {
                    existing.avatarPhoto = cp.avatar_photo;
                    Debug.Log($"[CaseSyncManager] Avatar photo synced: {existing.name} → {cp.avatar_photo}");
                }
                // Pull notes from cloud on first sync — local notes are never overwritten once set.
                if (!string.IsNullOrEmpty(cp.notes) && string.IsNullOrEmpty(existing.notes))
                {
                    existing.notes = cp.notes;
                    Debug.Log($"[CaseSyncManager] Notes initial sync from cloud: {existing.name}");
                }
                // Sync isExported from cloud → export badges.
                existing.isExported = cp.is_exported;
                if (!string.IsNullOrEmpty(cp.exported_at))
                    existing.exportedAt = cp.exported_at;
                if (cp.upper_steps > 0) existing.upperSteps = cp.upper_steps;
                if (cp.lower_steps > 0) existing.lowerSteps = cp.lower_steps;
                existing.charged = cp.charged;
                // Never-opened cases without a local file order by the cloud timestamp.
                if (!existing.wasOpened && !existing.hasNonEmptyVisFile())
                {
                    existing.lastActivityAt = "";
                    if (!string.IsNullOrEmpty(cp.updated_at))
                        existing.lastModifiedTimestamp = cp.updated_at;
                }
            }
            else
            {
                string fullName = (cp.first_name + " " + cp.last_name).Trim();
                var p = new Patient(cp.id, fullName, "", "", "", "");
                p.supabaseId = cp.id;
                p.category = cp.category ?? "New Cases";
                // Nothing recorded yet for a never-opened case.
                p.lastActivityAt = "";
                // Seed cloud-derived last-modified fallback for never-opened cases.
                p.lastModifiedTimestamp = cp.updated_at ?? "";
                if (!string.IsNullOrEmpty(cp.vis_path)) SetSyncStatus(p, "cloud");
                if (!string.IsNullOrEmpty(cp.notes)) p.notes = cp.notes;
                if (!string.IsNullOrEmpty(cp.avatar_photo)) p.avatarPhoto = cp.avatar_photo;
                p.isExported = cp.is_exported;
                if (!string.IsNullOrEmpty(cp.exported_at)) p.exportedAt = cp.exported_at;
                if (cp.upper_steps > 0) p.upperSteps = cp.upper_steps;
                if (cp.lower_steps > 0) p.lowerSteps = cp.lower_steps;
                p.charged = cp.charged;
                patients.Add(p);
                existingById[cp.id] = p;
                discovered++;
                Debug.Log($"[CaseSyncManager] Discovered cloud patient: {p.name} (id={cp.id}, hasVis={!string.IsNullOrEmpty(cp.vis_path)})");
            }
        }

        int effectiveTotal = 0;
        foreach (var p in patients)
            if (!string.IsNullOrEmpty(p.supabaseId)) effectiveTotal++;

        var activeCloudIds = new System.Collections.Generic.HashSet<string>();
        foreach (var cp in cloudPatients) activeCloudIds.Add(cp.id);

        // Linked local patients that the cloud no longer lists as active.
        var missingFromActive = new System.Collections.Generic.List<Patient>();
        // An empty active list is treated as a failed fetch, not as "everything was archived". No
        // local case is removed in that case.
        if (cloudPatients.Count > 0)
        {
            foreach (var p in patients)
                if (!string.IsNullOrEmpty(p.supabaseId) && !activeCloudIds.Contains(p.supabaseId))
                    missingFromActive.Add(p);
        }
        else if (effectiveTotal > 0)
        {
            Debug.LogWarning("[CaseSyncManager] Cloud returned 0 active patients but we have local linked patients — skipping archive cleanup (possible API error).");
        }

        // Cases already kept locally by an earlier pass don't count toward the safety limit.
        int missingCount = missingFromActive.Count;
        // Cases already kept by an earlier pass are left out of the count. Otherwise they would
        // stay "missing" forever and could trip the safety limit on their own.
        if (TeldezoFeatureFlags.SyncLocalFirst && tombstoneKeptIds.Count > 0)
        {
            missingCount = 0;
            foreach (var p in missingFromActive)
                if (!tombstoneKeptIds.Contains(p.supabaseId)) missingCount++;
        }
        // This is the mass-removal guard. For example, with 10 linked cases, 6 missing exceeds 10
        // / 2 = 5 (integer division), so nothing is removed in this pass; 5 missing would proceed.
        if (missingFromActive.Count > 0 && effectiveTotal > 0 && missingCount > effectiveTotal / 2)
        {
            Debug.LogWarning($"[CaseSyncManager] SAFETY: Would process {missingFromActive.Count}/{effectiveTotal} patients as missing — too many, skipping. Possible API issue.");
            missingFromActive.Clear();
        }

        int removed = 0;
        int deferred = 0;
        if (missingFromActive.Count > 0)
        {
            System.Collections.Generic.HashSet<string> archivedIds;
            try
            {
                archivedIds = await networkingDataSource.FetchArchivedPatientIdsAsync(token, doctorId);
                Debug.Log($"[CaseSyncManager] Tombstone: {archivedIds.Count} archived ID(s) from cloud.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] Could not fetch archived IDs — skipping removal to be safe: {ex.Message}");
                // If the archived list cannot be read, archived and hard-deleted cases cannot be
                // told apart, so no case is removed.
                archivedIds = new System.Collections.Generic.HashSet<string>();
                missingFromActive.Clear();
            }

            foreach (var orphan in missingFromActive)
            {
                if (archivedIds.Contains(orphan.supabaseId))
                {
                    Debug.Log($"[CaseSyncManager] Tombstone ARCHIVED: '{orphan.name}' — backing up before local deletion.");
                    if (TeldezoFeatureFlags.SyncLocalFirst)
                    {
                        string keptPath = GetUnifiedLocalVisPath(orphan.supabaseId);
                        bool hasLocalCopy = !string.IsNullOrEmpty(keptPath) && File.Exists(keptPath);
                        // A copy counts as confirmed only when nothing is pending and a synced
                        // cloud path exists. Any other local copy of an archived case is kept and
                        // shown as pending.
                        bool confirmedInCloud = !LocalHasUnpushedWork(orphan.supabaseId)
                            && !string.IsNullOrEmpty(cacheManager.GetSyncedVisPath(orphan.supabaseId));
                        if (hasLocalCopy && !confirmedInCloud)
                        {
                            // HashSet.Add returns false on repeat passes, so the warning is logged
                            // once per case per session.
                            if (tombstoneKeptIds.Add(orphan.supabaseId))
                                Debug.LogWarning($"[CaseSyncManager] [tombstone] case {orphan.supabaseId}: local copy is NOT confirmed in the cloud — keeping it (invariant D). Cleanup happens after a confirmed upload.");
                            SetSyncStatus(orphan, "pending");
                            deferred++;
                            continue;
                        }
                        tombstoneKeptIds.Remove(orphan.supabaseId);
                    }
                    else
                    {
                        bool hasVis = orphan.hasNonEmptyVisFile();
                        bool dirty = !string.IsNullOrEmpty(orphan.supabaseId) && cacheManager.NeedsUpload(orphan.supabaseId);
                        if (hasVis && dirty)
                        {
                            string dirtyPath = FileLoaderDataSource.getAbsolutePath(orphan.visFileUrl);
                            if (!string.IsNullOrEmpty(dirtyPath) && File.Exists(dirtyPath))
                            {
                                try
                                {
                                    // DoSessionUploadAsync handles its own failures and does not
                                    // rethrow them. This catch fires only on exceptions thrown
                                    // before its try block, such as from the gate or file checks.
                                    await DoSessionUploadAsync(orphan.supabaseId, dirtyPath, true);
                                    Debug.Log($"[CaseSyncManager] Backed up dirty changes for archived patient case {orphan.supabaseId}.");
                                }
                                catch (Exception ex)
                                {
                                    Debug.LogWarning($"[CaseSyncManager] Backup failed for case {orphan.supabaseId}: {ex.Message} — skipping local deletion to preserve data.");
                                    continue;
                                }
                            }
                        }
                    }

                    try
                    {
                        string archivedPath = GetUnifiedLocalVisPath(orphan.supabaseId);
                        if (!string.IsNullOrEmpty(archivedPath) && File.Exists(archivedPath))
                        {
                            File.Delete(archivedPath);
                            TryDeleteLocalBackup(archivedPath);
                            Debug.Log($"[CaseSyncManager] Deleted local .vis for archived patient case {orphan.supabaseId}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[CaseSyncManager] Failed to delete .vis for archived case {orphan.supabaseId}: {ex.Message}");
                    }
                    if (cacheManager != null)
                    {
                        cacheManager.RemoveEntry(orphan.supabaseId);
                        if (orphan.id != orphan.supabaseId) cacheManager.RemoveEntry(orphan.id);
                    }
                    patients.Remove(orphan);
                    removed++;
                }
                else
                {
                    // A hard-deleted case has no cloud copy at all. Under SyncLocalFirst, any
                    // local file is the last copy and is kept rather than deleted.
                    if (TeldezoFeatureFlags.SyncLocalFirst)
                    {
                        string keptPath = GetUnifiedLocalVisPath(orphan.supabaseId);
                        if (!string.IsNullOrEmpty(keptPath) && File.Exists(keptPath))
                        {
                            if (tombstoneKeptIds.Add(orphan.supabaseId))
                                Debug.LogWarning($"[CaseSyncManager] [tombstone] case {orphan.supabaseId} is gone from the cloud — KEEPING the local copy (it is the only one). Delete it manually if it is no longer needed.");
                            SetSyncStatus(orphan, "pending");
                            deferred++;
                            continue;
                        }
                    }

                    Debug.Log($"[CaseSyncManager] Tombstone HARD-DELETE: case {orphan.supabaseId} (supabaseId={orphan.supabaseId})");
                    try
                    {
                        string deletedPath = GetUnifiedLocalVisPath(orphan.supabaseId);
                        if (!string.IsNullOrEmpty(deletedPath) && File.Exists(deletedPath))
                        {
                            File.Delete(deletedPath);
                            Debug.Log($"[CaseSyncManager] Deleted local .vis for hard-deleted '{orphan.name}'.");
                        }
                        // A case can also have a file under its local id folder. Both are removed
                        // so no orphaned copy of the deleted case stays on disk.
                        if (orphan.id != orphan.supabaseId)
                        {
                            string localIdPath = GetUnifiedLocalVisPath(orphan.id);
                            if (!string.IsNullOrEmpty(localIdPath) && File.Exists(localIdPath))
                                File.Delete(localIdPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[CaseSyncManager] Failed to delete .vis for hard-deleted '{orphan.name}': {ex.Message}");
                    }
                    if (cacheManager != null)
                    {
                        cacheManager.RemoveEntry(orphan.supabaseId);
                        if (orphan.id != orphan.supabaseId) cacheManager.RemoveEntry(orphan.id);
                    }
                    patients.Remove(orphan);
                    removed++;
                }
            }
        }

        if (discovered > 0 || categoriesUpdated > 0 || removed > 0 || deferred > 0)
        {
            SavePatients();
            if (deferred > 0)
                Debug.Log($"[CaseSyncManager] Discovery: {discovered} new, {categoriesUpdated} category updates, {removed} archived removed, {deferred} kept locally (not confirmed in cloud).");
            else
                Debug.Log($"[CaseSyncManager] Discovery: {discovered} new, {categoriesUpdated} category updates, {removed} archived removed.");
            OnCategoriesUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Links local patients without a supabaseId to not-yet-linked cloud records by name.
    /// </summary>
    private async System.Threading.Tasks.Task LinkUnlinkedPatientsAsync(string token, string doctorId)
    {
        if (patients == null || string.IsNullOrEmpty(doctorId)) return;

        var unlinked = patients.FindAll(p => string.IsNullOrEmpty(p.supabaseId));
        if (unlinked.Count == 0) { Debug.Log("[CaseSyncManager] All local patients already linked."); return; }

        Debug.Log($"[CaseSyncManager] {unlinked.Count} unlinked local patient(s). Fetching cloud records...");

        List<CloudPatient> cloudPatients;
        try { cloudPatients = await networkingDataSource.FetchDoctorPatientsAsync(token, doctorId); }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Could not fetch cloud patients: {ex.Message}");
            return;
        }

        Debug.Log($"[CaseSyncManager] Found {cloudPatients.Count} cloud patient(s).");

        // IDs already linked to a local patient
        var linkedIds = new System.Collections.Generic.HashSet<string>();
        foreach (var p in patients)
            if (!string.IsNullOrEmpty(p.supabaseId)) linkedIds.Add(p.supabaseId);

        int linked = 0;
        foreach (var localPatient in unlinked)
        {
            // Try to find a cloud patient with matching name that isn't already linked
            foreach (var cp in cloudPatients)
            {
                if (linkedIds.Contains(cp.id)) continue;
                string cloudName = (cp.first_name + " " + cp.last_name).Trim();
                // Matching is by full name or first name alone, ignoring case. The first unlinked
                // cloud record that matches wins, and each cloud record is linked at most once.
                if (string.Equals(localPatient.name, cloudName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(localPatient.name, cp.first_name, StringComparison.OrdinalIgnoreCase))
                {
                    localPatient.supabaseId = cp.id;
                    linkedIds.Add(cp.id);
                    linked++;
                    Debug.Log($"[CaseSyncManager] Linked '{localPatient.name}' → supabaseId={cp.id}");
                    break;
                }
            }
        }

        if (linked > 0)
        {
            SavePatients();
            Debug.Log($"[CaseSyncManager] Retroactively linked {linked} patient(s).");
        }
    }

    // ==================================================
    // Phase 3: upload linked but never-synced .vis files
    // ==================================================

    /// <summary>Uploads the .vis of linked patients that have a local file but were never
    /// synced and are not in the dirty queue. Stops if the signed-in doctor changes.</summary>
    private async System.Threading.Tasks.Task UploadUnlinkedVisFiles()
    {
        if (patients == null) return;

        string cycleDoctor = DoctorId;
        // The loop works on a copy of the list, because the upload awaits let discovery or
        // deletion change the live list mid-iteration.
        var snapshot = patients.ToList();
        int uploaded = 0;

        // 'total' pre-counted so the "Uploading ..." progress has a real denominator.
        int total = 0;
        foreach (var p in snapshot)
            if (!string.IsNullOrEmpty(p.supabaseId) && p.hasNonEmptyVisFile()) total++;

        foreach (var localPatient in snapshot)
        {
            if (string.IsNullOrEmpty(localPatient.supabaseId)) continue;
            if (!localPatient.hasNonEmptyVisFile()) continue;
            // Only cases never confirmed in the cloud and not already in the dirty queue are
            // uploaded here. Dirty cases belong to PushDirtyQueueAsync, so nothing is uploaded
            // twice.
            if (!string.IsNullOrEmpty(cacheManager.GetSyncedVisPath(localPatient.supabaseId))) continue;
            if (cacheManager.NeedsUpload(localPatient.supabaseId)) continue;
            string localVisPath = FileLoaderDataSource.getAbsolutePath(localPatient.visFileUrl);
            if (string.IsNullOrEmpty(localVisPath) || !File.Exists(localVisPath)) continue;
            // If the doctor changes during the loop, the remaining cases are not uploaded under
            // the new account.
            if (DoctorId != cycleDoctor) { NotifyProgress("", -1f); return; }

            uploaded++;
            // Progress fills 0.60 to 0.95 of the bar. For example, with 4 candidates the second
            // upload shows 0.6 + 0.35 × 2/4 = 0.775. Max(total, 1) avoids division by zero.
            float p = 0.6f + 0.35f * ((float)uploaded / Mathf.Max(total, 1));
            NotifyProgress("Uploading " + localPatient.name + "...", p);
            SetSyncStatus(localPatient, "syncing");
            await DoSessionUploadAsync(localPatient.supabaseId, localVisPath, true);
        }

        if (uploaded > 0)
            Debug.Log($"[CaseSyncManager] Uploaded {uploaded} previously unsynced .vis file(s).");
    }

    private async System.Threading.Tasks.Task SyncCategoriesToCloud(string token)
    {
        if (patients == null) return;
        int synced = 0;
        var client = new System.Net.Http.HttpClient();

        foreach (var patient in patients)
        {
            if (string.IsNullOrEmpty(patient.supabaseId) || string.IsNullOrEmpty(patient.category))
                continue;

            try
            {
                string path = $"{networkingDataSource.baseUrl}rest/v1/patients?id=eq.{patient.supabaseId}";
                string json = "{\"category\":\"" + patient.category.Replace("\"", "\\\"") + "\"}";

                var request = new System.Net.Http.HttpRequestMessage(
                    new System.Net.Http.HttpMethod("PATCH"), path);
                request.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                request.Content = new System.Net.Http.StringContent(
                    json, System.Text.Encoding.UTF8, "application/json");

                var response = await client.SendAsync(request);
                if (response.IsSuccessStatusCode) synced++;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] Category sync failed for {patient.name}: {ex.Message}");
            }
        }
        Debug.Log($"[CaseSyncManager] Phase 4: Synced {synced} categories to cloud.");
    }

    // ==================================================
    // Startup repair — fix stale manifest paths
    // ==================================================

    private readonly HashSet<string> tombstoneKeptIds = new HashSet<string>();

    /// <summary>
    /// Repair scan run at startup sync.
    /// Fixes manifest entries that point to old iOS container UUIDs by checking
    /// whether a .vis file exists at the expected patients/&lt;uuid&gt;/ path.
    /// Only touches entries where the manifest path doesn't exist on disk.
    /// Also removes orphaned .tmp/.part files.
    /// </summary>
    private void RepairManifestPaths()
    {
        if (cacheManager == null)
        {
            Debug.LogWarning("[CaseSyncManager] RepairManifestPaths: cacheManager is null, skipping.");
            return;
        }

        string[] localIds = cacheManager.GetLocalPatientIds();
        if (localIds == null || localIds.Length == 0) return;

        int repaired = 0;
        foreach (string savedPatientId in localIds)
        {
            string manifestPath = cacheManager.GetLocalVisPath(savedPatientId);
            // Only repair if the manifest path is missing or doesn't exist
            if (string.IsNullOrEmpty(manifestPath) || !File.Exists(manifestPath))
            {
                string expectedPath = Path.Combine(Application.persistentDataPath, "patients", savedPatientId, "patient.vis");
                if (File.Exists(expectedPath))
                {
                    Debug.Log($"[CaseSyncManager] REPAIR: {savedPatientId} manifest path fixed: {manifestPath} → {expectedPath}");
                    cacheManager.FixManifestPath(savedPatientId, expectedPath);

                    var p = FindPatient(savedPatientId);
                    if (p != null) { p.visFileUrl = expectedPath; SetSyncStatus(p, "synced"); }
                    repaired++;
                }
                else
                {
                    // Also check patient object's visFileUrl as fallback
                    var p = FindPatient(savedPatientId);
                    if (p != null && !string.IsNullOrEmpty(p.visFileUrl) && File.Exists(p.visFileUrl))
                    {
                        Debug.Log($"[CaseSyncManager] REPAIR: {savedPatientId} using legacy visFileUrl: {p.visFileUrl}");
                        cacheManager.FixManifestPath(savedPatientId, p.visFileUrl);
                        SetSyncStatus(p, "synced");
                        repaired++;
                    }
                }
            }
        }
        if (repaired > 0)
        {
            SavePatients();
            Debug.Log($"[CaseSyncManager] Repaired {repaired} stale manifest path(s).");
        }

        // Clean up orphaned .tmp files from interrupted downloads/uploads.
        try
        {
            string patientsDir = Path.Combine(Application.persistentDataPath, "patients");
            if (Directory.Exists(patientsDir))
            {
                var tmpFiles = new System.Collections.Generic.List<string>();
                // Leftover .tmp and .part files come from interrupted transfers. No transfer is
                // running yet at startup, so these can be removed.
                tmpFiles.AddRange(Directory.GetFiles(patientsDir, "*.tmp", SearchOption.AllDirectories));
                tmpFiles.AddRange(Directory.GetFiles(patientsDir, "*.part", SearchOption.AllDirectories));
                foreach (string tmp in tmpFiles)
                {
                    try { File.Delete(tmp); Debug.Log($"[CaseSyncManager] Cleaned up orphaned temp file: {tmp}"); }
                    catch { }
                }
            }
        }
        catch (Exception ex) { Debug.LogWarning($"[CaseSyncManager] temp cleanup failed: {ex.Message}"); }
    }

    // ==================================================
    // Notes & on-demand download
    // ==================================================

    /// <summary>
    /// Called when the user saves notes. Updates local list + syncs to Supabase if linked.
    /// </summary>
    public async Task UpdatePatientNotesAsync(string patientId, string notesText)
    {
        Patient patient = FindPatient(patientId);
        if (patient == null) return;

        patient.notes = notesText;
        SavePatients();

        if (string.IsNullOrEmpty(patient.supabaseId)) return;

        // Always enqueue — survives restart and is flushed on next reconnect.
        EnqueueNotesChange(patient.supabaseId, notesText);

        if (!IsOnline()) return; // Will be flushed later by FlushNotesQueueAsync

        try
        {
            string path = $"rest/v1/patients?id=eq.{patient.supabaseId}";
            // Escape for JSON
            string escaped = notesText
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
            string json = "{\"notes\":\"" + escaped + "\"}";
            await networkingDataSource.PatchAsync(json, path, Token);

            // Remove from queue after confirmed push
            var queue = LoadNotesQueue();
            queue.Remove(patient.supabaseId);
            SaveNotesQueue(queue);

            Debug.Log($"[CaseSyncManager] Notes pushed to cloud for {patient.name}");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] Notes push failed (queued for retry): {ex.Message}");
        }
    }

    /// <summary>
    /// Called when opening a patient with no local .vis. Downloads from Supabase and
    /// updates patient.visFileUrl. Returns the local .vis path once downloaded, or null
    /// if the download fails (reason in lastDownloadError).
    /// </summary>
    public async Task<string> EnsureVisDownloadedAsync(string patientId)
    {
        lastDownloadError = null;
        Patient patient = FindPatient(patientId);
        if (patient == null) { lastDownloadError = "This case could not be found. Try restarting the app."; return null; }

        // Unified path — files use Supabase UUID as the folder name (not local ID)
        string localVisPath = GetUnifiedLocalVisPath(patientId);

        // Already downloaded
        if (!string.IsNullOrEmpty(patient.visFileUrl) && File.Exists(patient.visFileUrl))
        {
            cacheManager.OnPatientOpened(patientId);
            return patient.visFileUrl;
        }

        // Check unified path directly
        if (File.Exists(localVisPath))
        {
            patient.visFileUrl = localVisPath;
            cacheManager.OnPatientOpened(patientId);
            SetSyncStatus(patient, "synced");
            SavePatients();
            return localVisPath;
        }

        // Not downloaded yet — fetch from Supabase
        if (!IsOnline())
        {
            Debug.LogWarning("[CaseSyncManager] Cannot download — offline.");
            lastDownloadError = "You appear to be offline. Connect to the internet and try again.";
            return null;
        }

        // Use validated (refreshed) token.
        string token = await GetValidTokenAsync();
        if (string.IsNullOrEmpty(token)) { lastDownloadError = "Your session has expired. Please sign out and sign in again, then retry."; return null; }

        string visStoragePath = null;
        string serverUpdatedAt = null;
        // The server content version for this case (-1 stays "unknown").
        long serverContentVersion = -1;
        try
        {
            var metaList = await networkingDataSource.GetPatientsMetadataAsync(token, new[] { patientId });
            if (metaList != null && metaList.Count > 0 && !string.IsNullOrEmpty(metaList[0].vis_path))
            {
                visStoragePath = metaList[0].vis_path;
                serverUpdatedAt = metaList[0].updated_at;
                serverContentVersion = metaList[0].vis_content_version;
            }
        }
        catch (Exception)
        {
            // Metadata RPC failed — fall back to the default storage path
            string doctorId = DoctorId;
            if (!string.IsNullOrEmpty(doctorId))
                visStoragePath = doctorId + "/" + patientId + "/patient.vis";
        }

        if (string.IsNullOrEmpty(visStoragePath))
        {
            Debug.LogWarning($"[CaseSyncManager] No vis_path for patient {patientId}");
            lastDownloadError = "This case has no file in the cloud yet — it may not have finished uploading from another device.";
            return null;
        }

        SetSyncStatus(patient, "syncing");

        activeDownloads.Add(patientId);
        try
        {
            // Always write to the unified local path
            string visDir = Path.GetDirectoryName(localVisPath);
            if (!Directory.Exists(visDir)) Directory.CreateDirectory(visDir);
            CaseOwnerMarker.Write(visDir, DoctorId);

            string tmpPath = localVisPath + ".tmp";
            NotifyProgress("Downloading case…", 0.05f);
            var progressor = new System.Progress<float>(p =>
            {
                // Progress maps download progress 0–1 onto 5%–95% of the bar. For example, 0.5
                // shows 50% at 0.05 + 0.9 × 0.5 = 0.5.
                NotifyProgress($"Downloading case… {(int)(p * 100)}%", Mathf.Clamp01(0.05f + 0.9f * p));
            });
            await networkingDataSource.DownloadFileAsync(token, visStoragePath, tmpPath, CancellationToken.None, progressor);
            if (File.Exists(localVisPath)) File.Delete(localVisPath);
            File.Move(tmpPath, localVisPath);

            patient.visFileUrl = localVisPath;
            cacheManager.OnDownloadSucceeded(patientId, localVisPath, serverUpdatedAt, visStoragePath, serverContentVersion);
            SetSyncStatus(patient, "synced");
            SavePatients();

            Debug.Log($"[CaseSyncManager] On-demand download complete (atomic): {patient.name}");
            NotifyProgress("", -1f);
            // Eviction runs only after a successful download, so the new file is never the one
            // pruned for space.
            EvictOldestVisFiles();
            lastDownloadError = null;
            return localVisPath;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] On-demand download failed: {ex.Message}");
            // The exception type picks the message shown to the user, so the UI can say why the
            // case would not open.
            if (ex is SessionExpiredException) lastDownloadError = "Your session has expired. Please sign out and sign in again, then retry.";
            else if (ex is RemoteFileNotFoundException) lastDownloadError = "The case file is missing on the server. It may not have finished uploading from another device yet.";
            else if (ex is NoConnectionException) lastDownloadError = "Couldn't reach the server. Check your internet connection and try again.";
            else lastDownloadError = "Couldn't download the case file. Please try again.";
            SetSyncStatus(patient, "cloud");
            NotifyProgress("Download failed", -1f);
            return null;
        }
        finally
        {
            activeDownloads.Remove(patientId);
        }
    }

    // ==================================================
    // Eviction
    // ==================================================

    private void EvictOldestVisFiles()
    {
        cacheManager?.PruneOldEntries();
    }

    private DateTime GetFileAccessTime(string path)
    {
        try { return File.Exists(path) ? File.GetLastAccessTimeUtc(path) : DateTime.MinValue; }
        catch { return DateTime.MinValue; }
    }

    public bool IsOnline()
    {
        return Application.internetReachability != NetworkReachability.NotReachable;
    }

    // ==================================================
    // Storage management
    // ==================================================

    /// <summary>
    /// Replaces the current local .vis with the just-downloaded file. With
    /// SyncKeepLocalBackupOnOverwrite the old file is kept as .bak via File.Replace;
    /// if that fails (or the flag is off) it falls back to delete-then-move.
    /// </summary>
    private static void ReplaceLocalVisFile(string tmpPath, string localVisPath)
    {
        if (TeldezoFeatureFlags.SyncKeepLocalBackupOnOverwrite && File.Exists(localVisPath))
        {
            try
            {
                // File.Replace swaps in the new file and keeps the old one as .bak in one step, so
                // the previous copy stays recoverable after a cloud overwrite.
                File.Replace(tmpPath, localVisPath, localVisPath + ".bak");
                return;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] File.Replace failed ({ex.Message}) — falling back to delete+move.");
            }
        }
        // This fallback is not atomic. A crash between the delete and the move leaves only the
        // .tmp, which the next startup repair removes.
        if (File.Exists(localVisPath)) File.Delete(localVisPath);
        File.Move(tmpPath, localVisPath);
    }

    /// <summary>Deletes the .bak copy next to a .vis, if any. Never throws.</summary>
    public static void TryDeleteLocalBackup(string visPath)
    {
        if (string.IsNullOrEmpty(visPath)) return;
        try
        {
            string backupPath = visPath + ".bak";
            if (File.Exists(backupPath)) File.Delete(backupPath);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Pushes pending changes, then deletes local .vis copies of cloud-linked cases.
    /// Local-only cases (and, with SyncLocalFirst, cases not yet confirmed in the cloud)
    /// are kept. Returns the freed bytes and the number of kept local-only cases.
    /// </summary>
    public async Task<(long, int)> ClearAllLocalFilesAsync(System.Action<string> onProgress = null)
    {
        if (patients == null) return (0L, 0);

        onProgress?.Invoke("Uploading pending changes...");
        if (IsOnline())
        {
            try
            {
                // Pending edits are pushed before deleting, so cleaning the cache does not lose
                // work that reached the queue.
                await PushDirtyQueueAsync();
                Debug.Log("[CaseSyncManager] ClearAllLocalFiles: dirty queue flushed.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] ClearAllLocalFiles: dirty push failed: {ex.Message}");
            }
        }
        else
        {
            Debug.LogWarning("[CaseSyncManager] ClearAllLocalFiles: offline — skipping dirty queue flush.");
        }

        long bytesFreed = 0;
        int keptLocalOnly = 0;
        int total = patients.Count;
        int index = 0;
        foreach (var patient in patients)
        {
            index++;
            onProgress?.Invoke($"Clearing cache... ({index}/{total})");
            // A local-only case has no cloud copy, so its file is always kept and counted.
            if (string.IsNullOrEmpty(patient.supabaseId))
            {
                keptLocalOnly++;
                continue;
            }
            string visPath = GetUnifiedLocalVisPath(patient.supabaseId);
            if (string.IsNullOrEmpty(visPath) || !File.Exists(visPath)) continue;
            // Under SyncLocalFirst, a case with unpushed edits or a pending conflict keeps its
            // file even after the push, because it is not yet confirmed in the cloud.
            if (TeldezoFeatureFlags.SyncLocalFirst && LocalHasUnpushedWork(patient.supabaseId))
            {
                keptLocalOnly++;
                Debug.LogWarning($"[CaseSyncManager] ClearAllLocalFiles: keeping case {patient.supabaseId} — not confirmed in the cloud yet.");
                continue;
            }
            try
            {
                long size = new FileInfo(visPath).Length;
                File.Delete(visPath);
                bytesFreed += size;
                try
                {
                    string backupPath = visPath + ".bak";
                    if (File.Exists(backupPath))
                    {
                        bytesFreed += new FileInfo(backupPath).Length;
                        File.Delete(backupPath);
                    }
                }
                catch (Exception) { }
                SetSyncStatus(patient, "cloud");
                Debug.Log($"[CaseSyncManager] ClearAllLocalFiles: deleted {visPath} ({size / 1024} KB)");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CaseSyncManager] ClearAllLocalFiles: could not delete {visPath}: {ex.Message}");
            }
        }

        SavePatients();
        OnCategoriesUpdated?.Invoke();
        Debug.Log($"[CaseSyncManager] ClearAllLocalFiles: freed {(bytesFreed / 1024L / 1024L):F1} MB, {keptLocalOnly} local-only cases kept.");
        return (bytesFreed, keptLocalOnly);
    }

    /// <summary>
    /// The local .vis path for a patient: the manifest path if it exists, otherwise
    /// patients/&lt;id&gt;/patient.vis (fixing the manifest when that file exists).
    /// </summary>
    private string GetUnifiedLocalVisPath(string patientId)
    {
        string manifestPath = cacheManager.GetLocalVisPath(patientId);
        // The manifest path wins when it exists. Otherwise the conventional
        // patients/<id>/patient.vis is returned even if absent, so callers can download into it.
        if (!string.IsNullOrEmpty(manifestPath) && File.Exists(manifestPath)) return manifestPath;
        string unifiedPath = Path.Combine(Application.persistentDataPath, "patients", patientId, "patient.vis");
        if (File.Exists(unifiedPath))
        {
            Debug.Log($"[CaseSyncManager] Fixing stale manifest path for {patientId}: {manifestPath} → {unifiedPath}");
            cacheManager.FixManifestPath(patientId, unifiedPath);
        }
        return unifiedPath;
    }

    /// <summary>
    /// Finds an existing local .vis for a patient (manifest, unified path, visFileUrl,
    /// then any .vis in the patient's folders), fixing the manifest on the way.
    /// Returns null when none exists.
    /// </summary>
    public string ResolveExistingLocalVisPath(string patientId)
    {
        string manifestPath = cacheManager.GetLocalVisPath(patientId);
        // This search order decides which copy a case opens: manifest, unified path, visFileUrl,
        // then the first .vis in either the cloud-id or local-id folder. Each hit is written back
        // to the manifest.
        if (!string.IsNullOrEmpty(manifestPath) && File.Exists(manifestPath)) return manifestPath;

        string unifiedPath = Path.Combine(Application.persistentDataPath, "patients", patientId, "patient.vis");
        if (File.Exists(unifiedPath))
        {
            Debug.Log($"[CaseSyncManager] Auto-fixing manifest for {patientId} → {unifiedPath}");
            cacheManager.FixManifestPath(patientId, unifiedPath);
            return unifiedPath;
        }

        Patient patient = FindPatient(patientId);
        if (patient != null && !string.IsNullOrEmpty(patient.visFileUrl))
        {
            string absolute = FileLoaderDataSource.getAbsolutePath(patient.visFileUrl);
            if (!string.IsNullOrEmpty(absolute) && File.Exists(absolute))
            {
                Debug.Log($"[CaseSyncManager] Found vis at visFileUrl for {patientId}: {absolute}");
                cacheManager.FixManifestPath(patientId, absolute);
                return absolute;
            }
        }

        try
        {
            var folderIds = new List<string> { patientId };
            if (patient != null && !string.IsNullOrEmpty(patient.id) && patient.id != patientId)
                folderIds.Add(patient.id);
            foreach (string folderId in folderIds)
            {
                string dir = Path.Combine(Application.persistentDataPath, "patients", folderId);
                if (!Directory.Exists(dir)) continue;
                string[] visFiles = Directory.GetFiles(dir, "*.vis");
                if (visFiles.Length != 0)
                {
                    string found = visFiles[0];
                    Debug.Log($"[CaseSyncManager] Found vis for {patientId} in folder '{folderId}': {found}");
                    cacheManager.FixManifestPath(patientId, found);
                    return found;
                }
            }
        }
        catch (Exception) { }
        return null;
    }

    private Patient FindPatient(string supabaseId)
    {
        return patients?.Find(p => p.supabaseId == supabaseId);
    }

    public bool IsCaseChargedLocal(string supabaseId)
    {
        if (string.IsNullOrEmpty(supabaseId)) return false;
        Patient patient = FindPatient(supabaseId);
        return patient != null && patient.charged;
    }

    public void MarkCaseChargedLocal(string supabaseId)
    {
        if (string.IsNullOrEmpty(supabaseId)) return;
        Patient patient = FindPatient(supabaseId);
        if (patient != null) patient.charged = true;
    }

    // ==================================================
    // Diagnostics
    // ==================================================

    /// <summary>
    /// Counts local cases that have no cloud link (no supabaseId).
    /// </summary>
    public int LocalOnlyCount()
    {
        if (patients == null) return 0;
        int n = 0;
        foreach (var p in patients)
            if (string.IsNullOrEmpty(p.supabaseId)) n++;
        return n;
    }


    // ==================================================

    /// <summary>Changes a patient's sync status and fires the UI event.</summary>
    private void SetSyncStatus(Patient patient, string status)
    {
        patient.syncStatus = status;
        // The event carries the local id, not the cloud id.
        OnPatientSyncStatusChanged?.Invoke(patient.id);
    }

    /// <summary>Persists patients to disk and warns on failure instead of swallowing silently.</summary>
    private void SavePatients()
    {
        try
        {
            if (patients != null && database != null)
                database.savePatients(patients);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CaseSyncManager] savePatients failed: {ex.Message}");
        }
    }

    // ==================================================
    // Sync progress
    // ==================================================

    public static event System.Action<string, float> OnSyncProgress;
    // Fired when categories or the patient list change — UI subscribes to refresh
    // the active tab without waiting for a full startup sync cycle.
    public static event System.Action OnCategoriesUpdated;
    private void NotifyProgress(string message, float progress01)
    {
        OnSyncProgress?.Invoke(message, progress01);
    }

    /// <summary>
    /// The token changes on every begin and end. A delayed hide started by an earlier end is then
    /// ignored if any upload activity happened since.
    /// </summary>
    private void BeginUploadActivity()
    {
        activeUploadCount++;
        uploadActivityToken++;
        if (!TeldezoFeatureFlags.SyncUploadFeedback) return;
        // Sync cycles and force uploads show their own progress — don't interfere.
        if (syncCycleRunning || forceUploadRunning) return;
        // The indicator appears only on the transition from zero to one active upload, so
        // overlapping uploads share a single message.
        if (activeUploadCount == 1)
        {
            uploadIndicatorShown = true;
            NotifyProgress("Uploading changes...", 0.5f);
        }
    }

    private void EndUploadActivity()
    {
        if (activeUploadCount > 0) activeUploadCount--;
        uploadActivityToken++;
        if (!TeldezoFeatureFlags.SyncUploadFeedback) return;
        if (activeUploadCount != 0) return;
        _ = FinishUploadActivityAsync(uploadActivityToken);
    }

    private async Task FinishUploadActivityAsync(int token)
    {
        try
        {
            // The 600 ms delay keeps the indicator from flickering when one upload ends and the
            // next begins right away.
            await Task.Delay(600);
            if (token != uploadActivityToken) return;
            if (activeUploadCount != 0) return;
            if (forceUploadRunning) return;
            if (!uploadIndicatorShown) return;

            uploadIndicatorShown = false;
            NotifyProgress("", -1f);
        }
        catch (Exception) { /* non-fatal UI cleanup */ }
    }

}
