/*
 * Runs the sign-in screen. Keyboard shortcuts in Update and the button handlers both lead into
 * loginUser, which asks the authorization repository to log in and fetches the license level on
 * success. It then routes to the main screen, or hands routing to the legal gate when that flag is
 * on. Each failure type maps to its own alert, and loginInProgress, reset in finally, blocks
 * repeated taps while a login is pending.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SignInScreenViewController : MonoBehaviour
{
    public GameObject loginButton;
    public TMP_InputField emailField;
    public TMP_InputField passwordField;
    public MainRouter router;
    public AuthorizationRepository authorizationRepository;
    public SubscriptionRepository subscriptionRepository;
	/// <summary>
	/// Set for the whole of loginUser, but read by the reentry guard only when the legal-gate flag
	/// is on.
	/// </summary>
	private bool loginInProgress = false;

    void Start()
    {
        Debug.Log ("On start Sign in view controller");
    }

    void OnDisable()
    {
        emailField.text = "";
        passwordField.text = "";
    }

    void Update(){
        // The fields may be unassigned in the scene, and without this check the key handling below
        // would dereference null.
        if (emailField == null || passwordField == null) return;

        // Tab: toggle between email and password
        if (Input.GetKeyDown (KeyCode.Tab)) {
            var es = UnityEngine.EventSystems.EventSystem.current;
            // Tab moves to the password field when the email field is focused; in every other
            // case, including when nothing is selected, it moves to the email field.
            TMP_InputField target = (es != null && es.currentSelectedGameObject == emailField.gameObject) ? passwordField : emailField;
            target.Select ();
            target.ActivateInputField ();
            // Put caret at end so typing appends to the existing text
            target.caretPosition = target.text.Length;
            return;
        }

        // Enter: only submit if password field is focused and both filled
        if ((Input.GetKeyDown (KeyCode.Return) || Input.GetKeyDown (KeyCode.KeypadEnter)) && passwordField.isFocused) {
            // Empty fields are not submitted from the keyboard, but the login button calls
            // loginTapped without this check.
            if (!string.IsNullOrEmpty (emailField.text) && !string.IsNullOrEmpty (passwordField.text)) {
                loginTapped ();
            }
        }
    }

    public void signUpTapped(){
        Application.OpenURL (LicenseLinks.RegisterUrl);
    }

    public void loginTapped(){
        Debug.Log("Login tapped");
        loginUser(emailField.text, passwordField.text);
        // loginUser is async void and returns at its first await, so this line logs before the
        // login has finished.
        Debug.Log("Login escaped");
    }

    public void viewerTapped(){
        Debug.Log("Viewer tapped");
        router.showViewerDragAndDropScreen();
    }

    public void forgotPasswordTapped(){
        router.showPasswordResetScreen();
    }


    public async void loginUser(string email, string password){
	    // Reentry guard: ignore re-taps while login+legal flow is still pending.
	    if (TeldezoFeatureFlags.LegalGateAfterSignIn && (loginInProgress || LegalGateOverlay.IsShown))
	        return;
	    loginInProgress = true;
        router.showLoading();
        try{
            // A false result without an exception is handled the same as rejected credentials.
            var isLoginSucces = await authorizationRepository.loginUser(email, password);
            if(isLoginSucces){
                await subscriptionRepository.fetchLicenseLevel();
	            // The legal gate receives the main-screen route and hideLoading as callbacks, so
	            // it decides when loading ends. Returning skips the direct route below, and
	            // finally still clears loginInProgress.
	            if (TeldezoFeatureFlags.LegalGateAfterSignIn) {
	                // Enforcement: po uspěšném loginu otevřít hlídaný popup
	                // nepodepsaných právních textů, až pak do aplikace.
	                await LegalGate.RunThenAsync(subscriptionRepository, () => router.showMainScreen(), () => router.hideLoading());
	                return;
	            }
                router.hideLoading();
                router.showMainScreen();
            }else{
                router.hideLoading();
                showLoginErrorInputIncorrect();
            }
        }catch (AuthInvalidCredentialsException){
            // 401 — incorrect email/password.
            router.hideLoading();
            showLoginErrorInputIncorrect();
        }catch (LicenseExpiredException ex){
            // License has expired: read-only, as the splash and the licence watchdog leave it; show
            // the expired alert (its choice opens the billing area).
            subscriptionRepository.isReadOnly = true;
            router.hideLoading();
            showLicenseExpiredError(ex);
        }catch (DeviceLimitException ex){
            router.hideLoading();
            showDeviceLimitError(ex);
        }catch (NoConnectionException){
            router.hideLoading();
            showNoConnectionError();
        }catch (System.Exception ex){
            Debug.LogError ("[SignIn] Unexpected login error: " + ex);
            router.hideLoading();
            showLoginErrorCommon();
        } finally {
            // Runs on every exit path, including the early return after the legal gate, so a later
            // tap can start a new login.
            loginInProgress = false;
        }
    }

    public void showLoginErrorCommon(){
        router.showOkAlert ("Error", "Login was not successful, please try again.", () => {
            // ignor
        });
    }

    public void showLoginErrorInputIncorrect(){
        router.showOkAlert ("Sign-in failed", "Incorrect email or password.", () => {
            // ignor
        });
    }

    public void showNoConnectionError(){
        router.showOkAlert ("No connection", "Couldn't reach the server. Check your internet connection and try again.", () => {
            // ignor
        });
    }

    public void showDeviceLimitError(DeviceLimitException e){
        string message;
        // A maxDevices of zero or below falls back to a message without counts. With 3 active of 3
        // allowed, the text reads "You're using 3 of 3 allowed devices."
        if (e.maxDevices > 0)
            message = $"You're using {e.activeDevices} of {e.maxDevices} allowed devices.";
        else
            message = "You've reached the maximum number of allowed devices.";
        router.showOkAlert ("Device limit reached", message + "\n\nSign out on another device, or contact support to raise your device limit.", () => {
            // ignor
        });
    }

    public void showLicenseExpiredError(LicenseExpiredException e){
        // The suffix is added only when the expiry string parses as a date, formatted as day,
        // short month name and four-digit year; otherwise the sentence ends right after "expired".
        string dateSuffix = "";
        if (!string.IsNullOrEmpty(e.expiryDateIso) && System.DateTime.TryParse(e.expiryDateIso, out var d))
            dateSuffix = " on " + d.ToString("d MMM yyyy");
        // The closing sentence depends on whether billing links are allowed, but the alert's
        // callback opens billing in both cases.
        router.showOkAlert ("License expired", "Your Teldezo license expired" + dateSuffix + "." + (LicenseLinks.BillingLinkAllowed ? "\n\nRenew your subscription to continue using Teldezo." : "\n\nYour Teldezo plan is managed from your account on a computer."), () => {
            LicenseLinks.OpenBilling();
        });
    }

    public void showLicenseMissingError(){
        router.showOkAlert ("Error", "You dont have licence to proceed, please contact support or try again later", () => {
            // ignor
        });
    }
}
