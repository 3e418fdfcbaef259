using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// End-to-end purchase flow: ask the server for a checkout page URL, open it in the
/// system browser, then poll the license state until the account is credited.
/// </summary>
public static class PurchaseFlow
{
    /// <param name="packageId">Package/bundle id (see credit_overview.xml).</param>
    public static async void Begin(string packageId)
    {
        // When billing links are not allowed, LicenseLinks handles the request and no checkout is
        // created.
        if (!LicenseLinks.BillingLinkAllowed)
        {
            LicenseLinks.OpenBillingOrExplain("Purchase");
            return;
        }
        var netData = UnityEngine.Object.FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);
        var db = UnityEngine.Object.FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
        var sub = UnityEngine.Object.FindAnyObjectByType<SubscriptionRepository>(FindObjectsInactive.Include);
        TeldezoUser user = db != null ? db.getUserAuthInfo() : null;
        if (netData == null || sub == null || user == null || string.IsNullOrEmpty(user.token))
        {
            Debug.LogWarning("[Purchase] Missing dependencies / offline — cannot start payment.");
            return;
        }

        // Snapshot taken before checkout; a higher balance or any plan change afterwards counts as
        // a confirmed payment.
        int balanceBefore = sub.casesBalance;
        string planBefore = sub.planName;

        CheckoutResponse checkout;
        try
        {
            checkout = await netData.CreateCheckoutAsync(user.token, packageId);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[Purchase] create-checkout failed: " + e.Message);
            return;
        }
        // A response without a URL is logged using its error field and ends the flow without
        // opening a browser.
        if (checkout == null || string.IsNullOrEmpty(checkout.url))
        {
            Debug.LogWarning("[Purchase] No checkout URL: " + (checkout != null ? checkout.error : "null"));
            return;
        }

        Application.OpenURL(checkout.url);
        Debug.Log("[Purchase] Opened checkout (" + checkout.provider + "): " + checkout.url);

        // Poll the license state while the user pays in the browser (~3 min, every 5 s).
        for (int i = 0; i < 36; i++)
        {
            await Task.Delay(5000);
            // A failed fetch just waits for the next poll instead of ending the loop.
            try { await sub.fetchLicenseLevel(); } catch { /* offline — keep polling */ }
            if (sub.casesBalance > balanceBefore || sub.planName != planBefore)
            {
                Debug.Log("[Purchase] Payment received: balance " + balanceBefore + " -> " + sub.casesBalance);
                CreditConfirmDialog.Show(
                    "Payment received", "Credits have been added to your account. Thank you!",
                    "OK", "Close",
                    () => { /* balance already refreshed; nothing else to apply locally */ },
                    () => { },
                    -1, -1, "CREDITS"
                );
                return;
            }
        }
        // Reaching here only means no change was seen within the window; the payment may still
        // arrive later.
        Debug.Log("[Purchase] Poll timeout — payment not confirmed yet (webhook may be delayed; will refresh on next load).");
    }
}
