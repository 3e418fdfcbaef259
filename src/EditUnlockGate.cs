using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Client side of the "charge on edit" model.
///
/// A case already charged locally opens without a dialog. Otherwise the user confirms a
/// 1-credit charge (with current and resulting balance when the profile could be loaded);
/// PRO users and the silent-unlock flag skip the dialog. The charge goes through
/// CreditGate.EnsureCaseChargedAsync; editing is unlocked only when the charge is confirmed.
/// </summary>
public static class EditUnlockGate
{
    /// <summary>
    /// Stops a second dialog or charge starting while one is already underway.
    /// </summary>
    static bool unlockInProgress;

    /// <summary>True = already unlocked, proceed. False = decision dialog was shown (async).</summary>
    public static bool IsUnlockedOrPrompt(string supabaseId, string lockTitle = null, string lockMessage = null, Action onUnlocked = null)
    {
        // FLAG OFF: everything is unlocked, nothing gates.
        if (!TeldezoFeatureFlags.CreditAfterSegmentation) return true;
        var csm = UnityEngine.Object.FindAnyObjectByType<CaseSyncManager>(FindObjectsInactive.Include);
        // Locally charged case: no dialog on reopen, nothing to charge twice.
        if (csm != null && csm.IsCaseChargedLocal(supabaseId)) return true;
        // Returning false means the caller must not proceed now; onUnlocked runs later, only after
        // a confirmed charge.
        BeginUnlock(supabaseId, csm, lockTitle, lockMessage, onUnlocked);
        return false;
    }

    /// <summary>Current user's profile (plan + balance). Null when not logged in / offline.</summary>
    public static async Task<SupabaseProfileItem> FetchProfileAsync()
    {
        var net = UnityEngine.Object.FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);
        var db = UnityEngine.Object.FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
        var auth = db != null ? db.getUserAuthInfo() : null;
        if (net == null || auth == null || string.IsNullOrEmpty(auth.token)) return null;
        try { return await net.FetchUserProfileAsync(auth.token, auth.localId); }
        catch (Exception e) { Debug.LogWarning("[EditUnlock] profile fetch failed: " + e.Message); return null; }
    }

    static async void BeginUnlock(string supabaseId, CaseSyncManager csm, string lockTitle = null, string lockMessage = null, Action onUnlocked = null)
    {
        if (unlockInProgress) return;
        unlockInProgress = true;

        // Silent unlock: no dialog, charge directly.
        if (TeldezoFeatureFlags.CreditSilentUnlock)
        {
            // The flag is released before charging, and ChargeAsync releases it again when it
            // finishes.
            unlockInProgress = false;
            ChargeAsync(supabaseId, csm, onUnlocked);
            return;
        }

        int before = -1;
        bool unlimited = false;
        try
        {
            var fetchTask = FetchProfileAsync();
            // The profile gets 4 s; after that the dialog is shown without balance numbers.
            var p = await Task.WhenAny(fetchTask, Task.Delay(4000)) == fetchTask ? await fetchTask : null;
            if (p != null)
            {
                // Balance is monthly allowance plus purchased credits, e.g. 2 + 5 gives 7.
                before = p.monthly_cases_remaining + p.cases_balance;
                unlimited = (p.plan ?? "").ToUpper() == "PRO";
            }
            else
                Debug.LogWarning("[EditUnlock] BeginUnlock: profil se nenačetl (timeout/offline) — dialog bez čísel.");
        }
        catch (Exception e) { Debug.LogWarning("[EditUnlock] BeginUnlock fetch error: " + e.Message); }

        if (unlimited)
        {
            // PRO: no dialog, charge directly.
            unlockInProgress = false;
            ChargeAsync(supabaseId, csm, onUnlocked);
            return;
        }

        // -1 means unknown and is passed on as is; otherwise the resulting balance is never below
        // 0, e.g. 0 stays 0.
        int after = before >= 0 ? Mathf.Max(0, before - 1) : -1;

        try
        {
            CreditConfirmDialog.Show(
                lockTitle ?? "Case is locked",
                lockMessage ?? "Editing this case (moving teeth) will use <b>1 credit</b> and unlock the case for editing.\n\nMake sure the segmentation is correct — until you start editing, you can go back for free.",
                "Pay & unlock",
                "Cancel",
                () => { unlockInProgress = false; ChargeAsync(supabaseId, csm, onUnlocked); },
                () => unlockInProgress = false,
                before,
                after,
                "CREDITS");
        }
        catch (Exception e)
        {
            Debug.LogError("[EditUnlock] Confirm dialog failed to show — releasing lock: " + e);
            unlockInProgress = false;
        }
    }

    /// <summary>
    /// Cloud id for the open LOCAL case: empty when the workspace only came from a local
    /// .vis (legacy) — then upload it to the cloud and take the id from the manifest.
    /// The charge then hits a real case id instead of silently doing nothing.
    /// </summary>
    static async Task<string> EnsureCloudIdAsync(string supabaseId, CaseSyncManager csm)
    {
        // A case that already has a cloud id is charged under that id without uploading.
        if (!string.IsNullOrEmpty(supabaseId)) return supabaseId;
        if (csm == null) return null;
        var loader = UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>(FindObjectsInactive.Include);
        var iosInfo = loader != null ? loader.getIosAppInfo() : null;
        if (iosInfo == null || string.IsNullOrEmpty(iosInfo.visFileUrl)) return null;

        Debug.Log("[EditUnlock] Local-only case → upload do cloudu před stržením kreditu…");
        string cloudId = await csm.UpgradeOpenLocalCaseToCloudAsync(iosInfo.visFileUrl);
        if (!string.IsNullOrEmpty(cloudId))
        {
            // The loader gets the new id so later opens of this case use it.
            loader.setPatientSupabaseId(cloudId);
            Debug.Log("[EditUnlock] Local case nahrán do cloudu, supabaseId=" + cloudId);
        }
        return cloudId;
    }

    /// <summary>
    /// Charge the (upgraded) case, then unlock when the charge is confirmed.
    /// </summary>
    static async Task ChargeAsync(string supabaseId, CaseSyncManager csm, Action onUnlocked = null)
    {
        try
        {
            supabaseId = await EnsureCloudIdAsync(supabaseId, csm);
            if (string.IsNullOrEmpty(supabaseId))
            {
                Debug.LogWarning("[EditUnlock] Case nelze nahrát do cloudu (offline / nenalezen) — neodemčeno.");
                return;
            }
            var charge = CreditGate.EnsureCaseChargedAsync(supabaseId);
            // After 15 s the case stays locked, even though the charge may still finish on the
            // server.
            if (await Task.WhenAny(charge, Task.Delay(15000)) != charge)
            {
                // Hung / unreachable: the charge was not confirmed, so the case stays locked.
                Debug.LogWarning("[EditUnlock] Charge timed out — case not unlocked, zkus znovu.");
                return;
            }
            CreditGate.Result result = await charge;
            switch (result)
            {
                case CreditGate.Result.Allowed:
                    // Charge CONFIRMED → record it locally and unlock.
                    csm?.MarkCaseChargedLocal(supabaseId);
                    Debug.Log("[EditUnlock] Case unlocked (charged) — editing enabled.");
                    onUnlocked?.Invoke();
                    break;
                case CreditGate.Result.NeedPurchase:
                    // No credit available → route to subscription.
                    Debug.LogWarning("[EditUnlock] No credits — routing to subscription.");
                    UnityEngine.Object.FindAnyObjectByType<ApplicationExiter>(FindObjectsInactive.Include)
                                     ?.exitAppToSubscription();
                    break;
                default:
                    // Offline / error: no charge = no unlock.
                    Debug.LogWarning("[EditUnlock] Cannot unlock (offline/error).");
                    break;
            }
        }
        finally { unlockInProgress = false; }
    }
}
