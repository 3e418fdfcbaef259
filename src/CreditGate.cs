using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Charges 1 credit for a server-backed case (supabase_id != null) right before
/// segmentation starts.
///
/// Results:
///   Allowed      -> charged (or already charged), segment
///   NeedPurchase -> show the paywall
///   Offline      -> no session or no connection
///   Error        -> the charge failed
/// </summary>
public static class CreditGate
{
    public enum Result { Allowed, NeedPurchase, Offline, Error }

    /// <summary>
    /// Empty id is an Error, not Offline: the case is not server-backed, so no charge is possible.
    /// </summary>
    public static async Task<Result> EnsureCaseChargedAsync(string supabaseId)
    {
        if (string.IsNullOrEmpty(supabaseId)) return Result.Error;

        var net = Object.FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);
        var db = Object.FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
        var user = db != null ? db.getUserAuthInfo() : null;
        // No networking object, no user or no token is reported as Offline without contacting the
        // server.
        if (net == null || user == null || string.IsNullOrEmpty(user.token))
            return Result.Offline;

        try
        {
            var consume = await net.ConsumeCreditForCaseAsync(user.token, supabaseId);
            if (consume == null) return Result.Error;
            // success is checked first, so a response with both flags set counts as Allowed.
            if (consume.success) return Result.Allowed;
            if (consume.need_purchase) return Result.NeedPurchase;
            return Result.Error;
        }
        catch (NoConnectionException) { return Result.Offline; }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[CreditGate] consume failed: {e.Message}");
            return Result.Error;
        }
    }
}
