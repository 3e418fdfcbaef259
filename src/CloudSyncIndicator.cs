using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class CloudSyncIndicator : MonoBehaviour
{
    [Header("Cloud Icon Sprites")]
    public Sprite iconOffline;
    public Sprite iconSynced;
    public Sprite iconError;
    public Sprite iconDownload;
    public Sprite iconUpload;

    [Header("UI Reference")]
    public Image cloudImage;

    private enum SyncState
    {
        Unknown,
        Synced,
        Uploading,
        Downloading,
        Pending,
        Offline,
        Error
    }

    private SyncState currentState = SyncState.Unknown;
    private float pulseTimer = 0f;
    private float pulseSpeed;
    private float pulseMinAlpha = 1f;
    private Color baseColor = Color.white;
    private Vector3 baseScale = Vector3.one;
    private float stateAlpha = 1f;
    private const float ERROR_HOLD_SECONDS = 12f;
    private float errorHoldUntil;
    private const float BUSY_WATCHDOG_SECONDS = 180f;
    private float busyWatchdogAt;

    void Start()
    {
        if (cloudImage == null)
        {
            cloudImage = GetComponent<Image>();
        }

        // Tap-to-sync: wire up the button on this widget.
        Button syncButton = GetComponent<Button>();
        if (syncButton != null)
        {
            syncButton.onClick.AddListener(OnCloudTapped);
        }

        if (TeldezoFeatureFlags.SyncIndicatorUx)
        {
            if (cloudImage == null)
            {
                return; // Don't poll on a dead widget.
            }

            // Remember the widget's own colour/scale so our motion never stomps
            // on it, then capture real state.
            baseColor = cloudImage.color;
            baseScale = transform.localScale;
            // A zero base scale would keep the icon invisible through every wobble and reset, so
            // it falls back to one.
            if (baseScale == Vector3.zero)
            {
                baseScale = Vector3.one;
            }

            if (syncButton == null)
            {
                Debug.LogWarning("[CloudSyncIndicator] No Button component — tap-to-sync is disabled.");
            }

            // Real state from FIRST PAINT: on launch the cloud renders the
            // truth (Pending / Offline / Synced) instead of an optimistic green.
            RefreshState();
        }
        else
        {
            UpdateVisuals(SyncState.Synced);
        }
    }

    void OnEnable()
    {
        CaseSyncManager.OnSyncProgress += OnSyncProgress;
    }

    void OnDisable()
    {
        CaseSyncManager.OnSyncProgress -= OnSyncProgress;

        // Hand colour/scale back to the widget so the next (reused) screen
        // paints its own tint instead of whatever state we last showed.
        if (TeldezoFeatureFlags.SyncIndicatorUx && cloudImage != null)
        {
            cloudImage.color = baseColor;
            transform.localScale = baseScale;
        }
    }

    void Update()
    {
        if (cloudImage == null) return;

        if (TeldezoFeatureFlags.SyncIndicatorUx)
        {
            bool busy = currentState == SyncState.Uploading
                        || currentState == SyncState.Downloading;

            float alpha = stateAlpha;
            float wave = 1f;
            if (pulseSpeed > 0f)
            {
                pulseTimer += Time.deltaTime * pulseSpeed;
                // Sin maps to 0..1; with pulseMinAlpha 0.35 the busy alpha swings between 0.35 and
                // 1 times stateAlpha, and the scale between 0.9 and 1.1 of baseScale.
                wave = (Mathf.Sin(pulseTimer) + 1f) / 2f; // 0..1 breathing
                alpha *= Mathf.Lerp(pulseMinAlpha, 1f, wave);
                if (busy)
                {
                    // Gentle size wobble while busy.
                    transform.localScale = baseScale * Mathf.Lerp(0.9f, 1.1f, wave);
                }
                else if (transform.localScale != baseScale)
                {
                    transform.localScale = baseScale;
                }
            }
            else if (transform.localScale != baseScale)
            {
                transform.localScale = baseScale;
            }

            Color tint = baseColor;
            // Alpha multiplies the widget's own alpha rather than replacing it, so a
            // half-transparent base stays half-transparent at full state strength.
            tint.a = baseColor.a * alpha;
            // Writing colour only when it differs avoids marking the graphic dirty every frame on
            // still states.
            if (cloudImage.color != tint)
            {
                cloudImage.color = tint;
            }

            if (busy)
            {
                // Self-heal: if nothing reported progress for a while
                // (dropped event / bypassed path), recompute.
                if (Time.unscaledTime - busyWatchdogAt > BUSY_WATCHDOG_SECONDS)
                {
                    Debug.LogWarning("[CloudSyncIndicator] Busy state timed out — recomputing.");
                    busyWatchdogAt = Time.unscaledTime;
                    RefreshState();
                }
            }
            else if (Time.frameCount % 120 == 0)
            {
                // Passive connectivity self-heal: the dirty queue never sees a
                // connection *return* (no entry changes while there's no work),
                // so without this the icon would sit on "Pending" until the
                // next clean. A periodic glance keeps it truthful.
                RefreshState();
            }
            return;
        }

        // Busy wobble whenever a sync is actually running.
        if (currentState == SyncState.Uploading || currentState == SyncState.Downloading)
        {
            // Legacy wobble uses a fixed scale around one, ignoring the widget's own scale.
            pulseTimer += Time.deltaTime * 2.5f;
            float wobble = Mathf.Lerp(0.95f, 1.05f, (Mathf.Sin(pulseTimer) + 1f) / 2f);
            transform.localScale = Vector3.one * wobble;
        }
        else if (transform.localScale != Vector3.one)
        {
            transform.localScale = Vector3.one;
        }

        // Self-heal: if nothing changes the queue (a clean / a revert /
        // connectivity returning *to* zero work), a stale "pending" would sit
        // on screen. A periodic check keeps it honest without checking
        // every frame.
        if (Time.frameCount % 120 == 0
            && currentState != SyncState.Uploading
            && currentState != SyncState.Downloading)
        {
            RefreshState();
        }
    }

    private void OnCloudTapped()
    {
        if (currentState == SyncState.Uploading || currentState == SyncState.Downloading)
        {
            Debug.Log("[CloudSyncIndicator] Sync already in progress.");
            return;
        }

        // Tapping out of a case: persist the open workspace first, THEN kick
        // the case upload — so the upload carries finished work.
        WorkspaceLoader wl = null;
        if (TeldezoFeatureFlags.SyncIndicatorUx)
        {
            // Inactive-inclusive: keep the lookup tolerant of activation state.
            wl = Object.FindAnyObjectByType<WorkspaceLoader>(FindObjectsInactive.Include);

            if (wl != null)
            {
                // Manual tap = consent to try again: forget any visible hold.
                errorHoldUntil = 0f;
                // Save runs only when the workspace allows saving; an unsaveable workspace still
                // proceeds to the upload path.
                if (wl.canSave)
                {
                    // Say so instead of a silent "uploaded" that carried an
                    // unsaved workspace.
                    if (wl.visFileBusy)
                    {
                        Debug.LogWarning("[CloudSyncIndicator] Save skipped — vis file is busy. Sync not started.");
                        // enterError clears nothing itself, but errorHoldUntil was zeroed above so
                        // this tap sets a fresh 12 s hold.
                        enterError();
                        return;
                    }

                    // Guarded save; a refused or failed save doesn't start a sync.
                    if (!wl.trySaveWorkspace())
                    {
                        Debug.LogWarning("[CloudSyncIndicator] Save refused or failed — sync not started.");
                        enterError();
                        return;
                    }
                }
            }
        }

        // The reachability check runs after the save, so the workspace is persisted locally even
        // when the upload cannot start.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            Debug.Log("[CloudSyncIndicator] Offline — cannot force sync.");
            UpdateVisuals(SyncState.Offline);
            return;
        }

        Debug.Log("[CloudSyncIndicator] User tapped cloud — forcing sync...");

        CaseSyncManager manager = Object.FindAnyObjectByType<CaseSyncManager>(FindObjectsInactive.Include);
        if (manager == null)
        {
            if (TeldezoFeatureFlags.SyncIndicatorUx)
            {
                Debug.LogWarning("[CloudSyncIndicator] CaseSyncManager not found — cannot sync.");
                enterError();
            }
            return;
        }

        // With a workspace loader present, ForceSync is never called; only the open case is
        // uploaded or nothing is.
        if (wl != null)
        {
            IosAppInfo info = wl.getIosAppInfo();
            if (!string.IsNullOrEmpty(info.patientSupabaseId))
            {
                // The open case is uploaded directly.
                manager.ForceUploadOpenCase(info.patientSupabaseId, info.visFileUrl);
                return;
            }

            // Local-only case: nothing to upload, but make that state visible.
            Debug.Log("[CloudSyncIndicator] Local-only case — saved on this device, nothing to upload.");
            // No upload is started for a local-only case, so the icon reflects the queue rather
            // than a busy state.
            RefreshState();
            return;
        }

        manager.ForceSync();
    }

    private void OnSyncProgress(string message, float progress)
    {
        if (TeldezoFeatureFlags.SyncIndicatorUx)
        {
            if (progress < 0f)
            {
                // A *failed* pass shows the error icon for a short hold
                // (distinct from offline/pending); any other terminal state
                // re-reads the real queue.
                if (message != null
                    && message.ToLowerInvariant().Contains("fail"))
                {
                    enterError();
                }
                else
                {
                    RefreshState();
                }
                return;
            }

            // Any live progress ends a visible error and feeds the watchdog.
            errorHoldUntil = 0f;
            // Each progress event pushes the watchdog deadline forward, so a long but live upload
            // never trips the 180 s reset.
            busyWatchdogAt = Time.unscaledTime;

            // Honest Downloading vs Uploading (the messages already said which).
            if (message != null && message.ToLowerInvariant().StartsWith("download"))
            {
                UpdateVisuals(SyncState.Downloading);
            }
            else if (progress < 1f)
            {
                UpdateVisuals(SyncState.Uploading);
            }
            else
            {
                // Progress of 1 or more is not trusted as Synced; the dirty queue decides between
                // Pending and Synced.
                RefreshState();
            }
            return;
        }

        // Legacy behaviour: an error just re-reads the real queue.
        if (progress < 0f)
        {
            RefreshState();
            return;
        }

        if (message != null && message.ToLower().Contains("download"))
        {
            UpdateVisuals(SyncState.Downloading);
        }
        else if (progress < 1f)
        {
            UpdateVisuals(SyncState.Uploading);
        }
        else
        {
            UpdateVisuals(SyncState.Synced);
        }
    }

    private void RefreshState()
    {
        bool isConnected = Application.internetReachability != NetworkReachability.NotReachable;

        if (TeldezoFeatureFlags.SyncIndicatorUx)
        {
            // The error hold only blocks recomputes while the state is still Error and the clock
            // is before errorHoldUntil; once the hold expires, the next periodic refresh replaces
            // it. A hold of 0 never blocks.
            if (currentState == SyncState.Error && Time.unscaledTime < errorHoldUntil)
            {
                return; // Hold the error so it reads, then recompute once.
            }

            // Trial workspaces are never uploaded — don't let the queue paint
            // them as permanently dirty.
            if (!isConnected
                || (TeldezoFeatureFlags.SeatBasedLicensing && SubscriptionRepository.IsTrialPlan))
            {
                UpdateVisuals(SyncState.Offline);
            }
            else
            {
                LocalCacheManager cache = LocalCacheManager.instance;
                // The gameObject check also catches a destroyed Unity object whose managed
                // reference is still non-null.
                if (cache == null || cache.gameObject == null)
                {
                    // Nothing cached yet doesn't mean "synced" — show the honest pending look.
                    UpdateVisuals(SyncState.Pending);
                }
                else
                {
                    UpdateVisuals(cache.GetDirtyEntries().Count > 0 ? SyncState.Pending : SyncState.Synced);
                }
            }
            return;
        }

        LocalCacheManager manager = LocalCacheManager.instance;
        if (manager == null || manager.gameObject == null)
        {
            UpdateVisuals(isConnected ? SyncState.Synced : SyncState.Offline);
            return;
        }

        List<PatientSyncEntry> dirtyEntries = manager.GetDirtyEntries();
        
        if (!isConnected)
        {
            UpdateVisuals(SyncState.Offline);
        }
        else if (dirtyEntries.Count > 0)
        {
            UpdateVisuals(SyncState.Pending);
        }
        else
        {
            UpdateVisuals(SyncState.Synced);
        }
    }

    private void UpdateVisuals(SyncState state)
    {
        // Early return on an unchanged state keeps pulseTimer running, so a repeated refresh every
        // 120 frames never restarts the breathing; it also means the sprite is only set on a real
        // transition.
        if (state == currentState) return;

        currentState = state;
        pulseTimer = 0f;

        if (cloudImage == null) return;

        switch (state)
        {
            case SyncState.Synced:
                cloudImage.sprite = iconSynced;
                break;
            case SyncState.Uploading:
                cloudImage.sprite = iconUpload;
                break;
            case SyncState.Downloading:
                cloudImage.sprite = iconDownload;
                break;
            case SyncState.Pending:
                // Pending reuses the upload sprite; it is told apart from Uploading only by its
                // lower 0.45 alpha and the absence of motion.
                cloudImage.sprite = iconUpload;
                break;
            case SyncState.Offline:
                cloudImage.sprite = iconOffline;
                break;
            case SyncState.Error:
                cloudImage.sprite = iconError;
                break;
        }

        // Without the flag only the sprite changes, so stateAlpha and pulse settings keep whatever
        // values they last held.
        if (!TeldezoFeatureFlags.SyncIndicatorUx)
        {
            return;
        }

        // Per-state motion language:
        switch (state)
        {
            case SyncState.Uploading:
            case SyncState.Downloading:
                // Busy: readable, wobbling, soft breathing.
                stateAlpha = 1f; pulseSpeed = 5.5f; pulseMinAlpha = 0.35f;
                // Entering a busy state starts the watchdog window even before the first progress
                // event.
                busyWatchdogAt = Time.unscaledTime;
                break;
            case SyncState.Pending:
                // Waiting: quieter, still.
                stateAlpha = 0.45f; pulseSpeed = 0f; pulseMinAlpha = 1f;
                break;
            case SyncState.Error:
                // Noticed: full strength, slow gentle pulse.
                stateAlpha = 1f; pulseSpeed = 2.2f; pulseMinAlpha = 0.5f;
                break;
            case SyncState.Offline:
                // Unreachable: present but quiet, no alarm.
                stateAlpha = 0.5f; pulseSpeed = 0f; pulseMinAlpha = 1f;
                break;
            default:
                stateAlpha = 1f; pulseSpeed = 0f; pulseMinAlpha = 1f;
                break;
        }
    }

    /// <summary>A failed pass shows the visible error state for a short
    /// dwell (versus silent offline icon) before everything recomputes.</summary>
    private void enterError()
    {
        if (!TeldezoFeatureFlags.SyncIndicatorUx) return;
        // With no network an error would be indistinguishable from being offline, so the quieter
        // offline look wins and no hold is set.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            UpdateVisuals(SyncState.Offline);
            return;
        }
        // Unscaled time, so a paused or slowed timeScale does not stretch the 12 second error
        // dwell.
        errorHoldUntil = Time.unscaledTime + ERROR_HOLD_SECONDS;
        UpdateVisuals(SyncState.Error);
    }
}
