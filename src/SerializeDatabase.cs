/*
 * Persists app state as BinaryFormatter files in one folder under Unity's persistent data path,
 * one file per SaveDescription, with patient lists kept per signed-in doctor. The doctor id comes
 * from the saved auth file. getPatients reads that id, moves any shared legacy list into that
 * doctor's file once, and records which owner it loaded for. savePatients then writes back to that
 * same owner after making a .bak copy. loadData returns a given default for a missing file and
 * moves an unreadable one aside, so bad content never makes a read throw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

public class SerializeDatabase : MonoBehaviour {

    public enum SaveDescription {
        patients,
        subscriptionInfo,
        numberOfFreePatients,
        tac,
        alignerSpeed,
        userAuthInfo
    }

    /// <summary>
    /// Every path built here is relative to this one folder, so changing it hides all existing
    /// saves from the loaders.
    /// </summary>
    static string folderName = "folderv1";

    /// <summary>
    /// Set by getPatients, even to null. savePatients prefers it over the current sign-in, so a
    /// list is written back to the account it came from.
    /// </summary>
    private string loadedPatientsOwner;

    public string LoadedPatientsOwner {
        get { return loadedPatientsOwner; }
    }

    /// <summary>
    /// Example: id abc gives patients_abc.save. A null or empty id, as when no user is saved or the
    /// saved user had no id, gives the shared patients.save.
    /// </summary>
    private string patientsPathForOwner(string doctorId) {
        if (!string.IsNullOrEmpty(doctorId)) {
            return "patients_" + doctorId + ".save";
        }
        return SaveDescription.patients.getPath();
    }

    private string currentDoctorId() {
        return getUserAuthInfo()?.localId;
    }

    public string CurrentDoctorId() {
        return currentDoctorId();
    }

    /// <summary>
    /// Acts only when a doctor id exists, that doctor has no file yet and the shared list exists.
    /// The shared list is first copied to .premigration and then moved to the doctor's name, so the
    /// first doctor to load takes it over. After that the doctor's file exists and every later call
    /// returns early.
    /// </summary>
    private void migrateLegacyPatientsIfNeeded(string doctorId) {
        if (string.IsNullOrEmpty(doctorId)) {
            return;
        }
        string ownerPath = getAbsolutePath(patientsPathForOwner(doctorId));
        string legacyPath = getAbsolutePath(SaveDescription.patients.getPath());
        if (File.Exists(ownerPath) || !File.Exists(legacyPath)) {
            return;
        }
        try {
            File.Copy(legacyPath, legacyPath + ".premigration", overwrite: true);
            File.Move(legacyPath, ownerPath);
            Debug.Log($"[SerializeDatabase] Migrated legacy patients.save → {Path.GetFileName(ownerPath)}");
        } catch (Exception e) {
            // The error is only logged. The load that follows reads the doctor's path and gets an
            // empty list if the move did not happen.
            Debug.LogError($"[SerializeDatabase] Legacy patients migration failed: {e.Message}");
        }
    }

    public List<Patient> getPatients() {
        string doctorId = currentDoctorId();
        migrateLegacyPatientsIfNeeded(doctorId);
        loadedPatientsOwner = doctorId;
        // A missing or unreadable file yields a new empty list.
        List<Patient> patients = loadData<List<Patient>>(patientsPathForOwner(doctorId), new List<Patient>());
        // Patients without an owner are stamped with the current doctor in memory, and a marker is
        // written beside each one's vis file. The stamp reaches disk only on a later savePatients.
        if (TeldezoFeatureFlags.CaseFolderOwnerStamp && !string.IsNullOrEmpty(doctorId)) {
            foreach (Patient patient in patients) {
                if (patient != null && string.IsNullOrEmpty(patient.ownerDoctorId)) {
                    patient.ownerDoctorId = doctorId;
                    if (!string.IsNullOrEmpty(patient.visFileUrl)) {
                        CaseOwnerMarker.Write(Path.GetDirectoryName(FileLoaderDataSource.getAbsolutePath(patient.visFileUrl)), doctorId);
                    }
                }
            }
        }
        Debug.Log($"Patients loaded {patients.Count} (owner: {(string.IsNullOrEmpty(doctorId) ? "none" : doctorId)})");
        return patients;
    }

    public void savePatients(List<Patient> patients) {
        // If getPatients never ran, the current doctor decides the file. An empty owner falls back
        // to the shared list.
        string owner = loadedPatientsOwner ?? currentDoctorId();
        string path = patientsPathForOwner(owner);
        Debug.Log($"Saving patients {patients.Count} (owner: {(string.IsNullOrEmpty(owner) ? "none" : owner)})");
        // Backup-before-save: if the current file is about to be overwritten, copy it to .bak
        // first so a serialization bug or partial write can't silently destroy the data.
        backupBeforeSave(path);
        saveData<List<Patient>>(path, patients);
    }

    /// <summary>
    /// Collects both id and supabaseId from every account's list in the folder. An unreadable file
    /// is quarantined by loadData and skipped. Any other error returns whatever was gathered up to
    /// that point.
    /// </summary>
    public HashSet<string> getAllKnownPatientIdsAllAccounts() {
        HashSet<string> ids = new HashSet<string>();
        try {
            string folder = Application.persistentDataPath + "/" + folderName;
            if (!Directory.Exists(folder)) {
                return ids;
            }
            foreach (string file in Directory.GetFiles(folder, "patients*.save")) {
                // Backup and pre-migration copies are skipped so only live lists contribute.
                if (file.EndsWith(".bak") || file.EndsWith(".premigration")) {
                    continue;
                }
                List<Patient> patients = loadData<List<Patient>>(Path.GetFileName(file), null);
                if (patients == null) {
                    continue;
                }
                foreach (Patient patient in patients) {
                    if (!string.IsNullOrEmpty(patient.id)) {
                        ids.Add(patient.id);
                    }
                    if (!string.IsNullOrEmpty(patient.supabaseId)) {
                        ids.Add(patient.supabaseId);
                    }
                }
            }
        } catch (Exception e) {
            Debug.LogWarning($"[SerializeDatabase] getAllKnownPatientIdsAllAccounts failed: {e.Message}");
        }
        return ids;
    }

    private void backupBeforeSave(string path) {
        try {
            string fullPath = getAbsolutePath(path);
            if (File.Exists(fullPath)) {
                // Overwrites the single previous .bak, so only one generation is kept. A failure
                // is logged and the save still proceeds.
                File.Copy(fullPath, fullPath + ".bak", overwrite: true);
            }
        } catch (Exception e) {
            Debug.LogWarning($"[SerializeDatabase] Backup before save failed for '{path}': {e.Message}");
        }
    }

    public SubscriptionInfoModel loadSubscriptionInfo() {
        SubscriptionInfoModel subscriptionInfo = loadData<SubscriptionInfoModel>(SaveDescription.subscriptionInfo.getPath(), new SubscriptionInfoModel());
        Debug.Log($"Subscription info loaded {subscriptionInfo}");
        return subscriptionInfo;
    }

    public void saveSubscriptionInfo(SubscriptionInfoModel info) {
        Debug.Log($"Saving subscription info {info}");
        saveData<SubscriptionInfoModel>(SaveDescription.subscriptionInfo.getPath(), info);
    }

    public int getNumberOffFreePatients() {
        // With no saved file, the count starts at PatientRepository.startingNumberOfFreePatients.
        int numberOffPatients = loadData<PatientsInfoModel>(SaveDescription.numberOfFreePatients.getPath(), 
            new PatientsInfoModel(PatientRepository.startingNumberOfFreePatients)).numberOfPatientsLeft;
        Debug.Log($"Number of free patiens loaded {numberOffPatients}");
        return numberOffPatients;
    }

    public void saveNumberOfFreePatiens(int numberOfFreePatient) {
        Debug.Log($"Saving number of free patients");
        saveData<PatientsInfoModel>(SaveDescription.numberOfFreePatients.getPath(), 
            new PatientsInfoModel(numberOfFreePatient));
    }

    public void saveTacStatus(bool tacRead) {
        Debug.Log($"Saving tac info {tacRead}");
        saveData<ConfirmedTacModel>(SaveDescription.tac.getPath(),
            new ConfirmedTacModel(tacRead));
    }

    public bool isTacConfirmed() {
        ConfirmedTacModel confirmedTacModel = loadData(SaveDescription.tac.getPath(),
            new ConfirmedTacModel(false));
        Debug.Log($"Tac status loaded{confirmedTacModel}");
        return confirmedTacModel.isTacConfirmed;
    }

    public AlignerSpeedModel getAlignerSpeedModel() {
        // Null when no setting has been saved, unlike the loaders that supply a default object.
        AlignerSpeedModel alignerSpeedModel = loadData<AlignerSpeedModel>(SaveDescription.alignerSpeed.getPath(), null);
        Debug.Log($"Aligner speed model loaded {alignerSpeedModel}");
        return alignerSpeedModel;
    }

    public void saveAlignerSpeedModel(AlignerSpeedModel model) {
        saveData<AlignerSpeedModel>(SaveDescription.alignerSpeed.getPath(), model);
    }

    public TeldezoUser getUserAuthInfo() {
        // Null when nothing is saved or the file is unreadable. That makes currentDoctorId null
        // and routes patients to the shared file.
        TeldezoUser teldezoUser = loadData<TeldezoUser>(SaveDescription.userAuthInfo.getPath(), null);
        Debug.Log($"Token loaded {teldezoUser}");
        return teldezoUser;
    }

    public void saveUserAuthInfo(TeldezoUser user) {
        Debug.Log($"Saving token{user}");
        saveData<TeldezoUser>(SaveDescription.userAuthInfo.getPath(), user);
    }

    public void deleteUserAuthInfo() {
       File.Delete(getAbsolutePath(SaveDescription.userAuthInfo.getPath())); 
    }

    public void deleteSubscriptionInfo() {
        File.Delete(getAbsolutePath(SaveDescription.subscriptionInfo.getPath()));
    }

    /// <summary>
    /// Removes the shared list and every per-account patient list, along with the tac,
    /// subscription, free-count and auth files. The aligner speed setting file is kept.
    /// </summary>
    public void clearAll() {
        File.Delete(getAbsolutePath(SaveDescription.tac.getPath()));
        File.Delete(getAbsolutePath(SaveDescription.patients.getPath()));
        // Every account's list goes, as deleteAll wipes the case folders of all accounts.
        string folder = Application.persistentDataPath + "/" + folderName;
        if (Directory.Exists(folder))
            foreach (string file in Directory.GetFiles(folder, "patients_*.save")) File.Delete(file);
        File.Delete(getAbsolutePath(SaveDescription.subscriptionInfo.getPath()));
        File.Delete(getAbsolutePath(SaveDescription.numberOfFreePatients.getPath()));
        File.Delete(getAbsolutePath(SaveDescription.userAuthInfo.getPath()));
    }
    private T loadData<T>(string path, T defaultvalue) {
        string absolutePath = getAbsolutePath(path);

        if (!File.Exists(absolutePath)) {
            Debug.LogWarning($"File does not exist: {path}");
            return defaultvalue; // or any default value of type T
        }

        try {
            BinaryFormatter formatter = new BinaryFormatter();
            using (FileStream stream = File.Open(absolutePath, FileMode.Open))
            {
                return (T)formatter.Deserialize(stream);
            }
        } catch (Exception e) {
            // Quarantine the unreadable file first so a later save can't overwrite it,
            // then fall back to the default value.
            Debug.LogError($"[SerializeDatabase] Failed to deserialize '{path}': {e.Message}. Quarantining file (data NOT lost).");
            try {
                // Example: a bad user.save is renamed with the current UTC tick count and .corrupt
                // appended. The next load then finds no file and returns the default without
                // another error.
                string quarantinePath = absolutePath + "." + DateTime.UtcNow.Ticks + ".corrupt";
                File.Move(absolutePath, quarantinePath);
                Debug.LogError($"[SerializeDatabase] Quarantined → {quarantinePath}");
            } catch (Exception moveEx) {
                Debug.LogError($"[SerializeDatabase] Could not quarantine '{path}': {moveEx.Message}");
            }
            return defaultvalue;
        }
    }

    private void saveData<T>(string path, T data) {
        // The folder is created first because a fresh install has none. File.Create then truncates
        // any existing file, so the data is replaced outright.
        Directory.CreateDirectory(Application.persistentDataPath + "/" + folderName);
        BinaryFormatter formatter = new BinaryFormatter();
        FileStream stream = File.Create(getAbsolutePath(path));
        formatter.Serialize(stream, data);
        stream.Close();
    }

    private string getAbsolutePath(string path) {
        return Application.persistentDataPath + "/" + folderName + "/" + path;
    }
}

public static class SaveDescriptionMethods {

    public static string getPath(this SerializeDatabase.SaveDescription description) {
        switch (description) {
            case SerializeDatabase.SaveDescription.patients:
                return "patients.save";
            case SerializeDatabase.SaveDescription.numberOfFreePatients:
                return "numberOfFreePatients.save";
            case SerializeDatabase.SaveDescription.subscriptionInfo:
                return "subscriptionInfoV2.save";
            case SerializeDatabase.SaveDescription.tac:
                return "tac.save";
            case SerializeDatabase.SaveDescription.alignerSpeed:
                return "setting.save";
            case SerializeDatabase.SaveDescription.userAuthInfo:
                return "user.save";
            // Reached only for a value outside the declared members, since every member has a
            // case.
            default:
                Debug.LogError("Path not implemented");
                return null;
        }
    }
}
