/*
 * Keeps a client-side record of a server edit session for one case and exposes the outcome through
 * Current, DeniedReason and ConcurrentDevice. Begin, RenewIfDue and End start tasks without
 * awaiting them; each task posts hand-built JSON to a remote procedure through
 * NetworkingDataSource, and all three are gated by the ServerEditSessions flag. Clear only resets
 * local state. sessionId, set by a successful begin, is what the renewal and end calls send, and
 * lastRenew paces the renewals. Request failures are caught and logged instead of being passed to
 * callers.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Serverem potvrzená editační relace pro otevřený case.
///
/// Výsledek:
///  - server relaci ODMÍTNE  → Denied, důvod je v DeniedReason.
///  - nelze zjistit (offline) → Unknown.
///
/// Stavy jsou tři (ne jeden bool) právě proto, aby šlo rozlišit „server odmítl" od „nezjistil".
/// </summary>
public static class EditSession
{
    public enum State { Unknown, Allowed, Denied }

    private static string sessionId;
    private static string currentCaseId;
    private static float lastRenew;

    const float RENEW_INTERVAL_SEC = 300f;

    /// <summary>
    /// Starts as Unknown and returns to Unknown on End, on Clear, on an unreadable response and on
    /// a failed request.
    /// </summary>
    public static State Current { get; private set; } = State.Unknown;
    public static string DeniedReason { get; private set; }
    public static string ConcurrentDevice { get; private set; }

    /// <summary>Založí relaci — zavolat, když se otevře case k editaci. Asynchronní, neblokuje.</summary>
    public static void Begin(string caseId)
    {
        if (!TeldezoFeatureFlags.ServerEditSessions) return;
        currentCaseId = caseId;
        // Not awaited: Current keeps its previous value until the response arrives, so a caller
        // that reads it right after Begin sees the old state.
        BeginAsync(caseId);
    }

    static async Task BeginAsync(string caseId)
    {
        var ctx = Context.Get();
        // Without a network component or a login token, nothing is sent and all state is left
        // unchanged.
        if (ctx == null) return;

        try
        {
            // An empty or null caseId is sent as JSON null; the device name and app version pass
            // through Esc.
            var req = "{\"p_patient_id\":" + (string.IsNullOrEmpty(caseId) ? "null" : "\"" + caseId + "\"")
                    + ",\"p_device_id\":\"" + SystemInfo.deviceUniqueIdentifier + "\""
                    + ",\"p_device_name\":\"" + Esc(SystemInfo.deviceModel) + "\""
                    + ",\"p_app_version\":\"" + Esc(Application.version) + "\"}";

            var resp = await ctx.net.makeSupabaseRequest(req, "rest/v1/rpc/begin_edit_session",
                                                          authenticated: true, token: ctx.token);
            // JsonUtility fills BeginResponse by matching its field names to the keys of the
            // response.
            var parsed = JsonUtility.FromJson<BeginResponse>(resp);
            if (parsed == null) { Current = State.Unknown; return; }

            if (parsed.success)
            {
                sessionId = parsed.session_id;
                Current = State.Allowed;
                DeniedReason = null;
                ConcurrentDevice = string.IsNullOrEmpty(parsed.concurrent_device) ? null : parsed.concurrent_device;
                // Starting the renewal clock here makes the first renewal due 300 seconds after
                // approval.
                lastRenew = Time.realtimeSinceStartup;
                Debug.Log("[edit-session] povoleno (tier=" + parsed.tier + ")"
                          + (ConcurrentDevice != null ? " — POZOR: case má otevřený i " + ConcurrentDevice : ""));
            }
            else
            {
                sessionId = null;
                Current = State.Denied;
                DeniedReason = parsed.reason;
                Debug.LogWarning("[edit-session] server editaci ZAMÍTL: " + parsed.reason);
            }
        }
        catch (Exception e)
        {
            // Záměrně Unknown, ne Denied — offline NENÍ mimo provoz.
            Current = State.Unknown;
            Debug.LogWarning("[edit-session] nezjištěno (offline?): " + e.Message);
        }
    }

    /// <summary>Volat třeba z Update — prodlužuje jen když je relace a uplynul interval.</summary>
    public static void RenewIfDue()
    {
        if (!TeldezoFeatureFlags.ServerEditSessions) return;
        if (string.IsNullOrEmpty(sessionId)) return;
        if (Time.realtimeSinceStartup - lastRenew < RENEW_INTERVAL_SEC) return;
        // lastRenew moves forward before the request is sent, so a failed renewal waits a full
        // interval instead of retrying on every frame.
        lastRenew = Time.realtimeSinceStartup;
        RenewAsync();
    }

    static async Task RenewAsync()
    {
        var ctx = Context.Get();
        if (ctx == null || string.IsNullOrEmpty(sessionId)) return;
        try
        {
            var req = "{\"p_session_id\":\"" + sessionId + "\"}";
            await ctx.net.makeSupabaseRequest(req, "rest/v1/rpc/renew_edit_session",
                                               authenticated: true, token: ctx.token);
        }
        catch (Exception e)
        {
            // Neshodit relaci kvůli jednomu výpadku — další pokus přijde po dalším intervalu.
            Debug.LogWarning("[edit-session] prodloužení selhalo: " + e.Message);
        }
    }

    /// <summary>Volat při ODEMČENÍ/uzavření case — ukončí relaci i na serveru.</summary>
    public static void End(string reason = "closed")
    {
        if (!TeldezoFeatureFlags.ServerEditSessions) return;
        // Local state is cleared before the request, so the session is closed on this client even
        // if the server call fails; unlike Clear, End keeps DeniedReason.
        string sid = sessionId;
        sessionId = null;
        currentCaseId = null;
        Current = State.Unknown;
        ConcurrentDevice = null;
        // Without an active session there is nothing to end on the server.
        if (string.IsNullOrEmpty(sid)) return;
        EndAsync(sid, reason);
    }

    static async Task EndAsync(string id, string reason)
    {
        var ctx = Context.Get();
        if (ctx == null) return;
        try
        {
            var req = "{\"p_session_id\":\"" + id + "\",\"p_reason\":\"" + Esc(reason) + "\"}";
            await ctx.net.makeSupabaseRequest(req, "rest/v1/rpc/end_edit_session",
                                               authenticated: true, token: ctx.token);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[edit-session] ukončení neodesláno: " + e.Message);
        }
    }

    /// <summary>Při odhlášení — bez volání serveru.</summary>
    public static void Clear()
    {
        sessionId = null;
        currentCaseId = null;
        Current = State.Unknown;
        DeniedReason = null;
        ConcurrentDevice = null;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again: say"hi becomes say\"hi. Null or empty input gives an empty string.
    /// </summary>
    static string Esc(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    class Context
    {
        public NetworkingDataSource net;
        public string token;
        public static Context Get()
        {
            // Looks up both components on every call, inactive ones included; the method returns
            // null when either is missing or the user has no token, and each caller then returns
            // without doing anything.
            var net = UnityEngine.Object.FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);
            var db = UnityEngine.Object.FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
            var u = db != null ? db.getUserAuthInfo() : null;
            if (net == null || u == null || string.IsNullOrEmpty(u.token)) return null;
            return new Context { net = net, token = u.token };
        }
    }

    /// <summary>
    /// JsonUtility requires Serializable, and the field names must match the keys of the
    /// begin_edit_session reply.
    /// </summary>
    [Serializable]
    private class BeginResponse
    {
        public bool success;
        public string session_id;
        public string tier;
        public string reason;
        public string concurrent_device;
    }
}
