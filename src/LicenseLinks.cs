/*
 * Supplies button labels and the billing link for licence prompts. BillingLinkAllowed is
 * constantly true, so ActionLabel returns the web label, CancelLabel is "Cancel" and OpenBilling
 * always opens RenewUrl.
 */
using UnityEngine;

public static class LicenseLinks
{
    public const string ManagePlanNote =
        "\n\nYour Teldezo plan is managed from your account on a computer.";

    public static bool BillingLinkAllowed => true;

    public static string ActionLabel(string webLabel) =>
        BillingLinkAllowed ? webLabel : "OK";

    public static string CancelLabel => BillingLinkAllowed ? "Cancel" : "";

    public static string RenewUrl = "https://app.licensing.example/billing";
    public static string RegisterUrl = "https://app.licensing.example/register";

    public static bool OpenBilling()
    {
        if (!BillingLinkAllowed) return false;
        Application.OpenURL(RenewUrl);
        return true;
    }

    /// <summary>
    /// The explanatory dialog is reached only when OpenBilling returns false, which cannot happen
    /// while BillingLinkAllowed is true.
    /// </summary>
    public static void OpenBillingOrExplain(string title = "Subscription")
    {
        if (OpenBilling()) return;
        CreditConfirmDialog.Show(title,
            "Your Teldezo plan is managed from your account on a computer." +
            "\n\nThis device stays signed in and picks up any change automatically.",
            "OK", "", () => { }, () => { }, -1, -1, "CREDITS");
    }
}
