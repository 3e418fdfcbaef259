/*
 * Wraps every call the app makes to its backend: sign-in and token refresh, licence and device
 * RPCs, patient rows, case-file versions and locks, and storage transfers. Nearly every request
 * goes through SendAsync. It first swaps a stored token that is near expiry for a refreshed one,
 * then adds the apikey, bearer and optional device headers. It turns transport failures into
 * NoConnectionException and returns a Reply holding the status and body. Callers either run
 * EnsureOk, or they inspect the status themselves to return a soft-failure object. The shared
 * mutable state is refreshInFlight, which lets concurrent callers share one refresh, and the
 * session saved in SerializeDatabase, which a refresh rewrites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

// The app's client of its Supabase-style backend (GoTrue auth, PostgREST rows and RPCs, Storage,
// Edge Functions). Lives on the object tagged DataSource beside SerializeDatabase.
public class NetworkingDataSource : MonoBehaviour
{
    /// <summary>
    /// Result of ValidateSessionAsync: Expired covers both a missing stored token and a 401/403
    /// that a refresh could not recover; NetworkError covers an unreachable server and any other
    /// non-2xx status.
    /// </summary>
    public enum SessionState { Valid, Expired, NetworkError }

    // Backend address, ending with '/'. Filled by the start.
    public string baseUrl = "http://127.0.0.1:54321/";

    /// <summary>
    /// Sent as the apikey header on every request, whether authenticated or not.
    /// </summary>
    private const string API_KEY = "YOUR_SUPABASE_ANON_KEY";
    /// <summary>
    /// Every storage call (upload, download, delete and list) targets this one bucket.
    /// </summary>
    private const string CASE_BUCKET = "cases-backup";
    /// <summary>
    /// A token whose exp claim is 60 seconds or less away is refreshed before use; e.g. exp 1000 at
    /// now 950 leaves 50, so it is refreshed.
    /// </summary>
    private const int REFRESH_MARGIN_SECONDS = 60;

    /// <summary>
    /// One static client shared by every instance and request, so connections are reused; gzip
    /// responses are decompressed automatically, and a request that runs past 120 seconds is
    /// cancelled, which SendAsync reports as NoConnectionException.
    /// </summary>
    private static readonly HttpClient client = new HttpClient(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip
    }) { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>
    /// The refresh currently running, if any; TryRefreshTokenAsync hands this same task to callers
    /// until it completes, so parallel near-expiry requests share one refresh instead of each
    /// starting their own.
    /// </summary>
    private Task<string> refreshInFlight;

    /// <summary>
    /// Status code and fully read body of a finished response; ok is true for any 2xx status.
    /// </summary>
    private class Reply
    {
        public int status;
        public string body;
        public bool ok => status >= 200 && status < 300;
    }

    // ==================================================
    // Transport
    // ==================================================

    private async Task<Reply> SendAsync(HttpMethod method, string path, HttpContent content, string token,
        CancellationToken ct = default, string prefer = null)
    {
        // Only authenticated calls get the near-expiry check; RefreshAsync passes a null token,
        // which keeps the refresh request itself from recursing into another refresh.
        if (!string.IsNullOrEmpty(token)) token = await FreshTokenAsync(token);
        var request = new HttpRequestMessage(method, baseUrl + path) { Content = content };
        AddHeaders(request, token);
        // Prefer is a PostgREST header; SoftDeletePatientAsync passes return=representation so the
        // PATCH answers with the changed rows.
        if (prefer != null) request.Headers.Add("Prefer", prefer);
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, ct);
        }
        catch (HttpRequestException e)
        {
            // Network-level failures become NoConnectionException so callers can tell an
            // unreachable server from a server error.
            throw new NoConnectionException("Cannot reach the server: " + e.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request is the client timeout; a real caller
            // cancellation skips this filter and propagates unchanged.
            throw new NoConnectionException("The server did not answer in time.");
        }
        using (response)
        {
            // The body is read before the response is disposed, so the Reply outlives the
            // connection; any status, errors included, is returned rather than thrown.
            return new Reply { status = (int)response.StatusCode, body = await response.Content.ReadAsStringAsync() };
        }
    }

    /// <summary>
    /// Shared by SendAsync and DownloadFileAsync so both kinds of request carry the same headers.
    /// </summary>
    private void AddHeaders(HttpRequestMessage request, string token)
    {
        request.Headers.Add("apikey", API_KEY);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // When SendDeviceIdHeader is on, every request also carries Unity's per-device identifier.
        if (TeldezoFeatureFlags.SendDeviceIdHeader)
            request.Headers.Add("x-device-id", SystemInfo.deviceUniqueIdentifier);
    }

    private static StringContent JsonContent(string json)
    {
        // A null json is sent as an empty object, so the server always receives a JSON body.
        return new StringContent(json ?? "{}", Encoding.UTF8, "application/json");
    }

    private static string Body(Dictionary<string, object> fields)
    {
        // Newtonsoft is used here because, unlike JsonUtility, it serialises dictionaries, nested
        // dictionaries, arrays and nullable ints, which the RPC bodies need.
        return JsonConvert.SerializeObject(fields);
    }

    private Task<Reply> PostAsync(string path, string json, string token)
    {
        return SendAsync(HttpMethod.Post, path, JsonContent(json), token);
    }

    private Task<Reply> GetAsync(string path, string token)
    {
        return SendAsync(HttpMethod.Get, path, null, token);
    }

    private async Task<string> RpcAsync(string name, string json, string token)
    {
        // PostgREST exposes database functions under rest/v1/rpc/<name>; the name also labels any
        // error message.
        Reply reply = await PostAsync("rest/v1/rpc/" + name, json, token);
        EnsureOk(reply, name);
        return reply.body;
    }

    private static void EnsureOk(Reply reply, string what)
    {
        if (reply.ok) return;
        // Only 401 maps to SessionExpiredException; 403 and every other failure become a plain
        // Exception carrying the status, e.g. a 409 on lock_patient gives "lock_patient failed
        // (409): <message>".
        if (reply.status == 401) throw new SessionExpiredException(what + ": " + ErrorText(reply));
        throw new Exception(what + " failed (" + reply.status + "): " + ErrorText(reply));
    }

    private static string ErrorText(Reply reply)
    {
        // Tries the three error fields the backend may fill, in this order, and falls back to the
        // raw body.
        try
        {
            SupabaseErrorEntity e = JsonUtility.FromJson<SupabaseErrorEntity>(reply.body);
            if (e != null)
            {
                if (!string.IsNullOrEmpty(e.message)) return e.message;
                if (!string.IsNullOrEmpty(e.error_description)) return e.error_description;
                if (!string.IsNullOrEmpty(e.error)) return e.error;
            }
        }
        catch (Exception) { }
        // Reached when the body is not JSON (JsonUtility throws) or has none of the fields; e.g.
        // an empty 502 body gives "HTTP 502".
        return string.IsNullOrEmpty(reply.body) ? "HTTP " + reply.status : reply.body;
    }

    private static T Parse<T>(string json)
    {
        return JsonUtility.FromJson<T>(json);
    }

    // PostgREST answers arrays; JsonUtility needs them wrapped.
    private static T ParseList<T>(string json)
    {
        // An empty body is treated as an empty array, e.g. "[{...}]" becomes {"items":[{...}]}, so
        // each target type needs a list field named items.
        return JsonUtility.FromJson<T>("{\"items\":" + (string.IsNullOrEmpty(json) ? "[]" : json) + "}");
    }

    // ==================================================
    // Tokens
    // ==================================================

    private SerializeDatabase Database()
    {
        // Prefers the SerializeDatabase on this same object, otherwise searches the scene
        // including inactive objects; the result may be null, which every caller checks.
        SerializeDatabase db = GetComponent<SerializeDatabase>();
        return db != null ? db : FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
    }

    private static long TokenExpiry(string jwt)
    {
        try
        {
            // Reads only the JWT payload; a token without exactly three dot-separated parts, or
            // any decoding error, yields 0, which callers treat as unknown expiry.
            string[] parts = jwt.Split('.');
            if (parts.Length != 3) return 0;
            // The payload is base64url, so '-' and '_' map back to '+' and '/', and '=' padding is
            // restored; e.g. a 22-character segment gets (4 - 22 % 4) % 4 = 2 pad characters, and
            // a length divisible by 4 gets none.
            string b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 += new string('=', (4 - b64.Length % 4) % 4);
            var claims = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            // exp is seconds since the Unix epoch; a payload without an exp claim also yields 0.
            return claims != null && claims.ContainsKey("exp") ? Convert.ToInt64(claims["exp"]) : 0;
        }
        catch (Exception) { return 0; }
    }

    // Refreshes the stored session first when the token in use is the stored one and about to expire.
    private async Task<string> FreshTokenAsync(string token)
    {
        // With TokenProactiveRefresh off, tokens are used exactly as given.
        if (!TeldezoFeatureFlags.TokenProactiveRefresh) return token;
        long exp = TokenExpiry(token);
        // Unknown expiry, or more than 60 seconds left, means no refresh; e.g. exp = now + 61
        // keeps the token, while exp = now + 60 or an expired token goes on to refresh.
        if (exp == 0 || exp - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > REFRESH_MARGIN_SECONDS) return token;
        SerializeDatabase db = Database();
        TeldezoUser user = db != null ? db.getUserAuthInfo() : null;
        // The stored refresh token belongs to the stored session, so a token that differs from it
        // is passed through unchanged.
        if (user == null || user.token != token) return token;
        string fresh = await TryRefreshTokenAsync();
        // A failed refresh falls back to the old token, so the request still goes out and the
        // server decides.
        return string.IsNullOrEmpty(fresh) ? token : fresh;
    }

    public Task<string> TryRefreshTokenAsync()
    {
        // Joins a refresh that is still running; a completed task is replaced, so each later
        // expiry gets a fresh attempt.
        if (refreshInFlight != null && !refreshInFlight.IsCompleted) return refreshInFlight;
        refreshInFlight = RefreshAsync();
        return refreshInFlight;
    }

    private async Task<string> RefreshAsync()
    {
        SerializeDatabase db = Database();
        TeldezoUser user = db != null ? db.getUserAuthInfo() : null;
        // Without a stored session or refresh token there is nothing to refresh; null tells
        // callers the refresh failed.
        if (user == null || string.IsNullOrEmpty(user.refreshToken)) return null;
        try
        {
            // The refresh token travels in the body, and the null bearer keeps SendAsync from
            // starting a nested refresh.
            Reply reply = await SendAsync(HttpMethod.Post, "auth/v1/token?grant_type=refresh_token",
                JsonContent(JsonUtility.ToJson(new RefreshEntity(user.refreshToken))), null);
            if (!reply.ok)
            {
                Debug.LogWarning("[Networking] Token refresh refused: " + ErrorText(reply));
                return null;
            }
            SignInResponse response = SignInResponse.createFromJsonString(reply.body);
            if (response == null) return null;
            var refreshed = new TeldezoUser(response);
            // The new session replaces the stored one, so later FreshTokenAsync calls compare
            // against the new token.
            db.saveUserAuthInfo(refreshed);
            return refreshed.token;
        }
        catch (Exception e)
        {
            // Every failure, NoConnectionException included, is logged and turned into null, so
            // callers get null rather than an exception.
            Debug.LogWarning("[Networking] Token refresh failed: " + e.Message);
            return null;
        }
    }

    // ==================================================
    // Generic calls
    // ==================================================

    public async Task<string> makeSupabaseRequest(string json, string path, bool authenticated = false, string token = null)
    {
        // The token is sent only when authenticated is true; otherwise it is dropped even if one
        // is given.
        Reply reply = await PostAsync(path, json, authenticated ? token : null);
        EnsureOk(reply, path);
        return reply.body;
    }

    public async Task PatchAsync(string json, string path, string token)
    {
        Reply reply = await SendAsync(new HttpMethod("PATCH"), path, JsonContent(json), token);
        EnsureOk(reply, "PATCH " + path);
    }

    // ==================================================
    // Auth
    // ==================================================

    public async Task<TeldezoUser> SignInWithEmailAndPasswordAsync(string email, string password)
    {
        // Password grant of the auth API; note that SignInEntity takes the password before the
        // email.
        Reply reply = await PostAsync("auth/v1/token?grant_type=password",
            JsonUtility.ToJson(new SignInEntity(password, email)), null);
        // Both 400 and 401 mean rejected credentials here; any other non-2xx status surfaces as
        // FirebaseNetworkException with the server's message.
        if (reply.status == 400 || reply.status == 401)
            throw new AuthInvalidCredentialsException(ErrorText(reply));
        if (!reply.ok) throw new FirebaseNetworkException(ErrorText(reply));
        SignInResponse response = SignInResponse.createFromJsonString(reply.body);
        // An unparseable success body gives null instead of a user.
        return response != null ? new TeldezoUser(response) : null;
    }

    public async Task CreateUserWithEmailAndPasswordAsync(string email, string password, string proffesion)
    {
        // The profession is sent under data, the signup endpoint's user-metadata object.
        string json = Body(new Dictionary<string, object>
        {
            { "email", email },
            { "password", password },
            { "data", new Dictionary<string, object> { { "profession", proffesion } } }
        });
        Reply reply = await PostAsync("auth/v1/signup", json, null);
        // The reply body is ignored; returning normally only means the server accepted the signup.
        if (!reply.ok) throw new FirebaseNetworkException(ErrorText(reply));
    }

    public async Task SendPasswordResetEmailAsync(string email)
    {
        Reply reply = await PostAsync("auth/v1/recover", JsonUtility.ToJson(new ResetPasswordEntity(email)), null);
        if (!reply.ok) throw new FirebaseNetworkException(ErrorText(reply));
    }

    public async Task<SessionState> ValidateSessionAsync()
    {
        SerializeDatabase db = Database();
        TeldezoUser user = db != null ? db.getUserAuthInfo() : null;
        // A missing stored token counts as Expired without contacting the server.
        if (user == null || string.IsNullOrEmpty(user.token)) return SessionState.Expired;
        try
        {
            // GetAsync may itself refresh a near-expiry stored token before this check is sent.
            Reply reply = await GetAsync("auth/v1/user", user.token);
            if (reply.ok) return SessionState.Valid;
            // Statuses other than 401/403, e.g. 500, are blamed on the server rather than on the
            // session.
            if (reply.status != 401 && reply.status != 403) return SessionState.NetworkError;
            // A rejected token gets one refresh attempt, and success reports Valid without
            // checking the new token again.
            string fresh = await TryRefreshTokenAsync();
            return string.IsNullOrEmpty(fresh) ? SessionState.Expired : SessionState.Valid;
        }
        catch (NoConnectionException)
        {
            // An unreachable or silent server yields NetworkError, not Expired.
            return SessionState.NetworkError;
        }
    }

    // ==================================================
    // Licence, devices and seats
    // ==================================================

    public async Task<DeviceHeartbeatResponse> RegisterDeviceHeartbeatAsync(string token, string deviceId)
    {
        // Posts directly instead of using RpcAsync so that most 4xx replies can become a failed
        // response instead of an exception.
        Reply reply = await PostAsync("rest/v1/rpc/register_device_heartbeat",
            JsonUtility.ToJson(new DeviceHeartbeatRequest(deviceId, SystemInfo.deviceName)), token);
        if (reply.ok) return Parse<DeviceHeartbeatResponse>(reply.body);
        if (reply.status == 401) throw new SessionExpiredException(ErrorText(reply));
        if (reply.status >= 500) throw new Exception("Device heartbeat failed: " + ErrorText(reply));
        // Remaining 4xx statuses, e.g. 403 or 409, come back as success = false with the server's
        // message.
        return new DeviceHeartbeatResponse { success = false, message = ErrorText(reply) };
    }

    public async Task UnregisterDeviceAsync(string token, string deviceId)
    {
        // Logout runs in finally, so the session is ended even when unregister_device throws.
        try
        {
            await RpcAsync("unregister_device", Body(new Dictionary<string, object> { { "p_device_id", deviceId } }), token);
        }
        finally
        {
            Reply reply = await PostAsync("auth/v1/logout", "{}", token);
            EnsureOk(reply, "logout");
        }
    }

    public async Task<SupabaseProfileItem> FetchUserProfileAsync(string token, string userId)
    {
        // Filters with PostgREST's eq operator on the escaped id and selects only the licence and
        // quota columns.
        Reply reply = await GetAsync("rest/v1/profiles?id=eq." + Uri.EscapeDataString(userId)
            + "&select=cases_balance,license_expiry_date,max_devices,plan,plan_interval,monthly_cases_remaining,monthly_cases_quota", token);
        EnsureOk(reply, "profile");
        SupabaseProfileList list = ParseList<SupabaseProfileList>(reply.body);
        // An empty array means no profile row exists for this user, which is raised as an error
        // rather than defaulted.
        if (list == null || list.items == null || list.items.Count == 0)
            throw new Exception("Profile not found for " + userId);
        return list.items[0];
    }

    public async Task<DeviceCapabilities> GetDeviceCapabilitiesAsync(string token, string deviceId)
    {
        string body = await RpcAsync("get_device_capabilities", Body(new Dictionary<string, object> { { "p_device_id", deviceId } }), token);
        return Parse<DeviceCapabilities>(body);
    }

    public async Task<SignedCapabilitiesResponse> GetSignedCapabilitiesAsync(string token, string deviceId)
    {
        // An Edge Function call; 401 and 5xx throw through EnsureOk, while other failures return
        // an object whose error holds the server's text.
        Reply reply = await PostAsync("functions/v1/signed-capabilities",
            Body(new Dictionary<string, object> { { "device_id", deviceId } }), token);
        if (reply.ok) return Parse<SignedCapabilitiesResponse>(reply.body);
        // EnsureOk always throws here, since the reply is known not to be ok.
        if (reply.status == 401 || reply.status >= 500) EnsureOk(reply, "signed-capabilities");
        return new SignedCapabilitiesResponse { error = ErrorText(reply) };
    }

    public async Task<AssignSeatResponse> AssignEditorSeatAsync(string token, string deviceId)
    {
        string body = await RpcAsync("assign_editor_seat", Body(new Dictionary<string, object> { { "p_device_id", deviceId } }), token);
        return Parse<AssignSeatResponse>(body);
    }

    // ==================================================
    // Cases, credits and billing
    // ==================================================

    private async Task<CreatePatientResponse> CreateCaseAsync(string rpc, string json, string token)
    {
        // Shared by both case-creation RPCs so they map statuses the same way.
        Reply reply = await PostAsync("rest/v1/rpc/" + rpc, json, token);
        if (reply.ok) return Parse<CreatePatientResponse>(reply.body);
        // Client errors other than 401 become FirebaseNetworkException with the server's text; 401
        // and 5xx fall through to EnsureOk.
        if (reply.status >= 400 && reply.status < 500 && reply.status != 401)
            throw new FirebaseNetworkException(ErrorText(reply));
        EnsureOk(reply, rpc);
        // Never reached with a value: every status arriving here is non-2xx, so EnsureOk has
        // already thrown.
        return null;
    }

    public Task<CreatePatientResponse> CreateCaseFreeAsync(string token, string deviceId, string caseLabel)
    {
        return CreateCaseAsync("create_case_free", JsonUtility.ToJson(new CreateCaseFreeRequest(deviceId, caseLabel)), token);
    }

    public Task<CreatePatientResponse> ConsumeAndCreatePatientAsync(string token, string deviceId, string firstName, string lastName)
    {
        return CreateCaseAsync("consume_case_and_create_patient", JsonUtility.ToJson(new CreatePatientRequest(deviceId, firstName, lastName)), token);
    }

    public async Task<ConsumeCreditResponse> ConsumeCreditForCaseAsync(string token, string patientId)
    {
        string body = await RpcAsync("consume_credit_for_case", Body(new Dictionary<string, object> { { "p_patient_id", patientId } }), token);
        return Parse<ConsumeCreditResponse>(body);
    }

    public async Task<RedeemPromoResponse> RedeemPromoCodeAsync(string token, string code)
    {
        // Surrounding spaces are trimmed, and a null code is sent as an empty string.
        string body = await RpcAsync("redeem_promo_code", Body(new Dictionary<string, object> { { "p_code", (code ?? "").Trim() } }), token);
        return Parse<RedeemPromoResponse>(body);
    }

    public async Task<CheckoutResponse> CreateCheckoutAsync(string token, string packageId)
    {
        Reply reply = await PostAsync("functions/v1/create-checkout",
            Body(new Dictionary<string, object> { { "package_id", packageId } }), token);
        if (reply.ok) return Parse<CheckoutResponse>(reply.body);
        if (reply.status == 401 || reply.status >= 500) EnsureOk(reply, "create-checkout");
        return new CheckoutResponse { error = ErrorText(reply) };
    }

    // ==================================================
    // Version gate and legal documents
    // ==================================================

    public async Task<VersionRequirements> GetVersionRequirementsAsync()
    {
        // Sent without a token, so it works before sign-in; a null parse result is replaced by
        // default requirements.
        string body = await RpcAsync("get_client_requirements", "{}", null);
        return Parse<VersionRequirements>(body) ?? new VersionRequirements();
    }

    public async Task<List<LegalDocStatus>> GetLegalStatusAsync(string token)
    {
        string body = await RpcAsync("get_legal_status", "{}", token);
        LegalStatusList list = ParseList<LegalStatusList>(body);
        // A missing items list becomes an empty list.
        return list.items ?? new List<LegalDocStatus>();
    }

    public async Task<AcceptLegalResponse> AcceptLegalDocumentsAsync(string token, List<LegalDocStatus> docs)
    {
        var accepted = new List<object>();
        // Each document is accepted at its required_version, the version the server reported as
        // required.
        foreach (LegalDocStatus doc in docs)
            accepted.Add(new Dictionary<string, object> { { "doc_type", doc.doc_type }, { "version", doc.required_version } });
        string body = await RpcAsync("accept_legal_documents", Body(new Dictionary<string, object> { { "p_docs", accepted } }), token);
        return Parse<AcceptLegalResponse>(body);
    }

    // ==================================================
    // Patients
    // ==================================================

    public async Task<List<CloudPatient>> FetchDoctorPatientsAsync(string token, string doctorId)
    {
        Reply reply = await GetAsync("rest/v1/patients?doctor_id=eq." + Uri.EscapeDataString(doctorId)
            + "&status=eq.active&select=id,first_name,last_name,vis_path,status,category,avatar_photo,notes,is_exported,exported_at,upper_steps,lower_steps,charged,updated_at"
            + "&order=updated_at.desc", token);
        EnsureOk(reply, "patients");
        return ParseList<CloudPatientList>(reply.body).items ?? new List<CloudPatient>();
    }

    public async Task<HashSet<string>> FetchArchivedPatientIdsAsync(string token, string doctorId)
    {
        Reply reply = await GetAsync("rest/v1/patients?doctor_id=eq." + Uri.EscapeDataString(doctorId)
            + "&status=in.(archived,pending_archive)&select=id", token);
        EnsureOk(reply, "archived patients");
        var ids = new HashSet<string>();
        CloudPatientList list = ParseList<CloudPatientList>(reply.body);
        if (list.items != null)
            foreach (CloudPatient p in list.items) ids.Add(p.id);
        return ids;
    }

    public async Task<List<PatientMetadata>> GetPatientsMetadataAsync(string token, string[] patientIds)
    {
        // The id array is serialised as a JSON array argument.
        string body = await RpcAsync("get_patients_metadata", Body(new Dictionary<string, object> { { "p_patient_ids", patientIds } }), token);
        return ParseList<PatientMetadataList>(body).items ?? new List<PatientMetadata>();
    }

    public async Task<bool> SoftDeletePatientAsync(string token, string patientId)
    {
        Reply reply = await SendAsync(new HttpMethod("PATCH"), "rest/v1/patients?id=eq." + Uri.EscapeDataString(patientId),
            JsonContent("{\"status\":\"pending_archive\"}"), token, default, "return=representation");
        EnsureOk(reply, "soft delete");
        CloudPatientList list = ParseList<CloudPatientList>(reply.body);
        // An empty representation means no row was updated for that id, so false is returned
        // instead of throwing.
        return list.items != null && list.items.Count > 0;
    }

    public async Task<string> FetchCategoryLabelsAsync(string token, string doctorId)
    {
        Reply reply = await GetAsync("rest/v1/profiles?id=eq." + Uri.EscapeDataString(doctorId) + "&select=category_labels", token);
        EnsureOk(reply, "category labels");
        // Returned as the raw PostgREST array, e.g. [{"category_labels":...}], for the caller to
        // parse.
        return reply.body;
    }

    // ==================================================
    // Case file versions and locks
    // ==================================================

    public async Task<string> CallUploadVisVersionAsync(string token, string patientId, string storagePath, long fileSize,
        string versionLabel, bool isConflict, int? upperSteps, int? lowerSteps, string notes, string deviceName, bool isExported)
    {
        // Null step counts are serialised as JSON null.
        string body = await RpcAsync("upload_vis_version", Body(new Dictionary<string, object>
        {
            { "p_patient_id", patientId }, { "p_storage_path", storagePath }, { "p_file_size", fileSize },
            { "p_version_label", versionLabel }, { "p_is_conflict", isConflict }, { "p_upper_steps", upperSteps },
            { "p_lower_steps", lowerSteps }, { "p_notes", notes }, { "p_device_name", deviceName }, { "p_is_exported", isExported }
        }), token);
        // The RPC answers a JSON string, so it is deserialised to remove the quotes, e.g. the body
        // "\"v1\"" becomes v1; an empty body gives null.
        return string.IsNullOrEmpty(body) ? null : JsonConvert.DeserializeObject<string>(body);
    }

    public async Task CallUpdateVisVersionAsync(string token, string versionId, string storagePath, long fileSize,
        int? upperSteps, int? lowerSteps, string notes)
    {
        await RpcAsync("update_vis_version", Body(new Dictionary<string, object>
        {
            { "p_version_id", versionId }, { "p_storage_path", storagePath }, { "p_file_size", fileSize },
            { "p_upper_steps", upperSteps }, { "p_lower_steps", lowerSteps }, { "p_notes", notes }
        }), token);
    }

    public async Task<VisUploadResult> CallUploadVisVersionCasAsync(string token, string patientId, string storagePath,
        long baselineContentVersion, string versionLabel, long fileSize, int? upperSteps, int? lowerSteps, string notes, string deviceName)
    {
        // Sends the content version the local copy was based on as p_baseline_content_version; the
        // server's verdict comes back as VisUploadResult.
        string body = await RpcAsync("upload_vis_version_cas", Body(new Dictionary<string, object>
        {
            { "p_patient_id", patientId }, { "p_storage_path", storagePath }, { "p_baseline_content_version", baselineContentVersion },
            { "p_version_label", versionLabel }, { "p_file_size", fileSize }, { "p_upper_steps", upperSteps },
            { "p_lower_steps", lowerSteps }, { "p_notes", notes }, { "p_device_name", deviceName }
        }), token);
        return Parse<VisUploadResult>(body);
    }

    public async Task<bool> TryLockPatientAsync(string token, string patientId, string deviceId)
    {
        string body = await RpcAsync("lock_patient", JsonUtility.ToJson(new LockPatientRequest(patientId, deviceId)), token);
        // The RPC answers a bare JSON boolean; anything other than true counts as not locked.
        return body.Trim() == "true";
    }

    public async Task UnlockPatientAsync(string token, string patientId, string deviceId)
    {
        await RpcAsync("unlock_patient", JsonUtility.ToJson(new LockPatientRequest(patientId, deviceId)), token);
    }

    // ==================================================
    // Storage (one case bucket; every path starts with the user's id)
    // ==================================================

    private static string ObjectPath(string storagePath)
    {
        // Each path segment is escaped on its own so the slashes stay separators, e.g. "u1/my
        // case.vis" becomes "u1/my%20case.vis".
        return string.Join("/", Array.ConvertAll(storagePath.Split('/'), Uri.EscapeDataString));
    }

    private async Task UploadAsync(string token, HttpContent content, string storagePath, CancellationToken ct)
    {
        // x-upsert makes the upload overwrite an existing object at the same path instead of
        // failing.
        content.Headers.Add("x-upsert", "true");
        Reply reply = await SendAsync(HttpMethod.Post, "storage/v1/object/" + CASE_BUCKET + "/" + ObjectPath(storagePath), content, token, ct);
        EnsureOk(reply, "upload " + storagePath);
    }

    public async Task UploadFileAsync(string token, string localPath, string storagePath, CancellationToken ct)
    {
        // The whole file is read into memory before sending.
        byte[] data = File.ReadAllBytes(localPath);
        string type = storagePath.EndsWith(".jpg") ? "image/jpeg" : "application/octet-stream";
        ByteArrayContent content;
        // Only .vis files are compressed, and only when GzipVisTransfer is on; the gzip
        // Content-Encoding header tells the server how the bytes are packed.
        if (TeldezoFeatureFlags.GzipVisTransfer && storagePath.EndsWith(".vis"))
        {
            var packed = new MemoryStream();
            // leaveOpen true keeps packed usable after the GZipStream is disposed, and that
            // disposal flushes the trailing gzip data that ToArray must include.
            using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, true)) gzip.Write(data, 0, data.Length);
            content = new ByteArrayContent(packed.ToArray());
            content.Headers.ContentEncoding.Add("gzip");
        }
        else
        {
            content = new ByteArrayContent(data);
        }
        // The content type follows the storage extension: .jpg is image/jpeg, and anything else,
        // .vis included, is octet-stream.
        content.Headers.ContentType = new MediaTypeHeaderValue(type);
        await UploadAsync(token, content, storagePath, ct);
    }

    public async Task UploadBytesAsync(string token, byte[] data, string storagePath, string contentType)
    {
        var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // Not cancellable; UploadFileAsync is the variant that accepts a cancellation token.
        await UploadAsync(token, content, storagePath, CancellationToken.None);
    }

    public async Task DownloadFileAsync(string token, string storagePath, string localPath,
        CancellationToken ct = default, IProgress<float> progress = null)
    {
        // Bypasses SendAsync because it needs ResponseHeadersRead, so token refresh, headers and
        // error mapping are repeated here.
        token = await FreshTokenAsync(token);
        var request = new HttpRequestMessage(HttpMethod.Get,
            baseUrl + "storage/v1/object/authenticated/" + CASE_BUCKET + "/" + ObjectPath(storagePath));
        AddHeaders(request, token);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, letting the body stream to disk
            // in chunks instead of being buffered whole, which is what allows progress reports.
            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException e)
        {
            throw new NoConnectionException("Cannot reach the server: " + e.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new NoConnectionException("The server did not answer in time.");
        }
        using (response)
        {
            int status = (int)response.StatusCode;
            if (status < 200 || status >= 300)
            {
                var reply = new Reply { status = status, body = await response.Content.ReadAsStringAsync() };
                // Unlike EnsureOk, 403 also counts as an expired session here.
                if (status == 401 || status == 403) throw new SessionExpiredException("Download refused: " + ErrorText(reply));
                // A missing object can come back as 404 or as a 400 whose body mentions not_found;
                // both raise RemoteFileNotFoundException.
                if (status == 404 || (status == 400 && reply.body.Contains("not_found")))
                    throw new RemoteFileNotFoundException("Object not found: " + storagePath);
                // Every other failure status throws through EnsureOk.
                EnsureOk(reply, "download " + storagePath);
            }
            // total is -1 when the server sends no Content-Length, in which case no intermediate
            // progress is reported.
            long total = response.Content.Headers.ContentLength ?? -1;
            string dir = Path.GetDirectoryName(localPath);
            // Creates missing parent folders; FileMode.Create below overwrites any existing file.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (Stream source = await response.Content.ReadAsStreamAsync())
            using (var target = new FileStream(localPath, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                // Copies in 80 KB chunks, checking the caller's cancellation token on each read
                // and write.
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read, ct);
                    done += read;
                    // E.g. 40960 of 81920 bytes reports 0.5; the clamp keeps the value at most 1
                    // if the body runs longer than Content-Length.
                    if (progress != null && total > 0) progress.Report(Mathf.Clamp01((float)done / total));
                }
            }
            // Always ends at 1, even when the total was unknown.
            progress?.Report(1f);
        }
    }

    public async Task DeleteStorageFileAsync(string token, string storagePath)
    {
        Reply reply = await SendAsync(HttpMethod.Delete, "storage/v1/object/" + CASE_BUCKET + "/" + ObjectPath(storagePath), null, token);
        // Deleting an object that is already gone counts as success.
        if (reply.status == 404) return;
        EnsureOk(reply, "delete " + storagePath);
    }

    public async Task<List<StorageFileItem>> ListStorageFilesAsync(string token, string prefix)
    {
        // Returns at most the first 100 objects under prefix, sorted by name ascending.
        string json = Body(new Dictionary<string, object>
        {
            { "prefix", prefix }, { "limit", 100 }, { "offset", 0 },
            { "sortBy", new Dictionary<string, object> { { "column", "name" }, { "order", "asc" } } }
        });
        Reply reply = await PostAsync("storage/v1/object/list/" + CASE_BUCKET, json, token);
        EnsureOk(reply, "list " + prefix);
        return ParseList<StorageFileList>(reply.body).items ?? new List<StorageFileItem>();
    }
}
