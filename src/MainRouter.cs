/*
 * Routes the app's UI between screens. Each show method deactivates the full-screen panels through
 * hideAll and then activates one of them, so normally one panel is visible at a time. Alerts, the
 * loader and the category picker are overlays that appear without hiding any screen. Start finds
 * the patient and subscription repositories on the object tagged Dependencies. Opening a case
 * records activity and hands control to the transition helper. A category change is saved locally,
 * queued in the case sync manager, and pushed to the cloud right away with a PATCH request.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Net.Http;

public class MainRouter: MonoBehaviour
{

    public GameObject splashScreen;
    public GameObject passwordResetScreen;
    public GameObject signInScreen;
    public GameObject signUpScreen;
    public GameObject mainScreen;
    public GameObject subscriptionScreen;
    public GameObject addNewPatientScreen;
    public GameObject viewerDragAndDropScreen;
    public GameObject loader;

    public OkAlertController okAlert;
    public DeleteAlertController deleteAlert;
    public TermsAndConditionAlertController tacAlert;
    public CategoryPickerController categoryPicker;
    [Header("Sync Alert Dialogs")]
    public SyncVersionAlertController syncNewerVersionAlert;
    public NoConnectionAlertController noConnectionAlert;
    public OpenOnDeviceAlertController openOnDeviceAlert;

    public TransitionHelper transitionHelper;

    public PatientRepository patientRepository;
    public SubscriptionRepository subscriptionRepository;

    void Start() {
        
        var dependencies = GameObject.FindGameObjectWithTag("Dependencies");
        patientRepository = dependencies.GetComponent<PatientRepository>();
        subscriptionRepository = dependencies.GetComponent<SubscriptionRepository>();
    }

    public void showSplashScreen(){

        Debug.Log("Showing splash screen");

        hideAll();

        splashScreen.SetActive(true);
    }

    public void showPasswordResetScreen(){

        Debug.Log("Showing password reset screen");

        hideAll();

        passwordResetScreen.SetActive(true);
    }


    public void showSignInScreen(){

        Debug.Log("Showing sign in screen");

        hideAll();

        signInScreen.SetActive(true);
    }

    public void showSignUpScreen(){

        Debug.Log("Showing sign up screen");

        hideAll();

        signUpScreen.SetActive(true);
    }

    public void showMainScreen(){

        Debug.Log("Showing main screen");

        hideAll();

        // If activation fails, the error is logged and swallowed instead of reaching the caller.
        try
        {
            mainScreen.SetActive(true);
        }catch (Exception e){
            Debug.Log("Suppressed hide loading null error");
        }

    }

    public void showSubscriptionScreenn(){

        Debug.Log("Showing subscription screen");

        hideAll();

        subscriptionScreen.SetActive(true);
    }

    public void showAddNewPatientScreen(){

        Debug.Log("Showing add new patient screen");

        hideAll();

        addNewPatientScreen.SetActive(true);
    }

    /// <summary>
    /// The patient is handed to the add-patient controller before the screen is shown, so the same
    /// screen opens in edit mode for that record.
    /// </summary>
    public void showEditPatientScreen(Patient patient){

        Debug.Log("Showing edit patient screen");

        addNewPatientScreen.GetComponent<AddNewPatientController>().setEditPatient(patient);

        hideAll();

        addNewPatientScreen.SetActive(true);
    }

    public void showViewerDragAndDropScreen(){

        Debug.Log("Showing viewer drag and Screen");

        hideAll();

        viewerDragAndDropScreen.SetActive(true);
    }

    /// <summary>
    /// Activity is touched only for a non-null patient, and a missing repository is tolerated. The
    /// license from the subscription repository is passed to the transition helper along with the
    /// patient.
    /// </summary>
    public void showUnityPart(Patient patient){

        Debug.Log($"[MainRouter] showUnityPart called for {patient?.name}");

        if (patient != null) patientRepository?.touchPatientActivity(patient.id);

        transitionHelper.showPatient(patient, subscriptionRepository.getLicense());

        // hideAll runs after the handoff, so none of the listed panels stay on top of the case
        // view.
        hideAll();
    }

    // Forced read-only variant used when a case is locked by another device.
    // Mirrors showUnityPart but always loads the file in view-only mode.
    public void showUnityPartReadOnly(Patient patient){
        Debug.Log("Showing teldezo teeth screen (FORCED READ-ONLY — locked by another device)");
        if (patient != null) patientRepository?.touchPatientActivity(patient.id);
        transitionHelper.showPatient(patient, true);  // force viewOnly=true regardless of subscription
        hideAll();
    }

    private string termsOfUseUrl = "https://www.teldezo.example/terms/";
    private string privacyPolicyUrl = "https://www.teldezo.example/privacy/";

    public void showPrivacyPolicy(){
        showUrl(privacyPolicyUrl);
    }

    public void showTermsOfUse(){
        showUrl(termsOfUseUrl);
    }

    public void showAbout()
    {
        AboutScreenController.Instance?.Show();
    }

    /// <summary>
    /// The loader is not part of hideAll, so it can sit above whichever screen is active.
    /// </summary>
    public void showLoading(){
        loader?.SetActive(true);
    }

    public void hideLoading(){
        try{
            loader?.SetActive(false);
        }catch (Exception e){
            Debug.Log("Suppressed hide loading null error");
        }


    }

    public void showOkAlert(string title, string message, Action action){
        okAlert.setAlertVisible(title, message, action);
    }

    public void showCategoryPicker(Patient patient, List<string> categories, System.Action<string> onSelected)
    {
        if (categoryPicker == null)
        {
            Debug.LogError("CategoryPicker not assigned in MainRouter!");
            return;
        }

        // The callback first updates the in-memory patient, then persists the category locally,
        // then notifies the caller, and only after that starts any cloud sync.
        categoryPicker.ShowPicker(patient.category, categories, (newCat) =>
        {
            patient.category = newCat;
            patientRepository.updatePatientCategory(patient.id, newCat);
            onSelected?.Invoke(newCat);

            // When the case has a cloud id, mark the category dirty and queue it
            // so a later pull does not clobber the local pick, then try to PATCH
            // the cloud row right away.
            if (!string.IsNullOrEmpty(patient.supabaseId))
            {
                var csm = UnityEngine.Object.FindObjectOfType<CaseSyncManager>();
                if (csm != null)
                {
                    // Both the local id and the cloud id are marked dirty, so a dirty check keyed
                    // by either id sees the pending change.
                    csm.MarkCategoryDirty(patient.id);
                    csm.MarkCategoryDirty(patient.supabaseId);
                    csm.EnqueueCategoryChange(patient.supabaseId, newCat);
                }

                // This call is not awaited, so the picker callback returns before the request
                // finishes.
                TrySyncCategoryNow(patient.supabaseId, newCat);
            }
        });
    }

    /// <summary>
    /// Sends a one-field PATCH to the cloud patients row whose id equals supabaseId, using the
    /// stored user token as the bearer. On success the entry is removed from the category queue. A
    /// non-success status or any exception is only logged, which leaves the queued change in place.
    /// A missing database or token ends the method silently.
    /// </summary>
    private async void TrySyncCategoryNow(string supabaseId, string newCategory)
    {
        try
        {
            var db = GameObject.FindGameObjectWithTag("Dependencies")
                ?.GetComponent<SerializeDatabase>();
            if (db == null) return;

            var userInfo = db.getUserAuthInfo();
            if (userInfo == null || string.IsNullOrEmpty(userInfo.token)) return;

            // The id is URL-escaped into the equality filter. For example, id "a b" becomes
            // id=eq.a%20b, appended after baseUrl and rest/v1/patients.
            var url = $"{FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include).baseUrl}rest/v1/patients?id=eq.{Uri.EscapeDataString(supabaseId)}";
            // Only double quotes are escaped before the JSON is built by hand. For example,
            // Sch"ool is sent as {"category":"Sch\"ool"}.
            var safeCategory = newCategory.Replace("\"", "\\\"");
            var patch = "{\"category\":\"" + safeCategory + "\"}";

            var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
            request.Headers.Add("apikey", "YOUR_SUPABASE_PUBLISHABLE_KEY");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", userInfo.token);
            request.Content = new StringContent(patch, System.Text.Encoding.UTF8, "application/json");

            var response = await new HttpClient().SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                Debug.Log($"[MainRouter] Category synced to cloud: {supabaseId} → {newCategory}");

                // Remove from the persisted queue since it landed.
                var csm = UnityEngine.Object.FindObjectOfType<CaseSyncManager>();
                csm?.RemoveFromCategoryQueue(supabaseId);
            }
            else
            {
                var body = await response.Content.ReadAsStringAsync();
                Debug.LogWarning($"[MainRouter] Category sync failed (will retry on next sync): {body}");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[MainRouter] Category sync error (queued for retry): {e.Message}");
        }
    }

    public void showDeleteAlert(Action deleteAction, Action cancelAction){
        deleteAlert.setAlertVisible(deleteAction, cancelAction);
    }

    /// <summary>
    /// This overload reuses the delete alert with a custom title and button labels, and passes null
    /// labels through to the controller.
    /// </summary>
    public void showDeleteAlert(Action primaryAction, Action cancelAction, string title, string primaryLabel = null, string cancelLabel = null){
        deleteAlert.setAlertVisible(primaryAction, cancelAction, title, primaryLabel, cancelLabel);
    }

    public void showTacAlert()
    {
        tacAlert.showAlert();
    }

    /// <summary>
    /// The three sync dialogs are called with null-conditional calls, so an unassigned dialog does
    /// nothing instead of throwing.
    /// </summary>
    public void showSyncNewerVersion(Action onDownload, Action onCancel, Action onOpenLocal, string title = null, string subtitle = null){
        syncNewerVersionAlert?.Show(onDownload, onCancel, onOpenLocal, title, subtitle);
    }

    public void showNoConnection(Action onTryAgain, Action onUseLocal, string title = null, string subtitle = null){
        noConnectionAlert?.Show(onTryAgain, onUseLocal, title, subtitle);
    }

    public void showOpenOnDevice(Action onOpenAnyway, Action onTryAgain, string title = null, string subtitle = null){
        openOnDeviceAlert?.Show(onOpenAnyway, onTryAgain, title, subtitle);
    }

    /// <summary>
    /// The list holds only full-screen panels. The loader, alerts and picker are not included and
    /// keep their current state.
    /// </summary>
    public void hideAll(){

        try
        {
            var viewList = new List<GameObject>{
                splashScreen,
                passwordResetScreen,
                signInScreen,
                signUpScreen,
                mainScreen,
                subscriptionScreen,
                addNewPatientScreen,
                viewerDragAndDropScreen
            };

            foreach (var view in viewList){
                view.SetActive(false);
            }
        }catch(Exception e){
            Debug.Log("Suppressed hide loading null error");
        }


    }

    /// <summary>
    /// Opens the URL with the platform's default handler, outside the app.
    /// </summary>
    private void showUrl(string url){
        Application.OpenURL(url);
    }

}
