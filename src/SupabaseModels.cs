/*
 * Declares the plain data shapes exchanged with a Supabase backend. These are request bodies for
 * device, case, patient and lock calls, plus response shapes for capabilities, billing, legal
 * gating, version checks, patient metadata and vis versions. Unity's JsonUtility, which
 * SignInResponse uses, maps public field names to JSON keys, so the field names here are the wire
 * format and renaming one changes what is sent or read. Missing JSON keys leave fields at their
 * defaults: null strings, zero numbers and false flags. TeldezoUser is also the object
 * SerializeDatabase stores in its auth file.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

[Serializable]
public class SupabaseErrorEntity {
    public string error;
    public string error_description;
    public string message;
}

[Serializable]
public class SupabaseProfileItem {
    /// <summary>
    /// cases_balance and the monthly fields are separate counters, and nothing here combines them.
    /// </summary>
    public int cases_balance;
    public string license_expiry_date;
    public int max_devices;
    public string plan;
    public string plan_interval;
    public int monthly_cases_remaining;
    public int monthly_cases_quota;
}

[Serializable]
public class SupabaseProfileList {
    /// <summary>
    /// JsonUtility cannot parse a bare top-level JSON array, so a list response must be wrapped as
    /// an object with its array under items. The same holds for the other List classes below.
    /// </summary>
    public List<SupabaseProfileItem> items;
}

// ---------- Device registration / seat capabilities ----------

[Serializable]
public class DeviceHeartbeatRequest {
    /// <summary>
    /// The p_ prefix is part of the key, and each request class sends its fields under exactly
    /// these names.
    /// </summary>
    public string p_device_id;
    public string p_device_name;

    /// <summary>
    /// The device name may be left null when only the id is known.
    /// </summary>
    public DeviceHeartbeatRequest(string deviceId, string deviceName = null) {
        p_device_id = deviceId;
        p_device_name = deviceName;
    }
}

[Serializable]
public class DeviceHeartbeatResponse {
    public bool success;
    public string message;
    /// <summary>
    /// Kept as a string, so turning it into a time is left to the caller.
    /// </summary>
    public string offline_valid_until;
    public int active_devices;
    public int max_devices;
    public bool is_editor_device;
}

// ---------- Case consumption ----------

[Serializable]
public class ConsumeCaseRequest {
    public string p_device_id;
    public string p_case_name;

    /// <summary>
    /// A case name left out by the caller is sent as Untitled.
    /// </summary>
    public ConsumeCaseRequest(string deviceId, string caseName = "Untitled") {
        p_device_id = deviceId;
        p_case_name = caseName;
    }
}

[Serializable]
public class ConsumeCaseResponse {
    public bool success;
    public string message;
    public string case_id;
    public string patient_id;
    public int balance;
    public int monthly_remaining;
    public bool used_monthly_quota;
}

[Serializable]
public class CreatePatientRequest {
    public string p_device_id;
    public string p_first_name;
    public string p_last_name;

    public CreatePatientRequest(string deviceId, string firstName, string lastName) {
        p_device_id = deviceId;
        p_first_name = firstName;
        p_last_name = lastName;
    }
}

[Serializable]
public class CreatePatientResponse {
    public bool success;
    public string message;
    public string patient_id;
    public int balance;
}

// ---------- Device capabilities / seats ----------

[Serializable]
public class DeviceCapabilities {
    /// <summary>
    /// Carries both feature flags and seat counts. editor_available comes from the server and is
    /// not computed here from editor_total and editor_used.
    /// </summary>
    public bool success;
    public string tier;
    public bool can_segment;
    public bool can_edit;
    public bool can_export;
    public bool can_sync;
    public bool is_editor_device;
    public int editor_total;
    public int editor_used;
    public int editor_available;
    public int assistant_cap;
    public int assistant_used;
    public string plan;
    public string trial_ends_at;          // ISO timestamp, null = not on trial
    public int trial_cases_segmented;
    public bool trial_blocked;
    public bool assistant_over_cap;
}

[Serializable]
public class AssignSeatResponse {
    /// <summary>
    /// already_editor and need_purchase are separate flags beside success, so a caller must read
    /// them as well as success.
    /// </summary>
    public bool success;
    public bool already_editor;
    public bool need_purchase;
    public int editor_total;
    public int editor_used;
    public int editor_available;
    public string message;
}

[Serializable]
public class RedeemPromoResponse {
    public bool success;
    public string message;            // error reason (invalid / expired / exhausted / ...)
    public string granted;
}

// ---------- Signed capability token ----------

[Serializable]
public class SignedCapabilitiesResponse {
    public string payload;            // base64url JSON
    public string sig;                // base64url HMAC-SHA256
    public string error;
}

[Serializable]
public class SignedCapPayload {
    /// <summary>
    /// Holds the capability and seat fields of DeviceCapabilities without the trial date and trial
    /// case count, and adds uid, device_id, iat and exp. iat and exp are long rather than int.
    /// </summary>
    public string uid;
    public string device_id;
    public string tier;
    public bool can_edit;
    public bool can_export;
    public bool can_sync;
    public bool can_segment;
    public int editor_total;
    public int editor_used;
    public int editor_available;
    public int assistant_cap;
    public int assistant_used;
    public string plan;
    public bool trial_blocked;
    public bool assistant_over_cap;
    public long iat;
    public long exp;
}

// ---------- Forced update / legal gating (bootstrap) ----------

[Serializable]
public class ReleaseNoteInfo {
    public string version;
    public string title;
    public string[] highlights;
    public string image_path;
    public string released_at;
}

[Serializable]
public class VersionRequirements {
    public string min;              // app at or below this → force update
    public string latest;
    public string url;
    public string url_macos;
    public string url_windows;
    public string url_ios;
    public ReleaseNoteInfo latest_release;
}

[Serializable]
public class LegalDocStatus {
    public string doc_type;            // "terms_of_service" | "privacy_policy"
    public int required_version;
    public string url;
    public bool requires_acceptance;   // false = read-only notice/update doc (informational, not gated)
    public string summary_of_changes;  // what changed in this version (shown on material changes)
    public int accepted_version;       // 0 = never accepted
}

[Serializable]
public class LegalStatusList {
    public List<LegalDocStatus> items;
}

[Serializable]
public class AcceptLegalResponse {
    public bool success;
    public int recorded;
}

// ---------- Hard-case billing ----------

[Serializable]
public class CreateCaseFreeRequest {
    public string p_device_id;
    public string p_case_label;

    /// <summary>
    /// The label is sent as p_case_label, not as p_case_name like in ConsumeCaseRequest.
    /// </summary>
    public CreateCaseFreeRequest(string deviceId, string caseLabel) {
        p_device_id = deviceId;
        p_case_label = caseLabel;
    }
}

[Serializable]
public class ConsumeCreditResponse {
    public bool success;
    /// <summary>
    /// already_charged, unlimited and need_purchase are independent flags beside success, so each
    /// must be read on its own.
    /// </summary>
    public bool already_charged;
    public bool unlimited;
    public bool need_purchase;
    public int balance;
    public int monthly_remaining;
    public string message;
}

[Serializable]
public class CheckoutResponse {
    public string url;           // null = store-button mode (UID shown instead)
    public string provider;      // "stripe" | "store"
    public string error;
}

// MARK: - Vis Plan Bank — server-authoritative metadata

[Serializable]
public class PatientMetadata {
    public string patient_id;        // Supabase patients.id
    public string updated_at;        // ISO8601 — LWW tiebreaker
    public string vis_path;
    public string category;
    public bool is_exported;
    public string exported_at;
    public int upper_steps;
    public int lower_steps;
    public string status;            // active | pending_archive | archived | lost_return
    public string locked_by_device;
    public string locked_at;
    // Optimistic concurrency — .vis file content revision counter
    public long vis_content_version;
}

[Serializable]
public class VisUploadResult {
    public string version_id;
    public bool was_conflict;
    /// <summary>
    /// Long, like PatientMetadata.vis_content_version, so the two compare without narrowing.
    /// </summary>
    public long content_version;
    public string[] pruned_paths;
}

[Serializable]
public class PatientMetadataList {
    public List<PatientMetadata> items;
}

[Serializable]
public class CloudPatient {
    /// <summary>
    /// Unlike PatientMetadata, it has names, notes and avatar_photo but no lock or content version
    /// fields.
    /// </summary>
    public string id;
    public string first_name;
    public string last_name;
    public string vis_path;
    public string status;
    public string category;
    public string avatar_photo;
    public string notes;
    public bool is_exported;
    public string exported_at;
    public int upper_steps;
    public int lower_steps;
    public bool charged;
    public string updated_at;
}

[Serializable]
public class StorageFileItem {
    public string name;
    public string id;
    public string created_at;
}

[Serializable]
public class StorageFileList {
    public List<StorageFileItem> items;
}

[Serializable]
public class CloudPatientList {
    public List<CloudPatient> items;
}

[Serializable]
public class CloudPatientNotes {
    public string notes;
}

[Serializable]
public class CloudPatientNotesList {
    public List<CloudPatientNotes> items;
}

// ---------- Patient Lock (edit conflicts) ----------

[Serializable]
public class LockPatientRequest {
    public string p_patient_id;
    public string p_device_id;

    public LockPatientRequest(string patientId, string deviceId) {
        p_patient_id = patientId;
        p_device_id = deviceId;
    }
}

// ---------- Auth ----------

[Serializable]
public class TeldezoUser {
    public string token;
    public string refreshToken;
    public string localId;
    public string email;

    public TeldezoUser(SignInResponse entity) {
        // A missing user object gives empty, not null, localId and email. SerializeDatabase then
        // treats the account as having no doctor id and uses the shared patient list.
        token = entity.access_token;
        refreshToken = entity.refresh_token;
        localId = entity.user != null ? entity.user.id : "";
        email = entity.user != null ? entity.user.email : "";
    }
}

[Serializable]
public class SignInUser {
    public string id;
    public string email;
}

[Serializable]
public class SignInEntity {
    public string password;
    public string email;

    /// <summary>
    /// Password comes first here, the reverse of the field order, so positional calls must not swap
    /// the two.
    /// </summary>
    public SignInEntity(string password, string email) {
        this.password = password;
        this.email = email;
    }
}

[Serializable]
public class RefreshEntity {
    /// <summary>
    /// Carries only the refresh token, under the same key name as SignInResponse's refresh_token
    /// field.
    /// </summary>
    public string refresh_token;

    public RefreshEntity(string refreshToken) {
        refresh_token = refreshToken;
    }
}

[Serializable]
public class SignInResponse {
    public string refresh_token;
    public string access_token;
    public int expires_in;
    public SignInUser user;

    public static SignInResponse createFromJsonString(string json) {
        SignInResponse response = UnityEngine.JsonUtility.FromJson<SignInResponse>(json);
        // Returns null when the parsed JSON has no access token, as with an error body, so a
        // non-null result always carries a token.
        if (string.IsNullOrEmpty(response.access_token)) {
            return null;
        }
        return response;
    }
}

[Serializable]
public class ResetPasswordEntity {
    public string email;

    public ResetPasswordEntity(string email) {
        this.email = email;
    }
}

// ---------- Vis versions ----------

[Serializable]
public class VisVersionInfo {
    public string version_id;
    public string storage_path;
    public string version_label;
    /// <summary>
    /// Long, so sizes beyond the int range still parse.
    /// </summary>
    public long file_size;
    public bool is_main;
    public bool is_conflict;
    public bool is_exported;
    public string exported_at;
    public int upper_steps;
    public int lower_steps;
    public string notes;
    public string created_at;
    public string uploaded_by_device;
}

[Serializable]
public class VisVersionList {
    public List<VisVersionInfo> items;
}
