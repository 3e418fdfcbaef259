using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Centered confirmation card (dark glass) for spending a credit before
/// segmentation.
///
/// Built from code so there's no prefab to tune:
///   CreditConfirmDialog.ShowSegmentationConfirm(
///       onConfirm: () => { /* continue */ },
///       onCancel:  () => { /* stay */ });
/// </summary>
public static class CreditConfirmDialog
{
    /// <summary>
    /// Keyed by width, height and radius; textures are kept for the whole session and never
    /// released.
    /// </summary>
    static readonly Dictionary<string, Sprite> roundedCache = new Dictionary<string, Sprite>();

    /// <param name="onConfirm">proceed & charge</param>
    /// <param name="onCancel">stay on the current screen (nothing charged)</param>
    public static void ShowSegmentationConfirm(Action onConfirm, Action onCancel)
    {
        // onConfirm is where the caller charges; nothing here spends a credit.
        Show(
            "Confirm segmentation",
            "Make sure the segmentation is correct and the model is properly " +
            "separated.\n\nContinuing will use <b>1 credit</b> and unlock editing. " +
            "Until you confirm, you can go back and adjust the segmentation for " +
            "<b>free</b>.",
            "Use credit & continue", "Back",
            onConfirm, onCancel);
    }

    public static void Show(
        string title, string message, string confirmLabel, string cancelLabel,
        Action onConfirm, Action onCancel,
        int creditBefore = -1, int creditAfter = -1, string creditLabel = "CREDITS")
    {
        // Attach to the root canvas with the highest sorting order; any child
        // Canvas may have a different render setup and render the card off/invisible.
        Canvas canvas = null;
        // Only active canvases are searched; inactive ones cannot host the overlay.
        foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (!c.isRootCanvas) continue;
            if (canvas == null || c.sortingOrder > canvas.sortingOrder) canvas = c;
        }
        // Fallback when no root canvas is found; without any canvas the dialog reports cancel so
        // the caller is not left waiting.
        if (canvas == null) canvas = UnityEngine.Object.FindAnyObjectByType<Canvas>();
        if (canvas == null)
        {
            Debug.LogWarning("[CreditConfirmDialog] No Canvas found — cancelling.");
            if (onCancel != null) onCancel();
            return;
        }

        // Declared outside try so the catch can destroy a half-built overlay.
        GameObject overlay = null;
        try
        {
            // Full-screen Canvas overlay.
            overlay = new GameObject("CreditConfirmOverlay");
            overlay.transform.SetParent(canvas.transform, false);
            var ort = overlay.AddComponent<RectTransform>();
            ort.anchorMin = Vector2.zero;
            ort.anchorMax = Vector2.one;
            ort.offsetMin = ort.offsetMax = Vector2.zero;
            var dim = overlay.AddComponent<Image>();
            dim.color = new Color(0f, 0f, 0f, 0.55f);   // dim the page behind
            // Own canvas at a high sort so it's on top of every UI layer.
            overlay.transform.SetAsLastSibling();
            var overlayCanvas = overlay.AddComponent<Canvas>();
            overlayCanvas.overrideSorting = true;
            overlayCanvas.sortingOrder = 5000;
            overlay.AddComponent<GraphicRaycaster>();

            // Card, with an integrated (optional) credit row.
            var card = new GameObject("Card");
            card.transform.SetParent(overlay.transform, false);
            // A negative creditBefore, the default, hides the credit row and uses the shorter 340
            // card.
            bool showCredit = creditBefore >= 0;
            float cardH = showCredit ? 392f : 340f;
            var crt = card.AddComponent<RectTransform>();
            crt.sizeDelta = new Vector2(580f, cardH);
            crt.anchorMin = crt.anchorMax = new Vector2(0.5f, 0.5f);
            crt.anchoredPosition = Vector2.zero;
            var cimg = card.AddComponent<Image>();
            cimg.color = new Color(0.12f, 0.14f, 0.18f, 1f);   // dark glass
            cimg.sprite = GetRoundedRectSprite(580, (int)cardH, 28);
            cimg.type = Image.Type.Simple;

            // All rows sit vertically around the card center so the
            // whole block is visually centered.
            float h = cardH / 2f;
            CreateText(card.transform, "Title", title,
                new Vector2(0, h - 46), new Vector2(540, 44), 24, FontStyles.Bold,
                TextAlignmentOptions.Center);

            if (showCredit)
            {
                // Message area is shorter to leave room for the credit row.
                CreateText(card.transform, "Msg", message,
                    new Vector2(0, h - 150), new Vector2(520, 120), 17, FontStyles.Normal,
                    TextAlignmentOptions.Top);

                // CREDITS: before → after, in its own band above the action row.
                try
                {
                    string creditMsg =
                        "<size=14><color=#9CA3AF>" + creditLabel + "</color></size>\n" +
                        "<size=30><b>" + creditBefore + "</b>  <color=#9CA3AF>→</color>" +
                        "  <color=#F5A623><b>" + creditAfter + "</b></color></size>";
                    // A failure here only drops the credit row; the rest of the dialog is still
                    // built.
                    CreateText(card.transform, "Credit", creditMsg,
                        new Vector2(0, -h + 138), new Vector2(440, 64), 18,
                        FontStyles.Normal, TextAlignmentOptions.Center);
                }
                catch (Exception ex)
                {
                    Debug.LogError("[CreditConfirmDialog] credit row failed (dialog se zobrazí bez něj): " + ex);
                }
            }
            else
            {
                CreateText(card.transform, "Msg", message,
                    new Vector2(0, 6), new Vector2(520, 150), 17, FontStyles.Normal,
                    TextAlignmentOptions.Top);
            }

            // Buttons near the bottom: cancel on the left, confirm on the right.
            float btnY = -h + 54f;
            // An empty cancelLabel gives a single, centred confirm button.
            bool hasCancel = !string.IsNullOrEmpty(cancelLabel);
            if (hasCancel)
                CreateButton(card.transform, cancelLabel, new Vector2(-140, btnY),
                    new Color(0.3f, 0.32f, 0.38f, 1f),      // grey = cancel, left
                    () => { Close(overlay); if (onCancel != null) onCancel(); });
            CreateButton(card.transform, confirmLabel, new Vector2(hasCancel ? 140 : 0, btnY),
                new Color(0.18f, 0.55f, 0.95f, 1f),         // blue = confirm, right
                () => { Close(overlay); if (onConfirm != null) onConfirm(); });
        }
        catch (Exception e)
        {
            // Any build error removes the partial overlay and is treated as a cancel, so no credit
            // is spent by mistake.
            Debug.LogError("[CreditConfirmDialog] Build failed — removing overlay: " + e);
            Close(overlay);
            if (onCancel != null) onCancel();
        }
    }

    static void Close(GameObject overlay)
    {
        if (overlay != null) UnityEngine.Object.Destroy(overlay);
    }

    static void CreateText(Transform parent, string name, string text, Vector2 pos,
        Vector2 size, float fontSize, FontStyles style, TextAlignmentOptions align)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = size;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        var t = go.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = fontSize;
        t.fontStyle = style;
        t.color = Color.white;
        t.alignment = align;
        t.richText = true;
        t.enableAutoSizing = true;            // shrink to fit instead of clipping
        t.fontSizeMax = fontSize;
        // Auto-size may shrink text by at most 5 points and never below 11.
        t.fontSizeMin = Mathf.Max(11f, fontSize - 5f);
    }

    static void CreateButton(Transform parent, string label, Vector2 pos, Color color,
        Action onClick)
    {
        var go = new GameObject("Btn_" + label);
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(250, 52);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        var img = go.AddComponent<Image>();
        img.color = color;
        img.sprite = GetRoundedRectSprite(250, 52, 16);
        img.type = Image.Type.Simple;
        var btn = go.AddComponent<Button>();
        btn.onClick.AddListener(() => onClick());

        var lbl = new GameObject("Label");
        lbl.transform.SetParent(go.transform, false);
        var lrt = lbl.AddComponent<RectTransform>();
        lrt.anchorMin = Vector2.zero;
        lrt.anchorMax = Vector2.one;
        lrt.offsetMin = lrt.offsetMax = Vector2.zero;
        var t = lbl.AddComponent<TextMeshProUGUI>();
        t.text = label;
        t.fontSize = 16;
        t.color = Color.white;
        t.alignment = TextAlignmentOptions.Center;
    }

    /// <summary>
    /// Anti-aliased rounded rect (corner pixels get coverage-based alpha),
    /// used as an Image source. Cached per size so dialogs reuse textures.
    /// </summary>
    public static Sprite GetRoundedRectSprite(int w, int h, int radius)
    {
        string key = w + "x" + h + "r" + radius;
        if (roundedCache.TryGetValue(key, out var cached) && cached != null) return cached;

        // Radius is capped at half the shorter side so the corners never overlap.
        radius = Mathf.Min(radius, Mathf.Min(w, h) / 2);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };

        // White interior (tinted later by the Image component).
        var cols = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float cx = x + 0.5f, cy = y + 0.5f;
                // Clamping the pixel centre into the inner rectangle gives the nearest point of
                // the core; dist is 0 inside it and grows only in the corner regions.
                float qx = Mathf.Clamp(cx, radius, w - radius);
                float qy = Mathf.Clamp(cy, radius, h - radius);
                float dist = Mathf.Sqrt((cx - qx) * (cx - qx) + (cy - qy) * (cy - qy));
                // Coverage ramps over about one pixel around the arc: dist equal to radius gives
                // alpha 0.5.
                float a = Mathf.Clamp01(radius - dist + 0.5f); // ~1px AA
                cols[y * w + x] = new Color(1f, 1f, 1f, a);
            }
        }
        tex.SetPixels(cols);
        tex.Apply();

        var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        roundedCache[key] = sprite;
        return sprite;
    }
}
