/*
 * Builds, entirely in code, a full-screen update notice from the version data and image URL that
 * VersionGate last stored, either as a blocking card or as a dismissible one. Show keeps at most
 * one visible instance through the static shown field: a soft card gives way to a hard one, and
 * every other repeated call is ignored. BuildUI stacks a dimmer, a centred card, a status line, a
 * title, an optional release image slot, a scrolling text column and two footer buttons. LoadImage
 * fills the image slot later from a disk cache or a download. The canvas is a separate root
 * object, so closing or replacing the card destroys both it and this component's object, and
 * OnDestroy frees the loaded texture.
 */
using System.Collections;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Version-gate overlay: shows the server's changelog with an optional release image and either a
/// hard block (minimum version not reached) or a soft "update available" card. Built in code so no
/// scene layout needs hand-wiring.
/// </summary>
public class UpdateGateOverlay : MonoBehaviour
{
    /// <summary>
    /// The instance currently on screen, or null; Show replaces it and OnDestroy clears it.
    /// </summary>
    static UpdateGateOverlay shown;

    /// <summary>
    /// Chooses the dimmer strength, the status text and colour, the intro wording, and whether the
    /// secondary button quits or closes.
    /// </summary>
    bool hard;
    /// <summary>
    /// The canvas is not parented under this component's object, so it must be destroyed explicitly
    /// alongside it.
    /// </summary>
    GameObject canvasGO;
    RawImage imageUI;
    /// <summary>
    /// The texture decoded by LoadImage; this component owns it and destroys it in OnDestroy.
    /// </summary>
    Texture2D imageTex;

    /// <summary>Show the gate card. Safe to call repeatedly – an already shown instance wins (a hard
    /// block upgrades a previous soft card).</summary>
    public static void Show(bool hardBlock)
    {
        if (shown != null)
        {
            // Existing hard card: return whatever is requested. Existing soft card with a soft
            // request: return. Only soft followed by hard replaces the card.
            if (shown.hard || !hardBlock)
                return;
            Destroy(shown.canvasGO);
            Destroy(shown.gameObject);
            shown = null;
        }
        var go = new GameObject("UpdateGateOverlay");
        // The gate survives scene loads; the canvas is marked the same way in BuildUI because it
        // is a root of its own.
        DontDestroyOnLoad(go);
        var o = go.AddComponent<UpdateGateOverlay>();
        o.hard = hardBlock;
        o.BuildUI();
        shown = o;
    }

    void OnDestroy()
    {
        if (imageTex != null)
            Destroy(imageTex);
        // Destroy is deferred, so an old instance replaced in Show runs this after shown already
        // points at the new one; the check keeps the new reference.
        if (shown == this)
            shown = null;
    }

    void Close()
    {
        // Both objects go because the canvas is not a child of this one; OnDestroy then clears
        // shown.
        Destroy(canvasGO);
        Destroy(gameObject);
    }

    void BuildUI()
    {
        var info = VersionGate.LastInfo;
        // The release block is used only when it carries a non-empty version; otherwise rel is
        // null and no image, release title or highlights appear.
        var rel = info != null && info.latest_release != null && !string.IsNullOrEmpty(info.latest_release.version)
            ? info.latest_release : null;
        // With rel.version "2.1" the title reads "New version 2.1"; with rel null and info.latest
        // "2.0" it uses "2.0"; with info null it is null and the generic title is used.
        string latest = rel != null ? rel.version : (info != null ? info.latest : null);
        string min = info != null ? info.min : null;

        canvasGO = new GameObject("UpdateGateCanvas");
        DontDestroyOnLoad(canvasGO);
        var canvas = canvasGO.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order so this overlay draws above screen-space canvases with lower
        // orders.
        canvas.sortingOrder = 1200;
        var scaler = canvasGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Every size and offset below is in units of this 1334×750 reference, scaled to the real
        // screen.
        scaler.referenceResolution = new Vector2(1334, 750);
        canvasGO.AddComponent<GraphicRaycaster>();

        // Full-screen dimmer.
        var overlay = MakeImage(canvasGO.transform, "Overlay", new Color(0f, 0f, 0f, hard ? 0.88f : 0.72f), true);
        // Card.
        var cardGO = MakeImage(overlay.transform, "Card", new Color(0.14f, 0.18f, 0.24f, 1f), false, 680, 460);
        // MakeImage already added the Image; it is fetched again to switch it to the rounded
        // sliced sprite.
        var cardImg = cardGO.GetComponent<Image>();
        cardImg.sprite = FontLoader.GetRoundedSprite();
        cardImg.type = Image.Type.Sliced;
        // Centre anchors and pivot keep the 680×460 sizeDelta set by MakeImage, so the card stays
        // that size in the middle.
        Center(cardGO);

        // eyebrow + title + divider.
        Anchor(MakeText(cardGO.transform, "Status", hard ? "UPDATE REQUIRED" : "UPDATE AVAILABLE", 13, FontStyles.Normal,
            TextAlignmentOptions.Center, hard ? new Color(0.96f, 0.47f, 0.37f) : new Color(0.35f, 0.7f, 1f)),
            0f, 1f, 1f, 1f, new Vector2(24, -44), new Vector2(-24, -16));
        // The title falls back to generic text when no version string is known.
        string title = !string.IsNullOrEmpty(latest) ? "New version " + latest : "A new version is required";
        var titleGO = MakeText(cardGO.transform, "Title", title, 27, FontStyles.Normal, TextAlignmentOptions.Center, Color.white);
        FontLoader.ApplyBold(titleGO.GetComponent<TextMeshProUGUI>());
        Anchor(titleGO, 0f, 1f, 1f, 1f, new Vector2(24, -96), new Vector2(-24, -46));
        // A one-unit-high divider from 104 to 105 units below the card top, inset 20 on each side,
        // just below the title band that ends at 96.
        Anchor(MakeImage(cardGO.transform, "Line", new Color(1f, 1f, 1f, 0.15f), false, 0, 1), 0f, 1f, 1f, 1f,
            new Vector2(20, -105), new Vector2(-20, -104));

        // The image needs both a release image_path and a resolved URL from VersionGate; without
        // either, the text column starts at the card's left margin.
        bool hasImage = rel != null && !string.IsNullOrEmpty(rel.image_path) && !string.IsNullOrEmpty(VersionGate.LastImageUrl);
        if (hasImage)
        {
            var imageGO = new GameObject("ReleaseImage");
            imageGO.transform.SetParent(cardGO.transform, false);
            imageUI = imageGO.AddComponent<RawImage>();
            // Nearly transparent placeholder until LoadImage sets the colour to white after
            // decoding.
            imageUI.color = new Color(1f, 1f, 1f, 0.06f);
            // A 120×120 box from x 24 to 144, below the divider; the text column at 164 leaves a
            // 20-unit gap.
            Anchor(imageGO, 0f, 1f, 0f, 1f, new Vector2(24, -232), new Vector2(144, -112));
            // The cache file is named after the release version, e.g. release-assets/2.1.png under
            // persistentDataPath, so a new release fetches a new image.
            string cachePath = Path.Combine(Application.persistentDataPath, "release-assets", (rel.version ?? "latest") + ".png");
            StartCoroutine(LoadImage(VersionGate.LastImageUrl, cachePath));
        }
        // Scroll area: [optional image][changelog text]. The text starts further right when the image is shown.
        float left = hasImage ? 164f : 24f;
        const float right = 24f;
        var scrollGO = new GameObject("Scroll", typeof(RectTransform));
        scrollGO.transform.SetParent(cardGO.transform, false);
        // The scroll area runs from 74 above the card bottom, clear of the buttons that end at 58,
        // up to 112 below the top, under the divider.
        Anchor(scrollGO, 0f, 0f, 1f, 1f, new Vector2(left, 74), new Vector2(-right, -112));
        var scroll = scrollGO.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.scrollSensitivity = 40f;

        var viewportGO = new GameObject("Viewport");
        viewportGO.transform.SetParent(scrollGO.transform, false);
        var vImg = viewportGO.AddComponent<Image>();
        vImg.color = new Color(0, 0, 0, 0.01f);
        // A Mask needs a Graphic to clip against; the near-zero alpha Image with showMaskGraphic
        // false clips without drawing anything.
        viewportGO.AddComponent<Mask>().showMaskGraphic = false;
        var viewportRT = viewportGO.GetComponent<RectTransform>();
        viewportRT.anchorMin = Vector2.zero;
        viewportRT.anchorMax = Vector2.one;
        viewportRT.offsetMin = viewportRT.offsetMax = Vector2.zero;

        var contentGO = new GameObject("Content", typeof(RectTransform));
        contentGO.transform.SetParent(viewportGO.transform, false);
        var contentRT = contentGO.GetComponent<RectTransform>();
        // Top-stretched anchors with a top pivot make the content grow downward, so scrolling
        // starts at the first line.
        contentRT.anchorMin = new Vector2(0f, 1f);
        contentRT.anchorMax = new Vector2(1f, 1f);
        contentRT.pivot = new Vector2(0.5f, 1f);
        contentRT.offsetMin = contentRT.offsetMax = Vector2.zero;
        var layout = contentGO.AddComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        // With the ContentSizeFitter below, the content height becomes the sum of the texts'
        // preferred heights plus spacing and padding; the ScrollRect only scrolls once that
        // exceeds the viewport.
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.spacing = 8;
        layout.padding = new RectOffset(0, 8, 4, 4);
        var fitter = contentGO.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.content = contentRT;
        scroll.viewport = viewportRT;

        // The hard text names the minimum version when one is known; otherwise it asks for the
        // latest version.
        string intro = hard
            ? "This version of TeldeZo (" + Application.version + ") is no longer supported." +
              (!string.IsNullOrEmpty(min) ? "\nPlease install version " + min + " or newer to continue." : "\nPlease install the latest version to continue.")
            : "You are using TeldeZo " + Application.version + ".";
        AddScrollText(contentGO.transform, "Intro", intro, 13, FontStyles.Normal, new Color(0.85f, 0.85f, 0.85f));
        if (rel != null && !string.IsNullOrEmpty(rel.title))
            AddScrollText(contentGO.transform, "RelTitle", "<b>" + rel.title + "</b>", 13, FontStyles.Normal, Color.white);
        if (rel != null && rel.highlights != null && rel.highlights.Length > 0)
        {
            var sb = new StringBuilder();
            // Highlights are joined into one text block, e.g. ["Faster", "Fixes"] becomes "•
            // Faster\n• Fixes".
            for (int i = 0; i < rel.highlights.Length; i++)
            {
                if (i > 0) sb.Append("\n");
                sb.Append("• ").Append(rel.highlights[i]);
            }
            AddScrollText(contentGO.transform, "Highlights", sb.ToString(), 12, FontStyles.Normal, new Color(0.78f, 0.78f, 0.78f));
        }

        // Buttons (footer).
        var primary = MakeButton(cardGO.transform, "DownloadBtn", "Download update", new Color(0.18f, 0.52f, 0.92f));
        Anchor(primary.gameObject, 1f, 0f, 1f, 0f, new Vector2(-244, 16), new Vector2(-24, 58));
        // The URL is resolved through VersionGate on each click, not when the card is built, and
        // the card stays open afterwards.
        primary.onClick.AddListener(() => Application.OpenURL(VersionGate.ChosenUpdateUrl()));
        var secondary = MakeButton(cardGO.transform, "SecondaryBtn", hard ? "Quit" : "Later", new Color(0.28f, 0.32f, 0.38f));
        Anchor(secondary.gameObject, 0f, 0f, 0f, 0f, new Vector2(24, 16), new Vector2(144, 58));
        // A hard block offers only quitting or downloading; a soft card can be dismissed with
        // Close.
        if (hard)
            secondary.onClick.AddListener(Application.Quit);
        else
            secondary.onClick.AddListener(Close);
    }

    IEnumerator LoadImage(string url, string cachePath)
    {
        byte[] bytes = null;
        // The cache is tried first; a read failure leaves bytes null, so the download path runs
        // instead.
        if (File.Exists(cachePath))
        {
            try { bytes = File.ReadAllBytes(cachePath); } catch { bytes = null; }
        }
        if (bytes == null && !string.IsNullOrEmpty(url))
        {
            using (var req = UnityWebRequest.Get(url))
            {
                // The request is abandoned after 15 seconds, taking the failure branch that only
                // logs.
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    bytes = req.downloadHandler.data;
                    try
                    {
                        // Cache write failures are ignored; the downloaded bytes are still shown
                        // for this session.
                        Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                        File.WriteAllBytes(cachePath, bytes);
                    }
                    catch { }
                }
                else
                {
                    Debug.Log("[version-gate] Obrázek release se nepodařilo stáhnout: " + req.error);
                }
            }
        }
        // Nothing is applied for empty data or when no image slot was built.
        if (bytes != null && bytes.Length > 0 && imageUI != null)
        {
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (tex.LoadImage(bytes))
            {
                imageTex = tex;
                imageUI.texture = tex;
                imageUI.color = Color.white;
            }
            else
            {
                // Bytes that fail to decode free the texture and leave the faint placeholder
                // visible.
                Destroy(tex);
            }
        }
    }

    /// <summary>
    /// With stretch the image fills its parent; otherwise it gets a fixed w×h size on default
    /// anchors.
    /// </summary>
    static GameObject MakeImage(Transform parent, string name, Color color, bool stretch, float w = 0, float h = 0)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<Image>().color = color;
        var rt = go.GetComponent<RectTransform>();
        if (stretch)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
        else
        {
            rt.sizeDelta = new Vector2(w, h);
        }
        return go;
    }

    /// <summary>
    /// Same setup as AddScrollText but with an explicit alignment and no layout element; callers
    /// position the result with Anchor.
    /// </summary>
    internal static GameObject MakeText(Transform parent, string name, string content, float size, FontStyles style, TextAlignmentOptions align, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text = content;
        tmp.fontSize = size;
        tmp.fontStyle = style;
        tmp.alignment = align;
        tmp.color = color;
        tmp.enableWordWrapping = true;
        tmp.richText = true;
        FontLoader.Apply(tmp);
        return go;
    }

    static void AddScrollText(Transform parent, string name, string content, float size, FontStyles style, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text = content;
        tmp.fontSize = size;
        tmp.fontStyle = style;
        tmp.color = color;
        tmp.enableWordWrapping = true;
        tmp.richText = true;
        FontLoader.Apply(tmp);
        // flexibleWidth lets the VerticalLayoutGroup stretch the text to the column width, and its
        // height then follows the wrapped text.
        var le = go.AddComponent<LayoutElement>();
        le.flexibleWidth = 1f;
    }

    static Button MakeButton(Transform parent, string name, string label, Color bg)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.color = bg;
        img.sprite = FontLoader.GetRoundedSprite();
        img.type = Image.Type.Sliced;
        var btn = go.AddComponent<Button>();
        var nav = btn.navigation;
        // Navigation off keeps keyboard or gamepad focus from moving onto the card's buttons.
        nav.mode = Navigation.Mode.None;
        btn.navigation = nav;
        var labelGO = new GameObject("Label");
        labelGO.transform.SetParent(go.transform, false);
        var tmp = labelGO.AddComponent<TextMeshProUGUI>();
        tmp.text = label;
        tmp.fontSize = 14;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.color = Color.white;
        FontLoader.ApplyBold(tmp);
        var rt = labelGO.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return btn;
    }

    static void Center(GameObject go)
    {
        var rt = go.GetComponent<RectTransform>();
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Anchors are fractions of the parent rect; the offsets are the distances of the lower-left
    /// and upper-right corners from those anchors, in reference units.
    /// </summary>
    internal static void Anchor(GameObject go, float minX, float minY, float maxX, float maxY, Vector2 offsetMin, Vector2 offsetMax)
    {
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(minX, minY);
        rt.anchorMax = new Vector2(maxX, maxY);
        rt.offsetMin = offsetMin;
        rt.offsetMax = offsetMax;
    }
}
