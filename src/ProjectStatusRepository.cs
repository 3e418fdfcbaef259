using UnityEngine;
using System;
using System.Collections.Generic;

/**
Stores information about the loaded projects status, according to the dependency injection structure.
Provides interface to control the project status from many parts of the program while making sure the project status is consistent and syncs valid data to other parts of the program.
Dependency: EXPORT: Used by NetworkingDataSource. Where every export timer is set and started. Just start a new one to make the others obsolete.
This contains all information about stuff that happens during the export proccess.
 */
public class ProjectStatusRepository : MonoBehaviour, ProjectStatusRepositoryInterface
{
    [Header("Public dependency properties")]
    public WorkspaceLoader workspaceLoader;

    private bool projectLocked = false;
    /// <summary>
    /// Reads the export date and the lock flag independently, so a file missing one key still loads
    /// the other.
    /// </summary>
    public void loadInfoFromStream(VisFileReader vfr)
    {
        try
        {
            DateTime? lastExportDate = vfr.readDate(VisConfig.exportDateKey);
            exportDateLoadedFromVis(lastExportDate);

        }
        catch (KeyNotFoundException ex)
        {
            Debug.LogWarning("KeyNotFound for export date " + ex);
            // A missing export date is pushed out as null so receivers clear any date left from a
            // previously loaded project.
            exportDateLoadedFromVis(null);
        }

        try
        {
            lockStatusLoadedFromVis(vfr.readBoolean(VisConfig.projectLockKey));
        }
        catch (KeyNotFoundException ex)
        {
            // A missing lock key leaves projectLocked at whatever value it already held.
            Debug.LogWarning("KeyNotFound for project lock " + ex);
        }
    }

    /// <summary>
    /// A read-only iOS app always reports locked, whatever projectLocked holds, so the lock and
    /// unlock setters can still change the stored flag underneath it.
    /// </summary>
    public bool isProjectLocked()
    {
        // iOS read-only app forces lock
        if (workspaceLoader != null && workspaceLoader.getIosAppInfo() != null
            && workspaceLoader.getIosAppInfo().isReadOnly)
            return true;

        return projectLocked;
    }
    /*
        When an export happens STLExporter sends the information in.
    */
    public void setProjectLocked()
    {
        // Repeat calls return early, so receivers are not re-notified and the config is not saved
        // again.
        if (projectLocked == true)
        {
            Debug.LogWarning("Project already locked");
            return;
        }
        projectLocked = true;
        sendLockStatusToRecievers();
        workspaceLoader.saveConfig();
    }

    public void setProjectUnlocked()
    {
        if (projectLocked == false)
        {
            Debug.LogWarning("Project already unlocked");
            return;
        }
        projectLocked = false;
        sendLockStatusToRecievers();
        workspaceLoader.saveConfig();

        // The remote unlock runs only after the local unlock has been saved, so a failure or
        // missing id here never undoes the local state.
        if (!TeldezoFeatureFlags.SyncUnlockClearsExported) return;
        try
        {
            string supabaseId = workspaceLoader != null && workspaceLoader.getIosAppInfo() != null
                ? workspaceLoader.getIosAppInfo().patientSupabaseId
                : null;
            if (string.IsNullOrEmpty(supabaseId)) return;
            var sync = UnityEngine.Object.FindAnyObjectByType<CaseSyncManager>(
                FindObjectsInactive.Include);
            // The async call is not awaited, so the catch below only sees exceptions thrown before
            // its first await.
            if (sync != null) sync.UnlockCaseBySupabaseIdAsync(supabaseId);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ProjectStatusRepository] Unlock sync failed: " + e.Message);
        }
    }

    /**
    Hard set if project is locked or not according to the VisFile.
    */
    public void lockStatusLoadedFromVis(bool isLocked)
    {
        // Unlike the setters, this skips the already-set check and does not save the config.
        projectLocked = isLocked;
        sendLockStatusToRecievers();
    }
    /**
    Set the export date according to the VisFile date.
    */
    public void exportDateLoadedFromVis(DateTime? dateTime)
    {
        exportDate = dateTime;
        sendExportStatusToRecievers();
    }


    private List<ProjectStatusReciever> projectStatusRecievers = new List<ProjectStatusReciever>();

    /// <summary>
    /// New receivers get the current date and lock state at once, so they need not wait for the
    /// next change.
    /// </summary>
    public void addReciever(ProjectStatusReciever reciever)
    {
        projectStatusRecievers.Add(reciever);

        reciever.exportDateChanged(exportDate);
        reciever.projectLockChangedTo(projectLocked);
    }

    private DateTime? exportDate;

    public DateTime? getLastExportDate()
    {
        return exportDate;
    }

    /// <summary>
    /// Setting an export date always locks the project too, so an exported project cannot stay
    /// editable.
    /// </summary>
    public void setExportDate(DateTime? dateTime)
    {
        exportDate = dateTime;
        projectLocked = true;
        // Saved before notifying, so receivers that react by reading the config see the new date
        // and lock.
        workspaceLoader.saveConfig();
        sendExportStatusToRecievers();
        sendLockStatusToRecievers();
    }

    public void sendLockStatusToRecievers()
    {
        foreach (ProjectStatusReciever projectStatusReciever in projectStatusRecievers)
        {
            // Null receivers are skipped rather than removed, so the list only ever grows.
            projectStatusReciever?.projectLockChangedTo(projectLocked);
        }
    }

    /**
    Called after export time have been changed in the method above.
    */
    public void sendExportStatusToRecievers()
    {
        foreach (ProjectStatusReciever projectStatusReciever in projectStatusRecievers)
        {
            projectStatusReciever?.exportDateChanged(exportDate);
        }
    }
}
