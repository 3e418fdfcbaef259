/*
 * Decides whether this device may edit, using a capability grant cached from the network data
 * source. RequireEdit and CanEditOrPrompt answer synchronously for a button press, and only from
 * the cache. On a denial they start one background PromptAsync. PromptAsync fetches a fresh grant
 * and picks a dialog; its confirm action either routes to the subscription page or runs
 * AssignAsync, which registers the device and fetches again. The static fields cached and
 * promptInProgress are shared by all these paths, and Clear resets both.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Gate pro EDITACI (posouvání zubů).
/// Povolení čte ze serveru (can_edit, editor_total/used).
/// Bez editor licence: dialog "Register as editor" (je-li volná licence), jinak upsell.
/// </summary>
public static class EditorSeatGate
{
    /// <summary>
    /// Replaced on each successful fetch. Set to null when a signed response fails to verify, and
    /// by Clear. Readers go through CachedIfValid, so an expired grant is never used for a
    /// decision.
    /// </summary>
    static SignedCapPayload cached; // z podepsané odpovědi (exp ~15 min)
    /// <summary>
    /// Lets only one prompt flow run at a time. Every way out of that flow sets it back to false: a
    /// dialog callback, the early return when editing is allowed, the catch in PromptAsync, and the
    /// finally in AssignAsync.
    /// </summary>
    static bool promptInProgress;

    /// <summary>Read-only view of the currently cached grant (null until first fetch).</summary>
    public static SignedCapPayload Cached => cached;

    /// <summary>Returns the cached grant only if it is still valid — does NOT do a
    /// network round-trip.</summary>
    static SignedCapPayload CachedIfValid()
    {
        // Anything LicenseSignature.IsGrantValid rejects is reported as null, so callers treat it
        // the same as having no grant.
        if (!LicenseSignature.IsGrantValid(cached))
        {
            return null;
        }
        return cached;
    }

    /// <summary>
    /// Looks up the data source and database in the scene, including inactive objects, then reads
    /// the logged-in user's token. Returns the new grant, or a fallback from the cache. Callers use
    /// the return value, and the update of cached is a side effect.
    /// </summary>
    public static async Task<SignedCapPayload> FetchAsync()
    {
        NetworkingDataSource ds = UnityEngine.Object.FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);
        SerializeDatabase db = UnityEngine.Object.FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
        TeldezoUser user = db != null ? db.getUserAuthInfo() : null;
        // Not logged in — there's nothing to fetch; keep any still-valid grant.
        if (ds == null || user == null || string.IsNullOrEmpty(user.token)) return CachedIfValid();
        try
        {
            // With signed responses on, only a verified payload is accepted. Otherwise the
            // unsigned capabilities are converted by ToGrant.
            if (TeldezoFeatureFlags.SignedLicenseResponses)
            {
                // Server returns the payload + signature over its exact bytes; the app verifies that.
                SignedCapabilitiesResponse sc = await ds.GetSignedCapabilitiesAsync(user.token, UnityEngine.SystemInfo.deviceUniqueIdentifier);
                // If sc is null, both the payload and the signature are passed on as null.
                var grant = LicenseSignature.VerifyAndParse(sc?.payload, sc?.sig);
                // Of all the failure paths, only this one clears the cache. The offline and
                // unsuccessful-response paths keep a grant that is still valid.
                if (grant != null) { cached = grant; return grant; }
                Debug.LogWarning("[EditorSeat] signed capabilities did NOT verify — denying edit/export.");
                cached = null; // never reuse a stale grant when the fresh signature fails
                return null;
            }
            // Kill switch off → read the unsigned response.
            DeviceCapabilities c = await ds.GetDeviceCapabilitiesAsync(user.token, UnityEngine.SystemInfo.deviceUniqueIdentifier);
            // An unsuccessful unsigned reply does not overwrite the cache. A previously valid
            // grant stays usable until it expires.
            if (c == null || !c.success) return CachedIfValid();
            // ToGrant stamps a new 900-second window from now, so each successful unsigned fetch
            // extends the cache by 15 minutes.
            cached = ToGrant(c);
            return cached;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[EditorSeat] capabilities fetch failed (offline?): " + e.Message);
            return CachedIfValid(); // offline → keep any still-valid grant
        }
    }

    // uid is not part of the unsigned response; device_id is taken from SystemInfo,
    // and iat/exp are set to now with a 15-minute window.
    static SignedCapPayload ToGrant(DeviceCapabilities c) => new SignedCapPayload
    {
        uid = "",
        device_id = UnityEngine.SystemInfo.deviceUniqueIdentifier,
        tier = c.tier,
        can_edit = c.can_edit,
        can_export = c.can_export,
        can_sync = c.can_sync,
        can_segment = c.can_segment,
        editor_total = c.editor_total,
        editor_used = c.editor_used,
        editor_available = c.editor_available,
        assistant_cap = c.assistant_cap,
        assistant_used = c.assistant_used,
        plan = c.plan,
        trial_blocked = c.trial_blocked,
        assistant_over_cap = c.assistant_over_cap,
        iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 900
    };

    /// <summary>
    /// Fire-and-forget prefetch of the grant.
    /// </summary>
    public static void Prefetch()
    {
        // The task is discarded, but FetchAsync catches its own exceptions, so nothing goes
        // unobserved. Its only effect is refreshing cached.
        _ = FetchAsync();
    }

    /// <summary>
    /// Drops the cached grant and resets the prompt state (e.g. on logout / user switch).
    /// </summary>
    public static void Clear()
    {
        // After a logout, the next user's edit checks start from an empty cache and must fetch
        // again.
        cached = null;
        // Lets the next denied edit open a dialog even if a prompt started before Clear has not
        // finished.
        promptInProgress = false;
    }

    /// <summary>Synchronní rozhodnutí pro tlačítko: licencování vypnuto / cache OK → true;
    /// jinak spustí dialog/upsell a vrátí false.</summary>
    public static bool RequireEdit()
    {
        // kill switch: off → everyone edits.
        if (!TeldezoFeatureFlags.SeatBasedLicensing) return true;
        // When the edit session is Denied, the cached grant is not consulted at all. The button is
        // refused and the dialog flow starts.
        if (TeldezoFeatureFlags.ServerEditSessions && EditSession.Current == EditSession.State.Denied)
        {
            // Repeated presses while a prompt is open return false without stacking more dialogs.
            if (!promptInProgress) { promptInProgress = true; _ = PromptAsync(); }
            return false;
        }
        EditSession.RenewIfDue();
        // In every other case the answer comes only from the cached grant.
        return CanEditOrPrompt();
    }

    /// <summary>
    /// Synchronously evaluates the cached grant; if it doesn't allow editing,
    /// it launches the dialog flow.
    /// </summary>
    public static bool CanEditOrPrompt()
    {
        SignedCapPayload g = CachedIfValid();
        if (g != null && g.can_edit) return true;
        // The first denied press returns false and starts PromptAsync. The user has to press again
        // after the flow finishes, because this call has already answered.
        if (!promptInProgress) { promptInProgress = true; _ = PromptAsync(); }
        return false;
    }

    /// <summary>
    /// Dialog choice: a null grant gets "License check required". The viewer tier gets
    /// trial-blocked, then device-limit, then license-expired, in that order. Any other tier gets
    /// the register dialog if editor licenses are free, or the subscription dialog if none are.
    /// </summary>
    static async Task PromptAsync()
    {
        try
        {
            // If the fetch returns null, any grant still valid in the cache is used instead.
            SignedCapPayload g = await FetchAsync() ?? CachedIfValid();
            Debug.Log("[EditorSeat] prompt: tier=" + (g != null ? g.tier : "null") +
                      " can_edit=" + (g != null ? g.can_edit.ToString() : "-") +
                      " editor_available=" + (g != null ? g.editor_available.ToString() : "-"));
            // The fresh grant may already allow editing. In that case no dialog is shown, and
            // clearing the flag lets the next press succeed from the cache.
            if (g != null && g.can_edit) { promptInProgress = false; return; }

            if (g == null)
            {
                CreditConfirmDialog.Show(
                    "License check required",
                    "We couldn't verify your license (you may be offline, or it has expired).\n\n" +
                    (LicenseLinks.BillingLinkAllowed
                        ? "Connect to the internet and renew your subscription to continue editing."
                        : "Connect to the internet to continue editing.\n\nYour Teldezo plan is managed from your account on a computer."),
                    LicenseLinks.ActionLabel("Renew subscription"), LicenseLinks.CancelLabel,
                    () => { promptInProgress = false; RouteToSubscription(); },
                    () => { promptInProgress = false; },
                    -1, -1, "CREDITS"
                );
                return;
            }
            if (g.tier == "viewer")
            {
                // trial_blocked is checked before assistant_over_cap, so a grant with both flags
                // set shows only the trial dialog.
                if (g.trial_blocked)
                {
                    CreditConfirmDialog.Show(
                        "Trial already used on this computer",
                        "A free trial has already been used on this computer under a different account.\n\nYou can still open and review existing cases. To edit and export, " +
                        (LicenseLinks.BillingLinkAllowed
                            ? "get a paid plan — or contact support if this computer is shared in your practice."
                            : "a paid plan is required — or contact support if this computer is shared in your practice.\n\nYour Teldezo plan is managed from your account on a computer."),
                        LicenseLinks.ActionLabel("Get a plan"), LicenseLinks.CancelLabel,
                        () => { promptInProgress = false; RouteToSubscription(); },
                        () => { promptInProgress = false; },
                        -1, -1, "CREDITS"
                    );
                }
                else if (g.assistant_over_cap)
                {
                    CreditConfirmDialog.Show(
                        "Device limit reached",
                        $"Your plan covers {g.assistant_cap} assistant device(s) and you are using {g.assistant_used}.\n\nThis device can review cases, but editing and export " +
                        (LicenseLinks.BillingLinkAllowed
                            ? "are disabled. Add seats, or disconnect a device you no longer use."
                            : "are disabled. Disconnect a device you no longer use.\n\nYour Teldezo plan is managed from your account on a computer."),
                        LicenseLinks.ActionLabel("Manage plan"), LicenseLinks.CancelLabel,
                        () => { promptInProgress = false; RouteToSubscription(); },
                        () => { promptInProgress = false; },
                        -1, -1, "CREDITS"
                    );
                }
                else
                {
                    CreditConfirmDialog.Show(
                        "License expired",
                        "Your Teldezo license has expired or is inactive.\n\n" +
                        (LicenseLinks.BillingLinkAllowed
                            ? "Editing and cloud sync are disabled. Renew your subscription to continue."
                            : "Editing and cloud sync are disabled.\n\nYour Teldezo plan is managed from your account on a computer."),
                        LicenseLinks.ActionLabel("Renew subscription"), LicenseLinks.CancelLabel,
                        () => { promptInProgress = false; RouteToSubscription(); },
                        () => { promptInProgress = false; },
                        -1, -1, "CREDITS"
                    );
                }
                return;
            }

            int avail = g.editor_available;
            // Only a positive editor_available offers registration. Zero or a negative count falls
            // to the subscription dialog.
            if (avail > 0)
            {
                // Example: editor_used 2, editor_total 3, avail 1 gives "You are using 2 of 3
                // editor licenses (1 free)". A total of 1 uses the singular "license".
                string lic = g.editor_total == 1 ? "license" : "licenses";
                // The confirm callback leaves promptInProgress set. AssignAsync clears it in its
                // finally block once registration ends.
                CreditConfirmDialog.Show(
                    "Editor device required",
                    "To move teeth, this device must be an <b>Editor device</b>.\n\n" +
                    $"You are using <b>{g.editor_used}</b> of <b>{g.editor_total}</b> editor {lic} ({avail} free).\n\n" +
                    "Note: an editor license can be moved to another device only once per month.",
                    "Register as editor", "Cancel",
                    () => { _ = AssignAsync(); },
                    () => { promptInProgress = false; },
                    -1, -1, "CREDITS"
                );
            }
            else
            {
                // Example reasons: editor_total 0 or below says the plan has no licenses. A total
                // of 1 says the single license is used elsewhere. A total of 4 says all 4 licenses
                // are in use.
                string why = g.editor_total <= 0 ? "Your plan has no editor licenses yet."
                           : g.editor_total == 1 ? "Your editor license is in use on another device."
                           : $"All <b>{g.editor_total}</b> editor licenses are in use on other devices.";
                CreditConfirmDialog.Show(
                    "Editor device required",
                    "To move teeth, this device must be an <b>Editor device</b>.\n\n" + why + "\n\n" +
                    (LicenseLinks.BillingLinkAllowed
                        ? "You can add another editor device in the dashboard, or move an existing license there."
                        : "An editor license is required on this device.\n\nYour Teldezo plan is managed from your account on a computer."),
                    LicenseLinks.ActionLabel("Go to subscription"), LicenseLinks.CancelLabel,
                    () => { promptInProgress = false; RouteToSubscription(); },
                    () => { promptInProgress = false; },
                    -1, -1, "CREDITS"
                );
            }
        }
        catch (Exception e)
        {
            // Clearing the flag here keeps a thrown exception from blocking every later prompt.
            Debug.LogError("[EditorSeat] prompt failed: " + e);
            promptInProgress = false;
        }
    }

    /// <summary>
    /// Asks the server to make this device an editor. On success it fetches a fresh grant. A
    /// need_purchase reply routes to the subscription page, and any other reply is only logged.
    /// </summary>
    static async Task AssignAsync()
    {
        try
        {
            NetworkingDataSource ds = UnityEngine.Object.FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);
            SerializeDatabase db = UnityEngine.Object.FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
            TeldezoUser user = db != null ? db.getUserAuthInfo() : null;
            // With no user or token this returns without a request, and the finally block still
            // clears promptInProgress.
            if (ds == null || user == null || string.IsNullOrEmpty(user.token))
                return;
            AssignSeatResponse r = await ds.AssignEditorSeatAsync(user.token, UnityEngine.SystemInfo.deviceUniqueIdentifier);
            if (r != null && r.success)
            {
                // The fetch is required because edit checks read only the cache. Without it the
                // device would stay denied until the next fetch.
                await FetchAsync();
                Debug.Log("[EditorSeat] This device is now an Editor device.");
            }
            else if (r != null && r.need_purchase)
            {
                RouteToSubscription();
            }
            else
            {
                Debug.LogWarning("[EditorSeat] assign failed: " + (r != null ? r.message : "null"));
            }
        }
        catch (Exception e) { Debug.LogError("[EditorSeat] assign error: " + e); }
        finally { promptInProgress = false; }
    }

    /// <summary>
    /// Does nothing when billing links are not allowed. Otherwise it opens billing directly, or
    /// asks an ApplicationExiter to leave the app for the subscription page. If no exiter is found,
    /// nothing happens.
    /// </summary>
    static void RouteToSubscription()
    {
        if (!LicenseLinks.BillingLinkAllowed) return;
        if (TeldezoFeatureFlags.BillingLinkFromApp) { LicenseLinks.OpenBilling(); return; }
        ApplicationExiter ex = UnityEngine.Object.FindAnyObjectByType<ApplicationExiter>(FindObjectsInactive.Include);
        ex?.exitAppToSubscription();
    }
}
