/*
 * Redeems one promo code at a time. The tap handler checks the input and starts RedeemAsync
 * without awaiting it, and the busy flag rejects further taps until that run ends. RedeemAsync
 * finds the networking source, database and subscription repository in the scene when it is called
 * and needs a stored token. On success it refreshes the license level and clears the input field.
 */
using System.Threading.Tasks;
using UnityEngine;
using TMPro;

// Minimal promo-code redeem screen.
// Attach to a GameObject with a TMP input field + a result label, wire the button.
public class PromoCodeRedeemer : MonoBehaviour
{
    public TMP_InputField codeInputField;
    public TMP_Text resultLabel;

    private bool busy;

    // Wire this to the Redeem button's OnClick.
    public void redeemTapped()
    {
        // busy is set in RedeemAsync before its first await, so a second tap arriving after the
        // first one's call already sees true.
        if (busy) return;
        var code = codeInputField != null ? codeInputField.text : null;
        if (string.IsNullOrWhiteSpace(code)) { ShowResult("Enter a promo code.", false); return; }
        _ = RedeemAsync(code.Trim());
    }

    private async Task RedeemAsync(string code)
    {
        busy = true;
        try
        {
            var net = Object.FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);
            var db = Object.FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
            var user = db != null ? db.getUserAuthInfo() : null;
            if (net == null || user == null || string.IsNullOrEmpty(user.token))
            {
                ShowResult("Sign in first to redeem a code.", false);
                return;
            }

            var resp = await net.RedeemPromoCodeAsync(user.token, code);
            // A null response shows a generic failure. Otherwise the server's message is shown,
            // and the label's color follows the success flag.
            ShowResult(resp != null ? resp.message : "Redeem failed.", resp != null && resp.success);

            if (resp != null && resp.success)
            {
                // Refresh local license so the Pro UI unlocks without a re-launch.
                var subRepo = Object.FindAnyObjectByType<SubscriptionRepository>(FindObjectsInactive.Include);
                // A failed license refresh is swallowed, so the success message that is already
                // shown stays in place.
                if (subRepo != null) { try { await subRepo.fetchLicenseLevel(); } catch { } }

                if (codeInputField != null) codeInputField.text = ""; // one-shot UX
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[PromoCode] redeem failed: " + e.Message);
            ShowResult("Could not redeem the code. Check your connection and try again.", false);
        }
        finally
        {
            // Resetting in finally means an early return or an exception never leaves redemption
            // blocked.
            busy = false;
        }
    }

    private void ShowResult(string msg, bool ok)
    {
        Debug.Log("[PromoCode] " + msg);
        if (resultLabel != null)
        {
            resultLabel.text = msg;
            // Green marks success and reddish marks failure. A missing label only gets the log
            // line.
            resultLabel.color = ok ? new Color(0.30f, 0.75f, 0.40f) : new Color(0.90f, 0.40f, 0.35f);
        }
    }
}
