using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

/// <summary>
/// Holds the in-memory case list and the free-case counter, and mirrors every change into the
/// database right away. It relies on a scene object tagged "DataSource" that carries both the file
/// loader and the database components.
/// </summary>
public class PatientRepository : MonoBehaviour
{
    public static int startingNumberOfFreePatients = 5;

    public static string patientJawTmpFolder = "tmpPatient";
    public SerializeDatabase database;
    public FileLoaderDataSource fileLoaderDataSource;
    [SerializeField]
    private List<Patient> patients = new List<Patient>();
    [SerializeField]
    private int numberOfFreePatients = startingNumberOfFreePatients;



    // Start is called before the first frame update
    void Start()
    {
        GameObject dataSource = GameObject.FindGameObjectWithTag("DataSource");
        fileLoaderDataSource = dataSource.GetComponent<FileLoaderDataSource>();
        database = dataSource.GetComponent<SerializeDatabase>();
        // With no database component, the list stays as serialized in the scene, and recovery is
        // skipped.
        if (database == null)
        {
            return;
        }
        patients = database.getPatients();
        numberOfFreePatients = database.getNumberOffFreePatients();
        recoverOrphanedCases();
    }

    /// <summary>
    /// This reloads from the database on every enable, so in-memory edits that were never saved are
    /// replaced here.
    /// </summary>
    void OnEnable()
    {
        Debug.Log("Patient repository on enable");
        if (database == null)
        {
            return;
        }
        patients = database.getPatients();
        numberOfFreePatients = database.getNumberOffFreePatients();
        recoverOrphanedCases();
    }

    void OnDisable()
    {
        if (database == null)
        {
            return;
        }
        // Saving on disable keeps the database in step with any changes made to patient fields
        // without an explicit save.
        database.savePatients(patients);
    }

    public Patient addPatient(string name, string upperJawUrl, string lowerJawUrl)
    {
        // The id also names the case folder on disk. Recovery later matches folder names against
        // known ids.
        string id = Guid.NewGuid().ToString();
        Debug.Log("New id is " + id);
        string visFileUrl = fileLoaderDataSource.createFile(name + ".vis", id);
        string previewUrl = fileLoaderDataSource.createFile(name + "_preview", id);

        // Jaw files still in the shared tmp folder are copied into this case's folder, so the case
        // keeps its files after the tmp folder is reused.
        Patient newPatient = new Patient(id, name, copyJawFileIfNeeded(id, upperJawUrl), copyJawFileIfNeeded(id, lowerJawUrl), visFileUrl, previewUrl);
        stampOwner(newPatient);
        patients.Add(newPatient);
        // The counter is allowed to go below zero. getNumberOfFreePatients clamps it to 0 when
        // read.
        numberOfFreePatients--;
        database.saveNumberOfFreePatiens(numberOfFreePatients);
        database.savePatients(patients);
        return newPatient;
    }

    /// <summary>
    /// Creates a case from an existing .vis file, so no jaw urls are set. The .vis file is copied
    /// into the new case folder.
    /// </summary>
    public Patient addPatient(string visFilePath, string name)
    {
        string id = Guid.NewGuid().ToString();
        Debug.Log("New id is " + id);
        string visFileUrl = fileLoaderDataSource.copyFileAbsolute(visFilePath, id);
        string previewUrl = fileLoaderDataSource.createFile(name + "_preview", id);

        Patient newPatient = new Patient(id, name, null, null, visFileUrl, previewUrl);
        stampOwner(newPatient);
        patients.Add(newPatient);
        numberOfFreePatients--;
        database.saveNumberOfFreePatiens(numberOfFreePatients);
        database.savePatients(patients);
        return newPatient;
    }

    /// <summary>
    /// Stamps the current account's doctorId as this case's owner — on the model
    /// (ownerDoctorId) and, when a .vis file url is set, the owner marker in the
    /// case folder. Called at case creation. Flag-gated.
    /// </summary>
    private void stampOwner(Patient patient)
    {
        // When the feature flag is off, there is no database, or no one is logged in, the case is
        // left without an owner. Recovery then treats such folders as unstamped.
        if (!TeldezoFeatureFlags.CaseFolderOwnerStamp || patient == null || database == null) return;
        string owner = database.CurrentDoctorId();
        if (string.IsNullOrEmpty(owner)) return;
        patient.ownerDoctorId = owner;
        if (!string.IsNullOrEmpty(patient.visFileUrl))
        {
            CaseOwnerMarker.Write(
                System.IO.Path.GetDirectoryName(FileLoaderDataSource.getAbsolutePath(patient.visFileUrl)), owner);
        }
    }

    /// <summary>
    /// Reloads the patient list when the user has switched to a different account (doctorId changed),
    /// so the UI never shows the previous account's cases. Flag-gated; a no-op same-account.
    /// </summary>
    public void reloadForCurrentAccountIfNeeded()
    {
        if (!TeldezoFeatureFlags.AccountSwitchReloadsPatients || database == null) return;
        string currentOwner = database.CurrentDoctorId();
        // When the owner matches, including both being empty, there is nothing to reload.
        if (database.LoadedPatientsOwner == currentOwner) return;
        // Guard: nobody logged in → keep whatever is already loaded.
        if (string.IsNullOrEmpty(currentOwner) && !string.IsNullOrEmpty(database.LoadedPatientsOwner)) return;

        Debug.LogWarning("[PatientRepository] Account switch (owner " +
            (string.IsNullOrEmpty(database.LoadedPatientsOwner) ? "none" : database.LoadedPatientsOwner) +
            " → " + (string.IsNullOrEmpty(currentOwner) ? "none" : currentOwner) +
            ") — reloading patient list for current account.");
        // The order matters here. The list and counter are reloaded first, then recovery adds
        // folders on disk, and only after that does the sync manager get the final list.
        patients = database.getPatients();
        numberOfFreePatients = database.getNumberOffFreePatients();
        recoverOrphanedCases();   // disk-driven recovery of any case .vis not already known

        // Refresh the sync manager's patient list.
        var sync = UnityEngine.Object.FindAnyObjectByType<CaseSyncManager>(FindObjectsInactive.Include);
        // The sync manager is searched for among inactive objects as well, so it is rebound even
        // while it is disabled.
        if (sync != null) sync.RebindPatientList(patients);
    }

    /// <summary>
    /// An unknown id changes nothing, but the full list is still saved.
    /// </summary>
    public void updatePatient(string id, string name, string upperJawUrl, string lowerJawUrl)
    {
        foreach (Patient patient in patients)
        {
            if (patient.id == id)
            {
                patient.name = name;
                patient.upperJawUrl = copyJawFileIfNeeded(id, upperJawUrl);
                patient.lowerJawUrl = copyJawFileIfNeeded(id, lowerJawUrl);
            }
        }
        database.savePatients(patients);
    }

    /// <summary>
    /// Bumps lastActivityAt to now for a patient so it can be sorted by recent activity.
    /// Persists immediately.
    /// </summary>
    public void touchPatientActivity(string id)
    {
        foreach (Patient patient in patients)
        {
            if (patient.id == id)
            {
                // Uses a round-trip ISO 8601 UTC string, so timestamps compare correctly as text
                // when sorted.
                patient.lastActivityAt = System.DateTime.UtcNow.ToString("o");
                database.savePatients(patients);
                // Returns on the first match, so only that one save happens. An unknown id saves
                // nothing.
                return;
            }
        }
    }

    public void updatePatientCategory(string id, string newCategory)
    {
        foreach (Patient patient in patients)
        {
            if ( patient.id == id) {
                patient.category = newCategory;
            }
        }
        database.savePatients(patients);

    }


    public void removePatient(string patientId)
    {
        // Capture the Supabase ID before removing from the in-memory list,
        // so we can pass it to CaseSyncManager for server deletion.
        string supabaseId = null;
        // The lookup must happen before RemoveAll, because after removal the server id can no
        // longer be reached.
        Patient foundPatient = patients.Find(p => p.id == patientId);
        if (foundPatient != null) supabaseId = foundPatient.supabaseId;

        patients.RemoveAll(r => r.id == patientId);
        database.savePatients(patients);
        // The case folder is deleted only after the list is saved. A folder that outlives a failed
        // delete would come back through orphan recovery.
        fileLoaderDataSource.deleteFolder(patientId);

        // Notify CaseSyncManager so it can handle the server-side deletion.
        var syncManager = FindObjectOfType<CaseSyncManager>();
        if (syncManager != null)
            syncManager.OnPatientDeleted(patientId, supabaseId);
    }

    public List<Patient> getPatients()
    {
        return patients;
    }

    public int getNumberOfFreePatients()
    {
        if (numberOfFreePatients < 0)
        {
            return 0;
        }
        return numberOfFreePatients;
    }

    /// <summary>
    /// Always returns true, whatever the counter says.
    /// </summary>
    public bool areFreePatientsLeft()
    {
        // Local case creation is not gated by the free patient counter.
        return true;
    }

    public string saveToTmpFolder(string path)
    {
        return fileLoaderDataSource.copyFileAbsolute(path, patientJawTmpFolder);
    }

    /// <summary>
    /// Recover cases that exist on disk but are missing from the saved patient list.
    /// Runs on every repository load.
    /// </summary>
    public void recoverOrphanedCases()
    {
        // Any failure is logged and swallowed, so a bad folder or IO error never stops the
        // repository from loading.
        try
        {
            if (database == null || patients == null) return;

            string patientsDir = Path.Combine(Application.persistentDataPath, "patients");
            if (!Directory.Exists(patientsDir)) return;

            // Ids known under every account are counted as known, so another account's cases are
            // never adopted here. Ids from the current list, both local and server ids, are added
            // on top.
            HashSet<string> known = database.getAllKnownPatientIdsAllAccounts();
            foreach (Patient p in patients)
            {
                if (!string.IsNullOrEmpty(p.id)) known.Add(p.id);
                if (!string.IsNullOrEmpty(p.supabaseId)) known.Add(p.supabaseId);
            }

            // Shared working folders sit inside the patients directory and must never become
            // cases.
            HashSet<string> bookkeeping = new HashSet<string> { patientJawTmpFolder, ExportJawsManager.exportTmpFolder };

            int recoveredCount = 0;
            foreach (string dirPath in Directory.GetDirectories(patientsDir))
            {
                string folderName = Path.GetFileName(dirPath);

                // Skip tmp/export folders and folders already known.
                if (bookkeeping.Contains(folderName)) continue;
                if (known.Contains(folderName)) continue;

                // Only a real case cache: a non-empty .vis must exist on disk.
                string recoveredVisPath = null;
                foreach (string candidate in Directory.GetFiles(dirPath, "*.vis"))
                {
                    // A file named patient.vis does not count as case content. The first other
                    // .vis file with a non-empty size is used.
                    if (Path.GetFileName(candidate).Equals("patient.vis", StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        if (new FileInfo(candidate).Length > 0)
                        {
                            recoveredVisPath = candidate;
                            break;
                        }
                    }
                    catch { }
                }
                if (recoveredVisPath == null) continue;

                // Owner guard: a folder stamped to a different account is never adopted.
                string ownerStamp = CaseOwnerMarker.Read(dirPath);
                // An unstamped folder, or one found while no one is logged in, passes this guard
                // and is adopted.
                if (TeldezoFeatureFlags.OwnerStampGuardsRecovery)
                {
                    string currentOwner = database.CurrentDoctorId();
                    // A different stamp belongs to another account.
                    if (!string.IsNullOrEmpty(ownerStamp) && !string.IsNullOrEmpty(currentOwner)
                        && ownerStamp != currentOwner)
                    {
                        Debug.LogWarning("[PatientRepository] Recovery skipped '" + folderName
                            + "' — owner '" + ownerStamp + "' != current account.");
                        continue;
                    }
                }

                string visFileName = Path.GetFileNameWithoutExtension(recoveredVisPath);
                // Only a file named ".vis" yields an empty name here. In that case a fixed
                // fallback label is used.
                if (string.IsNullOrEmpty(visFileName)) visFileName = "Obnovený případ";

                string relVisPath = "/patients/" + folderName + "/" + Path.GetFileName(recoveredVisPath);
                Patient recovered = new Patient(folderName, visFileName, null, null, relVisPath, "");
                recovered.category = "Local Only";
                recovered.syncStatus = "unknown";
                // Stamp with the current account only when the marker confirms ownership,
                // otherwise stamp an unknown owner.
                if (TeldezoFeatureFlags.OwnerStampGuardsRecovery)
                {
                    string currentOwner = database.CurrentDoctorId();
                    recovered.ownerDoctorId = (!string.IsNullOrEmpty(ownerStamp) && !string.IsNullOrEmpty(currentOwner) && ownerStamp == currentOwner)
                        ? currentOwner : "?unknown";
                }
                else
                {
                    recovered.ownerDoctorId = ownerStamp ?? "";
                }
                patients.Add(recovered);

                // Track to avoid duplicate recovery
                known.Add(folderName);
                recoveredCount++;

                Debug.LogWarning("[PatientRepository] Recovered orphaned local case: '" + visFileName + "' (" + relVisPath + ")");
            }

            if (recoveredCount > 0)
            {
                Debug.LogWarning(string.Format("[PatientRepository] Recovered {0} orphaned local case(s) from disk.", recoveredCount));
                // Saving happens only when something was recovered, so a pass with nothing new
                // leaves the database untouched.
                database.savePatients(patients);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[PatientRepository] Orphan recovery failed: " + ex.Message);
        }
    }

    private string copyJawFileIfNeeded(string id, string path)
    {
        if (path == null) return null;
        // Only paths containing the tmp folder name are copied. Any other path is kept as given. A
        // null path stays null, meaning no jaw.
        if (path.Contains(patientJawTmpFolder))
        {
            //Jaw file is in temporary folder, move it to its own folder;
            return fileLoaderDataSource.copyFileRelative(path, id);
        }
        return path;
    }




}
