using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Plan badge on the case list: the plan name, whether the account is read-only, and the number of
/// free cases left. A tap is reported to the delegate (the case list), which opens the settings
/// menu or the subscription screen.
/// </summary>
public class SubscriptionInfoViewController : MonoBehaviour
{
    public TMP_Text planNameText;
    public TMP_Text planStatusText;
    public TMP_Text freePatientsText;
    public Button infoButton;

    public SubscriptionInfoViewDelegate subscriptionInfoViewDelegate;

    void Awake()
    {
        if (infoButton != null) infoButton.onClick.AddListener(infoTapped);
    }

    /// <summary>
    /// An empty plan name (no plan fetched yet) shows as "Starter".
    /// </summary>
    public void setPlanInfo(string planName, bool isReadOnly)
    {
        planNameText.text = string.IsNullOrEmpty(planName) ? "Starter" : planName;
        planStatusText.text = isReadOnly ? "Read-only" : "Active";
    }

    public void setNumberOfFreePatients(int numberOfFreePatients)
    {
        freePatientsText.text = numberOfFreePatients == 1 ? "1 free case left" : numberOfFreePatients + " free cases left";
    }

    public void infoTapped()
    {
        subscriptionInfoViewDelegate?.subscriptionInfoTapped();
    }
}
