using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Zobrazuje panely s chybami zachycenými z logu aplikace.
/// V release buildu uživatel vidí jen obecné hlášení + kód odkazu.
/// Hlášení chyby se automaticky odešle na server.
/// </summary>
public class ErrorHandler : MonoBehaviour
{
    /// <summary>
    /// Singleton pro hlášení chyb
    /// </summary>
    public static ErrorHandler global;
    void OnEnable() { global = this; }
    void OnDisable() { global = null; }

    public GameObject errorMessagePrefab;

    private List<ErrEntry> msgs = new List<ErrEntry>();
    private int exceptionCount;
    private const int SHOWN_CACHE_LIMIT = 200;        // pojistka proti neomezenému růstu

    // Počet panelů chyb na obrazovce je omezen.
    private const int MAX_VISIBLE_ERRORS = 5;
    private readonly HashSet<string> shownMsgs = new HashSet<string>();

    // ─── Automatické hlášení chyb ───
    private const int MAX_REPORTS_PER_SESSION = 10;   // ochrana proti smyčce chyb
    private int reportsSent;
    private readonly HashSet<string> reportedRefCodes = new HashSet<string>();

    void Awake()
    {
        // Subscribed in Awake and removed in OnDestroy, so panels keep queuing while the component
        // is disabled.
        Application.logMessageReceived += HandleException;
    }

    void OnDestroy()
    {
        Application.logMessageReceived -= HandleException;
        if (global == this) global = null;
    }

    private class ErrEntry
    {
        public string condition;
        public string stack;
        public string formatted;
    }

    /// <summary>
    /// Only Error and Exception entries are queued; Update turns them into panels on the main
    /// thread.
    /// </summary>
    void HandleException(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Exception || type == LogType.Error)
        {
            exceptionCount++;
            msgs.Add(new ErrEntry
            {
                condition = condition,
                stack = stackTrace,
                formatted = string.Format("{0}: {1}\n{2}", type, condition, stackTrace)
            });
        }
    }

    void Update()
    {
        // Entries are handled oldest first; a break leaves the rest queued for later frames.
        while (msgs.Count > 0)
        {
            ErrEntry entry = msgs[0];
            string msg = entry.formatted;

            // Ochrana proti zahlcení: chybu, která se už nevejde, neodebíráme —
            // zůstane ve frontě a zobrazí se později.
            if (TeldezoFeatureFlags.ErrorOverlayGuard && transform.childCount >= MAX_VISIBLE_ERRORS)
            {
                // The entry stays at the head of the queue, so order is kept once a panel is
                // closed.
                break;
            }

            // Removed only after the visibility check, so a deferred entry is not lost.
            msgs.RemoveAt(0);
            // Chyby obsahující "frustum" se nezobrazují.
            if (msg.Contains("frustum")) continue;

            if (TeldezoFeatureFlags.ErrorOverlayGuard)
            {
                // Clearing the whole set lets earlier messages show again, trading repeat panels
                // for bounded memory.
                if (shownMsgs.Count > SHOWN_CACHE_LIMIT)
                {
                    shownMsgs.Clear();
                }
                // Exact duplicates of the full formatted text are shown once; a different stack
                // trace counts as new.
                if (!shownMsgs.Add(msg)) continue;
            }

            // Kód odkazu + automatické hlášení na server.
            string refCode = MakeRefCode(entry.condition, entry.stack);
            Debug.Log("[error-ref] " + refCode + " ← " + FirstLine(entry.condition));
            // Reporting runs before the panel is built so the friendly text can say whether a
            // report went out.
            bool reported = TrySendReport(refCode, entry);

            GameObject obj = Instantiate(errorMessagePrefab, transform);
            ErrorMessageHandler errorMsg = obj.GetComponent<ErrorMessageHandler>();

            // V release buildu obecné hlášení + kód odkazu místo technického výpisu chyby.
            // V editoru a v debug buildech zůstává vidět celý výpis.
            if (TeldezoFeatureFlags.ErrorOverlayFriendly
                && !Application.isEditor && !Debug.isDebugBuild)
            {
                msg = "Unexpected error  [" + refCode + "]\n\n" +
                      "Something went wrong in the application.\n" +
                      (reported ? "The error report was sent to TeldeZo support automatically.\n" : "") +
                      "Full details were written to the application log.\n\n" +
                      "You can close this message and continue working.";
            }
            // The index passed is the panel count including this one, for example 3 when two
            // panels are already open.
            errorMsg.setText(msg, transform.childCount);
        }
    }

    // ─────────────────────────── Kód odkazu + hlášení ───────────────────────────

    private static string FirstLine(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        int i = s.IndexOf('\n');
        return i < 0 ? s : s.Substring(0, i);
    }

    /// <summary>8 hex znaků z MD5 „třídy" chyby = (zpráva + nejvyšší stack frame),
    /// aby stejný typ chyby dostal stejný kód odkazu.</summary>
    private static string MakeRefCode(string condition, string stack)
    {
        try
        {
            // Only the first line of the message and of the stack feed the hash, so the same error
            // from different later frames gets the same code.
            string basis = FirstLine(condition) + "|" + FirstLine(stack);
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(basis));
                // The first 4 hash bytes give 8 uppercase hex digits, such as DV-1A2B3C4D.
                return "DV-" + System.BitConverter.ToString(h, 0, 4).Replace("-", "");
            }
        }
        catch
        {
            // A fixed placeholder keeps the panel and log line working if hashing fails.
            return "DV-????????";
        }
    }

    // Tělo RPC volání log_client_error.
    [System.Serializable]
    private class LogClientErrorRequest
    {
        public string p_ref_code;
        public string p_message;
        public string p_stack;
        public string p_device;
        public string p_app_version;
    }

    private bool TrySendReport(string refCode, ErrEntry entry)
    {
        if (!TeldezoFeatureFlags.ErrorAutoReport) return false;
        if (Application.isEditor) return false;      // reporty z editoru by spamovaly server
        if (reportsSent >= MAX_REPORTS_PER_SESSION) return false;
        // Checked after the cheaper limits; an already reported code does not use up the session
        // quota.
        if (!reportedRefCodes.Add(refCode)) return false;   // stejnou chybu jen jednou

        NetworkingDataSource net = FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);
        SerializeDatabase db = FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
        TeldezoUser user = db != null ? db.getUserAuthInfo() : null;
        // Without a network source or a logged-in token no report is sent and the code is not
        // retried later, because it is already in the set.
        if (net == null || user == null || string.IsNullOrEmpty(user.token)) return false;

        // Counted before the send finishes, so failed sends still use up the quota.
        reportsSent++;
        // Not awaited; the send's own exceptions are caught inside and logged as warnings.
        SendReportAsync(net, user.token, refCode, entry);
        return true;
    }

    private async Task SendReportAsync(NetworkingDataSource net, string token, string refCode, ErrEntry entry)
    {
        try
        {
            LogClientErrorRequest body = new LogClientErrorRequest
            {
                p_ref_code = refCode,
                p_message = Truncate(FirstLine(entry.condition), 300),
                p_stack = Truncate(entry.stack, 3500),
                p_device = SystemInfo.deviceName + " · " + SystemInfo.operatingSystem,
                p_app_version = Application.version
            };
            // The message is cut to 300 characters and the stack to 3500 to keep the request body
            // bounded.
            await net.makeSupabaseRequest(JsonUtility.ToJson(body), "rest/v1/rpc/log_client_error", true, token);
            Debug.Log("[error-ref] " + refCode + " nahlášeno na server");
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[error-ref] Hlášení " + refCode + " se nepodařilo odeslat: " + ex.Message);
        }
    }

    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= max ? s : s.Substring(0, max);
    }
}
