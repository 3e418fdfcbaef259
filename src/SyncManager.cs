/*
 * Keeps an obsolete sync entry point working by logging a deprecation warning and then forwarding
 * each call to the first CaseSyncManager found in the loaded scenes. The Obsolete attribute makes
 * any remaining reference produce a compiler warning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// DEPRECATED — use CaseSyncManager instead.
///
/// This class is no longer the source of truth for cloud sync.
/// CaseSyncManager handles startup sync, VIS upload, and pull-down.
///
/// If anything still references SyncManager, it will delegate to CaseSyncManager.
/// </summary>
[Obsolete("Use CaseSyncManager instead. SyncManager is deprecated.")]
public class SyncManager : MonoBehaviour {

    /// <summary>
    /// Event fired when trigger upload /patch status
    /// </summary>
    public static event Action<string> OnPatientSyncStatusChanged;

    [Header("Dependencies")]
    public SerializeDatabase database;
    public NetworkingDataSource networkingDataSource;
    public LocalCacheManager localCacheManager;

    [HideInInspector]
    public List<Patient> patients;

    public void RunStartupSync(List<Patient> patientList) {
        Debug.LogWarning("[SyncManager] DEPRECATED — Use CaseSyncManager.RunStartupSync() instead.");
        // Delegate to the new CaseSyncManager if available
        var caseSync = UnityEngine.Object.FindObjectOfType<CaseSyncManager>();
        if (caseSync != null) {
            caseSync.RunStartupSync(patientList);
        }
    }

    public void TriggerUpload(string supabasePatientId, string localVisPath) {
        Debug.LogWarning("[SyncManager] DEPRECATED — Use CaseSyncManager.OnVisFileSaved() instead.");
        var caseSync = UnityEngine.Object.FindObjectOfType<CaseSyncManager>();
        if (caseSync != null) {
            // The arguments pass straight through, so the patient id given here must be the
            // Supabase id expected by OnVisFileSaved.
            caseSync.OnVisFileSaved(supabasePatientId, localVisPath);
        }
    }
}
