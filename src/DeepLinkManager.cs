using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

/// <summary>
/// Zpracovává teldezo:// deep linky.
/// Přidej na stejný GameObject co WorkspaceLoader, nebo jako samostatný GameObject v MAIN scéně.
/// </summary>
public class DeepLinkManager : MonoBehaviour
{
    static string SUPABASE_URL => FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include).baseUrl;
    const string ANON_KEY       = "YOUR_SUPABASE_ANON_KEY";
    const string STORAGE_BUCKET = "cases-backup";
    const string URL_PREFIX     = "teldezo://case/";

    static DeepLinkManager s_global;
    static string s_pendingUrlBeforeBoot;

    WorkspaceLoader _workspaceLoader;
    SerializeDatabase _database;
    bool _processing = false;
    bool _isGlobal;
    float _nextPendingPoll;
    bool _macOpenPluginMissing;

#if UNITY_STANDALONE_OSX
    [DllImport("__Internal")]
    private static extern IntPtr TeldezoPopPendingOpenFile();
#endif

    /// <summary>
    /// Safe mode: never touches WorkspaceLoader / GameObject.Find.
    /// Case opening happens via MainScreenController only.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        if (!TeldezoFeatureFlags.SafeDeepLink)
            return;

        if (s_global != null)
            return;

        var go = new GameObject("DeepLinkRouter");
        go.SetActive(false);
        DontDestroyOnLoad(go);
        var router = go.AddComponent<DeepLinkManager>();
        router._isGlobal = true;
        s_global = router;
        go.SetActive(true);
    }

    /// <summary>Called from native (iOS/macOS) when app receives teldezo:// URL.</summary>
    public static void HandleUrl(string url)
    {
        if (s_global != null)
        {
            s_global.OnDeepLinkActivated(url);
            return;
        }

        s_pendingUrlBeforeBoot = url;
    }

    void Awake()
    {
        if (TeldezoFeatureFlags.SafeDeepLink)
        {
            if (!_isGlobal)
            {
                Destroy(this);
                return;
            }

            Application.deepLinkActivated += OnDeepLinkActivated;

            string url = !string.IsNullOrEmpty(Application.absoluteURL)
                ? Application.absoluteURL
                : s_pendingUrlBeforeBoot;
            s_pendingUrlBeforeBoot = null;

            if (!string.IsNullOrEmpty(url))
                StartCoroutine(ProcessInitialUrl(url));
            return;
        }

        _workspaceLoader = GetComponent<WorkspaceLoader>();
        if (_workspaceLoader == null) _workspaceLoader = FindObjectOfType<WorkspaceLoader>();

        var go = GameObject.FindGameObjectWithTag("DataSource");
        if (go != null)
            _database = go.GetComponent<SerializeDatabase>();

        Application.deepLinkActivated += OnDeepLinkActivated;

        // Zpracuj případný link se kterým appka nastartovala
        if (!string.IsNullOrEmpty(Application.absoluteURL))
            OnDeepLinkActivated(Application.absoluteURL);
    }

    void OnDestroy()
    {
        Application.deepLinkActivated -= OnDeepLinkActivated;
        if (s_global == this)
            s_global = null;
    }

    void Update()
    {
        if (!_isGlobal) return;
        if (Time.unscaledTime < _nextPendingPoll) return;
        _nextPendingPoll = Time.unscaledTime + 1f;
        CheckPendingOpenFile();
        PollMacOpenFiles();
    }

    private void PollMacOpenFiles()
    {
        if (_macOpenPluginMissing) return;
#if UNITY_STANDALONE_OSX
        try
        {
            var ptr = TeldezoPopPendingOpenFile();
            if (ptr == IntPtr.Zero) return;
            string path = Marshal.PtrToStringAnsi(ptr);
            if (!string.IsNullOrEmpty(path) && path.EndsWith(".vis", StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log("[DeepLink] macOS open file: " + path);
                OpenExternalVisFile(path);
            }
        }
        catch (EntryPointNotFoundException)
        {
            Debug.LogWarning("[DeepLink] TeldezoFileOpen plugin není v buildu — dvojklik na .vis nebude fungovat.");
            _macOpenPluginMissing = true;
        }
        catch (DllNotFoundException)
        {
            Debug.LogWarning("[DeepLink] TeldezoFileOpen plugin chybí (DllNotFound) — dvojklik na .vis nebude fungovat.");
            _macOpenPluginMissing = true;
        }
#endif
    }

    private static string PendingOpenPath()
    {
        return System.IO.Path.Combine(Application.persistentDataPath, "pending_open.txt");
    }

    private void CheckPendingOpenFile()
    {
        string pendingPath = PendingOpenPath();
        try
        {
            if (!System.IO.File.Exists(pendingPath)) return;

            string[] lines = System.IO.File.ReadAllLines(pendingPath);
            System.IO.File.Delete(pendingPath);

            if (lines.Length < 2) return;

            long ts;
            if (long.TryParse(lines[0], out ts))
            {
                var age = DateTime.UtcNow - new DateTime(ts, DateTimeKind.Utc);
                if (age.TotalSeconds > 30) return;
            }

            string filePath = lines[1].Trim();
            if (string.IsNullOrEmpty(filePath)) return;

            Debug.Log("[DeepLink] Received from second instance: " + filePath);

            if (filePath.StartsWith(URL_PREFIX, StringComparison.OrdinalIgnoreCase))
                OnDeepLinkActivated(filePath);
            else if (filePath.EndsWith(".vis", StringComparison.OrdinalIgnoreCase) &&
                     System.IO.File.Exists(filePath))
                OpenExternalVisFile(filePath);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[DeepLink] pending_open check failed: " + e.Message);
        }
    }

    private void HandleIncomingFileUrl(string url)
    {
        try
        {
            string path = new Uri(url).LocalPath;
            if (!System.IO.File.Exists(path))
            {
                Debug.LogWarning("[DeepLink] Soubor z URL neexistuje: " + path);
                return;
            }

            string destDir = System.IO.Path.Combine(Application.persistentDataPath, "ExternalOpen");
            System.IO.Directory.CreateDirectory(destDir);
            CleanupOldExternalOpens(destDir);
            string destPath = System.IO.Path.Combine(destDir, System.IO.Path.GetFileName(path));
            System.IO.File.Copy(path, destPath, true);
            Debug.Log("[DeepLink] Externí soubor zkopírován: " + path + " → " + destPath);
            OpenExternalVisFile(destPath);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[DeepLink] Otevření file:// URL selhalo: " + e.Message);
        }
    }

    private static void CleanupOldExternalOpens(string dir)
    {
        try
        {
            foreach (string f in System.IO.Directory.GetFiles(dir))
            {
                if ((DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(f)).TotalDays > 7)
                    System.IO.File.Delete(f);
            }
        }
        catch { }
    }

    private void OpenExternalVisFile(string visPath)
    {
        if (FindObjectOfType<WorkspaceLoader>() != null)
        {
            ChoiceDialog.ShowOk("Case file received",
                "Another case is open right now.\n\n" +
                "Close it first, then open the file again.");
            return;
        }

        var viewerLoader = FindObjectOfType<ViewerModelLoader>(true);
        if (viewerLoader != null)
        {
            viewerLoader.openExternalVisFile(visPath);
            return;
        }

        Debug.LogWarning("[DeepLink] ViewerModelLoader not found — cannot open " + visPath);
    }

    IEnumerator ProcessInitialUrl(string url)
    {
        yield return new WaitForSecondsRealtime(1f);
        OnDeepLinkActivated(url);
    }

    void OnDeepLinkActivated(string url)
    {
        Debug.Log("[DeepLink] Přijat: " + url);

        if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            if (TeldezoFeatureFlags.SafeDeepLink && url.EndsWith(".vis", StringComparison.OrdinalIgnoreCase))
                HandleIncomingFileUrl(url);
            return;
        }

        if (!url.StartsWith(URL_PREFIX, StringComparison.OrdinalIgnoreCase))
        {
            Debug.LogWarning("[DeepLink] Neznámý formát: " + url);
            return;
        }

        if (_processing)
        {
            Debug.LogWarning("[DeepLink] Již zpracovávám jiný link, ignoruji.");
            return;
        }

        // Extrahuj case ID — odstraň protokol, doménu, případný trailing slash
        string caseId = url.Substring(URL_PREFIX.Length).TrimEnd('/');
        Debug.Log("[DeepLink] Case ID: " + caseId);

        if (TeldezoFeatureFlags.SafeDeepLink)
            StartCoroutine(OpenCaseSafely(caseId));
        else
            StartCoroutine(DownloadAndOpen(caseId));
    }

    IEnumerator OpenCaseSafely(string caseId)
    {
        _processing = true;

        if (FindObjectOfType<WorkspaceLoader>() != null)
        {
            ChoiceDialog.ShowOk("Case link received",
                "Another case is open right now.\n\n" +
                "Close it first, then open the link from the dashboard again.");
            _processing = false;
            yield break;
        }

        MainScreenController mainScreen = null;
        float waitUntil = Time.unscaledTime + 120f;
        while (Time.unscaledTime < waitUntil)
        {
            mainScreen = FindObjectOfType<MainScreenController>(true);
            if (mainScreen != null && mainScreen.patientRepository != null)
                break;
            yield return new WaitForSecondsRealtime(1f);
        }

        if (mainScreen == null || mainScreen.patientRepository == null)
        {
            Debug.LogWarning("[DeepLink] Main screen se neobjevil — link zahazuji.");
            _processing = false;
            yield break;
        }

        Patient patient = FindPatient(mainScreen, caseId);
        // Case from another device: local patient list is empty, sync from cloud
        if (patient == null)
        {
            var syncMgr = FindObjectOfType<CaseSyncManager>(true);
            if (syncMgr != null)
            {
                Debug.Log("[DeepLink] Case není v seznamu — spouštím sync…");
                syncMgr.ForceSync();
                float syncDeadline = Time.unscaledTime + 20f;
                while (patient == null && Time.unscaledTime < syncDeadline)
                {
                    yield return new WaitForSecondsRealtime(1f);
                    patient = FindPatient(mainScreen, caseId);
                }
            }
        }

        if (patient == null)
        {
            ChoiceDialog.ShowOk("Case not found",
                "This case is not available in your account.\n\n" +
                "Make sure you are signed in with the account that owns the case, " +
                "then open the link again.");
            _processing = false;
            yield break;
        }

        Debug.Log("[DeepLink] Otevírám case \"" + patient.name + "\" (" + caseId + ") přes main screen.");
        mainScreen.patientCellTapped(patient);
        _processing = false;
    }

    private static bool IsWithinFolder(string baseDir, string path)
    {
        char sep = System.IO.Path.DirectorySeparatorChar;
        char alt = System.IO.Path.AltDirectorySeparatorChar;
        string fullBase = System.IO.Path.GetFullPath(baseDir).TrimEnd(sep, alt) + sep;
        string fullPath = System.IO.Path.GetFullPath(path).TrimEnd(sep, alt) + sep;
        return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
    }

    static Patient FindPatient(MainScreenController mainScreen, string caseId)
    {
        var list = mainScreen.patientRepository.getPatients();
        if (list == null) return null;
        return list.Find(p =>
            !string.IsNullOrEmpty(p.supabaseId) &&
            string.Equals(p.supabaseId, caseId, StringComparison.OrdinalIgnoreCase));
    }

    IEnumerator DownloadAndOpen(string caseId)
    {
        _processing = true;

        TeldezoUser user = _database?.getUserAuthInfo();
        if (user == null || string.IsNullOrEmpty(user.token))
        {
            Debug.LogError("[DeepLink] Uživatel není přihlášen. Přihlas se v appce.");
            _processing = false;
            yield break;
        }

        string uid = user.localId;
        string token = user.token;

        // Sestav URL pro stažení ze Supabase Storage
        string storagePath = $"{uid}/{caseId}/patient.vis";
        string downloadUrl = $"{SUPABASE_URL}storage/v1/object/authenticated/{STORAGE_BUCKET}/{storagePath}";

        // Cílová složka — stejná struktura jako v appce
        string casesRoot = System.IO.Path.Combine(Application.persistentDataPath, "DownloadedCases");
        string localDir = System.IO.Path.Combine(casesRoot, caseId);
        if (!IsWithinFolder(casesRoot, localDir))
        {
            Debug.LogError("[DeepLink] Neplatné case ID: " + caseId);
            _processing = false;
            yield break;
        }
        string localPath = System.IO.Path.Combine(localDir, "patient.vis");
        System.IO.Directory.CreateDirectory(localDir);

        Debug.Log("[DeepLink] Stahuji " + storagePath + " → " + localPath);

        // Stáhni soubor
        using (var req = UnityWebRequest.Get(downloadUrl))
        {
            req.SetRequestHeader("apikey", ANON_KEY);
            req.SetRequestHeader("Authorization", "Bearer " + token);
            req.downloadHandler = new DownloadHandlerFile(localPath);
            req.timeout = 120;

            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[DeepLink] Stažení selhalo ({req.responseCode}): {req.error}");
                _processing = false;
                yield break;
            }
        }

        Debug.Log("[DeepLink] Soubor stažen: " + localPath);

        // Otevři case přes stávající WorkspaceLoader (stejná cesta jako při kliknutí v seznamu)
        if (_workspaceLoader != null)
        {
            _workspaceLoader.setVisFileUrl(localPath);
        }
        else
        {
            Debug.LogError("[DeepLink] WorkspaceLoader nenalezen! Přidej tento skript na stejný GameObject.");
        }

        _processing = false;
    }
}
