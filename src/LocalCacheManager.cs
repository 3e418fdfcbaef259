/*
 * Keeps per-patient sync state in a JSON manifest under the app's persistent data folder, and caps
 * how many patients keep a local .vis path. Awake keeps a single instance, loads the manifest,
 * then prunes it. Most setters fetch or add the patient's entry through GetOrCreate, change fields
 * and rewrite the whole manifest. Getters look entries up by patientId with FirstOrDefault, so the
 * first match wins. NeedsUpload, IsConflictPending and GetDirtyEntries also require the local .vis
 * to exist on disk. Pruning never touches entries flagged for upload; it clears their path and
 * raises OnPatientEvicted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

// Limits how many .vis files are stored locally.
// When the cache is full, the least-recently-used files are deleted.

public class LocalCacheManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake; any later copy destroys its own GameObject, so one instance survives
    /// scene loads.
    /// </summary>
    public static LocalCacheManager instance { get; private set; }

    /// <summary>
    /// Read from CaseSyncManager on every access, so pruning uses whatever limit it reports at that
    /// moment.
    /// </summary>
    public int MaxLocalFiles => CaseSyncManager.MaxLocalCases;

    private const string MANIFEST_FILENAME = "patient_sync_manifest.json";

    private string ManifestPath => Path.Combine(Application.persistentDataPath, MANIFEST_FILENAME);
    /// <summary>
    /// Null until LoadManifest runs in Awake; members that dereference it without a null check
    /// throw if called before then.
    /// </summary>
    private PatientSyncManifest manifest;

    // Raised when a patient's local .vis is evicted during LRU pruning
    public System.Action<string> OnPatientEvicted;

    void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
        DontDestroyOnLoad(gameObject);

        // Loading must come first because PruneOldEntries reads manifest.entries directly.
        LoadManifest();
        PruneOldEntries();
    }

    public void OnPatientOpened(string patientId)
    {
        var entry = GetOrCreate(patientId);
        // The round-trip "o" format is what PruneOldEntries parses to rank entries by recency.
        entry.lastOpenedAt = DateTime.UtcNow.ToString("o");
        SaveManifest();
    }

    public void OnVisFileSaved(string patientId, string localVisPath)
    {
        var entry = GetOrCreate(patientId);
        entry.localVisPath   = localVisPath;
        // While needsUpload is true the entry is skipped by pruning, until an upload or download
        // success clears it.
        entry.needsUpload    = true;
        entry.lastSavedAt    = DateTime.UtcNow.ToString("o");
        SaveManifest();
    }

    public string GetLastSavedAt(string patientId)
    {
        // The null-conditional chain returns null for a missing manifest, list or patient instead
        // of throwing.
        return manifest?.entries?.FirstOrDefault(e => e.patientId == patientId)?.lastSavedAt;
    }

    public void MarkDirtyAgain(string patientId)
    {
        if (string.IsNullOrEmpty(patientId)) return;
        var entry = GetOrCreate(patientId);
        entry.needsUpload = true;
        SaveManifest();
    }

    /// <summary>
    /// Clears the upload flag and patch path; syncedAt falls back to the current UTC time when the
    /// server gives none.
    /// </summary>
    public void OnUploadSucceeded(string patientId, string serverUpdatedAt = null, string storagePath = null, long contentVersion = -1)
    {
        var entry = GetOrCreate(patientId);
        entry.needsUpload = false;
        entry.localPatchPath = null;
        entry.syncedAt    = serverUpdatedAt ?? DateTime.UtcNow.ToString("o");
        if (!string.IsNullOrEmpty(storagePath))
        {
            entry.syncedVisPath = storagePath;
            entry.conflictPending = false;
            // With storagePath "a/b" and contentVersion -1 the baseline resets to 0; with no
            // storagePath and -1 the stored version is left unchanged; any version of 0 or more is
            // stored as given.
            if (contentVersion < 0)
                entry.syncedContentVersion = 0;
        }
        if (contentVersion >= 0)
            entry.syncedContentVersion = contentVersion;
        SaveManifest();
    }

    /// <summary>
    /// Match local baseline to cloud when files are identical (e.g. first save after EHR build).
    /// Prevents false conflict on the next CheckAndPull.
    /// </summary>
    public void AdoptCloudBaseline(string patientId, string visPath, long contentVersion)
    {
        var entry = GetOrCreate(patientId);
        if (!string.IsNullOrEmpty(visPath))
            entry.syncedVisPath = visPath;
        // Non-positive versions are stored as 0, which HasContentVersionBaseline reads as no
        // baseline; -1 and 0 both give 0.
        entry.syncedContentVersion = contentVersion > 0 ? contentVersion : 0;
        entry.conflictPending = false;
        SaveManifest();
    }

    public void OnPatchBuilt(string patientId, string patchPath)
    {
        var entry = GetOrCreate(patientId);
        entry.localPatchPath = patchPath;
        SaveManifest();
    }

    /// <summary>
    /// Unlike most getters this has no null check on manifest.
    /// </summary>
    public string GetLocalPatchPath(string patientId) =>
        manifest.entries.FirstOrDefault(e => e.patientId == patientId)?.localPatchPath;

    public bool NeedsUpload(string patientId)
    {
        if (manifest?.entries == null) return false;
        var entry = manifest.entries.FirstOrDefault(e => e.patientId == patientId);
        // The flag alone is not enough: a patient whose file was pruned or deleted reports false
        // even if needsUpload is still set.
        return entry != null && entry.needsUpload
            && !string.IsNullOrEmpty(entry.localVisPath)
            && File.Exists(entry.localVisPath);
    }

    public void MarkConflictPending(string patientId, bool value)
    {
        if (string.IsNullOrEmpty(patientId)) return;
        var entry = GetOrCreate(patientId);
        // Upload must stay blocked until the user resolves the conflict.
        if (value)
            entry.needsUpload = true;
        // Passing false only clears this flag; needsUpload keeps whatever value it had.
        entry.conflictPending = value;
        SaveManifest();
    }

    public bool IsConflictPending(string patientId)
    {
        if (manifest?.entries == null) return false;
        var entry = manifest.entries.FirstOrDefault(e => e.patientId == patientId);
        // Uses the same on-disk check as NeedsUpload, so a conflict on a missing file reads as
        // none.
        return entry != null && entry.conflictPending
            && !string.IsNullOrEmpty(entry.localVisPath)
            && File.Exists(entry.localVisPath);
    }

    /// <summary>
    /// Same baseline rules as OnUploadSucceeded, but also records the downloaded file path and
    /// leaves localPatchPath as it was.
    /// </summary>
    public void OnDownloadSucceeded(string patientId, string localVisPath,
                                   string serverUpdatedAt = null, string storagePath = null,
                                   long contentVersion = -1)
    {
        var entry = GetOrCreate(patientId);
        entry.localVisPath = localVisPath;
        entry.needsUpload  = false;
        entry.syncedAt     = serverUpdatedAt ?? DateTime.UtcNow.ToString("o");
        if (!string.IsNullOrEmpty(storagePath))
        {
            entry.syncedVisPath = storagePath;
            entry.conflictPending = false;
            if (contentVersion < 0)
                entry.syncedContentVersion = 0;
        }
        if (contentVersion >= 0)
            entry.syncedContentVersion = contentVersion;
        SaveManifest();
    }

    public List<PatientSyncEntry> GetDirtyEntries()
    {
        // A fresh empty list is returned, so callers may modify the result.
        if (manifest?.entries == null) return new List<PatientSyncEntry>();
        // Skip ghost entries whose local file no longer exists.
        return manifest.entries.Where(e => e.needsUpload
            && !string.IsNullOrEmpty(e.localVisPath)
            && File.Exists(e.localVisPath)).ToList();
    }

    /// <summary>Removes a patient from the manifest entirely.</summary>
    public void RemoveEntry(string patientId)
    {
        if (manifest?.entries == null) return;
        // Removes every entry with that id, duplicates included; no file on disk is deleted.
        manifest.entries.RemoveAll(e => e.patientId == patientId);
        SaveManifest();
    }

    public string[] GetLocalPatientIds()
    {
        if (manifest?.entries == null) return Array.Empty<string>();
        // Entries with a null or empty id are left out.
        return manifest.entries
            .Where(e => !string.IsNullOrEmpty(e.patientId))
            .Select(e => e.patientId)
            .ToArray();
    }

    public string GetLocalVisPath(string patientId)
    {
        if (manifest?.entries == null) return null;
        return manifest.entries.FirstOrDefault(e => e.patientId == patientId)?.localVisPath;
    }

    public DateTime GetSyncedAt(string patientId)
    {
        var e = manifest.entries.FirstOrDefault(x => x.patientId == patientId);
        if (e == null || string.IsNullOrEmpty(e.syncedAt)) return DateTime.MinValue;
        // AdjustToUniversal returns the time in UTC; missing or unparseable values give
        // DateTime.MinValue, the same as never synced.
        if (!DateTime.TryParse(e.syncedAt, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var result))
            return DateTime.MinValue;
        return result;
    }

    public long GetSyncedContentVersion(string patientId)
    {
        var e = manifest?.entries?.FirstOrDefault(x => x.patientId == patientId);
        // A missing entry returns 0, the same as an entry with no baseline.
        if (e == null) return 0;
        return e.syncedContentVersion;
    }

    /// <summary>
    /// True when the entry has a known content baseline (synced content version above 0).
    /// </summary>
    public bool HasContentVersionBaseline(string patientId)
    {
        var e = manifest?.entries?.FirstOrDefault(x => x.patientId == patientId);
        return e != null && e.syncedContentVersion > 0;
    }

    public string GetSyncedVisPath(string patientId)
    {
        return manifest.entries.FirstOrDefault(e => e.patientId == patientId)?.syncedVisPath;
    }

    /// <summary>
    /// Registers a patient entry immediately after they are created (before any .vis save).
    /// Ensures GetLocalVisPath works from the first moment of the session.
    /// </summary>
    public void RegisterNewPatient(string patientId, string localVisPath)
    {
        var entry = GetOrCreate(patientId);
        entry.localVisPath = localVisPath;
        SaveManifest();
    }

    /// <summary>
    /// Corrects the stored localVisPath for a patient that was registered before the real
    /// .vis file was saved.
    /// Does NOT count as an upload trigger — call OnVisFileSaved for that.
    /// </summary>
    public void FixManifestPath(string patientId, string correctPath)
    {
        var entry = GetOrCreate(patientId);
        entry.localVisPath = correctPath;
        SaveManifest();
    }

    // Upsert an entry — preserves existing state
    private PatientSyncEntry GetOrCreate(string patientId)
    {
        // Matches by exact string equality, so a null id finds or creates a single entry whose id
        // is null.
        var entry = manifest.entries.FirstOrDefault(e => e.patientId == patientId);
        if (entry == null)
        {
            // A new entry starts with no paths, both flags false and content version 0.
            entry = new PatientSyncEntry { patientId = patientId };
            manifest.entries.Add(entry);
        }
        return entry;
    }

    // Evicts least-recently-used .vis files when cache exceeds MaxLocalFiles
    public void PruneOldEntries()
    {
        // Counts only entries that still have a local path, so already-pruned entries do not
        // push the count over the limit.
        int localCount = manifest.entries.Count(e => !string.IsNullOrEmpty(e.localVisPath));
        // With a limit of 10 and 13 entries holding a path, pruning goes on and aims to clear 3.
        if (localCount <= MaxLocalFiles) return;

        // Oldest open first; never-opened entries use DateTime.MinValue and sort ahead of all
        // others, and OrderBy keeps manifest order for ties.
        var sorted = manifest.entries
            .OrderBy(e => string.IsNullOrEmpty(e.lastOpenedAt)
                ? DateTime.MinValue
                : DateTime.Parse(e.lastOpenedAt))
            .ToList();

        int toRemove = localCount - MaxLocalFiles;
        int removed = 0;
        foreach (var entry in sorted)
        {
            // Dirty or path-less entries are skipped without counting, so fewer than toRemove may
            // be cleared when many are dirty.
            if (removed >= toRemove) break;
            // Never evict files with unsaved changes
            if (entry.needsUpload) continue;
            if (string.IsNullOrEmpty(entry.localVisPath)) continue;

            // A file already missing from disk still counts as evicted and its path is cleared.
            if (File.Exists(entry.localVisPath))
            {
                try
                {
                    File.Delete(entry.localVisPath);
                    CaseSyncManager.TryDeleteLocalBackup(entry.localVisPath);
                    Debug.Log($"[LocalCacheManager] Pruned local vis: {entry.localVisPath}");
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[LocalCacheManager] Could not delete {entry.localVisPath}: {e.Message}");
                    // A failed delete keeps the path and is not counted, so the next entry in
                    // order is tried instead.
                    continue;
                }
            }

            string patientId   = entry.patientId;
            // The entry stays in the manifest with its sync history; only the path is cleared, so
            // it stops counting toward the limit.
            entry.localVisPath = null;
            removed++;
            // Raised once per eviction, before the manifest is saved.
            OnPatientEvicted?.Invoke(patientId);
        }

        // Saved once after the loop instead of once per eviction.
        if (removed > 0)
        {
            SaveManifest();
            Debug.Log($"[LocalCacheManager] Pruned {removed} local .vis file(s). Limit: {MaxLocalFiles}");
        }
    }

    private void LoadManifest()
    {
        if (File.Exists(ManifestPath))
        {
            try
            {
                string json = File.ReadAllText(ManifestPath);
                // A file that cannot be read or parsed gives an empty manifest in memory, which
                // the next save writes over the old file.
                manifest = JsonUtility.FromJson<PatientSyncManifest>(json) ?? new PatientSyncManifest();
            }
            catch
            {
                manifest = new PatientSyncManifest();
            }
        }
        else
        {
            manifest = new PatientSyncManifest();
        }
    }

    private void SaveManifest()
    {
        // Atomic write: serialise to a temp file then replace so a crash mid-write never
        // leaves the manifest half-written.
        try
        {
            string json = JsonUtility.ToJson(manifest, prettyPrint: true);
            string tmp = ManifestPath + ".tmp";
            File.WriteAllText(tmp, json);
            // File.Replace needs an existing target, so the first save moves the temp file
            // instead; later saves keep the previous manifest as .bak.
            if (File.Exists(ManifestPath))
                File.Replace(tmp, ManifestPath, ManifestPath + ".bak");
            else
                File.Move(tmp, ManifestPath);
        }
        catch (Exception e)
        {
            Debug.LogError($"[LocalCacheManager] Failed to save manifest: {e.Message}");
            // Fallback writes the manifest directly; any error here is swallowed, so callers never
            // see a failed save.
            try
            {
                string json = JsonUtility.ToJson(manifest, prettyPrint: true);
                File.WriteAllText(ManifestPath, json);
            }
            catch { }
        }
    }

    public void ClearAllSyncState()
    {
        // Only the manifest is reset; no .vis or patch files are deleted.
        manifest = new PatientSyncManifest();
        SaveManifest();
        Debug.Log("[LocalCacheManager] Sync manifest cleared (account switch / logout).");
    }
}

[Serializable]
public class PatientSyncManifest
{
    /// <summary>
    /// Initialised so a manifest built in code starts with an empty list.
    /// </summary>
    public List<PatientSyncEntry> entries = new List<PatientSyncEntry>();
}

[Serializable]
public class PatientSyncEntry
{
    public string patientId;
    public string localVisPath;
    public string localPatchPath;    // .vispatch written before last upload
    public string lastOpenedAt;      // ISO 8601
    public string lastSavedAt;       // ISO 8601
    public string syncedAt;          // ISO 8601
    public string syncedVisPath;     // storagePath of last confirmed-synced version
    /// <summary>
    /// 0 means no known baseline, as HasContentVersionBaseline reports.
    /// </summary>
    public long   syncedContentVersion; // Content version of the last synced blob
    /// <summary>
    /// Set by saves and by conflicts, and cleared by upload or download success; while true the
    /// entry is never pruned.
    /// </summary>
    public bool needsUpload;
    public bool conflictPending;
}
