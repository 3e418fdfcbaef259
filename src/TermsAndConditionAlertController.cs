using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Alert on the case list asking the user to accept the terms of use and privacy policy. Accepting
/// stores the confirmation; the documents open in the browser through the router.
/// </summary>
public class TermsAndConditionAlertController : MonoBehaviour
{
    public MainRouter router;
    public TermsAndConditionsRepository tacRepository;
    public Button acceptButton;
    public Button termsOfUseButton;
    public Button privacyPolicyButton;

    void Awake()
    {
        if (acceptButton != null) acceptButton.onClick.AddListener(acceptTapped);
        if (termsOfUseButton != null) termsOfUseButton.onClick.AddListener(termsOfUseTapped);
        if (privacyPolicyButton != null) privacyPolicyButton.onClick.AddListener(privacyPolicyTapped);
    }

    public void showAlert()
    {
        gameObject.SetActive(true);
    }

    public void acceptTapped()
    {
        tacRepository.confirmTac();
        gameObject.SetActive(false);
    }

    public void termsOfUseTapped()
    {
        router.showTermsOfUse();
    }

    public void privacyPolicyTapped()
    {
        router.showPrivacyPolicy();
    }
}
