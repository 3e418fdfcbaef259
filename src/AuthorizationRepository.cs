/*
 * Handles sign-in, registration, password reset, logout and session checks by combining the
 * networking data source with the local serialized database. Start finds both components on the
 * object tagged DataSource, so every other method depends on Start having run first. A successful
 * login saves the returned auth info locally, and isUserLoggedIn only checks that stored record.
 * Logout clears seat and session state, tries to unregister the device, and then deletes the
 * stored auth and subscription info.
 */
using System.Threading.Tasks;
using UnityEngine;

public class AuthorizationRepository : MonoBehaviour
{

    NetworkingDataSource networkingDataSource;

    public SerializeDatabase database;

    void Start()
    {
        var go = GameObject.FindGameObjectWithTag("DataSource");

        database = go.GetComponent<SerializeDatabase>();

        networkingDataSource = go.GetComponent<NetworkingDataSource>();
    }

    /// <summary>
    /// This check is purely local: it returns true whenever an auth record is stored, without
    /// asking the server or looking at the token's age.
    /// </summary>
    public async Task<bool> isUserLoggedIn(){
        return database.getUserAuthInfo() != null;
    }

    public async Task<bool> loginUser(string email, string password){

        var task = networkingDataSource.SignInWithEmailAndPasswordAsync(email, password);
        var response = await task;

        // A null response is handled like a faulted task, so nothing is saved and the caller gets
        // false.
        if(task.IsFaulted || (response == null)) {
            Debug.Log("fault " + task.Exception);
            return false;
        }  

        database.saveUserAuthInfo(response);
        return true;
        
    }

    public async Task<bool> registerUser(string email, string password, string proffesion){
        var task = networkingDataSource.CreateUserWithEmailAndPasswordAsync(email, password, proffesion);

        await task;

        // Unlike loginUser, this method stores nothing, so isUserLoggedIn stays false after a
        // successful registration.
        if(task.IsFaulted) {
            Debug.Log("fault " + task.Exception);
            return false;
        } 

        return true;
    }
    
    public async Task resetPassword(string email){
        var task = networkingDataSource.SendPasswordResetEmailAsync(email);

        await task;

        if(task.IsFaulted) {
            Debug.Log("fault " + task.Exception);
            // Unlike login and registration, a failure here is rethrown instead of being turned
            // into a return value, so callers must catch it.
            throw task.Exception;
        }

        Debug.LogFormat("Firebase password reseted");
    }

    public async Task logout(){
        // Release the seat and identity claim before the stored user token is cleared.
        DeviceRole.Clear();
        EditorSeatGate.Clear();
        EditSession.Clear();

        // Unregister this device. Best-effort: if it fails, the user is still
        // logged out locally.
        var u = database.getUserAuthInfo();
        if (u != null && !string.IsNullOrEmpty(u.token) && networkingDataSource != null)
        {
            try
            {
                // The id comes from Unity's per-device identifier.
                var deviceId = SystemInfo.deviceUniqueIdentifier;
                await networkingDataSource.UnregisterDeviceAsync(u.token, deviceId);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Auth] Device unregister on logout failed (ignored): {e.Message}");
            }
        }

        // Stored auth is deleted last so that the token read above is still there for the
        // unregister call.
        database.deleteUserAuthInfo();
        database.deleteSubscriptionInfo();
    }

    // Session validation entry point.
    public async Task<NetworkingDataSource.SessionState> validateSession()
    {
        // If the data source is missing, for example because Start has not run, the result is
        // reported as a network error instead of throwing.
        if (networkingDataSource == null)
            return NetworkingDataSource.SessionState.NetworkError;
        return await networkingDataSource.ValidateSessionAsync();
    }

}
