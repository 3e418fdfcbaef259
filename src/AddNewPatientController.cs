/*
 * Drives the screen that creates a new case or edits an existing one, built from a name field and
 * optional upper and lower jaw model files. Picking a jaw goes through the file picker helper,
 * which calls back into filePicked. That method copies the file into the repository's temporary
 * folder, and setPreview renders it into the matching jaw picker and records its path. Saving
 * either updates the edited patient in the repository or, for a new case, first asks the server to
 * create the case and only then adds the local patient before routing to the model view.
 * editPatient, the two jaw paths and the removal flags are shared state that OnDisable clears each
 * time the screen hides.
 */
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UI;

/// <summary>
/// Implements the jaw button callbacks of its base class and receives file picker results; Start
/// registers it as the picker's delegate.
/// </summary>
public class AddNewPatientController : StlJawLoadable, FilePickerDelegate
{
    public GameObject saveChangesButton;
    public GameObject deleteProfileButton;
    public TMP_InputField patientNameField;
    public JawPickerController upperJawPicker;
    public JawPickerController lowerJawPicker;
    public FilePickerHelper pickerHelper;
    public GameObject pickerPanel;
    public MainRouter mainRouter;
    public PatientRepository patientRepository;
    public SubscriptionRepository subscriptionRepository;
    /// <summary>
    /// Tells filePicked which jaw the next file is for; the choose methods set exactly one of the
    /// two flags before opening the picker.
    /// </summary>
    private bool isSelectingUpperJaw = false;
    private bool isSelectingLowerJaw = false;
    /// <summary>
    /// Jaw paths chosen in this session, where null means none chosen; in edit mode a null path
    /// keeps the patient's stored path unless the matching removal flag is set.
    /// </summary>
    private string upperJawUrl = null;
    private string lowerJawUrl = null;
    /// <summary>
    /// Set when the user deletes a jaw, so an edit save writes the session path, which may be null,
    /// instead of falling back to the stored one.
    /// </summary>
    private bool upperJawRemoved = false;
    private bool lowerJawRemoved = false;
    private Patient editPatient;
    /// <summary>
    /// Count of previews still loading; the shared loading overlay appears on the first and hides
    /// when the count returns to zero.
    /// </summary>
    private int numberOfLoading = 0;


    // Start is called before the first frame update
    void Start()
    {
        UnityEngine.Debug.Log("On start add new patient controller");
        // When it isn't wired in the inspector, the subscription repository is looked up on the
        // object tagged Dependencies and stays null if that object is absent.
        if (subscriptionRepository == null)
        {
            GameObject depObj = UnityEngine.GameObject.FindGameObjectWithTag("Dependencies");
            if (depObj != null)
            {
                subscriptionRepository = depObj.GetComponent<SubscriptionRepository>();
            }
        }
        pickerHelper.fileDelegate = this;
        // Every edit of the name re-evaluates how the save button looks.
        patientNameField.onValueChanged.AddListener((string change) => patientnameInputChanged(patientNameField));
    }

    void OnEnable()
    {
        // Rebuilds the form when the screen shows; editPatient is null here unless setEditPatient
        // ran while the screen was hidden.
        setupWithPatient(editPatient);
    }

    void OnDisable()
    {
        UnityEngine.Debug.Log("On enabled add new patient controller");
        // Resets every per-session value so the next opening starts as a blank new-case form.
        patientNameField.text = "";
        upperJawPicker.clearSelected();
        lowerJawPicker.clearSelected();
        upperJawUrl = null;
        lowerJawUrl = null;
        editPatient = null;
        upperJawRemoved = false;
        lowerJawRemoved = false;

    }

    public void setEditPatient(Patient patient)
    {
        editPatient = patient;
        // Fills the form at once, so it also works when the screen is already visible.
        setupWithPatient(patient);
    }


    public async void saveChangesTapped()
    {
        if (editPatient != null)
        {
            if (isPatientNameValid())
            {
                // With no new upper jaw picked and no removal, upperJawUrl is null and the stored
                // upper path is kept; after a removal the value is the newly picked path or null.
                patientRepository.updatePatient(editPatient.id, patientNameField.text, upperJawRemoved ? upperJawUrl : (upperJawUrl ?? editPatient.upperJawUrl), lowerJawRemoved ? lowerJawUrl : (lowerJawUrl ?? editPatient.lowerJawUrl));
                mainRouter.showMainScreen();
            }
        } else if (isPatientNameValid() && hasAtLeastOneJawChosen())
        {
            // Seat-based: trial cases are local-only, so for a trial account
            // we just make the case locally and open it.
            if (TeldezoFeatureFlags.SeatBasedLicensing && SubscriptionRepository.IsTrialPlan)
            {
                // Trial branch: the case exists only locally, with no server call and no balance
                // change.
                Patient trialPatient = patientRepository.addPatient(patientNameField.text, upperJawUrl, lowerJawUrl);
                UnityEngine.Debug.Log("[AddNewPatient] Trial → local-only case (no cloud record). id=" + trialPatient.id);
                mainRouter.showUnityPart(trialPatient);
                return;
            }

            // Show loading while creating the case on Supabase
            mainRouter.showLoading();

            // Create the case record on Supabase.
            // All-or-nothing: a network/server failure must NOT create a local patient.
            string supabasePatientId = null;
            // Every failure path below hides the overlay, shows an alert and returns before any
            // local patient is created.
            try
            {
                TeldezoUser userInfo = subscriptionRepository.database.getUserAuthInfo();
                // With no stored auth info the server step is skipped, and the local patient is
                // still created, without a server id.
                if (userInfo != null)
                {
                    string fullName = patientNameField.text;
                    string firstName = fullName;
                    string lastName = "";
                    // Splits at the first space only when it isn't the first character: "Ann Marie
                    // Lee" gives "Ann" and "Marie Lee", while "Ann" or " Ann" keep the full text
                    // as first name with an empty last name.
                    int spaceIndex = fullName.IndexOf(' ');
                    if (spaceIndex > 0)
                    {
                        firstName = fullName.Substring(0, spaceIndex);
                        lastName = fullName.Substring(spaceIndex + 1);
                    }

                    CreatePatientResponse resp;
                    try
                    {
                        // With this flag the server creates the case without spending a credit and
                        // takes the full name; otherwise it consumes a credit and takes the split
                        // name.
                        if (TeldezoFeatureFlags.CreditAfterSegmentation)
                            resp = await subscriptionRepository.networkingDataSource.CreateCaseFreeAsync(userInfo.token, SystemInfo.deviceUniqueIdentifier, fullName);
                        else
                            resp = await subscriptionRepository.networkingDataSource.ConsumeAndCreatePatientAsync(userInfo.token, SystemInfo.deviceUniqueIdentifier, firstName, lastName);
                    }
                    catch (FirebaseNetworkException fex)
                    {
                        // Server explicitly rejected.
                        mainRouter.hideLoading();
                        mainRouter.showOkAlert("Cannot create case", fex.message,
                            () => { });
                        return;
                    }
                    catch (System.Exception)
                    {
                        // Any other failure is treated as offline — never create a local patient.
                        mainRouter.hideLoading();
                        mainRouter.showOkAlert("Cannot create case",
                            "You appear to be offline. An internet connection is required to create a new case. Please connect and try again.",
                            () => { });
                        return;
                    }

                    // A reply that arrived but reports failure is shown with the server's own
                    // message.
                    if (!resp.success)
                    {
                        mainRouter.hideLoading();
                        mainRouter.showOkAlert("Cannot create case", resp.message,
                            () => { });
                        return;
                    }

                    // Kept so the local patient can be linked once it exists.
                    supabasePatientId = resp.patient_id;
                    UnityEngine.Debug.Log("[AddNewPatient] Case created on server. patient_id=" + supabasePatientId);
                    // Legacy gating: reflect the consumed credit locally. Skipped in
                    // credit-after-segmentation (no credit spent at creation).
                    if (!TeldezoFeatureFlags.CreditAfterSegmentation)
                        subscriptionRepository.casesBalance = UnityEngine.Mathf.Max(0, subscriptionRepository.casesBalance - 1);
                }
            }
            catch (System.Exception ex)
            {
                // Last-resort guard for anything thrown outside the awaited call,
                // e.g. getUserAuthInfo(). Still fail closed.
                mainRouter.hideLoading();
                mainRouter.showOkAlert("Error", "Could not consume case: " + ex.Message,
                    () => { });
                return;
            }

            // Reached only on success; each failure above already hid the overlay.
            mainRouter.hideLoading();

            // Server allowed it — create the local patient and link the Supabase UUID
            Patient newPatient = patientRepository.addPatient(patientNameField.text, upperJawUrl, lowerJawUrl);
            // addPatient has already saved the list, so it is saved again to persist the link;
            // without a server id this second save is skipped.
            if (!string.IsNullOrEmpty(supabasePatientId))
            {
                newPatient.supabaseId = supabasePatientId;
                UnityEngine.Debug.Log("[AddNewPatient] Linked local patient " + newPatient.id + " → supabaseId=" + newPatient.supabaseId);
                subscriptionRepository.database.savePatients(patientRepository.getPatients());
            }

            mainRouter.showUnityPart(newPatient);
        }
    }

    public void discardChangesTapped()
    {
        patientNameField.text = "";
        mainRouter.showMainScreen();

    }

    public void deleteProfileTapped()
    {
        System.Action okAction = () =>
        {
            // Runs only after the user confirms the alert and uses editPatient; the delete button
            // is only shown in edit mode.
            patientRepository.removePatient(editPatient.id);
            mainRouter.showMainScreen();
        };
        mainRouter.showDeleteAlert(okAction, () => { });

    }

    public override void selectUpperJawTapped()
    {
        chooseUpperJawFile();
    }

    public override void selectLowerJawTapped()
    {
        chooseLowerJawFile();
    }

    public override void deleteUpperJawTapped()
    {
        upperJawPicker.clearSelected();
        upperJawUrl = null;
        // Marks the jaw removed so an edit save drops the stored file instead of keeping it.
        upperJawRemoved = true;
        setSaveButtonAppereance();
    }

    public override void deleteLowerJawTapped()
    {
        lowerJawPicker.clearSelected();
        lowerJawUrl = null;
        lowerJawRemoved = true;
        setSaveButtonAppereance();

    }

    public override void changeUpperJawTapped()
    {
        chooseUpperJawFile();
    }

    public override void changeLowerJawTapped()
    {
        chooseLowerJawFile();
    }

    // MARK - private functions

    private void patientnameInputChanged(TMP_InputField change)
    {
        setSaveButtonAppereance();
    }

    /// <summary>
    /// The parameter shadows the field, so this works with whichever patient the caller passes.
    /// </summary>
    private void setupWithPatient(Patient editPatient)
    {
        bool hasPatientToEdit = editPatient != null;
        deleteProfileButton.SetActive(hasPatientToEdit);
        if (hasPatientToEdit)
        {
            // A patient with a non-empty .vis file gets no picker panel and no previews; otherwise
            // its stored jaws are previewed, and setPreview then copies those paths into the
            // session paths.
            pickerPanel.SetActive(!editPatient.hasNonEmptyVisFile());
            patientNameField.text = editPatient.name;
            if (!editPatient.hasNonEmptyVisFile())
            {
                if (editPatient.lowerJawUrl != null)
                {
                    setPreview(JawType.lower, editPatient.lowerJawUrl);
                }
                if (editPatient.upperJawUrl != null)
                {
                    setPreview(JawType.upper, editPatient.upperJawUrl);
                }
            }
        }
        else
        {
            pickerPanel.SetActive(true);
        }
    }

    private bool isPatientNameValid()
    {
        // Any non-empty text counts, including text made only of spaces.
        return patientNameField.text.Length > 0;
    }

    private bool hasAtLeastOneJawChosen()
    {
        return lowerJawUrl != null || upperJawUrl != null;
    }

    private void setSaveButtonAppereance()
    {
        // Edit mode needs only a name, while a new case also needs a jaw; this only sets the
        // color, and saveChangesTapped repeats the checks.
        bool buttonEnabled = false;
        if (editPatient != null)
        {
            buttonEnabled = isPatientNameValid();
        }
        else
        {
            buttonEnabled = isPatientNameValid() && hasAtLeastOneJawChosen();
        }

        saveChangesButton.GetComponent<UnityEngine.UI.Image>().color = buttonEnabled ? TeldezoNativeColors.blueHiglight : TeldezoNativeColors.greyInactive;
    }

    private void chooseUpperJawFile()
    {
        isSelectingUpperJaw = true;
        isSelectingLowerJaw = false;
        pickerHelper.pickFile(FileType.MODEL);
    }

    private void chooseLowerJawFile()
    {
        isSelectingLowerJaw = true;
        isSelectingUpperJaw = false;
        pickerHelper.pickFile(FileType.MODEL);

    }

    /// <summary>
    /// async void, so callers do not wait and previews of both jaws can overlap, which is why the
    /// loading overlay is counted.
    /// </summary>
    private async void setPreview(JawType type, string path)
    {
        showLoading();
        var sw = Stopwatch.StartNew();
        UnityEngine.Texture2D texture;
        try
        {
            // A read failure ends here with an alert, and no jaw path is recorded.
            texture = await FileLoaderDataSource.createPreview(path);
        }
        catch (System.Exception e)
        {
            hideLoading();
            UnityEngine.Debug.LogException(e);
            mainRouter.showOkAlert("Case preview error", "Could not read the model file: " + e.Message,
                () => { });
            return;
        }
        UnityEngine.Debug.Log("[AddPatient] preview " + type + " za " + sw.ElapsedMilliseconds + " ms (" + path + ")");

        // A null texture is treated as a corrupt file.
        if (texture == null)
        {
            hideLoading();
            mainRouter.showOkAlert("Case preview error", "File corrupted, could not load case preview.",
                () => { });
            return;
        }
        if (type == JawType.lower)
        {
            lowerJawPicker.setJawSelected(texture);
            lowerJawUrl = path;
        }
        else if (type == JawType.upper)
        {
            upperJawPicker.setJawSelected(texture);
            upperJawUrl = path;
        }
        setSaveButtonAppereance();
        hideLoading();
    }

    private void showLoading()
    {
        // Example: two previews start, so the count goes 0 to 1 and shows the overlay, then 2; the
        // first to finish leaves 1 and the second brings it to 0, which hides the overlay.
        if (numberOfLoading == 0)
        {
            mainRouter.showLoading();
        }
        numberOfLoading++;
    }

    private void hideLoading()
    {
        numberOfLoading--;
        if (numberOfLoading == 0)
        {
            mainRouter.hideLoading();
        }
    }

    // Filepicker delegates

    public void filePicked(string path)
    {
        UnityEngine.Debug.Log("Path of picked file " + path);
        bool isOk = false;
        // Accepts the path if it ends with any model extension; the match is case-sensitive.
        foreach (LoadableFileExtension formatType in LoadableFileExtensionMethods.getModelExtensions())
        {
            if (path.EndsWith(LoadableFileExtensionMethods.getExtension(formatType)))
            {
                isOk = true;
                break;
            }
        }
        if (isOk)
        {
            UnityEngine.Debug.Log("Path is ok");
        } else
        {
            UnityEngine.Debug.Log("This is not valid ending");
            mainRouter.showOkAlert("File picker error", "Picked file has unsupported file ending. Please choose file of type *.obj, *.ply or *.stl", () => { });
            return;
        }
        // The copy lives in the temporary folder; when the case is saved, the repository copies it
        // into the case's own folder.
        string tmpPath = patientRepository.saveToTmpFolder(path);
        if (isSelectingUpperJaw)
        {
            setPreview(JawType.upper, tmpPath);
        }
        else if (isSelectingLowerJaw)
        {
            setPreview(JawType.lower, tmpPath);
        }
        else
        {
            // Happens when the picker returns while neither jaw flag is set; the copied file is
            // left unused.
            UnityEngine.Debug.LogError("File picked without selectiting lower or upper jaw");
        }
        UnityEngine.Debug.Log("file picked " + path);
    }

    /// <summary>
    /// Cancelling leaves the jaw flags and paths unchanged.
    /// </summary>
    public void filePickCanceled()
    {
    }
}
