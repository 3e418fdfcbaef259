/*
 * Drives one patient card in a list. setupCell fills in the name, lock, jaw icons, preview image
 * and cloud sync state from a Patient, then wires a tap overlay whose Open, Edit and Status
 * buttons call back through patientCellDelegate. A short left click toggles the overlay, and a
 * press held over half a second reports a long tap instead. A static activeCell reference, shared
 * by every card, closes the previously opened card when another is tapped. While enabled, the card
 * listens to CaseSyncManager and redraws its cloud icon and pulsing border when its own patient id
 * changes; taps and sync events read the patient that setupCell stored.
 */
using System.Collections;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

public class PatientCellScript : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
{

    public GameObject upperJawIcon;
    public GameObject lowerJawIcon;
    public GameObject lockHolderGO;

    public TMP_Text nameText;
    public Image previewImage;
    /// <summary>
    /// Overwritten by setupCell. Every callback reaches it through ?., so a null delegate makes
    /// taps do nothing instead of throwing.
    /// </summary>
    public PatientCellDelegate patientCellDelegate;

    // ---- Expanded tap overlay ----
    [Header("Tap Overlay")]
    public GameObject tapOverlay;

    [Header("Action Buttons")]
    public Button openButton;
    public Button editButton;
    public Button statusButton;

    [Header("Sync UI")]
    public Image cloudIcon;
    public Sprite cloudSyncedSprite;
    public Sprite cloudPendingSprite;
    public Sprite cloudUploadSprite;
    public Sprite cloudDownloadSprite;
    public Sprite cloudErrorSprite;
    public Sprite cloudUpdateSprite;
    public Image syncBorderImage;

    public Sprite cantLoadPreviewImage;
    public Sprite defaultJawImage;
    /// <summary>
    /// Side length of the square preview rect used when the patient has no vis file.
    /// </summary>
    public int imageCellSize;
    /// <summary>
    /// Target length of the shorter side of a loaded preview after setupPreview scales it.
    /// </summary>
    public int smallerSideSizeWanted;

    private Patient patient;
    private Coroutine borderAnimCoroutine;
    /// <summary>
    /// Texture and sprite created at runtime and owned by this card. clearRuntimePreview destroys
    /// them before each new preview and in OnDestroy, because Unity does not free runtime-created
    /// textures on its own.
    /// </summary>
    private Texture2D _runtimePreviewTex;
    private Sprite _runtimePreviewSprite;
    /// <summary>
    /// Longest side passed to PngLoader.LoadPNGScaled, so larger previews are downsampled before
    /// they become sprites.
    /// </summary>
    private const int PREVIEW_MAX_PX = 384;
    private static readonly Color BorderColor = new Color(0.35f, 0.65f, 0.98f, 1f);

    // ---- Expanded state ----
    private bool isSelected;

    // Long press detection: track pointer-down time; decide at click.
    // Actions (Open/Edit/Status) live in a button row revealed on tap.
    private float pointerDownTime;

    /// <summary>
    /// Static, so it is shared by all cards. It points at the card whose overlay was last opened,
    /// or is null after that card toggles itself closed.
    /// </summary>
    private static PatientCellScript activeCell;

    public void OnPointerDown(PointerEventData eventData)
    {
        // OnPointerClick subtracts this time stamp to tell a long press from a tap.
        pointerDownTime = Time.time;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only handle left mouse button.
        if (eventData.button != PointerEventData.InputButton.Left) return;

        // Example: pointer down at 10.0 s and click at 10.7 s gives 0.7 > 0.5, so this is a long
        // tap and the overlay is left untouched.
        if (Time.time - pointerDownTime > 0.5f)
        {
            cellTappedLong();
            return;
        }

        OnCardBackgroundTapped();
    }

    // ---- Sync status observer ----
    void OnEnable()
    {
        // Paired with the unsubscribe in OnDisable, so a disabled card is not kept on the static
        // event and does not react while hidden.
        CaseSyncManager.OnPatientSyncStatusChanged += OnSyncStatusChanged;
    }

    void OnDisable()
    {
        CaseSyncManager.OnPatientSyncStatusChanged -= OnSyncStatusChanged;
    }

    public void setupCell(Patient patient, bool isLocked, PatientCellDelegate patientCellDelegate)
    {
        this.patient = patient;
        this.patientCellDelegate = patientCellDelegate;

        // Name
        nameText.text = patient.name;

        // Remove TextButton if present
        var textButton = GetComponent<TextButton>();
        // Any TextButton on the card loses its listeners and is disabled and destroyed, so it no
        // longer reacts to clicks on the card.
        if (textButton != null)
        {
            textButton.onClick.RemoveAllListeners();
            textButton.enabled = false;
            Destroy(textButton);
        }

        // ---- Overlay wiring (live or fallback) ----
        // Find overlay by name if not assigned by Inspector
        if (tapOverlay == null)
        {
            // Includes inactive objects and the card itself, so an overlay that starts hidden is
            // still found. The first exact name match wins.
            Transform[] allChildren = GetComponentsInChildren<Transform>(true);
            foreach (var child in allChildren)
            {
                if (child.name == "TapOverlay")
                {
                    tapOverlay = child.gameObject;
                    break;
                }
            }
        }

        // Find action buttons by name if not assigned by Inspector
        if (openButton == null)
        {
            Transform[] allChildren = GetComponentsInChildren<Transform>(true);
            foreach (var child in allChildren)
            {
                // Both the name and a Button on the same object are required; otherwise the search
                // moves on.
                if (child.name == "Open" && child.GetComponent<Button>() != null)
                {
                    openButton = child.GetComponent<Button>();
                    break;
                }
            }
        }
        if (editButton == null)
        {
            Transform[] allChildren = GetComponentsInChildren<Transform>(true);
            foreach (var child in allChildren)
            {
                if (child.name == "Edit" && child.GetComponent<Button>() != null)
                {
                    editButton = child.GetComponent<Button>();
                    break;
                }
            }
        }
        if (statusButton == null)
        {
            Transform[] allChildren = GetComponentsInChildren<Transform>(true);
            foreach (var child in allChildren)
            {
                if (child.name == "Status" && child.GetComponent<Button>() != null)
                {
                    statusButton = child.GetComponent<Button>();
                    break;
                }
            }
        }

        // If assets missing (not yet set up in editor), build overlay at runtime
        if (tapOverlay == null)
        {
            // Runs only when no overlay was found. CreateTapOverlay also replaces all three button
            // fields with its own buttons, even ones found above.
            tapOverlay = CreateTapOverlay();
        }

        Debug.Log($"[PatientCell] setupCell: openButton={openButton != null}, editButton={editButton != null}, statusButton={statusButton != null}, tapOverlay={tapOverlay != null}");

        // Lock
        setupLock(isLocked);

        // Jaws
        setupJawsIndicators(patient);


        // Preview
        setupPreview(patient);

        RefreshSyncUI();

        // ---- Expanded overlay wiring ----
        isSelected = false;
        // Every setupCell call leaves the card closed, even if it was open for a previous patient.
        SetOverlayVisible(false);
        // Must follow the overlay lookup or creation, because it wires whatever the button fields
        // hold at this point.
        SetupActionButtons();
    }

    private GameObject CreateTapOverlay()
    {
        // Build a full-cell-card-sized dim overlay with three action buttons.
        var cellRT = GetComponent<RectTransform>();
        float cellW = (cellRT != null) ? cellRT.rect.width : 200f;
        float cellH = (cellRT != null) ? cellRT.rect.height : 200f;

        // Overlay root — stretched over the whole cell
        var overlay = new GameObject("TapOverlay");
        overlay.transform.SetParent(transform, false);
        var overlayRT = overlay.AddComponent<RectTransform>();
        // Anchors from 0 to 1 with zero offsets stretch the overlay over the card's full rect at
        // any card size.
        overlayRT.anchorMin = Vector2.zero;
        overlayRT.anchorMax = Vector2.one;
        overlayRT.offsetMin = Vector2.zero;
        overlayRT.offsetMax = Vector2.zero;

        // Dark translucent background
        var bgImg = overlay.AddComponent<Image>();
        bgImg.color = new Color(0f, 0f, 0f, 0.55f);

        // Horizontal layout for the three buttons (centered strip)
        var row = new GameObject("ButtonRow");
        row.transform.SetParent(overlay.transform, false);
        var rowRT = row.AddComponent<RectTransform>();
        // The row spans the full width at the card's vertical centre and is 44 units tall.
        rowRT.anchorMin = new Vector2(0f, 0.5f);
        rowRT.anchorMax = new Vector2(1f, 0.5f);
        rowRT.pivot = new Vector2(0.5f, 0.5f);
        rowRT.sizeDelta = new Vector2(0f, 44f);
        rowRT.anchoredPosition = Vector2.zero;

        var hGroup = row.AddComponent<HorizontalLayoutGroup>();
        hGroup.spacing = 8f;
        hGroup.padding = new RectOffset(12, 12, 0, 0);
        hGroup.childAlignment = TextAnchor.MiddleCenter;
        // With forced expansion and width control, the buttons share the row equally. Example: a
        // 200-wide row minus 24 of padding and 16 of spacing leaves 160, so each of the three gets
        // about 53.3.
        hGroup.childForceExpandWidth = true;
        hGroup.childForceExpandHeight = true;
        hGroup.childControlWidth = true;
        hGroup.childControlHeight = true;

        // Helper: create a small action button with a TMP label
        System.Func<string, GameObject> mkBtn = (label) =>
        {
            var go = new GameObject(label + "Btn");
            go.transform.SetParent(row.transform, false);
            var img = go.AddComponent<Image>();
            // Open gets a solid blue fill; the other two get a faint white fill.
            img.color = label == "Open"
                ? new Color(0.22f, 0.60f, 0.95f, 1f)
                : new Color(1f, 1f, 1f, 0.18f);
            go.AddComponent<Button>();

            var lblGO = new GameObject("Label");
            lblGO.transform.SetParent(go.transform, false);
            var lblRT = lblGO.AddComponent<RectTransform>();
            lblRT.anchorMin = Vector2.zero;
            lblRT.anchorMax = Vector2.one;
            lblRT.offsetMin = Vector2.zero;
            lblRT.offsetMax = Vector2.zero;
            TextMeshProUGUI lbl = lblGO.AddComponent<TextMeshProUGUI>();
            lbl.text = label;
            lbl.fontSize = 13f;
            lbl.fontStyle = FontStyles.Bold;
            lbl.color = Color.white;
            lbl.alignment = TextAlignmentOptions.Center;
            return go;
        };

        GameObject openGo = mkBtn("Open");
        GameObject moveGo = mkBtn("Move");
        GameObject editGo = mkBtn("Edit");

        // Wire buttons
        openButton  = openGo.GetComponent<Button>();
        // The button labelled Move is bound to statusButton, so it starts the category-change
        // flow.
        statusButton = moveGo.GetComponent<Button>();
        editButton  = editGo.GetComponent<Button>();

        return overlay;
    }

    // ---- Expanded overlay ----

    public void OnCardBackgroundTapped()
    {
        // Collapse previously active cell first (tapping another cell closes it)
        if (activeCell != null && activeCell != this)
            activeCell.Collapse();

        // Example: tap card A and it opens, making it activeCell. Tap card B and A collapses while
        // B opens. Tap B again and it closes, leaving activeCell null.
        isSelected = !isSelected;
        SetOverlayVisible(isSelected);
        activeCell = isSelected ? this : null;
    }

    public void Collapse()
    {
        isSelected = false;
        SetOverlayVisible(false);
    }

    void SetOverlayVisible(bool visible)
    {
        // Cards without an overlay object simply skip showing or hiding it.
        if (tapOverlay != null)
            tapOverlay.SetActive(visible);
    }

    private void SetupActionButtons()
    {
        if (openButton != null)
        {
            // Listeners are cleared before adding, so repeated setupCell calls on the same card do
            // not stack handlers and each click fires once.
            openButton.onClick.RemoveAllListeners();
            openButton.onClick.AddListener(cellTapped);
            AddClickBlocker(openButton.gameObject);
            Debug.Log($"[PatientCell] Open button wired for {patient?.name}");
        }
        else
        {
            Debug.LogWarning($"[PatientCell] Open button NOT FOUND for {patient?.name}");
        }

        if (editButton != null)
        {
            editButton.onClick.RemoveAllListeners();
            // The lambda reads patient and patientCellDelegate when clicked, so it uses the values
            // from the latest setupCell.
            editButton.onClick.AddListener(() => patientCellDelegate?.patientCellEditTapped(patient));
            AddClickBlocker(editButton.gameObject);
        }

        if (statusButton != null)
        {
            statusButton.onClick.RemoveAllListeners();
            // The delegate receives a callback. When it reports a new category, the local patient
            // is updated and the overlay closes; until then the overlay stays open.
            statusButton.onClick.AddListener(() => patientCellDelegate?.patientCellCategoryChangeTapped(patient, newCategory =>
            {
                patient.category = newCategory;
                Collapse();
            }));
            AddClickBlocker(statusButton.gameObject);
        }
    }

    // Adds a raycast blocker to a button GameObject so it intercepts pointer events
    private void AddClickBlocker(GameObject go)
    {
        // Adds at most one PointerClickBlocker per button, even across repeated setupCell calls.
        if (go.GetComponent<PointerClickBlocker>() == null)
            go.AddComponent<PointerClickBlocker>();
    }

    // ---- Delegate wrappers (collapse on tap) ----

    public void cellTapped()
    {
        Debug.Log($"[PatientCell] cellTapped for {patient?.name}, delegate={patientCellDelegate != null}");
        // The overlay closes before the delegate is notified.
        Collapse();
        // Show the sync border animation for pending/unknown cells
        if (patient != null)
        {
            // Pending and unknown patients start the border pulse before the delegate opens them.
            // For other statuses the border stays as RefreshSyncUI left it.
            if (patient.syncStatus == "pending" || patient.syncStatus == "unknown")
            {
                StartSyncAnimation();
                patientCellDelegate?.patientCellTapped(patient);
                return;
            }
        }
        patientCellDelegate?.patientCellTapped(patient);
    }

    public void cellTappedEdit()
    {
        Collapse();
        patientCellDelegate?.patientCellEditTapped(patient);
    }

    public void cellTappedStatus()
    {
        // Unlike cellTappedEdit, this leaves the overlay open until the delegate invokes the
        // callback.
        patientCellDelegate?.patientCellCategoryChangeTapped(patient, newCategory =>
        {
            patient.category = newCategory;
            Collapse();
        });
    }

    public void cellTappedLong()
    {
        patientCellDelegate?.patientCellLongTapped(patient);
    }

    void OnSyncStatusChanged(string changedPatientId)
    {
        // The event carries only an id, so every listening card compares it with its own patient
        // and only the match redraws.
        if (patient != null && patient.id == changedPatientId)
        {
            RefreshSyncUI();
        }
    }

    void RefreshSyncUI()
    {
        // Before setupCell stores a patient, sync events change nothing.
        if (patient == null) return;

        // No cloud counterpart: hide the cloud icon.
        if (string.IsNullOrEmpty(patient.supabaseId))
        {
            // A patient without a cloud id gets no icon and no border, whatever its syncStatus is.
            if (cloudIcon != null) cloudIcon.enabled = false;
            StopSyncAnimation();
            return;
        }

        if (cloudIcon != null) cloudIcon.enabled = true;

        switch (patient.syncStatus)
        {
            case "synced":
                SetCloudSprite(cloudSyncedSprite);
                StopSyncAnimation();
                break;

            // Plain "syncing" is treated as an outgoing upload visually.
            case "syncing":
            case "uploading":
                // Each specific sprite falls back to the pending sprite when it is not assigned in
                // the Inspector.
                SetCloudSprite(cloudUploadSprite ?? cloudPendingSprite);
                StartSyncAnimation();
                break;

            case "downloading":
                SetCloudSprite(cloudDownloadSprite ?? cloudPendingSprite);
                StartSyncAnimation();
                break;

            case "error":
                SetCloudSprite(cloudErrorSprite ?? cloudPendingSprite);
                StopSyncAnimation();
                break;

            case "update_available":
                // Two fallbacks are chained here. The icon is tinted orange and the border pulses
                // orange instead of the default blue.
                SetCloudSprite(cloudUpdateSprite ?? cloudDownloadSprite ?? cloudPendingSprite, new Color(1f, 0.6f, 0.1f, 1f));
                StartSyncAnimation(new Color(1f, 0.6f, 0.1f, 1f));
                break;

            case "pending":
            case "pending_category":
                // Upload arrow with orange tint.
                SetCloudSprite(cloudUploadSprite ?? cloudPendingSprite, new Color(1f, 0.6f, 0.1f, 1f));
                StopSyncAnimation();
                break;

            case "cloud":
                // Listed remotely but not downloaded locally.
                SetCloudSprite(cloudPendingSprite);
                StopSyncAnimation();
                break;

            // Any status string not listed above also lands here, showing the pending sprite
            // without animation.
            case "unknown":
            default:
                SetCloudSprite(cloudPendingSprite);
                StopSyncAnimation();
                break;
        }
    }

    private void SetCloudSprite(Sprite sprite, Color? overrideColor = null)
    {
        // A null sprite leaves the previous sprite and tint in place.
        if (cloudIcon == null || sprite == null) return;
        cloudIcon.sprite = sprite;
        // With no override the tint resets to white, so an earlier orange tint does not carry over
        // to a later status.
        cloudIcon.color = overrideColor ?? Color.white;
    }

    private void StartSyncAnimation(Color? borderColor = null)
    {
        if (syncBorderImage == null) return;
        // Border animation is optional — only run if object is active
        if (!gameObject.activeInHierarchy) return;

        syncBorderImage.gameObject.SetActive(true);
        // A running pulse is stopped first, so two loops never write the border colour at once.
        if (borderAnimCoroutine != null)
            StopCoroutine(borderAnimCoroutine);
        borderAnimCoroutine = StartCoroutine(AnimateBorder(borderColor ?? BorderColor));
    }

    private void StopSyncAnimation()
    {
        if (syncBorderImage == null) return;
        if (borderAnimCoroutine != null)
        {
            StopCoroutine(borderAnimCoroutine);
            borderAnimCoroutine = null;
        }
        syncBorderImage.gameObject.SetActive(false);
    }

    private IEnumerator AnimateBorder(Color color)
    {
        syncBorderImage.color = color;
        float t = 0f;
        while (true)
        {
            // t grows by 1.8 per second, so one full sine cycle takes about 0.56 s. The sine's
            // range of -1 to 1 is mapped to 0 to 1, then to an alpha between 0.3 and 1. Example:
            // at t = 0.25, sin(π/2) = 1, which gives alpha 1.
            t += Time.deltaTime * 1.8f;
            float alpha = (Mathf.Sin(t * Mathf.PI * 2f) + 1f) / 2f;
            alpha = Mathf.Lerp(0.3f, 1f, alpha);
            syncBorderImage.color = new Color(color.r, color.g, color.b, alpha);
            yield return null;
        }
    }

    void setupLock(bool isLocked)
    {
        lockHolderGO.SetActive(isLocked);
    }

    void setupJawsIndicators(Patient patient)
    {
        // A positioned .vis config file means the patient has both jaws bundled.
        if (patient.hasNonEmptyVisFile())
        {
            upperJawIcon.SetActive(false);
            lowerJawIcon.SetActive(false);
            return;
        }
        upperJawIcon.SetActive(patient.upperJawUrl != null);
        lowerJawIcon.SetActive(patient.lowerJawUrl != null);
    }

    void clearRuntimePreview()
    {
        // The image's sprite is cleared only if it still shows this card's runtime sprite, so a
        // sprite assigned elsewhere is kept.
        if (previewImage != null && _runtimePreviewSprite != null
            && previewImage.sprite == _runtimePreviewSprite)
        {
            previewImage.sprite = null;
        }
        if (_runtimePreviewSprite != null)
        {
            Destroy(_runtimePreviewSprite);
            _runtimePreviewSprite = null;
        }
        if (_runtimePreviewTex != null)
        {
            Destroy(_runtimePreviewTex);
            _runtimePreviewTex = null;
        }
    }

    void OnDestroy()
    {
        clearRuntimePreview();
    }

    void setupPreview(Patient patient)
    {
        // The previous patient's texture is freed before a new one loads, so a reused card never
        // holds two.
        clearRuntimePreview();
        if (patient.hasNonEmptyVisFile())
        {
            Texture2D tex = null;

            if (tex == null)
                tex = PngLoader.LoadPNGScaled(patient.previewUrl, PREVIEW_MAX_PX);

            // Fallback: scan the .vis folder for a non-empty "*_preview" file.
            if (tex == null && !string.IsNullOrEmpty(patient.visFileUrl))
            {
                try
                {
                    string visAbs = FileLoaderDataSource.getAbsolutePath(patient.visFileUrl);
                    if (visAbs != null && System.IO.File.Exists(visAbs))
                    {
                        string dir = System.IO.Path.GetDirectoryName(visAbs);
                        // Files in the vis folder whose names match *_preview are tried in order.
                        // The first non-empty one that decodes wins.
                        string[] candidates = System.IO.Directory.GetFiles(dir, "*_preview");
                        foreach (var c in candidates)
                        {
                            if (new System.IO.FileInfo(c).Length > 0)
                            {
                                tex = PngLoader.LoadPNGScaled(c, PREVIEW_MAX_PX);
                                if (tex != null)
                                {
                                    // The found path is stored on the patient, so later
                                    // setupPreview calls load it directly instead of scanning
                                    // again.
                                    patient.previewUrl = c;
                                    Debug.Log($"[PatientCell] Found fallback preview: {c}");
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Any IO failure during the scan is logged, and the card falls back to the
                    // default jaw image.
                    Debug.LogWarning($"[PatientCell] Preview fallback failed: {ex.Message}");
                }
            }

            if (tex != null)
            {
                Debug.Log($"Has texture");
                _runtimePreviewTex = tex;
                _runtimePreviewSprite = Sprite.Create(
                    tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f)
                );
                previewImage.sprite = _runtimePreviewSprite;
                // Sets the rect to the texture's pixel size. The scale below then shrinks or grows
                // the whole image.
                previewImage.SetNativeSize();

                var rt = previewImage.gameObject.GetComponent<RectTransform>();
                // Example: a 384×256 texture with smallerSideSizeWanted 120 gives 120 / 256 =
                // 0.46875, so the image is drawn at 180×120.
                float factor = smallerSideSizeWanted / Mathf.Min(rt.sizeDelta.y, rt.sizeDelta.x);
                rt.localScale = new Vector3(factor, factor, 1f);
                return;
            }
        }
        else
        {
            previewImage.gameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(imageCellSize, imageCellSize);
        }
        // Reached with no vis file, or with a vis file but no loadable preview. In the second case
        // the rect keeps its previous size. The scale reset undoes any earlier preview scaling.
        previewImage.sprite = defaultJawImage;
        previewImage.transform.localScale = new Vector3(1f, 1f, 1f);
    }
}
