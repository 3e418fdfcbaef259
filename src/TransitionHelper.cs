using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Switches between the native screens scene and the 3-D workspace scene. It lives on the object
/// named "TransitionHelper" and is kept across scene loads, so it can hand the opened case to the
/// workspace once that scene is up. The opened case stays in the private field "patient", which
/// ViewerStatusChanger reads by name.
/// </summary>
public class TransitionHelper : MonoBehaviour
{
    public const string nativeScreensSceneName = "NativeScreens";
    public const string workspaceSceneName = "Workspace";

    static TransitionHelper current;

    private Patient patient;
    private bool isReadOnly;

    /// <summary>
    /// Each load of the native screens scene brings its own helper; the newest one replaces the one
    /// kept from before, so the screens always talk to a live helper.
    /// </summary>
    void Awake()
    {
        if (current != null && current != this)
            Destroy(current.gameObject);
        current = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        if (current == this) current = null;
    }

    /// <summary>
    /// Opens the case in the workspace; readOnly opens it for viewing only (no saving, no editing
    /// stages).
    /// </summary>
    public void showPatient(Patient patient, bool readOnly)
    {
        Debug.Log($"[TransitionHelper] Opening {patient?.name} (read-only: {readOnly})");
        this.patient = patient;
        this.isReadOnly = readOnly;
        this.visFilePath = keptVisFilePath(patient);
        SceneManager.LoadScene(workspaceSceneName);
        StartCoroutine(handOverPatientWhenLoaded());
    }

    private string visFilePath;

    /// <summary>
    /// The workspace reads the case file by its whole path. A file in the temporary folder (a case
    /// picked on the viewer screen) would be gone by then: the scene switch tears down the viewer
    /// screen, which clears that folder, and the workspace's data source clears it again at its
    /// start. Such a file is therefore copied aside first, before the switch.
    /// </summary>
    private static string keptVisFilePath(Patient patient)
    {
        // A new case's file does not exist yet: a path of the case list (relative to the data folder, e.g.
        // "/patients/<id>/<name>.vis") is made whole; a path in an existing folder is whole already.
        if (!patient.hasNonEmptyVisFile())
            return string.IsNullOrEmpty(patient.visFileUrl) || System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(patient.visFileUrl))
                ? patient.visFileUrl : FileLoaderDataSource.getAbsolutePath(patient.visFileUrl);
        string path = FileLoaderDataSource.getAbsolutePath(patient.visFileUrl);
        if (System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path)) != PatientRepository.patientJawTmpFolder) return path;
        string kept = System.IO.Path.Combine(Application.temporaryCachePath, System.IO.Path.GetFileName(path));
        System.IO.File.Copy(path, kept, true);
        return kept;
    }

    /// <summary>
    /// The workspace components read their own references in Awake and Start, so the case is
    /// handed over only after the scene has run its first frame.
    /// </summary>
    IEnumerator handOverPatientWhenLoaded()
    {
        yield return new WaitUntil(() => FindAnyObjectByType<WorkspaceLoader>() != null);
        yield return null;

        WorkspaceLoader loader = FindAnyObjectByType<WorkspaceLoader>();
        loader.setReadOnly(isReadOnly);
        // The licence-dependent parts take the read-only look, or the editable one.
        foreach (ILicenseDependent dependent in FindObjectsByType<ILicenseDependent>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (isReadOnly) dependent.doOnLicenseNotMet(); else dependent.doOnLicenseMet();
        loader.setPatientName(patient.name ?? "");
        loader.setPreviewUrl(FileLoaderDataSource.getAbsolutePath(patient.previewUrl));
        loader.setPatientSupabaseId(patient.supabaseId);
        // Loads the case when its .vis already holds data; a new case keeps the path as its save
        // target and starts from its jaw scans instead.
        loader.setVisFileUrl(visFilePath);
        // The name panel read the name as the scene came up, before the case's name was set here.
        NameAndLockController namePanel = FindAnyObjectByType<NameAndLockController>();
        if (namePanel != null) namePanel.nameAndLock.setName(loader.getIosAppInfo().patientName);

        if (!patient.hasNonEmptyVisFile() && patient.hasAtLeastOneJaw())
        {
            JawModelFileSelector selector = FindAnyObjectByType<JawModelFileSelector>();
            if (selector != null)
                // The case list keeps jaw paths relative to the data folder; the mesh reader needs them whole.
                selector.setJawsUrl(string.IsNullOrEmpty(patient.upperJawUrl) ? "" : FileLoaderDataSource.getAbsolutePath(patient.upperJawUrl),
                    string.IsNullOrEmpty(patient.lowerJawUrl) ? "" : FileLoaderDataSource.getAbsolutePath(patient.lowerJawUrl));
        }
    }

    /// <summary>
    /// Back to the native screens, where the start-up routing shows the viewer homepage to a user
    /// who is not signed in.
    /// </summary>
    public void showViewerHomepage()
    {
        showNativeScreens();
    }

    /// <summary>
    /// Back to the native screens after the case was saved, where a signed-in user lands on the
    /// case list.
    /// </summary>
    public void showPatientHandling()
    {
        showNativeScreens();
    }

    /// <summary>
    /// Leaves a read-only quick preview without saving anything.
    /// </summary>
    public void turnOffTemporaryViewer()
    {
        showNativeScreens();
    }

    private void showNativeScreens()
    {
        Debug.Log("[TransitionHelper] Showing native screens");
        patient = null;
        SceneManager.LoadScene(nativeScreensSceneName);
    }
}
