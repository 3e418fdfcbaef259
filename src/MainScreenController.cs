using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using TMPro;

public class MainScreenController : MonoBehaviour, PatientCellDelegate, SubscriptionInfoViewDelegate, SubscriptionInfoReciever, FilePickerDelegate
{
    public GameObject newTreatmentButton;
    public GameObject subscribeButton;
    public GameObject importVisButton;
    public GameObject patientBottomPanel;
    public GameObject patientCellParent;
    public GameObject emptyStatePanel;
    public SubscriptionInfoViewController subscriptionInfoViewController;

    [Header("Search")]
    public TMP_InputField searchField;

    public MainRouter router;
    public SubscriptionRepository subscriptionRepository;
    public PatientRepository patientRepository;
    public TermsAndConditionsRepository tacRepository;
    public FilePickerHelper pickerHelper;
    public CaseSyncManager caseSyncManager;

    public GameObject patientCellPrefab;
    public GameObject categoryRowPrefab;

    // True when addPatients() found the repository not yet loaded. The RenderWhenRepositoryReady()
    // coroutine then starts RunStartupSync once the patients are available.
    private bool startupSyncPending = false;

    // Dynamic category list. The order is replaced from the cloud via UpdateCategoriesFromCloud().
    private static List<string> CategoryOrder = new List<string> { "New Cases", "Active Cases", "Demo Cases" };
    private const string DefaultCategory = "New Cases";
    private const string LocalOnlyCategory = "Local Only";

    // List of categories that can never be used as a "move to" target by the user.
    private static readonly List<string> MoveRestricted = new List<string> { "Demo Cases", LocalOnlyCategory };

    // Mapping of system category keys to their fallback display names. If a cloud category with the same key
    // is renamed, it replaces this display name in the list.
    private static readonly Dictionary<string, string> SystemCategoryDefaults = new Dictionary<string, string>()
    {
        { "new_cases", "New Cases" },
        { "active_cases", "Active Cases" },
        { "discontinued_cases", "Discontinued Cases" },
        { "demo_cases", "Demo Cases" }
    };

    // Keys of the categories that the system forcibly injects into the head/tail of the list.
    private static readonly HashSet<string> LockedCategoryKeys = new HashSet<string>()
    {
        "new_cases",
        "demo_cases"
    };

    // Mapping from old category names → new names. Applied for backwards compatibility.
    private static readonly Dictionary<string, string> LegacyCategoryMap = new Dictionary<string, string>()
    {
        { "To Do",    DefaultCategory },
        { "Active",   "Active Cases" },
        { "Non Active", DefaultCategory },
        { "Archived", DefaultCategory },
    };

    private const string DELETED_MARKER = "__deleted__";

    void Start()
    {
        pickerHelper.fileDelegate = this;
        subscriptionInfoViewController.subscriptionInfoViewDelegate = this;
        subscriptionRepository.addSubscriptionChangesListener(this);

        // Auto-add SyncProgressUI if not already in the scene (avoids requiring a prefab edit)
        if (UnityEngine.Object.FindAnyObjectByType<SyncProgressUI>() == null)
        {
            gameObject.AddComponent<SyncProgressUI>();
        }

        if (tacRepository.hasToConfirmTac())
        {
            router.showTacAlert();
        }

        HookSearchField();
    }

    void OnEnable()
    {
        Debug.Log("On enabled main screen controller");

        // After login, reload the patient list for the account that is currently signed in.
        if (patientRepository != null)
        {
            patientRepository.reloadForCurrentAccountIfNeeded();
        }

        if (TeldezoFeatureFlags.MinVersionGate && VersionGate.PendingHardBlock)
        {
            VersionGate.PendingHardBlock = false;
            UpdateGateOverlay.Show(true); // hard block — without Remind later
        }

        HookSearchField();

        int serviceRemaining = subscriptionRepository.getMonthlyRemaining();
        int creditsRemaining = subscriptionRepository.getCasesBalance();
        int avCases = serviceRemaining + creditsRemaining;

        // A plan with no remaining cases is treated as read-only.
        bool isExpired = !string.IsNullOrEmpty(subscriptionRepository.planName) && avCases <= 0;

        // Start listening for category updates from CaseSyncManager (before the sync that addPatients starts)
        CaseSyncManager.OnCategoriesUpdated += RefreshPatientList;

        setupOnNewLicenseLevel(isExpired);

        // Make sure CaseSyncManager has received the patient list.
        EnsureSyncHasPatientList();

        StartCoroutine("RenderWhenRepositoryReady");
    }

    void OnDisable()
    {
        CaseSyncManager.OnCategoriesUpdated -= RefreshPatientList;
    }

    /// <summary>
    /// If CaseSyncManager has not received a patient list yet and the repository is loaded,
    /// hands it the patients and runs the startup sync.
    /// </summary>
    private void EnsureSyncHasPatientList()
    {
        // Runs only when the sync manager has never received patients and the repository is
        // loaded. This stops a second startup sync when a list is already set.
        if (caseSyncManager == null || caseSyncManager.patients != null) return;

        if (patientRepository == null || patientRepository.database == null) return;

        Debug.LogWarning("[MainScreen] §108: CaseSyncManager nikdy nedostal seznam případů — spouštím RunStartupSync dodatečně.");
        caseSyncManager.RunStartupSync(patientRepository.getPatients());
    }

    /// <summary>
    /// Called by CaseSyncManager when categories are refreshed from the cloud.
    /// Completely redraws the main screen so that deleted cases disappear and new ones appear immediately.
    /// </summary>
    private void RefreshPatientList()
    {
        Debug.Log("[MainScreen] Categories updated from cloud — refreshing UI.");
        EnsureSyncHasPatientList();
        List<Patient> patients = patientRepository.getPatients();
        RenderPatients(patients);
    }

    /// <summary>
    /// Shows/hides the empty state panel and the list container (patientBottomPanel) according to
    /// whether there are any patients. Called again once the repository is ready.
    /// </summary>
    private void UpdateListContainerVisibility()
    {
        if (patientBottomPanel == null || patientRepository == null) return;

        if (TeldezoFeatureFlags.MainScreenConsistentEmptyState && emptyStatePanel != null)
        {
            bool emptyActive = patientRepository.getPatients().Count == 0;
            if (emptyStatePanel.activeSelf != emptyActive)
            {
                emptyStatePanel.SetActive(emptyActive);
            }

            // Keeps the empty-state panel above the Demo row when both share the container.
            if (emptyActive && patientCellParent != null && emptyStatePanel.transform.parent == patientCellParent.transform)
            {
                emptyStatePanel.transform.SetAsFirstSibling();
            }
        }

        // With the consistent empty state, patientBottomPanel always stays active.
        if (TeldezoFeatureFlags.MainScreenConsistentEmptyState)
        {
            if (!patientBottomPanel.activeSelf) patientBottomPanel.SetActive(true);
            return;
        }

        bool shouldShow = patientRepository.getPatients().Count != 0;
        if (patientBottomPanel.activeSelf != shouldShow)
        {
            patientBottomPanel.SetActive(shouldShow);
            Debug.Log($"[MainScreen] Kontejner seznamu {(shouldShow ? "zapnut" : "vypnut")} (případů: {patientRepository.getPatients().Count})");
        }
    }

    /// <summary>
    /// The repository may still be loading when Start/OnEnable run, so the first render can be empty.
    /// Waits a frame, then redraws if the patient count changed and starts a deferred startup sync.
    /// </summary>
    private IEnumerator RenderWhenRepositoryReady()
    {
        // Counts patients before yielding one frame. A change means the repository finished
        // loading after the first render.
        int before = patientRepository != null ? patientRepository.getPatients().Count : 0;

        yield return null;

        if (patientRepository == null) yield break;
        List<Patient> patients = patientRepository.getPatients();
        if (patients.Count != before)
        {
            Debug.Log($"[MainScreen] Repository se dočetla po prvním renderu ({before} → {patients.Count}) — překresluji.");
            EnsureVerticalScrollSetup();
            RenderPatients(patients);
        }

        // The empty container must react to the repo load — otherwise it stays hidden even though patients have arrived.
        UpdateListContainerVisibility();

        // RunStartupSync was deferred and the repository is now ready → start it
        if (startupSyncPending && caseSyncManager != null && patientRepository.database != null)
        {
            startupSyncPending = false;
            Debug.Log($"[MainScreen] Spouštím odložený RunStartupSync ({patients.Count} případů).");
            caseSyncManager.RunStartupSync(patients);
        }
    }

    /// <summary>
    /// Binds the search field. If no field is assigned in the Inspector, looks for an input field
    /// with "search" in its name inside this hierarchy.
    /// </summary>
    void HookSearchField()
    {
        if (searchField == null)
        {
            var inputs = GetComponentsInChildren<TMP_InputField>(true);
            foreach (var input in inputs)
            {
                // The first child input whose name contains "search", inactive ones included, is
                // used.
                if (input.gameObject.name.ToLower().Contains("search"))
                {
                    searchField = input;
                    Debug.Log("[MainScreen] Auto-found search field: " + input.gameObject.name);
                    break;
                }
            }
        }

        if (searchField != null)
        {
            // Removing first stops the handler being doubled, since this runs from both Start and
            // OnEnable.
            searchField.onValueChanged.RemoveListener(OnSearchChanged);
            searchField.onValueChanged.AddListener(OnSearchChanged);
        }
    }

    private void setupOnNewLicenseLevel(bool isReadOnly)
    {
        clearPatients();
        addPatients();

        string planName = subscriptionRepository.getPlanName();

        subscriptionInfoViewController.setPlanInfo(planName, isReadOnly);
        subscriptionInfoViewController.setNumberOfFreePatients(patientRepository.getNumberOfFreePatients());

        if (!isReadOnly)
        {
            this.setupPaidUserSubscriptionScreen();
        }
        else
        {
            this.setupStarterSubscriptionScreen();
        }
    }

    private void setupStarterSubscriptionScreen()
    {
        patientBottomPanel.SetActive(patientRepository.getPatients().Count != 0);

        subscribeButton.SetActive(false);

        newTreatmentButton.SetActive(true);
        importVisButton.SetActive(true);
    }

    private void setupPaidUserSubscriptionScreen()
    {
        patientBottomPanel.SetActive(patientRepository.getPatients().Count != 0);

        newTreatmentButton.SetActive(true);
        importVisButton.SetActive(true);

        subscribeButton.SetActive(false);
    }

    public void clearPatients()
    {
        Debug.Log("Clearing patients");
        DestroyRenderedRows();
    }

    private void DestroyRenderedRows()
    {
        if (patientCellParent == null) return;
        // Rows are deactivated before Destroy because Destroy takes effect at end of frame. This
        // keeps them out of layout in the meantime. The empty-state panel lives under the same
        // parent and is kept.
        foreach (Transform child in patientCellParent.transform)
        {
            if (emptyStatePanel != null && child.gameObject == emptyStatePanel)
            {
                continue;
            }

            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
    }

    public void addPatients()
    {
        // VerticalLayoutGroup padding: left=50, right=16, top=50, bottom=20
        var vlg = patientCellParent.GetComponent<VerticalLayoutGroup>();
        if (vlg != null)
        {
            vlg.padding = new RectOffset(50, 16, 50, 20);
        }

        EnsureVerticalScrollSetup();

        List<Patient> patients = patientRepository.getPatients(); // Patients from the repository — always including the latest saves
        RenderPatients(patients);
        scrollPatientTableToMostRecent();

        // A database that is not yet loaded means getPatients may be incomplete, so the sync is
        // postponed instead of running on a partial list.
        if (caseSyncManager != null && patientRepository.database != null)
        {
            // Trigger sync only when the repo is ready
            caseSyncManager.RunStartupSync(patients);
        }
        else if (caseSyncManager != null)
        {
            // Repo still loading; let the coroutine start sync once patients are loaded
            startupSyncPending = true;
            Debug.Log("[MainScreen] RunStartupSync odložen — repository ještě nenačetla data.");
        }
    }

    /// <summary>
    /// Live case name search (partial substring match, case insensitive).
    /// </summary>
    private void OnSearchChanged(string query)
    {
        List<Patient> allPatients = patientRepository.getPatients();

        List<Patient> filtered;
        if (string.IsNullOrWhiteSpace(query))
        {
            filtered = allPatients;
        }
        else
        {
            string lower = query.ToLower();
            // The match ignores case. A patient with a null name would throw here.
            filtered = allPatients.Where(p => p.name.ToLower().Contains(lower)).ToList();
        }

        RenderPatients(filtered);
    }

    /// <summary>
    /// Enables vertical scrolling for the row container.
    ///
    /// Expected hierarchy: ScrollRect → Viewport → Content (patientCellParent).
    /// Viewport and Content are set at runtime if they are not set in the Inspector.
    /// </summary>
    private void EnsureVerticalScrollSetup()
    {
        if (patientCellParent == null) return;

        Transform viewport = patientCellParent.transform.parent;
        if (viewport == null) return;

        Transform scrollViewObj = viewport.parent;
        if (scrollViewObj == null) return;

        var scrollRect = scrollViewObj.GetComponent<ScrollRect>();
        if (scrollRect == null)
        {
            Debug.LogWarning($"[MainScreen] No ScrollRect found on {scrollViewObj.name} — skipping vertical scroll setup.");
            return;
        }

        scrollRect.vertical = true;
        scrollRect.horizontal = false;
        scrollRect.movementType = ScrollRect.MovementType.Elastic;

        if (scrollRect.viewport == null)
            scrollRect.viewport = viewport.GetComponent<RectTransform>();
        if (scrollRect.content == null)
            scrollRect.content = patientCellParent.GetComponent<RectTransform>();

        // Viewport needs RectMask2D so rows clip cleanly at viewport boundary.
        if (viewport.GetComponent<RectMask2D>() == null)
        {
            viewport.gameObject.AddComponent<RectMask2D>();
        }

        // raycastTarget ensures drag gestures reach the ScrollRect.
        var vpImage = viewport.GetComponent<Image>();
        if (vpImage == null)
        {
            vpImage = viewport.gameObject.AddComponent<Image>();
            vpImage.color = new Color(0f, 0f, 0f, 0f);
        }

        vpImage.raycastTarget = true;

        Debug.Log($"[MainScreen] Vertical scroll on: {scrollViewObj.name} | vertical={scrollRect.vertical} | viewport={(scrollRect.viewport != null ? scrollRect.viewport.name : "NULL")} | content={(scrollRect.content != null ? scrollRect.content.name : "NULL")}");
    }

    /// <summary>
    /// Called by CaseSyncManager when labels are loaded from the cloud —
    /// completely rewrites CategoryOrder and the category list.
    /// </summary>
    public void UpdateCategoriesFromCloud(Dictionary<string, string> cloudLabels)
    {
        if (cloudLabels == null) return;

        Dictionary<string, string> validLabels = new Dictionary<string, string>();
        HashSet<string> deletedKeys = new HashSet<string>();

        foreach (var kvp in cloudLabels)
        {
            // "__order__" is a reserved entry that holds the comma-separated key order. It is not
            // a category.
            if (kvp.Key == "__order__") continue;

            if (kvp.Value == DELETED_MARKER)
            {
                deletedKeys.Add(kvp.Key);

                // If a system category is deleted, map its default name to "New Cases"
                // so that its patients fall back to New Cases.
                if (SystemCategoryDefaults.ContainsKey(kvp.Key))
                {
                    string fallbackDefaultName = SystemCategoryDefaults[kvp.Key];
                    // An existing legacy mapping is never overwritten.
                    if (!LegacyCategoryMap.ContainsKey(fallbackDefaultName))
                    {
                        LegacyCategoryMap[fallbackDefaultName] = DefaultCategory;
                    }
                }
            }
            else
            {
                validLabels[kvp.Key] = kvp.Value;
            }
        }

        string[] orderedKeys;
        if (cloudLabels.ContainsKey("__order__") && !string.IsNullOrEmpty(cloudLabels["__order__"]))
        {
            // Keys are split on commas and trimmed below, so "new_cases, active_cases" gives two
            // keys. Keys that are neither cloud labels nor system defaults are dropped.
            orderedKeys = cloudLabels["__order__"].Split(',');
        }
        else
        {
            // With no cloud order, system defaults come first in dictionary order, followed by
            // custom cloud keys in their enumeration order.
            var defaultsOrder = new List<string>();
            foreach (var kvp in SystemCategoryDefaults) defaultsOrder.Add(kvp.Key);
            foreach (var kvp in validLabels)
            {
                if (!defaultsOrder.Contains(kvp.Key)) defaultsOrder.Add(kvp.Key);
            }
            orderedKeys = defaultsOrder.ToArray();
        }

        List<string> newOrder = new List<string>();
        foreach (string rawKey in orderedKeys)
        {
            string key = rawKey.Trim();
            if (deletedKeys.Contains(key)) continue;

            if (validLabels.ContainsKey(key)) newOrder.Add(validLabels[key]);
            else if (SystemCategoryDefaults.ContainsKey(key)) newOrder.Add(SystemCategoryDefaults[key]);
        }

        // New Cases is always forced to the top and Demo Cases to the bottom, even if the cloud
        // order or deletions left them out. Locked keys are skipped only when their display name
        // is already present.
        foreach (string lockedKey in LockedCategoryKeys)
        {
            // A renamed locked category uses its cloud label. Every locked key has a default, so
            // the indexer cannot fail.
            string currentName = validLabels.ContainsKey(lockedKey) ? validLabels[lockedKey] : SystemCategoryDefaults[lockedKey];
            if (!newOrder.Contains(currentName))
            {
                if (lockedKey == "new_cases")
                {
                    newOrder.Insert(0, currentName);
                }
                else
                {
                    newOrder.Add(currentName);
                }
            }
        }

        // The order is replaced wholesale. Unknown categories added dynamically since the last
        // sync are dropped until NormaliseCategoryString sees them again.
        CategoryOrder = newOrder;

        // Local Only is always appended last, after Demo Cases.
        if (!CategoryOrder.Contains(LocalOnlyCategory)) CategoryOrder.Add(LocalOnlyCategory);

        Debug.Log($"[MainScreen] Categories synced from cloud: [{string.Join(", ", CategoryOrder)}]");
    }

    /// <summary>
    /// Maps a Patient to a normalized category name.
    /// - No supabaseId (local-only) → always "Local Only"
    /// - Cloud patient → maps from `patient.category` (or fallback "New Cases" for nil/empty).
    /// </summary>
    private string NormaliseCategory(Patient patient)
    {
        // Without a supabaseId, a case is always Local Only, whatever its category field says.
        if (string.IsNullOrEmpty(patient.supabaseId))
        {
            return LocalOnlyCategory;
        }
        return NormaliseCategoryString(patient.category);
    }

    /// <summary>
    /// Dynamically maps a raw string to a block display name according to the current CategoryOrder.
    /// </summary>
    private string NormaliseCategoryString(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return DefaultCategory;

        // Legacy names are checked before the current order. A cloud category whose display name
        // equals a legacy key such as "Active" is still redirected.
        if (LegacyCategoryMap.TryGetValue(raw, out string legacyMapped))
        {
            return legacyMapped;
        }

        if (CategoryOrder.Contains(raw))
        {
            return raw;
        }

        // CategoryOrder grows here as a side effect, so an unknown category gets its own ordered
        // row. Because the list is static, the entry survives until the next cloud update.
        Debug.Log($"[MainScreen] Unknown category '{raw}' — adding dynamically to CategoryOrder.");
        CategoryOrder.Add(raw);
        return raw;
    }

    /// <summary>
    /// "Last activity" timestamp of a patient: the latest of lastActivityAt,
    /// lastModifiedTimestamp and the modification time of the case file.
    /// </summary>
    private static DateTime EffectiveActivity(Patient p)
    {
        // MinValue is the result when nothing parses and no file exists, so such patients sort to
        // the bottom.
        DateTime best = DateTime.MinValue;

        // (1) DB timestamps (lastActivityAt / lastModifiedTimestamp).
        if (TryParseDate(p.lastActivityAt, out DateTime dt) && dt > best) best = dt;
        if (TryParseDate(p.lastModifiedTimestamp, out DateTime dt2) && dt2 > best) best = dt2;

        // (2) File modification time (UTC).
        try
        {
            // A stat of the file's last write time runs for every patient on every sort. Any IO
            // error keeps the date taken from the timestamps.
            if (!string.IsNullOrEmpty(p.visFileUrl) && System.IO.File.Exists(p.visFileUrl))
            {
                DateTime mt = System.IO.File.GetLastWriteTimeUtc(p.visFileUrl);
                if (mt > best) best = mt;
            }
        }
        catch { /* non-fatal — keep the timestamp-based date */ }

        return best;
    }

    /// <summary>
    /// Parses a date from a DB string. Tries InvariantCulture, then the current culture,
    /// adjusting the result to UTC.
    /// </summary>
    private static bool TryParseDate(string s, out DateTime dt)
    {
        dt = DateTime.MinValue;
        if (string.IsNullOrEmpty(s)) return false;
        // Invariant culture is tried first so ISO strings parse the same everywhere. Current
        // culture is the fallback for locale-formatted values. Both results are adjusted to UTC to
        // compare with the file's UTC time.
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dt)) return true;
        return DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out dt);
    }

    /// <summary>
    /// Sorts patients so that the most recent activity is at the top (descending).
    /// </summary>
    private static List<Patient> SortedByActivity(IEnumerable<Patient> patients)
    {
        return patients.OrderByDescending(p => EffectiveActivity(p)).ToList();
    }

    private void RenderPatients(List<Patient> patients)
    {
        DestroyRenderedRows();

        if (categoryRowPrefab == null)
        {
            Debug.LogWarning("[MainScreen] categoryRowPrefab not set — using direct rendering.");
            RenderDirect(patients);
            return;
        }

        // --- Category rendering via prefab ---
        try
        {
            // Grouping calls NormaliseCategory, which can append unknown names to CategoryOrder
            // before the loop below iterates it.
            Dictionary<string, List<Patient>> grouped = patients
                .GroupBy(p => NormaliseCategory(p))
                .ToDictionary(g => g.Key, g => g.ToList());

            // Categories in the defined order
            foreach (string cat in CategoryOrder)
            {
                List<Patient> group;
                grouped.TryGetValue(cat, out group);
                // When the whole list is empty, "Demo Cases" is still shown with zero rows.
                bool initialListIsEmpty = patientRepository != null && patientRepository.getPatients().Count == 0;
                bool showEmptyDemoForSuppression = TeldezoFeatureFlags.MainScreenConsistentEmptyState && initialListIsEmpty && cat == "Demo Cases";
                if (group == null || group.Count == 0)
                {
                    if (!showEmptyDemoForSuppression) continue;
                    group = new List<Patient>();
                }

                GameObject rowObj = Instantiate(categoryRowPrefab, patientCellParent.transform);
                rowObj.SetActive(true);
                var rowScript = rowObj.GetComponent<CategoryRowScript>();
                if (rowScript == null) throw new Exception("CategoryRowScript missing on prefab");
                string headerTitle = cat + ": " + group.Count;
                rowScript.Setup(headerTitle, SortedByActivity(group), patientCellPrefab, this);
                rowObj.transform.localScale = Vector3.one;
            }

            // Other cloud-assigned categories not specified in CategoryOrder
            foreach (var kvp in grouped)
            {
                // This catches groups whose keys are not in CategoryOrder. In practice
                // NormaliseCategory has already added such keys, so this loop stays as a safety
                // net.
                if (!CategoryOrder.Contains(kvp.Key) && kvp.Value.Count > 0)
                {
                    GameObject rowObj = Instantiate(categoryRowPrefab, patientCellParent.transform);
                    rowObj.SetActive(true);
                    var rowScript = rowObj.GetComponent<CategoryRowScript>();
                    if (rowScript == null) throw new Exception("CategoryRowScript missing on prefab");
                    string headerTitle = kvp.Key + ": " + kvp.Value.Count;
                    rowScript.Setup(headerTitle, SortedByActivity(kvp.Value), patientCellPrefab, this);
                    rowObj.transform.localScale = Vector3.one;
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("[MainScreen] Category rendering failed: " + e.Message + "\nFalling back.");
            DestroyRenderedRows();
            RenderDirect(patients);
        }

        Debug.Log($"[MainScreen-diag] RenderPatients: vstup={patients.Count} případů, " +
                  $"vzniklo řádků={patientCellParent.transform.childCount}, " +
                  $"kategorie=[{string.Join(", ", CategoryOrder)}]");

        UpdateListContainerVisibility();
        ScheduleParentLayoutRebuild();
    }

    private void RenderDirect(List<Patient> patients)
    {
        foreach (Patient patient in SortedByActivity(patients))
        {
            GameObject patientCell = Instantiate(patientCellPrefab, patientCellParent.transform);
            PatientCellScript script = patientCell.GetComponent<PatientCellScript>();
            script.setupCell(patient, false, this);
            patientCell.transform.localScale = Vector3.one;
        }
        ScheduleParentLayoutRebuild();
    }

    /// <summary>
    /// Defers the layout rebuild until the instantiated rows have initialized.
    /// Runs only while this component is active and enabled.
    /// </summary>
    private void ScheduleParentLayoutRebuild()
    {
        if (!isActiveAndEnabled) return;
        // Restarting the coroutine means rapid redraws produce only one pending rebuild. Starting
        // by name is required for StopCoroutine(string) to match.
        StopCoroutine("RebuildParentLayoutNextFrame");
        StartCoroutine("RebuildParentLayoutNextFrame");
    }

    private IEnumerator RebuildParentLayoutNextFrame()
    {
        // Wait a few frames for the instantiated rows to initialize, rebuild,
        // then rebuild once more at the end of the frame.
        yield return null;
        yield return null;
        yield return null;

        if (patientCellParent == null) yield break;

        RebuildFromTopLayoutRoot();

        yield return new WaitForEndOfFrame();

        if (patientCellParent == null) yield break;

        RebuildFromTopLayoutRoot();
        LogLayoutDiag();
    }

    /// <summary>
    /// Diagnostics of the layout chain: logs the parents of the row container up to the Canvas,
    /// with their sizes and layout components, plus the first row.
    /// </summary>
    private void LogLayoutDiag()
    {
        try
        {
            var content = patientCellParent.transform as RectTransform;
            if (content == null) return;

            var sb = new System.Text.StringBuilder("[MainScreen-diag] ");
            sb.Append($"Content children={content.childCount} size={content.rect.size.ToString("F0")}");

            var p = content.parent as RectTransform;
            int hops = 0;
            // The hop limit caps the log at ten ancestors even without a Canvas.
            while (p != null && hops++ < 10)
            {
                sb.Append($" | {p.name} size={p.rect.size.ToString("F0")}");
                var lg = p.GetComponent<LayoutGroup>();
                var csf = p.GetComponent<ContentSizeFitter>();
                var le = p.GetComponent<LayoutElement>();
                if (lg != null) sb.Append($" [{lg.GetType().Name}]");
                if (csf != null) sb.Append($" [CSF v={csf.verticalFit}]");
                if (le != null) sb.Append($" [LE flexH={le.flexibleHeight} prefH={le.preferredHeight}]");
                if (p.GetComponent<Canvas>() != null) break;
                p = p.parent as RectTransform;
            }

            if (content.childCount > 0)
            {
                var child = content.GetChild(0) as RectTransform;
                if (child != null)
                {
                    sb.Append($" | row0={child.name} size={child.rect.size.ToString("F0")}" +
                              $" active={child.gameObject.activeInHierarchy} children={child.childCount}");
                }
            }

            Debug.Log(sb.ToString());
        }
        catch (Exception e)
        {
            Debug.LogWarning("[MainScreen-diag] selhalo: " + e.Message);
        }
    }

    /// <summary>
    /// Rebuilds the entire LayoutGroup/ContentSizeFitter chain from the highest layout parent
    /// below the Canvas down to the row Content.
    /// </summary>
    private void RebuildFromTopLayoutRoot()
    {
        var content = patientCellParent.transform as RectTransform;
        if (content == null) return;

        var topLayoutRoot = content;
        var p = content.parent as RectTransform;
        // Walks up to the Canvas and keeps the highest ancestor with a layout component, so
        // resizing the content also resizes the containers around it.
        while (p != null && p.GetComponent<Canvas>() == null)
        {
            if (p.GetComponent<LayoutGroup>() != null || p.GetComponent<ContentSizeFitter>() != null)
            {
                topLayoutRoot = p;
            }
            p = p.parent as RectTransform;
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(topLayoutRoot);
        Canvas.ForceUpdateCanvases();
    }

    private void scrollPatientTableToMostRecent()
    {
    }

    private void createPatientFromVis(string visFilePath)
    {
        router.showLoading();
        VisFileReader reader = new VisFileReader(visFilePath);
        try
        {
            reader.openFile();
        }
        catch (Exception)
        {
            try { reader.close(); } catch { }
            router.hideLoading();
            throw;
        }

        int visVersion = reader.visDataVersion;
        // Files with a data version above 13 are refused. Everything else continues to import.
        if (visVersion > 13)
        {
            reader.close();
            router.hideLoading();
            router.showOkAlert("Vis file unsupported", "Vis file is from newer version of app, please update Teldezo to continue", () => { return; });
        }
        else if (visVersion <= 13)
        {
            string name = FileLoaderDataSource.getFileName(visFilePath);
            try
            {
                name = reader.readString(VisConfig.patientNameKey);
            }
            catch (Exception)
            {
                Debug.LogWarning("Could not load name from vis file");
            }

            // Cloud case identity: importing the same cloud case twice would otherwise create two local
            // cases with one supabaseId. Here we offer opening the existing one instead of creating a
            // duplicate. A failed read just means "proceed to create".
            string cloudId = null;
            if (TeldezoFeatureFlags.VisCaseIdDedup)
            {
                // Any read error leaves cloudId null, and the file imports as a new case.
                try { cloudId = reader.readString(VisConfig.caseCloudIdKey); } catch { }
            }

            reader.close();

            if (!string.IsNullOrEmpty(cloudId))
            {
                // Only cases with a supabaseId can match. An empty cloudId has already been
                // excluded above.
                Patient existing = patientRepository.getPatients().Find(p =>
                    !string.IsNullOrEmpty(p.supabaseId) && p.supabaseId == cloudId);
                if (existing != null)
                {
                    router.hideLoading();
                    ChoiceDialog.Show(
                        "Case already in your list",
                        $"This file belongs to case \"{existing.name}\", which is already in your case list.\n\nOpen existing keeps cloud sync and versions.\nImport as copy creates a separate duplicate case (no link to the original).",
                        "Open existing",
                        () => { patientCellTapped(existing); },
                        "Import as copy",
                        () => { finishImport(visFilePath, name); },
                        "Cancel", null);
                    return;
                }
            }

            router.hideLoading();
            finishImport(visFilePath, name);
        }
    }

    // Adds the imported case to the repository and opens it.
    private void finishImport(string visFilePath, string name)
    {
        Patient patient = patientRepository.addPatient(visFilePath, name);
        router.showUnityPart(patient);
    }

    /// <summary>
    /// Imports a vis file received from outside the app, with the same
    /// "already in your list?" prompt (open existing / import as copy) as in createPatientFromVis.
    /// </summary>
    public void importVisWithDedup(string visFilePath)
    {
        createPatientFromVis(visFilePath);
    }

    public void subscriptionScreenTapped()
    {
        if (tacRepository.hasToConfirmTac())
        {
            router.showTacAlert();
        }
        else if (TeldezoFeatureFlags.MainScreenSettingsDropdown)
        {
            SettingsDropdownMenu.Toggle(this);
        }
        else
        {
            router.showSubscriptionScreenn();
        }
    }

    public void createPatientTapped()
    {
        if (tacRepository.hasToConfirmTac())
        {
            router.showTacAlert();
            return;
        }

        if (TeldezoFeatureFlags.CreditAfterSegmentation)
        {
            router.showAddNewPatientScreen();
            return;
        }

        int serviceRemaining = subscriptionRepository.getMonthlyRemaining();
        int creditsRemaining = subscriptionRepository.getCasesBalance();
        int avCases = serviceRemaining + creditsRemaining;

        // The total can be negative. Any value of zero or below blocks creation.
        if (avCases <= 0)
        {
            router.showOkAlert(
                "No cases available",
            "You have no remaining cases.\n\nPurchase additional credits or upgrade your plan at the Teldezo dashboard.",
                () => { return; }
            );
            return;
        }

        router.showOkAlert(
            "New Case",
            $"Available cases: {avCases}\n\nCreating a new case will use 1 credit. Continue?",
            () => { router.showAddNewPatientScreen(); }
        );
    }

    public void importExistingCaseTapped()
    {
        pickerHelper.pickFile(FileType.VIS);
    }

    /// <summary>
    /// This is an async void UI callback, so an exception thrown after an await is not returned to
    /// any caller. The guards run in a fixed order: terms, active download, just-in-time download,
    /// readiness, corrupted file, cloud lock/version checks, and then open.
    /// </summary>
    public async void patientCellTapped(Patient patient)
    {
        Debug.Log("Patient cell tapped id: " + patient.id);

        if (tacRepository.hasToConfirmTac())
        {
            router.showTacAlert();
            return;
        }

        // Case is currently being downloaded by sync: refuse to open until the sync completes.
        if (caseSyncManager != null && !string.IsNullOrEmpty(patient.supabaseId)
            && caseSyncManager.IsPatientDownloading(patient.supabaseId))
        {
            router.showOkAlert("Case is syncing",
                "This case is currently being downloaded from the cloud. Please wait for the sync to complete before opening.",
                () => { return; });
            return;
        }

        // Just-in-time download: a cloud case without a local .vis file is downloaded before opening.
        if (caseSyncManager != null && !string.IsNullOrEmpty(patient.supabaseId) && !patient.hasNonEmptyVisFile())
        {
            router.showLoading();
            string dlPath = await caseSyncManager.EnsureVisDownloadedAsync(patient.supabaseId);
            router.hideLoading();

            if (string.IsNullOrEmpty(dlPath))
            {
                string reason = !string.IsNullOrEmpty(caseSyncManager.lastDownloadError)
                    ? caseSyncManager.lastDownloadError
                    : "Could not download the case file. Check your internet connection and try again.";
                router.showOkAlert("Download failed", reason, () => { return; });
                return;
            }

            // Stores the downloaded path on the patient before the redraw, so the list and the
            // checks below see the new local file.
            patient.visFileUrl = dlPath;
            RefreshPatientList();
        }

        if (!patient.isReadyToOpen())
        {
            router.showOkAlert("Case can't be loaded",
                "Set at least one jaw model to continue. To add a jaw, long-tap the case cell.",
                () => { return; });
            return;
        }

        // Corrupted-file check: a vis file shorter than 16 bytes is deleted so it can be downloaded again.
        if (patient.hasNonEmptyVisFile())
        {
            try
            {
                var fi = new System.IO.FileInfo(patient.visFileUrl);
                // Anything under 16 bytes is treated as unreadable. The file is deleted and
                // visFileUrl cleared, so the next tap takes the just-in-time download path again.
                if (fi.Exists && fi.Length < 16)
                {
                    Debug.LogError($"[MainScreen] Vis file is too small ({fi.Length} bytes) — likely corrupted: {patient.visFileUrl}");
                    router.showOkAlert(
                        "Corrupted case file",
                        "The local case file appears to be corrupted. It will be re-downloaded from the cloud.",
                        () => { return; });

                    try { fi.Delete(); } catch (Exception) {}
                    patient.visFileUrl = null;
                    RefreshPatientList();
                    return;
                }
            }
            catch (Exception e) { Debug.LogWarning("[MainScreen] Could not verify vis file: " + e.Message); }
        }

        // Parallel cloud checks (lock + version) behind one loading screen.
        // The version check is skipped when there is no local vis file.
        if (caseSyncManager != null && !string.IsNullOrEmpty(patient.supabaseId))
        {
            string localVisPath = caseSyncManager.ResolveExistingLocalVisPath(patient.supabaseId);
            bool hasLocalVis = !string.IsNullOrEmpty(localVisPath) && File.Exists(localVisPath);
            Debug.Log($"[MainScreen] Parallel checks: supabaseId={patient.supabaseId}, hasLocalVis={hasLocalVis}");

            router.showLoading();
            // The lock request and the version check run in parallel, so the user waits about as
            // long as the slower call instead of the two calls added together.
            var lockTask    = caseSyncManager.OnPatientOpenedAsync(patient.supabaseId);
            var versionTask = hasLocalVis
                ? caseSyncManager.CheckForNewerCloudVersionAsync(patient.supabaseId)
                : Task.FromResult(0);
            await Task.WhenAll(lockTask, versionTask);
            router.hideLoading();

            // Both tasks have completed after WhenAll, so reading Result here does not block. The
            // version result is 1 when the cloud has a newer version, 0 when the local copy is
            // current and -1 when offline. Without a local vis file it is always 0.
            LockResult lockResult = lockTask.Result;
            int versionResult = versionTask.Result;
            Debug.Log($"[MainScreen] Lock={lockResult}, VersionCheck={versionResult} (1=newer, 0=ok, -1=offline)");

            // Locked by another device → let the user choose.
            if (lockResult == LockResult.HeldByOther)
            {
                router.showOpenOnDevice(
                    () => router.showUnityPart(patient),
                    () => patientCellTapped(patient),
                    null,
                    null);
                return;
            }

            if (!hasLocalVis)
            {
                Debug.Log("[MainScreen] No local vis — skipping version result");
            }
            else if (versionResult == 1)
            {
                // Newer cloud version → let user decide
                router.showSyncNewerVersion(
                    () => DownloadNewerAndOpen(patient),
                    () => { /* Cancel → stay on gallery */ },
                    () =>
                    {
                        // This call is not awaited. The case opens while the cloud baseline is
                        // still being adopted, and any failure of that task goes unobserved here.
                        caseSyncManager.AdoptCloudBaselineAsync(patient.supabaseId);
                        router.showUnityPart(patient);
                    },
                    null,
                    null);
                return; // user decides next step
            }
            else if (versionResult == -1)
            {
                // Offline: the user can retry or explicitly open the local copy.
                router.showNoConnection(
                    () => patientCellTapped(patient),
                    () => router.showUnityPart(patient),
                    null,
                    null);
                return;
            }
        }
        else
        {
            Debug.Log($"[MainScreen] Skipping cloud checks — caseSyncManager={caseSyncManager != null}, supabaseId={patient.supabaseId}");
        }

        router.showUnityPart(patient);
    }

    /// <summary>
    /// Downloads the newer cloud version and then opens it.
    /// If the download fails, the local version is opened instead.
    /// </summary>
    private async Task DownloadNewerAndOpen(Patient patient)
    {
        router.showLoading();
        bool success = await caseSyncManager.DownloadNewerVersionAsync(patient.supabaseId);
        router.hideLoading();

        if (success)
        {
            string updatedPath = caseSyncManager.ResolveExistingLocalVisPath(patient.supabaseId);
            if (!string.IsNullOrEmpty(updatedPath))
            {
                patient.visFileUrl = updatedPath;
            }

            router.showUnityPart(patient);
        }
        else
        {
            router.showOkAlert("Download Failed",
                "Could not download the newer version. Opening the local version instead.",
                () => router.showUnityPart(patient));
        }
    }

    public void patientCellLongTapped(Patient patient)
    {
        if (tacRepository.hasToConfirmTac())
        {
            router.showTacAlert();
            return;
        }
        router.showEditPatientScreen(patient);
    }

    /// <summary>
    /// Tap the pencil (✏️) in a case cell — opens the edit screen (name, details).
    /// Guarded by TermsAndConditions like the other actions in this controller.
    /// </summary>
    public void patientCellEditTapped(Patient patient)
    {
        if (tacRepository.hasToConfirmTac())
        {
            router.showTacAlert();
            return;
        }
        router.showEditPatientScreen(patient);
    }

    /// <summary>
    /// Shows the category picker (without Local Only, Demo Cases and the current category).
    /// When selected: patient.category = choice + MarkCategoryDirty, refreshes the list.
    /// A Local Only case is first registered in the cloud, which needs a connection.
    /// </summary>
    public void patientCellCategoryChangeTapped(Patient patient, System.Action<string> onCategorySelected)
    {
        // Show CategoryOrder + any other cloud-assigned categories not in the predefined list.
        List<string> visibleCats = new List<string>(CategoryOrder);
        // Adds categories of cloud cases that are missing from the order, so they can also be
        // chosen as targets. NormaliseCategoryString may also append them to CategoryOrder.
        foreach (Patient cat in patientRepository.getPatients())
        {
            if (!string.IsNullOrEmpty(cat.supabaseId))
            {
                string normalized = NormaliseCategoryString(cat.category);
                if (!visibleCats.Contains(normalized))
                {
                    visibleCats.Add(normalized);
                }
            }
        }

        string currentNormalized = NormaliseCategory(patient);
        bool isLocalOnly = currentNormalized == LocalOnlyCategory;

        var choices = new List<string>();
        foreach (var cat in visibleCats)
        {
            // Demo Cases, Local Only and the case's current category are never offered as targets.
            if (!MoveRestricted.Contains(cat) && cat != currentNormalized)
                choices.Add(cat);
        }

        router.showCategoryPicker(patient, choices, async (string newCat) =>
        {
            // A Local Only case must be registered in the cloud first, so it has a supabaseId
            // before the category change is queued. If that fails, the category stays unchanged.
            if (isLocalOnly && caseSyncManager != null && caseSyncManager.IsOnline())
            {
                router.showLoading();
                bool success = await caseSyncManager.UpgradeToCloudAsync(patient);
                router.hideLoading();
                if (!success)
                {
                    router.showOkAlert("Upload failed", "Could not register this case in the cloud. Please check your internet connection and try again.", () => { });
                    return;
                }
                Debug.Log($"[MainScreen] Local Only patient '{patient.name}' successfully upgraded to cloud.");
            }
            else if (isLocalOnly && (caseSyncManager == null || !caseSyncManager.IsOnline()))
            {
                router.showOkAlert("No connection", "An internet connection is required to move a Local Only case to the cloud.", () => { });
                return;
            }

            patient.category = newCat;
            Debug.Log($"[MainScreen] Patient '{patient.name}' category changed to '{newCat}'");
            if (caseSyncManager != null && !string.IsNullOrEmpty(patient.supabaseId))
            {
                caseSyncManager.MarkCategoryDirty(patient.supabaseId);
                caseSyncManager.EnqueueCategoryChange(patient.supabaseId, newCat);
            }
            // This fully re-renders the list and may also start another startup sync.
            addPatients();
        });
    }

    public void subscriptionInfoTapped()
    {
        if (tacRepository.hasToConfirmTac())
        {
            router.showTacAlert();
            return;
        }
        subscriptionScreenTapped();
    }

    public void subscriptionLevelHasChanged(bool isReadOnly)
    {
        Debug.Log("Main screen subscriptionLevelHasChanged to ReadOnly: " + isReadOnly);
        if (patientCellParent != null)
        {
            setupOnNewLicenseLevel(isReadOnly);
        }
    }

    public void filePicked(string path)
    {
        createPatientFromVis(path);
    }

    public void filePickCanceled()
    {
    }
}
