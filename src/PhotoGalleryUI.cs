/*
 * Builds and drives a photo gallery overlay entirely from code: a header, a scrolling three-column
 * thumbnail grid and a full-screen viewer, with a confirm dialog for setting an avatar or deleting
 * a photo. The photo list comes from a PhotoGallerySyncManager, which is found lazily and cached,
 * and whose sync event rebuilds the grid while the gallery is open. Grid cells, the full-screen
 * view and the action buttons all index into the shared photoFiles list, so that list is replaced
 * on every refresh and the indices are re-clamped afterwards. Runtime textures are destroyed by
 * hand whenever cells are rebuilt or the full-screen image is replaced.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.IO;

/// <summary>
/// Photo gallery overlay with grid view, full-screen view, sync-aware delete & avatar.
/// Built programmatically — no Inspector wiring needed.
/// </summary>
public class PhotoGalleryUI : MonoBehaviour
{
    /// <summary>
    /// Paths shown in the grid, in display order; each cell's index and fullScreenIndex refer to
    /// positions in this list, and it is replaced wholesale by every RefreshGrid.
    /// </summary>
    private List<string> photoFiles = new List<string>();
    /// <summary>
    /// Cached by GetSyncManager; stays null until a lookup succeeds, so every call searches again
    /// until then.
    /// </summary>
    private PhotoGallerySyncManager syncManager;

    /// <summary>
    /// Gates Update's keyboard handling and the sync-triggered refresh.
    /// </summary>
    private bool isGalleryOpen = false;
    private bool isFullScreen = false;
    private int fullScreenIndex = 0;

    private GameObject overlayGO;
    private GameObject gridContainer;
    private GameObject fullScreenView;
    private RawImage fullScreenImage;
    private Text counterText;
    private Text emptyText;
    private GameObject confirmDialog;
    private Text confirmMessage;
    /// <summary>
    /// Action that the dialog's Yes button runs; each ShowConfirmDialog call replaces it, so only
    /// the latest request can run.
    /// </summary>
    private Action onConfirmYes;

    /// <summary>
    /// Shared palette; buttonColor is the default for CreateButton, and dangerColor and starColor
    /// are applied over it afterwards.
    /// </summary>
    private static readonly Color bgColor = new Color(0.05f, 0.05f, 0.10f, 0.95f);
    private static readonly Color headerColor = new Color(0.12f, 0.14f, 0.18f, 1f);
    private static readonly Color buttonColor = new Color(0.18f, 0.55f, 0.95f, 1f);
    private static readonly Color dangerColor = new Color(0.85f, 0.25f, 0.20f, 1f);
    private static readonly Color starColor = new Color(0.95f, 0.75f, 0.15f, 1f);

    void Start()
    {
        // Deactivating the object also stops Update and leaves the button unwired, so the gallery
        // cannot open.
        if (!TeldezoFeatureFlags.GalleryEnabled)
        {
            gameObject.SetActive(false);
            return;
        }

        var btn = GetComponent<Button>();
        if (btn != null)
        {
            // The gallery is toggled by a Button on this same object, if one exists.
            btn.onClick.AddListener(ToggleGallery);
        }
    }

    /// <summary>
    /// Looks up the manager in three steps and stops at the first hit: any loaded instance, then a
    /// component on the object named "DataSources", then Resources.FindObjectsOfTypeAll, which also
    /// finds inactive objects.
    /// </summary>
    private PhotoGallerySyncManager GetSyncManager()
    {
        // Returning early once cached means the sync handler below is subscribed only on the call
        // that first finds the manager.
        if (syncManager != null) return syncManager;
        syncManager = FindAnyObjectByType<PhotoGallerySyncManager>();
        if (syncManager == null)
        {
            GameObject ds = GameObject.Find("DataSources");
            if (ds != null) syncManager = ds.GetComponent<PhotoGallerySyncManager>();
        }
        if (syncManager == null)
        {
            var all = Resources.FindObjectsOfTypeAll<PhotoGallerySyncManager>();
            if (all != null && all.Length > 0) syncManager = all[0];
        }
        if (syncManager != null)
        {
            // A sync only rebuilds the grid while the gallery is visible; a closed gallery picks
            // up the new photos on its next OpenGallery.
            syncManager.OnPhotosSynced += (id) => { if (isGalleryOpen) RefreshGrid(); };
            UnityEngine.Debug.Log("[PhotoGalleryUI] Found PhotoGallerySyncManager");
        }
        else
            UnityEngine.Debug.LogError("[PhotoGalleryUI] PhotoGallerySyncManager NOT FOUND with ANY method!");
        return syncManager;
    }

    void Update()
    {
        if (!isGalleryOpen) return;

        // Escape backs out one level at a time: the full-screen view first, then the whole
        // gallery.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (isFullScreen) CloseFullScreen();
            else CloseGallery();
        }

        if (isFullScreen)
        {
            if (Input.GetKeyDown(KeyCode.LeftArrow)) NavigatePhoto(-1);
            if (Input.GetKeyDown(KeyCode.RightArrow)) NavigatePhoto(1);

            // zoom with mouse scroll
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            // The scroll delta is scaled by 2 and the zoom is clamped to 0.5–5; for example,
            // scroll 0.1 at scale 1 gives 1.2. NavigatePhoto and CloseFullScreen set it back to 1.
            if (Mathf.Abs(scroll) > 0.01f && fullScreenImage != null)
            {
                RectTransform rt = fullScreenImage.rectTransform;
                float scale = Mathf.Clamp(rt.localScale.x + scroll * 2f, 0.5f, 5f);
                rt.localScale = new Vector3(scale, scale, 1f);
            }
        }
    }

    // ==========================================
    // Photo source: current patient's local photos
    // ==========================================

    private List<string> FindCurrentPatientPhotos()
    {
        // Starts as an empty list, so a missing manager or a caught exception still yields an
        // empty gallery rather than null.
        List<string> local = new List<string>();
        try
        {
            var mgr = GetSyncManager();
            if (mgr != null)
            {
                // Null is passed through to the manager as the argument; whatever list it returns
                // is used as-is.
                local = mgr.GetLocalPhotoFiles(null);

                // Both branches return the same list; the check only decides which message is
                // logged.
                if (local.Count > 0 || mgr.HasPatientContext())
                {
                    UnityEngine.Debug.Log($"[PhotoGalleryUI] Using sync manager: {local.Count} photos for current patient");
                    return local;
                }
            }
            UnityEngine.Debug.Log("[PhotoGalleryUI] No patient context available — showing empty gallery");
            return local;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("[PhotoGalleryUI] FindCurrentPatientPhotos failed: " + e.Message);
        }
        return local;
    }

    // ==========================================
    // Open / Close
    // ==========================================

    public void ToggleGallery()
    {
        if (isGalleryOpen) CloseGallery();
        else OpenGallery();
    }

    public void OpenGallery()
    {
        // The UI is built on first open, because RefreshGrid needs gridContainer and emptyText to
        // exist.
        if (overlayGO == null) BuildUI();
        isGalleryOpen = true;
        overlayGO.SetActive(true);
        RefreshGrid();
    }

    /// <summary>
    /// Hiding the overlay hides the grid and the full-screen view together; clearing both flags
    /// stops Update from acting on either.
    /// </summary>
    public void CloseGallery()
    {
        isGalleryOpen = false;
        isFullScreen = false;
        if (overlayGO != null) overlayGO.SetActive(false);
    }

    // ==========================================
    // Build UI
    // ==========================================

    private void BuildUI()
    {
        // Sort order 100 draws this canvas above screen-space canvases with a lower order.
        overlayGO = new GameObject("PhotoGalleryOverlay");
        Canvas c = overlayGO.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 100;
        CanvasScaler scaler = overlayGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        overlayGO.AddComponent<GraphicRaycaster>();

        GameObject bg = CreatePanel(overlayGO, "Background", bgColor);
        // A full-size background button, so a click that reaches the background can leave
        // full-screen mode.
        bg.AddComponent<Button>().onClick.AddListener(() => { if (isFullScreen) CloseFullScreen(); });

        // Header bar
        GameObject header = CreatePanel(overlayGO, "Header", headerColor);
        RectTransform hdrRt = header.GetComponent<RectTransform>();
        hdrRt.anchorMin = new Vector2(0f, 1f);
        hdrRt.anchorMax = new Vector2(1f, 1f);
        hdrRt.pivot = new Vector2(0.5f, 1f);
        hdrRt.sizeDelta = new Vector2(0f, 60f);

        // The title stretches across the header but stops 70 units short of the right edge,
        // leaving room for the 60-unit close button.
        RectTransform titleRt = CreateText(header, "Gallery", 24, TextAnchor.MiddleLeft).GetComponent<RectTransform>();
        titleRt.anchorMin = new Vector2(0f, 0f);
        titleRt.anchorMax = new Vector2(1f, 1f);
        titleRt.offsetMin = new Vector2(20f, 0f);
        titleRt.offsetMax = new Vector2(-70f, 0f);

        RectTransform closeBtnRt = CreateButton(header, "X", 30, () => CloseGallery()).GetComponent<RectTransform>();
        closeBtnRt.anchorMin = new Vector2(1f, 0f);
        closeBtnRt.anchorMax = new Vector2(1f, 1f);
        closeBtnRt.pivot = new Vector2(1f, 0.5f);
        closeBtnRt.sizeDelta = new Vector2(60f, 0f);

        // ScrollView
        GameObject scrollViewGO = new GameObject("ScrollView");
        scrollViewGO.transform.SetParent(overlayGO.transform, false);
        RectTransform svRt = scrollViewGO.AddComponent<RectTransform>();
        svRt.anchorMin = new Vector2(0.05f, 0.02f);
        svRt.anchorMax = new Vector2(0.95f, 1f);
        svRt.offsetMin = new Vector2(0f, 10f);
        // The top offset of -70 keeps the scroll area below the 60-unit header, with a 10-unit
        // gap.
        svRt.offsetMax = new Vector2(0f, -70f);

        GameObject viewport = new GameObject("Viewport");
        viewport.transform.SetParent(scrollViewGO.transform, false);
        RectTransform viewRt = viewport.AddComponent<RectTransform>();
        viewRt.anchorMin = Vector2.zero;
        viewRt.anchorMax = Vector2.one;
        viewRt.offsetMin = Vector2.zero;
        viewRt.offsetMax = Vector2.zero;
        // A clear Image makes empty space inside the viewport a raycast target, so drags there
        // still reach the ScrollRect; RectMask2D clips cells to the viewport.
        viewport.AddComponent<Image>().color = Color.clear;
        viewport.AddComponent<RectMask2D>();

        gridContainer = new GameObject("GridContent");
        gridContainer.transform.SetParent(viewport.transform, false);
        RectTransform contentRt = gridContainer.AddComponent<RectTransform>();
        // Content is pinned to the top and grows downward, because the fitter sets its height to
        // the grid's preferred height.
        contentRt.anchorMin = new Vector2(0, 1);
        contentRt.anchorMax = new Vector2(1, 1);
        contentRt.pivot = new Vector2(0.5f, 1f);
        contentRt.sizeDelta = new Vector2(0, 0);

        ContentSizeFitter fitter = gridContainer.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        GridLayoutGroup grid = gridContainer.AddComponent<GridLayoutGroup>();
        // Three fixed columns of 280×210 cells. With 7 photos there are 3 rows, so the height is
        // 10+3·210+2·10+10 = 670, and the width is 10+3·280+2·10+10 = 880.
        grid.cellSize = new Vector2(280, 210);
        grid.spacing = new Vector2(10, 10);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 3;
        grid.childAlignment = TextAnchor.UpperCenter;
        grid.padding = new RectOffset(10, 10, 10, 10);

        ScrollRect scroll = scrollViewGO.AddComponent<ScrollRect>();
        scroll.content = contentRt;
        scroll.viewport = viewRt;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.scrollSensitivity = 30f;

        // The empty-state text sits over the middle of the overlay and is shown only when the list
        // is empty.
        emptyText = CreateText(overlayGO, "No photos yet.\nTake a screenshot or upload from the SaaS dashboard.", 18, TextAnchor.MiddleCenter).GetComponent<Text>();
        RectTransform emptyTextRt = emptyText.GetComponent<RectTransform>();
        emptyTextRt.anchorMin = new Vector2(0.1f, 0.3f);
        emptyTextRt.anchorMax = new Vector2(0.9f, 0.7f);
        emptyText.color = new Color(1f, 1f, 1f, 0.5f);

        // The full-screen view is created after the grid, so sibling order draws it on top of the
        // grid.
        BuildFullScreenView();
        // The overlay starts hidden; OpenGallery shows it right after building.
        overlayGO.SetActive(false);
    }

    private void BuildFullScreenView()
    {
        // An almost opaque full-size panel, kept inactive until OpenFullScreen.
        fullScreenView = CreatePanel(overlayGO, "FullScreenView", new Color(0f, 0f, 0f, 0.98f));
        fullScreenView.SetActive(false);

        GameObject imgGO = new GameObject("FullImage");
        imgGO.transform.SetParent(fullScreenView.transform, false);
        fullScreenImage = imgGO.AddComponent<RawImage>();
        // Adding RawImage, a Graphic, brings a RectTransform with it, so GetComponent is enough
        // here.
        RectTransform imgRt = imgGO.GetComponent<RectTransform>();
        // These anchors are the default image box; ShowCurrentPhoto resets them before fitting
        // each photo.
        imgRt.anchorMin = new Vector2(0.05f, 0.10f);
        imgRt.anchorMax = new Vector2(0.95f, 0.90f);
        imgRt.offsetMin = Vector2.zero;
        imgRt.offsetMax = Vector2.zero;

        counterText = CreateText(fullScreenView, "1/1", 18, TextAnchor.MiddleCenter).GetComponent<Text>();
        RectTransform counterRt = counterText.GetComponent<RectTransform>();
        counterRt.anchorMin = new Vector2(0.4f, 0.92f);
        counterRt.anchorMax = new Vector2(0.6f, 0.98f);

        RectTransform leftRt = CreateButton(fullScreenView, "<", 40, () => NavigatePhoto(-1)).GetComponent<RectTransform>();
        leftRt.anchorMin = new Vector2(0f, 0.4f);
        leftRt.anchorMax = new Vector2(0.05f, 0.6f);

        RectTransform rightRt = CreateButton(fullScreenView, ">", 40, () => NavigatePhoto(1)).GetComponent<RectTransform>();
        rightRt.anchorMin = new Vector2(0.95f, 0.4f);
        rightRt.anchorMax = new Vector2(1f, 0.6f);

        RectTransform fsCloseRt = CreateButton(fullScreenView, "X", 30, CloseFullScreen).GetComponent<RectTransform>();
        fsCloseRt.anchorMin = new Vector2(0.92f, 0.92f);
        fsCloseRt.anchorMax = new Vector2(0.98f, 0.98f);

        // Avatar (☆) button
        GameObject avatarBtn = CreateButton(fullScreenView, "★ Avatar", 16, OnSetAvatar);
        avatarBtn.GetComponent<Image>().color = starColor;
        RectTransform avatarRt = avatarBtn.GetComponent<RectTransform>();
        // The avatar and delete buttons sit side by side, centred at the bottom across 35–65% of
        // the width.
        avatarRt.anchorMin = new Vector2(0.35f, 0.02f);
        avatarRt.anchorMax = new Vector2(0.50f, 0.07f);

        // Delete button
        GameObject deleteBtn = CreateButton(fullScreenView, "Delete", 16, OnDeleteCurrent);
        deleteBtn.GetComponent<Image>().color = dangerColor;
        RectTransform deleteRt = deleteBtn.GetComponent<RectTransform>();
        deleteRt.anchorMin = new Vector2(0.50f, 0.02f);
        deleteRt.anchorMax = new Vector2(0.65f, 0.07f);
    }

    // ==========================================
    // Refresh grid from disk
    // ==========================================

    private void RefreshGrid()
    {
        UnityEngine.Debug.Log("[PhotoGalleryUI] RefreshGrid called");
        photoFiles = FindCurrentPatientPhotos();
        UnityEngine.Debug.Log($"[PhotoGalleryUI] RefreshGrid: found {photoFiles.Count} photos");

        // Thumbnail textures are runtime objects and are not freed with their GameObjects, so each
        // one is destroyed before its cell. Destroy is deferred, which keeps this enumeration of
        // the children intact.
        foreach (Transform child in gridContainer.transform)
        {
            var raw = child.GetComponentInChildren<RawImage>();
            if (raw != null && raw.texture != null) Destroy(raw.texture);
            Destroy(child.gameObject);
        }

        emptyText.gameObject.SetActive(photoFiles.Count == 0);

        for (int i = 0; i < photoFiles.Count; i++)
        {
            // The loop index is copied so each cell's click handler keeps its own position.
            int index = i;
            string path = photoFiles[i];
            CreatePhotoCell(path, index);
        }

        // Forcing the canvas and layout update resizes the content now rather than on the next
        // frame, so the scroll range matches the new grid.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(
            gridContainer.GetComponent<RectTransform>());
    }

    private void CreatePhotoCell(string path, int index)
    {
        GameObject cell = new GameObject($"PhotoCell_{index}");
        cell.transform.SetParent(gridContainer.transform, false);
        cell.AddComponent<Image>().color = new Color(0.15f, 0.17f, 0.22f, 1f);
        // The cell and its button exist before the thumbnail loads, so a photo whose thumbnail
        // fails to load stays clickable as a blank tile.
        cell.AddComponent<Button>().onClick.AddListener(() => OpenFullScreen(index));

        try
        {
            // Downscale instead of full-res to limit GPU memory use
            Texture2D tex = PngLoader.LoadPNGScaled(path, 512);
            // A null texture leaves the cell as a plain background tile.
            if (tex == null) return;

            GameObject thumbGO = new GameObject("Thumb");
            thumbGO.transform.SetParent(cell.transform, false);
            RawImage thumb = thumbGO.AddComponent<RawImage>();
            thumb.texture = tex;

            RectTransform thumbRt = thumbGO.GetComponent<RectTransform>();
            thumbRt.anchorMin = Vector2.zero;
            thumbRt.anchorMax = Vector2.one;
            thumbRt.offsetMin = new Vector2(4, 4);
            thumbRt.offsetMax = new Vector2(-4, -4);

            float texW = (float)tex.width;
            float texH = (float)tex.height;
            float aspect = texW / texH;
            // Letterboxes the thumbnail inside the 280×210 cell (aspect 1.333). A 1920×1080 photo
            // (1.778) gives ratio 0.75 and y anchors 0.125–0.875. A 1080×1920 photo (0.5625) gives
            // ratio 0.422 and x anchors 0.289–0.711.
            float cellAspect = 280f / 210f;
            if (aspect > cellAspect)
            {
                float ratio = cellAspect / aspect;
                thumbRt.anchorMin = new Vector2(0f, 0.5f - ratio / 2f);
                thumbRt.anchorMax = new Vector2(1f, 0.5f + ratio / 2f);
            }
            else
            {
                float ratio = aspect / cellAspect;
                thumbRt.anchorMin = new Vector2(0.5f - ratio / 2f, 0f);
                thumbRt.anchorMax = new Vector2(0.5f + ratio / 2f, 1f);
            }
            // These 2-unit insets replace the 4-unit ones set above once the anchors have been
            // fitted.
            thumbRt.offsetMin = new Vector2(2, 2);
            thumbRt.offsetMax = new Vector2(-2, -2);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[PhotoGallery] Failed to load thumbnail: " + e.Message);
        }
    }

    // ==========================================
    // Full screen
    // ==========================================

    private void OpenFullScreen(int index)
    {
        if (photoFiles.Count == 0) return;
        isFullScreen = true;
        // The clamp keeps an index from an older cell within the current list.
        fullScreenIndex = Mathf.Clamp(index, 0, photoFiles.Count - 1);
        fullScreenView.SetActive(true);
        ShowCurrentPhoto();
    }

    private void CloseFullScreen()
    {
        isFullScreen = false;
        fullScreenView.SetActive(false);
        if (fullScreenImage != null)
        {
            // ShowCurrentPhoto creates a new Texture2D for every photo, so it is destroyed on
            // close and the zoom is reset.
            if (fullScreenImage.texture != null) Destroy(fullScreenImage.texture);
            fullScreenImage.texture = null;
            fullScreenImage.rectTransform.localScale = Vector3.one;
        }
    }

    private void NavigatePhoto(int delta)
    {
        if (photoFiles.Count == 0) return;
        // Adding Count before the modulo keeps the left side non-negative, because C#'s % can
        // return a negative. With 5 photos at index 0, delta -1 gives (0-1+5)%5 = 4, which wraps
        // to the last photo.
        fullScreenIndex = (fullScreenIndex + delta + photoFiles.Count) % photoFiles.Count;
        fullScreenImage.rectTransform.localScale = Vector3.one;
        ShowCurrentPhoto();
    }

    private void ShowCurrentPhoto()
    {
        if (fullScreenIndex < 0 || fullScreenIndex >= photoFiles.Count) return;
        counterText.text = $"{fullScreenIndex + 1}/{photoFiles.Count}";

        try
        {
            byte[] data = File.ReadAllBytes(photoFiles[fullScreenIndex]);
            // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            Texture2D tex = new Texture2D(2, 2);
            tex.LoadImage(data);
            // The previous texture is destroyed only after the new one is ready, so the image is
            // never left pointing at a destroyed texture.
            if (fullScreenImage.texture != null) Destroy(fullScreenImage.texture);
            fullScreenImage.texture = tex;

            float tw = (float)tex.width, th = (float)tex.height;
            float maxWidth = Screen.width * 0.9f;
            float maxHeight = Screen.height * 0.8f;
            RectTransform imageRt = fullScreenImage.rectTransform;
            // Anchors are reset before fitting so the adjustments of one photo don't compound onto
            // the next.
            imageRt.anchorMin = new Vector2(0.05f, 0.10f);
            imageRt.anchorMax = new Vector2(0.95f, 0.90f);
            imageRt.offsetMin = Vector2.zero;
            imageRt.offsetMax = Vector2.zero;
                float imgAspect = tw / th;
                // Fits the photo inside 90% of the screen width by 80% of its height. On a
                // 1920×1080 screen the box aspect is 1728/864 = 2.0. A 1920×1080 photo (1.778)
                // takes the else branch: ratio 0.889, hPad 0.05, and x anchors 0.10–0.90, which
                // gives 1536×864 pixels, the photo's own aspect.
                float screenAspect = maxWidth / maxHeight;
                if (imgAspect > screenAspect)
                {
                    float ratio = screenAspect / imgAspect;
                    float vPad = (1f - ratio) / 2f * 0.8f;
                    imageRt.anchorMin = new Vector2(0.05f, 0.10f + vPad);
                    imageRt.anchorMax = new Vector2(0.95f, 0.90f - vPad);
                }
                else
                {
                    float ratio = imgAspect / screenAspect;
                    float hPad = (1f - ratio) / 2f * 0.9f;
                    imageRt.anchorMin = new Vector2(0.05f + hPad, 0.10f);
                    imageRt.anchorMax = new Vector2(0.95f - hPad, 0.90f);
                }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[PhotoGallery] Failed to load full photo: " + e.Message);
        }
    }

    // ==========================================
    // Actions
    // ==========================================

    private void OnSetAvatar()
    {
        if (fullScreenIndex < 0 || fullScreenIndex >= photoFiles.Count) return;
        // Only the file name is passed to the manager, not the full path; it is captured before
        // the dialog opens.
        string fileName = Path.GetFileName(photoFiles[fullScreenIndex]);
        ShowConfirmDialog("Set this photo as the avatar/highlight for this case?", async () =>
        {
            // Without a manager, confirming does nothing.
            var mgr = GetSyncManager();
            if (mgr != null)
            {
                await mgr.SetAvatarPhotoAsync(fileName);
                Debug.Log("[PhotoGalleryUI] Avatar set to: " + fileName);
            }
        });
    }

    private void OnDeleteCurrent()
    {
        if (fullScreenIndex < 0 || fullScreenIndex >= photoFiles.Count) return;
        // Captured before the dialog, so the confirmed photo is the one that was on screen.
        string pathToDelete = photoFiles[fullScreenIndex];
        ShowConfirmDialog("Delete this photo permanently?\nThis action cannot be undone.", async () =>
        {
            var mgr = GetSyncManager();
            if (mgr != null)
            {
                await mgr.DeletePhotoAsync(pathToDelete);
            }
            else
            {
                // Without a manager, the local file is deleted directly, and any IO error is
                // ignored.
                try { if (File.Exists(pathToDelete)) File.Delete(pathToDelete); }
                catch { }
            }
            // After deleting, the list is reloaded and the grid rebuilt so that cell indices match
            // the new list.
            photoFiles = FindCurrentPatientPhotos();
            RefreshGrid();
            if (photoFiles.Count == 0) CloseFullScreen();
            else
            {
                // Keeps the viewer near the same position. Deleting the last of 4 photos (index 3)
                // leaves 3 photos, so the index becomes min(3, 2) = 2.
                fullScreenIndex = Mathf.Min(fullScreenIndex, photoFiles.Count - 1);
                ShowCurrentPhoto();
            }
        });
    }

    private void ShowConfirmDialog(string message, Action onYes)
    {
        // A single dialog is built lazily and reused; it parents to overlayGO, so BuildUI must
        // already have run, which is always the case when it is called from the full-screen
        // buttons.
        if (confirmDialog == null) BuildConfirmDialog();
        confirmMessage.text = message;
        onConfirmYes = onYes;
        confirmDialog.SetActive(true);
    }

    private void BuildConfirmDialog()
    {
        // Created after the full-screen view, so the dialog and its dim backdrop draw on top of
        // it.
        confirmDialog = CreatePanel(overlayGO, "ConfirmDialog", new Color(0f, 0f, 0f, 0.8f));
        GameObject dlgPanel = new GameObject("DialogBox");
        dlgPanel.transform.SetParent(confirmDialog.transform, false);
        dlgPanel.AddComponent<Image>().color = new Color(0.15f, 0.17f, 0.22f, 1f);
        RectTransform dlgRt = dlgPanel.GetComponent<RectTransform>();
        dlgRt.anchorMin = new Vector2(0.25f, 0.35f);
        dlgRt.anchorMax = new Vector2(0.75f, 0.65f);

        confirmMessage = CreateText(dlgPanel, "", 18, TextAnchor.MiddleCenter).GetComponent<Text>();
        RectTransform cmRt = confirmMessage.GetComponent<RectTransform>();
        cmRt.anchorMin = new Vector2(0.05f, 0.35f);
        cmRt.anchorMax = new Vector2(0.95f, 0.9f);

        GameObject yesBtn = CreateButton(dlgPanel, "Yes", 18, () =>
        {
            // The dialog is hidden before the callback runs, so it closes even if the callback
            // throws.
            confirmDialog.SetActive(false);
            onConfirmYes?.Invoke();
        });
        yesBtn.GetComponent<Image>().color = dangerColor;
        RectTransform yesRt = yesBtn.GetComponent<RectTransform>();
        yesRt.anchorMin = new Vector2(0.55f, 0.08f);
        yesRt.anchorMax = new Vector2(0.90f, 0.30f);

        GameObject noBtn = CreateButton(dlgPanel, "Cancel", 18, () => confirmDialog.SetActive(false));
        noBtn.GetComponent<Image>().color = new Color(0.35f, 0.38f, 0.45f, 1f);
        RectTransform noRt = noBtn.GetComponent<RectTransform>();
        noRt.anchorMin = new Vector2(0.10f, 0.08f);
        noRt.anchorMax = new Vector2(0.45f, 0.30f);

        confirmDialog.SetActive(false);
    }

    // ==========================================
    // UI factory helpers
    // ==========================================

    private static GameObject CreatePanel(GameObject parent, string name, Color color)
    {
        // Creates a panel that stretches over its whole parent; callers set their own anchors
        // afterwards.
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<Image>().color = color;
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return go;
    }

    private static GameObject CreateText(GameObject parent, string text, int fontSize, TextAnchor alignment)
    {
        GameObject go = new GameObject("Text");
        go.transform.SetParent(parent.transform, false);
        Text t = go.AddComponent<Text>();
        t.text = text;
        t.fontSize = fontSize;
        t.alignment = alignment;
        t.color = Color.white;
        // Uses Unity's built-in runtime font, so no font asset needs to be assigned.
        t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return go;
    }

    private static GameObject CreateButton(GameObject parent, string label, int fontSize, UnityEngine.Events.UnityAction action)
    {
        // The label is made a full-size child; callers can recolour the button's Image, which
        // starts as buttonColor.
        GameObject btn = new GameObject("Btn_" + label);
        btn.transform.SetParent(parent.transform, false);
        btn.AddComponent<Image>().color = buttonColor;
        btn.AddComponent<Button>().onClick.AddListener(action);
        RectTransform rt = btn.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        CreateText(btn, label, fontSize, TextAnchor.MiddleCenter);
        return btn;
    }
}
