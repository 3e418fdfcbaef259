/*
 * Runs the registration screen. signUpTapped checks the email, the password length, the password
 * confirmation and the agreement toggle in that order, and shows a single alert for the first
 * check that fails. Only when every check passes does it call registerUser with the chosen
 * profession's name. The Proffesions enum and its helper class supply the dropdown labels, and a
 * successful registration returns to sign-in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Lean.Gui;
using TMPro;

public class SignUpViewController : MonoBehaviour
{
    public GameObject signUpButton;
    public TMP_InputField emailField;
    public TMP_InputField passwordField;
    public TMP_InputField passwordConfirmField;
    public TMP_Dropdown proffessionField;
    public LeanToggle toggle;
    public MainRouter router;

    public AuthorizationRepository authorizationRepository;

    void Start()
    {
        Debug.Log ("On start Sign up view controller");
    }

    void OnDisable()
    {
        emailField.text = "";
        passwordField.text = "";
        passwordConfirmField.text = "";
        // Besides clearing the text fields, this rebuilds the dropdown from ProffesionsMethods, so
        // its options go back to the fixed list.
        proffessionField.options = ProffesionsMethods.getDropdownOption ();
    }

    public void logInTapped(){
        router.showSignInScreen();
    }

    public void closeTapped(){
        router.showSignInScreen();
    }

    public void termsOfUseTapped(){
        router.showTermsOfUse();
    }

    public void privacyPolicyTapped(){
        router.showPrivacyPolicy();
    }

    public void proffessionFieldTapped(){
        
    }

    public void signUpTapped(){
        if(!Validator.isEmailValid(emailField.text)){
            showEmailInvalid();
            return;
        }
        if(!Validator.isPasswordValid(passwordField.text)){
            showPasswordTooShort();
            return;
        }
        if(passwordField.text != passwordConfirmField.text){
            showPasswordDoesNotMatch();
            return;
        }
        if(!toggle.On){
            showPolicyNotAgreed();
            return;
        }

        // The profession is sent as the selected option's display text, not as an enum value. With
        // the options from getDropdownOption, index 0 sends "Doctor".
        signUp(emailField.text, passwordField.text, proffessionField.options[proffessionField.value].text);
    }

    public void forgotPasswordTapped(){
        router.showPasswordResetScreen();
    }

    /// <summary>
    /// Declared async void, so the caller returns at the first await; any failure, whatever its
    /// type, ends in the same generic alert.
    /// </summary>
    async void signUp(string email, string password, string proffesion){
        router.showLoading();
        try{
            await authorizationRepository.registerUser(email, password, proffesion);
            Debug.Log ("Login response");
            router.hideLoading();
            router.showOkAlert ("Succes", "Your account was succesfully created", () => {
                router.showSignInScreen();
            });
        }catch (System.Exception e){
            Debug.LogError (e);
            router.hideLoading();
            showCommonError();
        }
    }

    
    void showEmailInvalid(){
        router.showOkAlert ("Error", "Email is not in valid format", () => { return; });
    }

    void showPasswordDoesNotMatch(){
        router.showOkAlert ("Error", "Password does not match", () => { return; });
    }

    void showPasswordTooShort(){
        // This matches Validator.isPasswordValid, which requires a length greater than five.
        router.showOkAlert ("Error", "Password has to be at least 6 characters long", () => { return; });
    }

    void showProffesionNotSelected(){
        router.showOkAlert ("Error", "Please select you proffesion to continue", () => { return; });
    }

    void showPolicyNotAgreed(){
        router.showOkAlert ("Error", "Agree to Terms of Use and Privacy policy to continue", () => { return; });
    }

    void showCommonError(){
        router.showOkAlert ("Error", "Could not create account, please try again later", () => { return; });
    }
}

enum Proffesions {
    STUDENT,
    DOCTOR,
    MEDIK
}

static class ProffesionsMethods {
    /// <summary>
    /// An extension method that maps each enum member to its label. A value outside the three
    /// members logs an error and returns an empty string.
    /// </summary>
    public static string getName(this Proffesions proffesions){
        switch(proffesions){
            case Proffesions.STUDENT:
                return "Student";
            case Proffesions.DOCTOR:
                return "Doctor";
            case Proffesions.MEDIK:
                return "Medik";
            default:
                Debug.LogError("Missing switch case in Proffesions");
                return "";
        }
    }

    /// <summary>
    /// Builds a new list on each call, in the order Doctor, Student, Medik. That differs from the
    /// enum's declaration order, so a dropdown index does not equal the enum's numeric value.
    /// </summary>
    public static List<TMP_Dropdown.OptionData> getDropdownOption(){
        List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();

        options.Add(new TMP_Dropdown.OptionData(getName(Proffesions.DOCTOR)));
        options.Add(new TMP_Dropdown.OptionData(getName(Proffesions.STUDENT)));
        options.Add(new TMP_Dropdown.OptionData(getName(Proffesions.MEDIK)));
        return options;
    }
}
