/*
 * Update counts unscaled time and starts a license check every 15 minutes. A server rejection
 * stops further checks and either moves the app to read-only or sends the user to sign in,
 * depending on the message. A success caches the offline window, re-fetches the licence level,
 * optionally checks the minimum version, and goes read-only if the repository then reports expiry.
 * Any thrown exception is treated as being offline and compared against the cached window in
 * PlayerPrefs.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Runs a periodic heartbeat against the license server while the user
/// is logged in, and caches the server-computed offline validity window.
/// </summary>
public class LicenseWatchdog : MonoBehaviour
{
    [Header("Dependencies")]
    public SubscriptionRepository subscriptionRepository;
    public MainRouter mainRouter;

    // 15 minutes in seconds
    private const float HEARTBEAT_INTERVAL_SECONDS = 900f;
    private const string OFFLINE_VALID_UNTIL_KEY = "teldezo_offline_valid_until";

    /// <summary>
    /// Counts unscaled seconds, so changing Time.timeScale neither speeds up nor pauses the
    /// heartbeat.
    /// </summary>
    private float _timer;
    /// <summary>
    /// Update does not await RunLicenseCheck, so without this flag a slow heartbeat could start a
    /// second overlapping one.
    /// </summary>
    private bool _isChecking;
    /// <summary>
    /// Once set by a rejection or expiry, no further checks run until OnEnable resets it.
    /// </summary>
    private bool _wasKicked;

    private void OnEnable()
    {
        _timer = HEARTBEAT_INTERVAL_SECONDS; // Check immediately on wake
        _isChecking = false;
        _wasKicked = false;
    }

    private void Update()
    {
        if (_wasKicked) return;
        _timer += Time.unscaledDeltaTime;

        if (_timer >= HEARTBEAT_INTERVAL_SECONDS && !_isChecking)
        {
            // Reset when a check starts, so the next one follows 15 minutes after this start, not
            // after it finishes.
            _timer = 0f;
            RunLicenseCheck();
        }
    }

    private async Task RunLicenseCheck()
    {
        if (_isChecking) return;
        _isChecking = true;

        try
        {
            Debug.Log("[LicenseWatchdog] Running periodic license check...");

            // A missing database and a missing user are both skipped; the timer was already reset,
            // so the next try is one interval later.
            TeldezoUser user = subscriptionRepository.database?.getUserAuthInfo();
            if (user == null)
            {
                Debug.Log("[LicenseWatchdog] No user logged in, skipping");
                _isChecking = false;
                return;
            }

            string deviceId = SystemInfo.deviceUniqueIdentifier;

            // Make heartbeat call directly so a new offline window can be cached
            var response = await subscriptionRepository.networkingDataSource.RegisterDeviceHeartbeatAsync(user.token, deviceId);

            // A false success is a server answer, unlike a thrown exception, which takes the
            // offline path below.
            if (!response.success)
            {
                Debug.LogError("[LicenseWatchdog] Heartbeat rejected: " + response.message);
                _wasKicked = true;
                string m = response.message ?? "";
                // Case-insensitive substring match, e.g. "Account Suspended" leads to read-only,
                // while any other message leads to the device-removed alert.
                if (m.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    m.IndexOf("suspended", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Licence expirovala na serveru nebo je účet pozastaven –
                    // uživatel pokračuje jen pro čtení: může se koukat na
                    // případy, upravovat ani nahrávat už ne.
                    HandleLicenseExpired();
                }
                else
                {
                    HandleDeviceKicked(response.message);
                }
                _isChecking = false;
                return;
            }

            // Cache the server-computed offline window
            SaveOfflineValidUntil(response.offline_valid_until);

            Debug.Log($"[LicenseWatchdog] Heartbeat OK. Devices: {response.active_devices}/{response.max_devices}");

            // Server is the single source of truth for the licence level
            // and expiry. A successful heartbeat therefore also re-pulls
            // it, so a licence revoked or renewed in the web portal takes
            // effect within one heartbeat interval instead of waiting for
            // app restart. A failure here is non-fatal — the heartbeat
            // itself already succeeded.
            try
            {
                await subscriptionRepository.fetchLicenseLevel();
            }
            catch (Exception syncEx)
            {
                Debug.LogWarning("[LicenseWatchdog] License re-fetch failed (ignored): " + syncEx.Message);
            }

            // Tvrdý brzdič verze: potvrzená verze instalace se mohla stát
            // zastaralou až po startu (server zvedl minimum).
            if (TeldezoFeatureFlags.MinVersionGate)
            {
                try
                {
                    // Failures here are only logged, so a version-check error never falls through
                    // to the offline path.
                    var verdict = await VersionGate.CheckAsync(subscriptionRepository.networkingDataSource);
                    if (verdict == VersionGate.Verdict.UpdateRequired)
                    {
                        // Při otevřeném případu se blok jen odloží,
                        // nezobrazujeme ho uprostřed zakázky
                        var caseSync = UnityEngine.Object.FindAnyObjectByType<CaseSyncManager>();
                        if (caseSync != null && caseSync.IsAnyCaseOpen)
                        {
                            VersionGate.PendingHardBlock = true;
                            Debug.Log("[version-gate] Minimum zvednuto za běhu — blok odložen (case je otevřený).");
                        }
                        else
                        {
                            Debug.Log("[version-gate] Minimum zvednuto za běhu — zobrazuji blok.");
                            UpdateGateOverlay.Show(true);
                        }
                    }
                }
                catch (Exception vgEx)
                {
                    Debug.LogWarning("[version-gate] Kontrola verze ve watchdogu selhala: " + vgEx.Message);
                }
            }

            // Read after fetchLicenseLevel, so an expiry found by the re-fetch takes effect in
            // this same check.
            if (SubscriptionRepository.LicenseExpired)
            {
                _wasKicked = true;
                HandleLicenseExpired();
            }
        }
        catch (Exception ex)
        {
            // Every exception not caught by the inner handlers, including a network failure of the
            // heartbeat, is handled as offline.
            Debug.Log("[LicenseWatchdog] Heartbeat failed (offline). Checking local validity...");
            CheckOfflineValidity();
        }
        finally
        {
            _isChecking = false;
        }
    }

    /// <summary>
    /// A null or empty value keeps the previous window; Save writes PlayerPrefs to disk at once.
    /// </summary>
    public static void SaveOfflineValidUntil(string isoTimestamp)
    {
        if (!string.IsNullOrEmpty(isoTimestamp))
        {
            PlayerPrefs.SetString(OFFLINE_VALID_UNTIL_KEY, isoTimestamp);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// With no cached window, or one that cannot be parsed, work continues; otherwise the parsed
    /// time is compared with the local clock.
    /// </summary>
    private void CheckOfflineValidity()
    {
        string validUntilStr = PlayerPrefs.GetString(OFFLINE_VALID_UNTIL_KEY, "");
        if (string.IsNullOrEmpty(validUntilStr))
        {
            Debug.Log("[LicenseWatchdog] No offline_valid_until cached. Allowing continued use.");
            return;
        }

        if (!DateTime.TryParse(validUntilStr, out DateTime validUntil))
        {
            Debug.LogWarning("[LicenseWatchdog] Could not parse offline_valid_until: " + validUntilStr);
            return;
        }

        if (DateTime.Now > validUntil)
        {
            Debug.LogWarning("[LicenseWatchdog] Offline validity expired at " + validUntil);
            HandleOfflineExpired();
        }
        else
        {
            Debug.Log($"[LicenseWatchdog] Offline still valid until {validUntil}");
        }
    }

    private void HandleDeviceKicked(string serverMessage)
    {
        if (mainRouter != null)
        {
            mainRouter.showOkAlert(
                "Device Removed",
                "This device has been removed from your active devices. Please sign in again.\n\n" + serverMessage,
                () => { mainRouter.showSignInScreen(); }
            );
        }
    }

    /// <summary>
    /// Listeners are notified and read-only is set on every call, but the flag is read first, so
    /// the alert appears only on the first switch to read-only.
    /// </summary>
    private void HandleLicenseExpired()
    {
        // Already read-only: the start-up check, racing this one, refused the licence first and its alert stays on screen.
        bool told = subscriptionRepository.isReadOnly;
        subscriptionRepository.isReadOnly = true;
        foreach (var listener in subscriptionRepository.subscriptionListeners)
            listener?.subscriptionLevelHasChanged(true);

        if (mainRouter != null && !told)
        {
            mainRouter.showOkAlert(
                "License expired",
                "Your Teldezo license has expired. You can view your cases, but editing and cloud sync " +
                "are disabled until you renew.\n\nRenew your subscription to continue.",
                () => { mainRouter.showSubscriptionScreenn(); }
            );
        }
    }

    /// <summary>
    /// Does not set _wasKicked, so checks keep running each interval, and while still offline past
    /// the window this alert is shown again each time.
    /// </summary>
    private void HandleOfflineExpired()
    {
        // Don't immediately kick them out without them knowing:
        // switch to read-only and show a message
        foreach (var listener in subscriptionRepository.subscriptionListeners)
        {
            listener?.subscriptionLevelHasChanged(true);
        }

        subscriptionRepository.isReadOnly = true;

        if (mainRouter != null)
        {
            mainRouter.showOkAlert(
                "Offline Limit Reached",
                "Your offline session has expired. Please connect to the internet to continue working.",
                () => { }
            );
        }
    }
}
