using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The doctor's default aligner speeds: kept in the local cache (SerializeDatabase), which new projects read,
/// and stored on the doctor's profile row in the cloud.
/// </summary>
public static class DoctorSpeedDefaults
{
    /// <summary>
    /// Saves locally first; the result tells whether the cloud save succeeded too.
    /// </summary>
    public static async Task<bool> SaveAsDefaultAsync(AlignerSpeedModel speedModel)
    {
        SerializeDatabase database = UnityEngine.Object.FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
        if (database == null)
        {
            return false;
        }
        database.saveAlignerSpeedModel(speedModel);

        TeldezoUser user = database.getUserAuthInfo();
        NetworkingDataSource networking = UnityEngine.Object.FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include);
        if (user == null || string.IsNullOrEmpty(user.token) || string.IsNullOrEmpty(user.localId) || networking == null)
        {
            return false;
        }
        try
        {
            string json = "{\"aligner_speed_defaults\":" + JsonUtility.ToJson(speedModel) + "}";
            await networking.PatchAsync(json, "rest/v1/profiles?id=eq." + Uri.EscapeDataString(user.localId), user.token);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[speed-defaults] Cloud save failed: " + e.Message);
            return false;
        }
    }
}
