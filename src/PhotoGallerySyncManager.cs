/*
 * Keeps each patient's jpg photos in a folder under Application.persistentDataPath and mirrors
 * them with a cloud storage prefix built from the doctor id and the remote patient id.
 * SetPatientContext is expected first, because the sync, upload, capture, delete and avatar
 * methods read the three context fields, and their cloud steps also need the cloud-photos feature
 * flag and a stored user auth record. SyncPhotosAsync downloads remote names that are missing
 * locally and is throttled per remote patient id, while UploadNewPhotosAsync pushes local names
 * that are missing remotely. The two save methods write a jpg, capped at MAX_PHOTOS, and start a
 * single upload. Deletion and avatar updates address the cloud object by the local file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Syncs photo gallery between device ({persistentDataPath}/patients/{localPatientId}/photos/) and cloud storage.
/// Cloud path: {doctorId}/{patientSupabaseId}/photos/{filename}
/// Lazy sync: only downloads remote files that don't exist locally.
/// </summary>
public class PhotoGallerySyncManager : MonoBehaviour
{
    // Photo limit per patient (including screenshots)
    public const int MAX_PHOTOS = 20;

    // --- Throttle ---
    private Dictionary<string, DateTime> lastSyncTime = new Dictionary<string, DateTime>();
    /// <summary>
    /// Compared in SyncPhotosAsync with lastSyncTime, which is keyed by remote patient id. A sync
    /// stamped 3 minutes ago gives 3 &lt; 5, so it is skipped; at 5 minutes or more it runs again.
    /// Stamps are written only after a listing succeeds, so a failed listing leaves the next call
    /// free to retry.
    /// </summary>
    private const int SYNC_COOLDOWN_MINUTES = 5;

    // --- Dependencies ---
    private NetworkingDataSource networkingDataSource;
    /// <summary>
    /// Supplies getUserAuthInfo, whose token authorizes every cloud call here; a null result makes
    /// each cloud method return early.
    /// </summary>
    private SerializeDatabase database;
    private PhotoGalleryUI galleryUI;  // cached reference

    // --- Patient context ---
    private string currentPatientLocalId;
    private string currentPatientSupabaseId;
    private string currentDoctorId;

    // --- Events ---
    /// <summary>
    /// Fired after a sync attempt for the current patient finishes.
    /// Parameter is the patientLocalId that was synced.
    /// </summary>
    public event Action<string> OnPhotosSynced;

    /// <summary>
    /// Both dependencies are looked up on this GameObject first, with a scene-wide fallback that
    /// includes inactive objects. They are assigned only here, so calls made before Start runs see
    /// null fields.
    /// </summary>
    void Start()
    {
        networkingDataSource = GetComponent<NetworkingDataSource>();
        database = GetComponent<SerializeDatabase>();

        if (networkingDataSource == null)
            networkingDataSource = FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);

        if (database == null)
            database = FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
    }

    // ============================================================
    // PATIENT CONTEXT
    // ============================================================

    public void SetPatientContext(string localId, string supabaseId, string doctorId)
    {
        // Nothing is validated here. An empty remote id makes the cloud steps skip their work, and
        // an empty local id makes capture and listing return null or an empty list.
        currentPatientLocalId = localId;
        currentPatientSupabaseId = supabaseId;
        currentDoctorId = doctorId;
        Debug.Log($"[PhotoGallery] Context set: local={localId}, supa={supabaseId}, doctor={doctorId}");
    }

    public void ClearPatientContext()
    {
        currentPatientLocalId = null;
        currentPatientSupabaseId = null;
        currentDoctorId = null;
    }

    /// <summary>
    /// Only the local id decides this, so it can be true while the cloud ids are empty; in that
    /// case SyncPhotosAsync logs a warning and returns.
    /// </summary>
    public bool HasPatientContext() => !string.IsNullOrEmpty(currentPatientLocalId);

    // ============================================================
    // LOCAL FILE OPERATIONS
    // ============================================================

    public string GetLocalPhotosDir(string localId)
    {
        // The folder is created on demand, so sync, upload and capture can list or write into it
        // without a separate existence check. A read such as GetLocalPhotoFiles also leaves an
        // empty folder behind.
        string dir = Path.Combine(Application.persistentDataPath, "patients", localId, "photos");
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        return dir;
    }

    public List<string> GetLocalPhotoFiles(string localId = null)
    {
        // Falls back to the current patient when no id is passed; a null or empty result returns a
        // new empty list without touching disk.
        string id = localId ?? currentPatientLocalId;
        if (string.IsNullOrEmpty(id)) return new List<string>();

        string dir = GetLocalPhotosDir(id);
        if (!Directory.Exists(dir)) return new List<string>();

        // Sorted by modified time (newest first). jpg only.
        return Directory.GetFiles(dir, "*.jpg")
            .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
            .ToList();
    }

    // ============================================================
    // CLOUD SYNC
    // ============================================================

    private string GetCloudPhotosPrefix()
    {
        // Read from the context at call time, so it reflects whichever patient is set when the
        // calling method runs; callers append "/" plus the file name.
        return $"{currentDoctorId}/{currentPatientSupabaseId}/photos";
    }

    /// <summary>
    /// Lazy sync: download cloud photos that don't exist locally.
    /// </summary>
    public async Task SyncPhotosAsync()
    {
        // No throttle timestamp is recorded on this path.
        if (!TeldezoFeatureFlags.CloudPhotosEnabled)
        {
            // Cloud sync disabled — fire callback so UI updates from local only
            OnPhotosSynced?.Invoke(currentPatientLocalId);
            return;
        }

        // This return, the missing-user return below and the outer catch are the paths that end
        // without raising OnPhotosSynced, so listeners waiting on the event get no signal from
        // them.
        if (string.IsNullOrEmpty(currentPatientSupabaseId) || string.IsNullOrEmpty(currentDoctorId))
        {
            Debug.LogWarning("[PhotoGallery] No patient context — skipping sync");
            return;
        }

        // The throttle is keyed by the remote id, not the local id, so InvalidateSyncCache must be
        // given the same remote id to clear it.
        string syncKey = currentPatientSupabaseId;

        // --- Throttle: skip if synced recently ---
        if (lastSyncTime.ContainsKey(syncKey))
        {
            var elapsed = DateTime.UtcNow - lastSyncTime[syncKey];
            if (elapsed.TotalMinutes < SYNC_COOLDOWN_MINUTES)
            {
                Debug.Log($"[PhotoGallery] Skipping sync — last synced {elapsed.TotalSeconds:F0}s ago");
                // A throttled call still raises the event, so the UI can redraw from what is
                // already on disk.
                OnPhotosSynced?.Invoke(currentPatientLocalId);
                return;
            }
        }

        var user = database.getUserAuthInfo();
        if (user == null) return;

        try
        {
            string prefix = GetCloudPhotosPrefix();
            // localId and prefix are copied before the await, so the folder compared and written
            // to is the one for the patient the sync began with.
            string localId = currentPatientLocalId;
            var remoteFiles = await networkingDataSource.ListStorageFilesAsync(user.token, prefix);

            // A null or empty listing counts as a finished sync and starts the cooldown.
            if (remoteFiles == null || remoteFiles.Count == 0)
            {
                Debug.Log("[PhotoGallery] No remote photos found");
                lastSyncTime[syncKey] = DateTime.UtcNow;
                OnPhotosSynced?.Invoke(currentPatientLocalId);
                return;
            }

            // Get local file names for comparison
            string localDir = GetLocalPhotosDir(localId);
            // Only names are compared, with the default case-sensitive string comparison, so a
            // remote file whose name already exists locally is not fetched again even if its
            // content differs.
            var localFiles = new HashSet<string>(
                Directory.GetFiles(localDir, "*.jpg").Select(Path.GetFileName)
            );

            // Download missing files
            var missingFiles = remoteFiles
                .Where(rf => IsPlainFileName(rf.name) && !localFiles.Contains(rf.name))
                .ToList();

            // missingFiles already excludes names that IsPlainFileName rejects, so a remote entry
            // such as "a/b.jpg" is neither downloaded nor counted here.
            if (missingFiles.Count == 0)
            {
                Debug.Log($"[PhotoGallery] All {localFiles.Count} photos already synced");
                lastSyncTime[syncKey] = DateTime.UtcNow;
                OnPhotosSynced?.Invoke(currentPatientLocalId);
                return;
            }

            Debug.Log($"[PhotoGallery] Downloading {missingFiles.Count} missing photos (local: {localFiles.Count})...");

            // Downloads run one after another, and each failure is logged and skipped so the rest
            // continue. The cooldown is still stamped afterward, so failed files wait for the next
            // sync that passes the throttle or an InvalidateSyncCache call.
            foreach (var file in missingFiles)
            {
                try
                {
                    // The same prefix used for the listing, so the download addresses exactly the
                    // listed object.
                    string storagePath = $"{prefix}/{file.name}";
                    string localPath = Path.Combine(localDir, file.name);
                    await networkingDataSource.DownloadFileAsync(
                        user.token, storagePath, localPath);
                    Debug.Log($"[PhotoGallery] Downloaded: {file.name}");
                }
                catch (Exception dlEx)
                {
                    Debug.LogWarning($"[PhotoGallery] Failed to download {file.name}: {dlEx.Message}");
                }
            }

            lastSyncTime[syncKey] = DateTime.UtcNow;
            OnPhotosSynced?.Invoke(currentPatientLocalId);
        }
        catch (Exception ex)
        {
            // A failure while listing or while preparing the local folder lands here; no timestamp
            // is written, so the next call lists again immediately.
            Debug.LogWarning($"[PhotoGallery] Sync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// True if the name is a single file name with no directory part.
    /// </summary>
    private static bool IsPlainFileName(string name)
    {
        // "photo.jpg" passes. "../x.jpg" and "a\b.jpg" fail the separator test, and "." and ".."
        // are rejected explicitly. Path.GetFileName equality is a last check that nothing
        // path-like remains on the running platform before the name is joined to the local folder.
        return !string.IsNullOrEmpty(name)
            && name != "." && name != ".."
            && name.IndexOfAny(new[] { '/', '\\' }) < 0
            && Path.GetFileName(name) == name;
    }

    /// <summary>
    /// Force re-sync on next call to SyncPhotosAsync (e.g., after new patient photo upload).
    /// </summary>
    public void InvalidateSyncCache(string supabaseId = null)
    {
        // Defaults to the current patient. An empty or unknown key does nothing. After a removal,
        // the next SyncPhotosAsync for that id lists the cloud again regardless of elapsed time.
        string key = supabaseId ?? currentPatientSupabaseId;
        if (!string.IsNullOrEmpty(key) && lastSyncTime.ContainsKey(key))
            lastSyncTime.Remove(key);
    }

    // ============================================================
    // PATIENT DATA CLEANUP
    // ============================================================

    /// <summary>
    /// Deletes local photos and loose files for a patient.
    /// Call when deleting a patient from the app.
    /// </summary>
    public static void CleanupLocalPatientData(string patientLocalId)
    {
        // Static and independent of the context fields, so it works for any patient id, current or
        // not. Cloud copies are not touched.
        if (string.IsNullOrEmpty(patientLocalId)) return;

        // Order: the photos folder is deleted recursively, then files directly in the patient
        // folder are deleted, and the folder itself is removed only if nothing is left. Other
        // subfolders keep it in place.
        string patientDir = Path.Combine(Application.persistentDataPath, "patients", patientLocalId);
        if (!Directory.Exists(patientDir)) return;

        // One try covers all steps, so an exception in any of them stops the remaining steps and
        // is only logged.
        try
        {
            // Delete photos
            string photosDir = Path.Combine(patientDir, "photos");
            if (Directory.Exists(photosDir))
            {
                Directory.Delete(photosDir, true);
                Debug.Log($"[PhotoGallery] Cleaned up photos for patient {patientLocalId}");
            }

            // Clean up any remaining files directly under the patient folder
            foreach (var file in Directory.GetFiles(patientDir))
                File.Delete(file);

            // Remove empty directory
            if (Directory.GetFiles(patientDir).Length == 0 && Directory.GetDirectories(patientDir).Length == 0)
            {
                Directory.Delete(patientDir);
                Debug.Log($"[PhotoGallery] Removed empty patient dir: {patientLocalId}");
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[PhotoGallery] Cleanup failed for {patientLocalId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Upload any local photos that don't exist in cloud (e.g., patient photos saved in read mode).
    /// Runs in background — called once on patient load.
    /// </summary>
    public async Task UploadNewPhotosAsync()
    {
        // The reverse direction of SyncPhotosAsync, with no throttle and no OnPhotosSynced event.
        // It returns silently when the flag is off, context is missing or there is no user.
        if (!TeldezoFeatureFlags.CloudPhotosEnabled)
            return;

        if (string.IsNullOrEmpty(currentPatientSupabaseId) || string.IsNullOrEmpty(currentDoctorId))
            return;

        var user = database.getUserAuthInfo();
        if (user == null) return;

        try
        {
            string prefix = GetCloudPhotosPrefix();
            string localId = currentPatientLocalId;
            var remoteFiles = await networkingDataSource.ListStorageFilesAsync(user.token, prefix);
            // A null listing becomes an empty set, so every local jpg is treated as missing and
            // uploaded, whereas SyncPhotosAsync treats a null listing as nothing to do.
            var remoteNames = new HashSet<string>(remoteFiles?.Select(f => f.name) ?? new string[0]);

            string localDir = GetLocalPhotosDir(localId);
            if (!Directory.Exists(localDir)) return;

            var localFiles = Directory.GetFiles(localDir, "*.jpg");
            // Uploads are sequential. A read or upload failure is caught per file, while a listing
            // failure aborts the whole batch through the outer catch. MAX_PHOTOS is not checked in
            // either direction of sync.
            foreach (string localPath in localFiles)
            {
                string fileName = Path.GetFileName(localPath);
                if (!remoteNames.Contains(fileName))
                {
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(localPath);
                        string storagePath = $"{prefix}/{fileName}";
                        await networkingDataSource.UploadBytesAsync(
                            user.token, bytes, storagePath, "image/jpeg");
                        Debug.Log($"[PhotoGallery] Uploaded: {fileName}");
                    }
                    catch (Exception uploadEx)
                    {
                        Debug.LogWarning($"[PhotoGallery] Upload failed for {fileName}: {uploadEx.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[PhotoGallery] Upload batch failed: {ex.Message}");
        }
    }

    // ============================================================
    // SCREENSHOT CAPTURE (3D View)
    // ============================================================

    /// <summary>
    /// Captures the current screen and saves as a photo for the patient.
    /// Reusable for both 2D and 3D — screenshots reflect whatever mode is active.
    /// Returns the local file path, or null if failed/limit reached.
    /// </summary>
    public string CaptureAndSaveScreenshot()
    {
        // Returns null without saving or uploading when no local patient is set or the folder
        // already holds MAX_PHOTOS jpgs. With 20 files present, 20 >= 20, so nothing is written.
        if (string.IsNullOrEmpty(currentPatientLocalId))
            return null;

        string dir = GetLocalPhotosDir(currentPatientLocalId);
        int existing = Directory.GetFiles(dir, "*.jpg").Length;
        if (existing >= MAX_PHOTOS)
        {
            Debug.LogWarning($"[PhotoGallery] Photo limit ({MAX_PHOTOS}) reached");
            return null;
        }

        // The yyyyMMdd_HHmmss stamp uses local time and sorts lexically in time order. The fixed
        // .jpg suffix keeps the file inside the *.jpg filters used by listing, sync and the limit
        // count.
        string fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_screenshot.jpg";
        string savePath = Path.Combine(dir, fileName);

        try
        {
            // Render screen into a RenderTexture via camera
            var rt = new RenderTexture(Screen.width, Screen.height, 24);
            var cam = Camera.main;
            // Checked before targetTexture is touched, so the camera is left unchanged when this
            // returns null.
            if (cam == null)
            {
                Debug.LogWarning("[PhotoGallery] No main camera found");
                return null;
            }

            // The main camera renders once into rt, so the capture is what that camera draws
            // rather than the composited screen.
            cam.targetTexture = rt;
            cam.Render();

            // ReadPixels copies from the active RenderTexture, so rt must be made active first.
            // The two resets after it send the camera and the active target back to the screen.
            RenderTexture.active = rt;
            var screenshot = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            screenshot.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            screenshot.Apply();

            cam.targetTexture = null;
            RenderTexture.active = null;

            // Resize if too large (max 1920px on longest side)
            int maxDim = 1920;
            if (screenshot.width > maxDim || screenshot.height > maxDim)
            {
                // A 2560x1440 render gives scale 1920/2560 = 0.75, so 1920x1080. A 1920x1080
                // render skips this branch. The Blit into a temporary RenderTexture does the
                // resampling, and the new Texture2D replaces the original, which is destroyed.
                float scale = (float)maxDim / Mathf.Max(screenshot.width, screenshot.height);
                int newW = Mathf.RoundToInt(screenshot.width * scale);
                int newH = Mathf.RoundToInt(screenshot.height * scale);
                var resized = RenderTexture.GetTemporary(newW, newH);
                Graphics.Blit(screenshot, resized);
                RenderTexture.active = resized;
                var small = new Texture2D(newW, newH, TextureFormat.RGB24, false);
                small.ReadPixels(new Rect(0, 0, newW, newH), 0, 0);
                small.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(resized);
                Destroy(screenshot);
                screenshot = small;
            }

            // JPEG quality 85 on Unity's 1–100 scale; the resulting byte count is logged below.
            byte[] bytes = screenshot.EncodeToJPG(85);
            File.WriteAllBytes(savePath, bytes);
            Destroy(screenshot);
            Destroy(rt);

            Debug.Log($"[PhotoGallery] Screenshot saved: {savePath} ({bytes.Length} bytes)");

            // Trigger async cloud upload
            UploadSinglePhotoAsync(savePath);

            // The upload task started above is not awaited, so the path returns once the file is
            // on disk. Upload errors are logged inside that task and never reach this caller.
            return savePath;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[PhotoGallery] Screenshot capture failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Save a texture directly as a photo — no camera; downscaled only if larger than 1920px.
    /// </summary>
    public string SaveScreenshotTexture(Texture2D texture)
    {
        // Same limit, naming and upload as CaptureAndSaveScreenshot, but it starts from a given
        // texture. The caller keeps ownership of that texture: only a downscaled copy is destroyed
        // here.
        if (string.IsNullOrEmpty(currentPatientLocalId) || texture == null)
            return null;

        string dir = GetLocalPhotosDir(currentPatientLocalId);
        int existing = Directory.GetFiles(dir, "*.jpg").Length;
        if (existing >= MAX_PHOTOS)
        {
            Debug.LogWarning($"[PhotoGallery] Photo limit ({MAX_PHOTOS}) reached");
            return null;
        }

        string fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_screenshot.jpg";
        string savePath = Path.Combine(dir, fileName);

        try
        {
            // Resize if too large (max 1920px on longest side)
            var encodeTexture = texture;
            int maxDim = 1920;
            // Same resize arithmetic as the camera path. Without a resize, encodeTexture is the
            // caller's own texture, which is why the Destroy below compares references.
            if (texture.width > maxDim || texture.height > maxDim)
            {
                float scale = (float)maxDim / Mathf.Max(texture.width, texture.height);
                int newW = Mathf.RoundToInt(texture.width * scale);
                int newH = Mathf.RoundToInt(texture.height * scale);
                var resized = RenderTexture.GetTemporary(newW, newH);
                Graphics.Blit(texture, resized);
                RenderTexture.active = resized;
                encodeTexture = new Texture2D(newW, newH, TextureFormat.RGB24, false);
                encodeTexture.ReadPixels(new Rect(0, 0, newW, newH), 0, 0);
                encodeTexture.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(resized);
            }

            byte[] bytes = encodeTexture.EncodeToJPG(85);
            File.WriteAllBytes(savePath, bytes);
            if (encodeTexture != texture) Destroy(encodeTexture);

            Debug.Log($"[PhotoGallery] Screenshot saved (full screen): {savePath} ({bytes.Length} bytes)");

            // Trigger async cloud upload
            UploadSinglePhotoAsync(savePath);

            return savePath;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[PhotoGallery] SaveScreenshotTexture failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Upload a single newly-saved photo to cloud.
    /// </summary>
    private async Task UploadSinglePhotoAsync(string localPath)
    {
        // Returns silently when the flag is off, the remote id is empty or there is no user. The
        // photo then stays local until UploadNewPhotosAsync finds it missing remotely.
        if (!TeldezoFeatureFlags.CloudPhotosEnabled)
            return;

        if (string.IsNullOrEmpty(currentPatientSupabaseId))
            return;

        var user = database.getUserAuthInfo();
        if (user == null) return;

        try
        {
            // The cloud name equals the local file name, which is what later syncs and deletes
            // match on.
            string fileName = Path.GetFileName(localPath);
            string storagePath = $"{GetCloudPhotosPrefix()}/{fileName}";
            byte[] bytes = File.ReadAllBytes(localPath);
            await networkingDataSource.UploadBytesAsync(
                user.token, bytes, storagePath, "image/jpeg");
            Debug.Log($"[PhotoGallery] Uploaded screenshot: {fileName}");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[PhotoGallery] Screenshot upload failed: {ex.Message}");
        }
    }

    // ============================================================
    // DELETE PHOTO
    // ============================================================

    /// <summary>
    /// Delete a photo from both local and cloud storage.
    /// </summary>
    public async Task DeletePhotoAsync(string localFilePath)
    {
        // The cloud object is found by the local file name, so the cloud copy is reached only when
        // the names match, as they do for files saved, downloaded or uploaded here.
        string fileName = Path.GetFileName(localFilePath);

        // 1. Delete local file (always runs)
        try
        {
            // The local delete runs first and on its own. Its failure is logged, and the cloud
            // delete is still attempted.
            if (File.Exists(localFilePath))
                File.Delete(localFilePath);
            Debug.Log($"[PhotoGallery] Deleted locally: {fileName}");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[PhotoGallery] Local delete failed: {ex.Message}");
        }

        // 2. Delete from cloud (only if cloud sync enabled and context available)
        if (TeldezoFeatureFlags.CloudPhotosEnabled && !string.IsNullOrEmpty(currentPatientSupabaseId))
        {
            // Cloud deletion is skipped silently when there is no user, regardless of the local
            // result.
            var user = database.getUserAuthInfo();
            if (user != null)
            {
                try
                {
                    string storagePath = $"{GetCloudPhotosPrefix()}/{fileName}";
                    await networkingDataSource.DeleteStorageFileAsync(user.token, storagePath);
                    Debug.Log($"[PhotoGallery] Deleted from cloud: {fileName}");
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[PhotoGallery] Cloud delete failed: {ex.Message}");
                }
            }
        }
    }

    // ============================================================
    // AVATAR PICTURE
    // ============================================================

    /// <summary>
    /// Set a photo as the patient's avatar picture (stored as filename in patients.avatar_photo).
    /// </summary>
    public async Task SetAvatarPhotoAsync(string fileName)
    {
        if (!TeldezoFeatureFlags.CloudPhotosEnabled)
            return;

        if (string.IsNullOrEmpty(currentPatientSupabaseId))
            return;

        var user = database.getUserAuthInfo();
        if (user == null) return;

        try
        {
            // Backslashes are escaped before quotes so the backslashes added for quotes are not
            // doubled again: a"b becomes a\"b, and a\b becomes a\\b. A null name becomes an empty
            // string, so avatar_photo is set to "".
            string safeName = (fileName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            string json = $"{{\"avatar_photo\":\"{safeName}\"}}";
            // The remote id is URL-escaped so characters such as & or = in it stay part of the
            // value instead of changing the query.
            string endpoint = $"rest/v1/patients?id=eq.{Uri.EscapeDataString(currentPatientSupabaseId)}";
            // Only avatar_photo is sent. Whether the named file exists locally or in the cloud is
            // not checked.
            await networkingDataSource.PatchAsync(json, endpoint, user.token);
            Debug.Log($"[PhotoGallery] Avatar set: {fileName}");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[PhotoGallery] Set avatar failed: {ex.Message}");
        }
    }
}
