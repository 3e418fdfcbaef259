/*
 * Decides the first screen at launch. handleUserAuthrorization runs a fixed sequence, and each
 * step can stop the ones after it: the minimum-version gate, a comparison of the stored app
 * version with the current one, the logged-in check, a server session check, then the license
 * fetch with an optional legal-acceptance gate. A failed login check or license fetch routes to
 * the viewer or to cached data rather than clearing credentials. A version change or an expired
 * session signs the user out.
 */
using UnityEngine;

public class SplashScreenController : MonoBehaviour
{
    public MainRouter mainRouter;
    public AuthorizationRepository authorizationRepository;
    public SubscriptionRepository subscriptionRepository;

    // Clears saved login when app version changes — forces re-login after update
    private const string LAST_VERSION_KEY = "last_app_version";

    void Start()
    {
        Debug.Log ("SplashScreenController start");
        mainRouter.showSplashScreen();
        handleUserAuthrorization();
    }

    async void handleUserAuthrorization(){
        Debug.Log("Handle auth start");
        // If the splash object is inactive, the flow ends before any network call or routing.
        if(!gameObject.activeInHierarchy) return;

        // Minimální verze: blokace před přihlášením.
        if (TeldezoFeatureFlags.MinVersionGate)
        {
	        var gateVerdict = await VersionGate.CheckAsync(subscriptionRepository.networkingDataSource);
	        if (gateVerdict == VersionGate.Verdict.UpdateRequired)
	        {
	            Debug.Log("[version-gate] Verze " + Application.version + " je pod minimem — blokuji start.");
	            // A hard block returns here, so no login check or routing follows. The soft notice
	            // below appears only when ShouldShowSoftNag allows it, and it does not stop the
	            // flow.
	            UpdateGateOverlay.Show(hardBlock: true);
	            return;
	        }
	        else if (gateVerdict == VersionGate.Verdict.UpdateAvailable && VersionGate.ShouldShowSoftNag())
	        {
	            Debug.Log("[version-gate] Je k dispozici novější verze — jednorázové upozornění.");
	            VersionGate.MarkSoftNagShown();
	            UpdateGateOverlay.Show(hardBlock: false);
	        }
        }

        // Check if app version changed — if so, clear saved login
        string lastVersion = PlayerPrefs.GetString(LAST_VERSION_KEY, "");
        string currentVersion = Application.version;
        // Any difference counts as a change, so a first run with nothing stored also counts.
        bool versionChanged = lastVersion != currentVersion;

        if (versionChanged)
        {
            // The new version is saved before the login check, so the sign-out below happens only
            // on the first launch after a change, and only for a logged-in user.
            PlayerPrefs.SetString(LAST_VERSION_KEY, currentVersion);
            PlayerPrefs.Save();
            Debug.Log($"[Splash] App version: '{lastVersion}' -> '{currentVersion}'");
        }

        bool userLoggedIn = false;

        try
        {
            userLoggedIn = await authorizationRepository.isUserLoggedIn();
        }
        catch
        {
            // Any failure of the login check falls through to the viewer.
            mainRouter.showViewerDragAndDropScreen();
            return;
        }

        if (!userLoggedIn)
        {
            mainRouter.showViewerDragAndDropScreen();
            return;
        }

        if (versionChanged)
        {
            Debug.Log("[Splash] Version changed since last launch — signing out.");
            await authorizationRepository.logout();
            mainRouter.showSignInScreen();
            return;
        }

        // Validate the stored session against the server before anything else uses it.
        // An expired/revoked session gets cleared here and routed to sign-in; a failed
        // validation never logs the user out.
        NetworkingDataSource.SessionState session = NetworkingDataSource.SessionState.NetworkError;
        // session starts as NetworkError, so a thrown exception leaves a value other than Expired
        // and the flow continues without logging out.
        try
        {
            session = await authorizationRepository.validateSession();
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("Session validation failed: " + ex.Message);
        }

        if (session == NetworkingDataSource.SessionState.Expired)
        {
            Debug.Log("Session expired/revoked — clearing credentials and routing to sign-in");
            await authorizationRepository.logout();
            mainRouter.showSignInScreen();
            return;
        }

        try{
            mainRouter.showLoading();
            // Loading is hidden here only on success; each catch below hides it again itself.
            var isSuccefull = await subscriptionRepository.fetchLicenseLevel();
            mainRouter.hideLoading();
            // In the gate below, the flag is checked first, so pending documents are fetched only
            // when it is on. The popup appears only if at least one returned document requires
            // acceptance, and its callback opens the main screen.
            Debug.Log(string.Format("Handle user login resolved. ReadOnly: {0}", isSuccefull));

            // Legal acceptance gate: pokud server značí pending právní text,
            // popup blokuje aplikaci, dokud uživatel nesouhlasí.
	        if (TeldezoFeatureFlags.LegalAcceptanceGate && await LegalGate.FetchPendingAsync(subscriptionRepository) is { } startupPending
	            && startupPending.Exists(d => d.requires_acceptance))
            {
                Debug.Log("[legal-gate] Čeká souhlas s " + startupPending.Count + " dokumenty — zobrazuji popup.");
                LegalGateOverlay.Show(startupPending, subscriptionRepository, () => mainRouter.showMainScreen());
                return;
            }

            mainRouter.showMainScreen();
        }
        catch (LicenseExpiredException ex)
        {
            mainRouter.hideLoading();
            string dateSuffix = "";
            if (!string.IsNullOrEmpty(ex.expiryDateIso) && System.DateTime.TryParse(ex.expiryDateIso, out var d))
                dateSuffix = " on " + d.ToString("d MMM yyyy");

            // With this flag, the user enters the app read-only after the alert, and every
            // registered subscription listener is told the level changed. Without it, the alert
            // opens billing and then returns to sign-in.
            if (TeldezoFeatureFlags.ExpiredLicenseOpensViewer)
            {
                // Read-only: notify listeners, show the alert, then enter the case list.
                subscriptionRepository.isReadOnly = true;
                foreach (var listener in subscriptionRepository.subscriptionListeners)
                    listener?.subscriptionLevelHasChanged(true);
                mainRouter.showOkAlert("License expired",
                    "Your Teldezo license expired" + dateSuffix + ".\n\n" +
                    "You can still open and review your existing cases, but editing, export and cloud sync are disabled." +
                    (LicenseLinks.BillingLinkAllowed ? " Renew your subscription to continue working." : "\n\nYour Teldezo plan is managed from your account on a computer."), () => {
                    mainRouter.showMainScreen();
                });
            }
            else
            {
                mainRouter.showOkAlert("License expired",
                    "Your Teldezo license expired" + dateSuffix + "." +
                    (LicenseLinks.BillingLinkAllowed ? "\n\nRenew your subscription to continue using Teldezo." : "\n\nYour Teldezo plan is managed from your account on a computer."), () => {
                    LicenseLinks.OpenBilling();
                    mainRouter.showSignInScreen();
                });
            }
        }
        catch (DeviceLimitException ex)
        {
            Debug.LogWarning(string.Format("Device limit on startup: {0}/{1}", ex.activeDevices, ex.maxDevices));
            mainRouter.hideLoading();
            // Uses the same wording as the sign-in screen: with zero or fewer maxDevices, the
            // counts are left out.
            string message = ex.maxDevices > 0
                ? $"You're using {ex.activeDevices} of {ex.maxDevices} allowed devices."
                : "You've reached the maximum number of allowed devices.";
            mainRouter.showOkAlert("Device limit reached",
                message + "\n\nSign out on another device, or contact support to raise your device limit.", () => {
                mainRouter.showSignInScreen();
            });
        }
        catch (System.Exception ex)
        {
            // Transient failure: fall back to the last good subscription on disk — never clear credentials.
            Debug.LogWarning("License fetch failed: " + ex.Message);
            mainRouter.hideLoading();
            // The cached subscription counts only while its end date is still in the future by
            // local time. Otherwise, or when nothing is saved, the user goes to the viewer.
            SubscriptionInfoModel savedFallback = subscriptionRepository.loadSubscriptionInfo();
            bool cachedLicenseStillValid =
                savedFallback != null && savedFallback.subscriptionEndDate > System.DateTime.Now;
            if (cachedLicenseStillValid)
            {
                mainRouter.showMainScreen();
                return;
            }

            mainRouter.showViewerDragAndDropScreen();
        }
    }
}
