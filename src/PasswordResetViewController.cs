/*
 * Drives the password-reset screen. The continue action sends the typed email to the authorization
 * repository while the router shows a loading state, and an alert then reports the outcome.
 * Success returns to sign-in, and failure leaves the user on this screen to try again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PasswordResetViewController : MonoBehaviour
{
    public GameObject continueButton;
    public TMP_InputField emailField;
    public MainRouter router;
    public AuthorizationRepository authorizationRepository;

    void Start()
    {
        Debug.Log("On start Password Reset view controller");
    }


    void OnDisable()
    {
        // Clearing the field on disable means it is empty the next time the screen is shown.
        emailField.text = "";
    }

    public void continueTapped(){
        resetPassword(emailField.text);
    }

    public void closeTapped(){
        router.showSignInScreen();
    }

    /// <summary>
    /// Declared async void, so the caller returns at the first await; every exception is caught
    /// here because no caller could observe it.
    /// </summary>
    async void resetPassword(string email){
        router.showLoading();
        try{
            await authorizationRepository.resetPassword(email);
            router.hideLoading();
            router.showOkAlert ("Reset succesfull", "You should recieve e-mail with instruction within few minutes", () => {
                router.showSignInScreen();
            });
        }catch (System.Exception e){
            Debug.LogError(e);
            router.hideLoading();
            router.showOkAlert ("Error", "Reset was not succesfull please try again", () => { return; });
        }
    }

    void patientnameInputChanged(TMP_InputField change){
        setContinueButtonAppereance();
    }

    void setContinueButtonAppereance(){
        if(isEmailValid(emailField.text)) {
            continueButton.GetComponent<Image>().color = TeldezoNativeColors.blueSelected;
        }else{
            continueButton.GetComponent<Image>().color = TeldezoNativeColors.greyInactive;
        }
    }

    bool isEmailValid(string email){
        return Validator.isEmailValid(email);
    }
}
