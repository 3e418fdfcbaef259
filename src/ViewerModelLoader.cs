/*
 * Collects .vis case files from the file-picker dialog, native drag and drop, outside callers and
 * the first command-line argument. Every path goes through one check that accepts exactly one path
 * ending in .vis. Opening then depends on login: signed-out users go straight to the patient view,
 * and signed-in users choose between a quick preview and an import. Start must run first, since it
 * fetches the repositories and registers this component as the picker's delegate.
 */
using System;
using UnityEngine;
using UniversalDragDrop;

public class ViewerModelLoader : MonoBehaviour, FilePickerDelegate
{

    private FilePickerHelper filePickerHelper;
    public TransitionHelper transitionHelper;
    public GameObject tooManyFilesDialog, unsupportedFileDialog;
    public PatientRepository patientRepository;
    private SubscriptionRepository subscriptionRepository;
    private AuthorizationRepository authorizationRepository;
    /// <summary>
    /// Static, so the command line is read only once per process, even if this scene loads again.
    /// </summary>
    private static bool cmdChecked;


	private void Start()
    {
        var dependencies = GameObject.FindGameObjectWithTag("Dependencies");

        patientRepository = dependencies.GetComponent<PatientRepository>();
        subscriptionRepository = dependencies.GetComponent<SubscriptionRepository>();
        authorizationRepository = dependencies.GetComponent<AuthorizationRepository>();

        filePickerHelper = GetComponent<FilePickerHelper>();
        filePickerHelper.fileDelegate = this;

        if (!cmdChecked) { cmdChecked = true;
            // Invoke finds the method by its name string, one second later, so renaming
            // checkCmdPathForArguments silently stops it from running.
            Invoke("checkCmdPathForArguments", 1);
        }
        // If the native library or its entry point is missing, only drag and drop is turned off;
        // Start still finishes.
        try
        {
            DragDrop.onDrop((paths) => { checkFileAndOpen(paths); });
        }
        catch (DllNotFoundException e)
        {
            Debug.LogWarning("[dragdrop] nativní knihovna není k dispozici — drag&drop vypnut: " + e.Message);
        }
        catch (EntryPointNotFoundException e)
        {
            Debug.LogWarning("[dragdrop] nativní knihovna nemá očekávaný symbol — drag&drop vypnut: " + e.Message);
        }
    }

    public void pickVisUsingDialog()
    {
        filePickerHelper.pickFile (FileType.VIS);
    }

    public void filePicked(string path)
    {
        // The file is first copied into the repository's temporary folder, and the check and the
        // open both use the copy's absolute path.
        var copyPath = patientRepository.saveToTmpFolder (path);
        checkFileAndOpen (new string[] { FileLoaderDataSource.getAbsolutePath (copyPath) });
    }

    public void filePickCanceled()
    {

    }

    private void checkFileAndOpen(string[] paths)
    {
        // Zero paths also show the too-many-files dialog, and a drop of several files opens none
        // of them.
        if (paths.Length != 1)
        {
            tooManyFilesDialog.SetActive (true);
            return;
        }

        // Only the extension is checked, ignoring case, so Case.VIS passes and case.vis.zip does
        // not.
        if (!paths [0].EndsWith (".vis",StringComparison.OrdinalIgnoreCase)) {
            unsupportedFileDialog.SetActive (true);
            return;
        }

        openFile (paths [0]);
    }

    public void openExternalVisFile(string path)
    {
        checkFileAndOpen(new string[] { path });
    }

    private async void openFile(string path)
    {
        var authorized = await authorizationRepository.isUserLoggedIn();

        if (!authorized || !TeldezoFeatureFlags.VisOpenChoiceDialog)
        {
            // For a signed-out user the second argument is true, the same value the quick-preview
            // choice passes.
            transitionHelper.showPatient(visPathToPatient(path), !authorized);
            return;
        }

        // Logged-in: let the user decide — dropping a file into the app only previews it read-only,
        // unless they actively import it into their own case list.
        ChoiceDialog.Show(
            "Open case file",
            "Quick preview opens the file read-only, without adding it to your case list.\n\nImport adds it to your case list (with cloud sync once edited).",
            "Quick preview",
            () => transitionHelper.showPatient(visPathToPatient(path), true),
            "Import to case list",
            () => importToCaseList(path),
            "Cancel",
            null);
    }

    private void importToCaseList(string path)
    {
        // Inactive objects are searched too, so a hidden main screen still gets the import.
        var mainScreen = FindObjectOfType<MainScreenController>(true);
        if (mainScreen != null)
        {
            mainScreen.importVisWithDedup(path);
        }
        else
        {
            Debug.LogWarning("[ViewerModelLoader] MainScreenController not found — falling back to preview.");
            transitionHelper.showPatient(visPathToPatient(path), true);
        }
    }

    Patient visPathToPatient(string path)
    {
        return new Patient("Patient", "Patient", null, null, path, null);
    }

	private void checkCmdPathForArguments()
    {
        if (!Application.isEditor)
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                // Only args[1] is examined, and an argument starting with '-' is ignored.
                string filePath = args[1];
                if (!filePath.StartsWith("-"))
                {
                    if (filePath.StartsWith("teldezo://", StringComparison.OrdinalIgnoreCase))
                    {
                        if (TeldezoFeatureFlags.SafeDeepLink)
                            DeepLinkManager.HandleUrl(filePath);
                        return;
                    }
                    checkFileAndOpen(new string[] { filePath });
                }
            }
        }
    }
}
