/*
 * Holds the account's license and plan state fetched from the server and tells registered
 * listeners whether the app should be read-only. fetchLicenseLevel first sends a device heartbeat
 * and turns a failed one into a license-expired or device-limit exception. It then loads the
 * profile, derives read-only status, copies the plan and balance fields, saves the expiry for
 * offline use and notifies listeners. The static trial and expiry flags hold the last fetch's
 * result for other screens, such as the new-case screen. Start finds the database and networking
 * components, so fetchLicenseLevel relies on it having run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

public class SubscriptionRepository : MonoBehaviour
{

    public SerializeDatabase database;
    public NetworkingDataSource networkingDataSource;
    public List<SubscriptionInfoReciever> subscriptionListeners = new List<SubscriptionInfoReciever>();
    public bool isReadOnly = false;
    /// <summary>
    /// Paid case credits from the profile; the new-case screen lowers this locally after consuming
    /// one.
    /// </summary>
    public int casesBalance = 0;
    /// <summary>
    /// True only when the last fetched plan equals "trial" ignoring case, and false before any
    /// fetch because the plan starts empty.
    /// </summary>
    public static bool IsTrialPlan => lastKnownPlan != null && lastKnownPlan.ToLower() == "trial";
    public int maxDevices = 2;
    public string planName = "";
    public string planInterval = "";
    public int monthlyRemaining = 0;
    public int monthlyQuota = 0;
    // Set when heartbeat returns subscription expired/suspended so the login screen
    // can show a proper "License expired" message instead of a generic error.
    public static bool LicenseExpired = false;
    // Last plan reported by the server.
    public static string lastKnownPlan = "";
    // Start is called before the first frame update
    void Start()
    {
        Debug.Log("Subscriprion repository start");
        GameObject dataSource = GameObject.FindGameObjectWithTag("DataSource");
        database = dataSource.GetComponent<SerializeDatabase>();
        networkingDataSource = dataSource.GetComponent<NetworkingDataSource>();

    }

    public async Task<bool> fetchLicenseLevel()
    {
        Debug.Log("Fetching Profile & License from Supabase");
        TeldezoUser userInfo = database.getUserAuthInfo();
        // Without stored auth it returns read-only and contacts neither the server nor the
        // listeners.
        if (userInfo == null)
        {
            Debug.Log("Cannot get token");
            return true; // fail safe: read-only
        }

        string deviceId = SystemInfo.deviceUniqueIdentifier;

        // Register this device with the Supabase backend
        var heartbeatResult = await networkingDataSource.RegisterDeviceHeartbeatAsync(userInfo.token, deviceId);

        if (!heartbeatResult.success)
        {
            string hbMsg = heartbeatResult.message ?? "";
            // Any failed heartbeat throws: a message containing "expired" or "suspended" in any
            // case gives LicenseExpiredException, and anything else gives DeviceLimitException
            // with the device counts.
            bool subscriptionExpired = hbMsg.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0
                                    || hbMsg.IndexOf("suspended", StringComparison.OrdinalIgnoreCase) >= 0;
            if (subscriptionExpired)
            {
                LicenseExpired = true;
                // Fetch expiry to show on login screen
                string expiryIso = null;
                // The expiry lookup is best effort, and if it fails the exception carries a null
                // expiry.
                try {
                    var p = await networkingDataSource.FetchUserProfileAsync(userInfo.token, userInfo.localId);
                    expiryIso = p?.license_expiry_date;
                } catch {}
                Debug.LogWarning("License expired/suspended: " + hbMsg);
                throw new LicenseExpiredException(hbMsg, expiryIso);
            }
            Debug.LogError("Device limit exceeded or device invalid: " + hbMsg);
            throw new DeviceLimitException(hbMsg, heartbeatResult.active_devices, heartbeatResult.max_devices);
        }

        // A successful heartbeat means network is reachable — cache the offline grace deadline.
        LicenseWatchdog.SaveOfflineValidUntil(heartbeatResult.offline_valid_until);

        // Seat-based editor role: server tells us whether this device holds an editor seat.
        DeviceRole.SetIsEditor(heartbeatResult.is_editor_device);

        SupabaseProfileItem userProfile = await networkingDataSource.FetchUserProfileAsync(userInfo.token, userInfo.localId);
        
        DateTime expireDate;
        // A missing or unparsable expiry becomes MinValue, which is never treated as expired.
        if (!DateTime.TryParse(userProfile.license_expiry_date, out expireDate))
        {
            expireDate = DateTime.MinValue;
        }
        // Example: 0 monthly remaining plus a balance of 3 gives 3, so the non-seat branch stays
        // writable, while 0 and 0 make it read-only.
        int availableBalance = userProfile.monthly_cases_remaining + userProfile.cases_balance;

        bool newReadOnlyStatus = false;
        // Compared with local time.
        bool licenseExpired = expireDate < System.DateTime.Now && expireDate != DateTime.MinValue;
        // Remember expiry state so the UI can react to it
        LicenseExpired = licenseExpired;
        if (TeldezoFeatureFlags.SeatBasedLicensing)
        {
            // Seat-based: only an expired license sets read-only.
            if (licenseExpired)
            {
                newReadOnlyStatus = true;
                Debug.Log("[Seat] License expired on " + expireDate.ToString() + ". ReadOnly enabled.");
            }
        }
        else
        {
            if (availableBalance <= 0)
            {
                newReadOnlyStatus = true;
                Debug.Log($"ReadOnly: no cases left (monthly={userProfile.monthly_cases_remaining}, balance={userProfile.cases_balance})");
            }
            if (licenseExpired)
            {
                newReadOnlyStatus = true;
                Debug.Log("User license expired on " + expireDate.ToString() + ". ReadOnly enabled.");
            }
        }
        casesBalance = userProfile.cases_balance;
        lastKnownPlan = userProfile.plan ?? "";
        // A non-positive device limit falls back to 2.
        maxDevices = userProfile.max_devices > 0 ? userProfile.max_devices : 2;
        planName = userProfile.plan ?? "";
        planInterval = userProfile.plan_interval ?? "";
        monthlyRemaining = userProfile.monthly_cases_remaining;
        monthlyQuota = userProfile.monthly_cases_quota;

        // Save license expiry to disk for offline use
        SubscriptionInfoModel infoModel = new SubscriptionInfoModel(expireDate);
        database.saveSubscriptionInfo(infoModel);

        // Listeners are told before isReadOnly changes, so getLicense still returns the old value
        // during the callback; null entries are skipped.
        foreach (SubscriptionInfoReciever reciever in subscriptionListeners)
        {
            if (reciever != null)
            {
                reciever.subscriptionLevelHasChanged(newReadOnlyStatus);
            }
        }

        isReadOnly = newReadOnlyStatus;
        return newReadOnlyStatus;
    }

    public bool getLicense()
    {
        return isReadOnly;
    }

    public int getCasesBalance()
    {
        return casesBalance;
    }

    public int getMaxDevices() { return maxDevices; }

    public string getPlanName()
    {
        // Matching ignores case, while the yearly suffix needs planInterval to be exactly
        // "yearly"; unknown plans are shown as they are and an empty plan as No license.
        switch (planName.ToLower())
        {
            case "trial":       return "Trial";
            case "basic":       return planInterval == "yearly" ? "Basic (Yearly)" : "Basic";
            case "pro":         return planInterval == "yearly" ? "Pro (Yearly)" : "Pro";
            case "pay-per-case": return "Pay-Per-Case";
            case "yearly":      return "Yearly license";
            default:
                return string.IsNullOrEmpty(planName) ? "No license" : planName;
        }
    }

    public int getMonthlyRemaining() { return monthlyRemaining; }
    public int getMonthlyQuota() { return monthlyQuota; }

    public SubscriptionInfoModel loadSubscriptionInfo()
    {
        return database.loadSubscriptionInfo();
    }

    public void addSubscriptionChangesListener(SubscriptionInfoReciever reciever)
    {
        subscriptionListeners.Add(reciever);
    }

    private void callLicenseChange(bool newIsReadOnly)
    {
        foreach (SubscriptionInfoReciever reciever in subscriptionListeners)
        {
            reciever.subscriptionLevelHasChanged(newIsReadOnly);
        }
    }
}
