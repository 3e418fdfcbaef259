/*
 * Shows sync state along the bottom of the canvas with two panels. One is a progress bar driven by
 * the static CaseSyncManager.OnSyncProgress event, and the other is a status line summarising
 * pending, conflicting and local-only cases. Start builds the progress panel when none is
 * assigned, then builds the status line. The two are kept apart: a progress update hides the
 * status line, and the status refresh hides itself while progress is visible. After a finished
 * run, a short timer in Update hides the progress panel and refreshes the status line.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Shows sync progress in a bottom sync panel.
/// Automatically subscribes to CaseSyncManager.OnSyncProgress.
/// 
/// Setup: Add to your Canvas. It auto-creates the progress panel.
/// Or assign progressPanel + progressBar + progressText manually.
/// </summary>
public class SyncProgressUI : MonoBehaviour
{
    [Header("UI References (auto-created if null)")]
    public GameObject progressPanel;
    public Image progressBar;
    public TMP_Text progressText;
    private GameObject statusPanel;
    private TMP_Text statusText;

    /// <summary>
    /// Set only by CreateProgressUI. With a manually assigned panel it stays null, and the bar
    /// width is never changed.
    /// </summary>
    private RectTransform barRT;
    /// <summary>
    /// Seconds left before the progress panel hides; zero or below means no hide is pending.
    /// </summary>
    private float hideTimer = -1f;
    private CaseSyncManager caseSyncManager;

    void OnEnable()
    {
        // The event is static, so the handler is removed again in OnDisable; otherwise a disabled
        // or destroyed component would keep receiving callbacks.
        CaseSyncManager.OnSyncProgress += OnProgress;
    }

    void OnDisable()
    {
        CaseSyncManager.OnSyncProgress -= OnProgress;
    }

    void Start()
    {
        if (progressPanel == null)
        {
            CreateProgressUI();
        }
        progressPanel.SetActive(false);
        CreateStatusIndicator();
    }

    /// <summary>
    /// The status refresh runs on every 120th frame, which is about every two seconds at 60 frames
    /// per second, and is skipped entirely when no status panel was built.
    /// </summary>
    void Update()
    {
        // Periodically refresh the pending-changes indicator
        if (statusPanel != null && Time.frameCount % 120 == 0)
            UpdatePendingStatus();

        if (hideTimer > 0)
        {
            hideTimer -= Time.deltaTime;
            // When the countdown crosses zero, the panel hides and the status line is recomputed
            // in the same frame.
            if (hideTimer <= 0 && progressPanel != null)
            {
                progressPanel.SetActive(false);
                UpdatePendingStatus();
            }
        }
    }

    void OnProgress(string message, float progress01)
    {
        if (progressPanel == null) return;

        // A negative progress value marks a finished run: the current text and bar stay visible,
        // and only the hide countdown starts.
        if (progress01 < 0)
        {
            // Done - hide after delay
            hideTimer = 1.5f;
            return;
        }

        // A value of 1 or more shows this message and also starts the 1.5 second countdown. Any
        // value below 1 cancels a pending hide, so the panel stays up until the next update.
        hideTimer = progress01 >= 1.0f ? 1.5f : -1f;
        progressPanel.SetActive(true);
        progressPanel.transform.SetAsLastSibling(); // ensure it's on top of other UI
        if (statusPanel != null) statusPanel.SetActive(false);

        if (progressText != null)
            progressText.text = message;

        if (barRT != null)
        {
            float barWidth = ((RectTransform)barRT.parent).rect.width;
            // The fill is left-anchored, so its width is the parent strip's width times the
            // clamped progress. For example, a 400-unit strip at 0.25 gives a 100-unit fill.
            barRT.sizeDelta = new Vector2(barWidth * Mathf.Clamp01(progress01), barRT.sizeDelta.y);
        }
    }

    // ---- Status Indicator (pending cases reminder / local-only badge) ----

    int LocalOnlyCount()
    {
        // FindObjectsInactive.Include lets the lookup also find a manager on an inactive object.
        // If none is found, zero local-only cases are reported.
        if (caseSyncManager == null)
            caseSyncManager = FindAnyObjectByType<CaseSyncManager>(FindObjectsInactive.Include);
        return caseSyncManager != null ? caseSyncManager.LocalOnlyCount() : 0;
    }

    bool IsOnline()
    {
        if (caseSyncManager == null)
            caseSyncManager = FindAnyObjectByType<CaseSyncManager>(FindObjectsInactive.Include);
        // Without a manager, the platform's reachability check decides, and any reachable state
        // counts as online.
        return caseSyncManager != null ? caseSyncManager.IsOnline() : (Application.internetReachability != NetworkReachability.NotReachable);
    }

    void UpdatePendingStatus()
    {
        if (statusPanel == null || statusText == null) return;

        // Hide if progress panel is showing
        if (progressPanel != null && progressPanel.activeSelf)
        {
            statusPanel.SetActive(false);
            return;
        }

        LocalCacheManager cache = LocalCacheManager.instance;
        // Without the cache instance, the indicator is hidden rather than showing a count.
        if (cache == null || cache.gameObject == null)
        {
            statusPanel.SetActive(false);
            return;
        }

        var dirty = cache.GetDirtyEntries();
        int localOnly = LocalOnlyCount();

        statusPanel.SetActive(true);

        // When seat-based licensing is on, the trial message takes priority over the offline and
        // pending messages.
        if (TeldezoFeatureFlags.SeatBasedLicensing && SubscriptionRepository.IsTrialPlan)
        {
            statusText.text = "Trial — cases stay on this device (no cloud sync)";
            statusText.color = new Color(0.62f, 0.66f, 0.75f);
            return;
        }

        if (!IsOnline())
        {
            statusText.text = dirty.Count > 0
                ? $"Offline — {dirty.Count} pending (will sync when online)"
                : "Offline — no sync (changes saved locally)";
            statusText.color = new Color(0.93f, 0.5f, 0.3f);
            return;
        }

        int conflictCount = 0;
        foreach (var e in dirty) if (e != null && e.conflictPending) conflictCount++;
        // Entries waiting on a conflict decision are not counted as uploadable. For example, 3
        // dirty entries with 1 conflict give 2 uploadable, and the text reads "2 pending upload ·
        // 1 needs your decision".
        int uploadableCount = dirty.Count - conflictCount;

        if (conflictCount > 0 && uploadableCount == 0)
        {
            // The suffixes agree with the count: one conflict gives "1 case needs", and two give
            // "2 cases need".
            statusText.text = $"{conflictCount} case{(conflictCount>1?"s":"")} need{(conflictCount>1?"":"s")} your decision — open to resolve";
            statusText.color = new Color(1f, 0.6f, 0.1f);
        }
        else if (conflictCount > 0)
        {
            statusText.text = $"{uploadableCount} pending upload · {conflictCount} need{(conflictCount>1?"":"s")} your decision";
            statusText.color = new Color(0.95f, 0.7f, 0.2f);
        }
        else if (uploadableCount > 0)
        {
            statusText.text = $"{uploadableCount} case{(uploadableCount > 1 ? "s" : "")} pending upload...";
            statusText.color = new Color(0.95f, 0.7f, 0.2f);
        }
        else if (localOnly > 0)
        {
            // All caught up, but some cases are kept local-only. Gently remind.
            statusText.text = $"Cloud synced · {localOnly} local-only";
            statusText.color = new Color(0.62f, 0.66f, 0.75f);
        }
        else
        {
            statusText.text = "All cases synced";
            statusText.color = new Color(0.3f, 0.75f, 0.4f);
        }
    }

    void CreateStatusIndicator()
    {
        Canvas canvas = GetComponentInParent<Canvas>();
        // Falls back to the first Canvas in the scene when this object has no Canvas parent. With
        // no canvas at all, no indicator is created, statusPanel stays null, and Update skips its
        // refresh.
        if (canvas == null) canvas = FindObjectOfType<Canvas>();
        if (canvas == null) return;

        statusPanel = new GameObject("SyncStatusIndicator");
        statusPanel.transform.SetParent(canvas.transform, false);

        RectTransform rt = statusPanel.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0, 0);
        rt.anchorMax = new Vector2(1, 0);
        rt.pivot = new Vector2(0.5f, 0);
        // Anchored across the bottom edge with a height of 28 units; a zero width in sizeDelta
        // makes it span the full canvas width.
        rt.sizeDelta = new Vector2(0, 28);
        rt.anchoredPosition = new Vector2(0, 0);

        Image bg = statusPanel.AddComponent<Image>();
        bg.color = new Color(0.10f, 0.10f, 0.15f, 0.85f);

        GameObject textObj = new GameObject("StatusText");
        textObj.transform.SetParent(statusPanel.transform, false);

        RectTransform textRT = textObj.AddComponent<RectTransform>();
        textRT.anchorMin = Vector2.zero;
        textRT.anchorMax = Vector2.one;
        textRT.offsetMin = new Vector2(16, 0);
        textRT.offsetMax = new Vector2(-16, 0);

        statusText = textObj.AddComponent<TextMeshProUGUI>();
        statusText.text = "";
        statusText.fontSize = 12f;
        statusText.color = Color.white;
        statusText.alignment = TextAlignmentOptions.MidlineLeft;

        statusPanel.SetActive(false);
        // Called right after building, so the first text is computed now rather than on the next
        // 120th frame.
        UpdatePendingStatus();
    }

    void CreateProgressUI()
    {
        // Find canvas
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null) canvas = FindObjectOfType<Canvas>();
        if (canvas == null) return;

        // Panel - bottom bar
        progressPanel = new GameObject("SyncProgressPanel");
        progressPanel.transform.SetParent(canvas.transform, false);

        RectTransform panelRT = progressPanel.AddComponent<RectTransform>();
        panelRT.anchorMin = new Vector2(0, 0);
        panelRT.anchorMax = new Vector2(1, 0);
        panelRT.pivot = new Vector2(0.5f, 0);
        panelRT.sizeDelta = new Vector2(0, 48);
        panelRT.anchoredPosition = Vector2.zero;

        Image panelBg = progressPanel.AddComponent<Image>();
        panelBg.color = new Color(0.12f, 0.14f, 0.18f, 0.92f);

        // Progress bar background (thin strip at the bottom)
        GameObject barBgObj = new GameObject("BarBG");
        barBgObj.transform.SetParent(progressPanel.transform, false);

        RectTransform barBgRT = barBgObj.AddComponent<RectTransform>();
        barBgRT.anchorMin = new Vector2(0, 0);
        barBgRT.anchorMax = new Vector2(1, 0);
        barBgRT.pivot = new Vector2(0, 0);
        barBgRT.sizeDelta = new Vector2(0, 4);
        barBgRT.anchoredPosition = Vector2.zero;

        Image barBg = barBgObj.AddComponent<Image>();
        barBg.color = new Color(1f, 1f, 1f, 0.1f);

        // Progress bar fill (blue)
        GameObject barObj = new GameObject("BarFill");
        barObj.transform.SetParent(barBgObj.transform, false);

        barRT = barObj.AddComponent<RectTransform>();
        barRT.anchorMin = new Vector2(0, 0);
        barRT.anchorMax = new Vector2(0, 1);
        barRT.pivot = new Vector2(0, 0.5f);
        // Starts at zero width. Anchors from the bottom to the top of the strip make its height
        // follow the 4-unit strip, and OnProgress sets the width.
        barRT.sizeDelta = new Vector2(0, 0);
        barRT.anchoredPosition = Vector2.zero;

        progressBar = barObj.AddComponent<Image>();
        progressBar.color = new Color(0.22f, 0.6f, 0.95f, 1f);

        // Text label
        GameObject textObj = new GameObject("Label");
        textObj.transform.SetParent(progressPanel.transform, false);

        RectTransform textRT = textObj.AddComponent<RectTransform>();
        textRT.anchorMin = new Vector2(0, 0);
        textRT.anchorMax = new Vector2(1, 1);
        textRT.offsetMin = new Vector2(16, 4);
        textRT.offsetMax = new Vector2(-16, 0);

        progressText = textObj.AddComponent<TextMeshProUGUI>();
        progressText.text = "Syncing...";
        progressText.fontSize = 14f;
        progressText.color = Color.white;
        progressText.alignment = TextAlignmentOptions.MidlineLeft;

        progressPanel.SetActive(false);
    }
}
