/*
 * Shows a modal card with the app version and three buttons: terms of use, privacy policy and
 * close. The Instance getter builds everything in code on first access: a persistent overlay
 * canvas, a centred card and its children. The canvas is left inactive until Show turns it on and
 * refreshes the version text; Hide turns it off again. The terms and privacy buttons look for a
 * MainRouter in the scene only when tapped. OnDestroy clears the static reference, so the next
 * access to Instance builds a fresh card.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// "About" card: app version and the links to the terms of use and privacy policy. One instance,
/// created on first use and built in code, kept across scene loads.
/// </summary>
public class AboutScreenController : MonoBehaviour
{
    /// <summary>
    /// Null until Instance is first read, and set back to null by OnDestroy.
    /// </summary>
    static AboutScreenController instance;

    public static AboutScreenController Instance
    {
        get
        {
            // Unity's overloaded == also reports a destroyed component as null, so a destroyed
            // card is rebuilt here rather than reused.
            if (instance == null)
            {
                var go = new GameObject("AboutScreen");
                // The card survives scene loads, so one instance serves every scene until it is
                // destroyed.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<AboutScreenController>();
                instance.BuildUI();
                // The UI is built first and then hidden, so the first Show finds versionText
                // already assigned.
                go.SetActive(false);
            }
            return instance;
        }
    }

    TMP_Text versionText;

    void OnDestroy()
    {
        // Only the registered instance clears the static field; any other copy being destroyed
        // leaves it alone.
        if (instance == this) instance = null;
    }

    public void Show()
    {
        // Rewritten on every Show, so the label always follows Application.version even though
        // BuildUI already set it once.
        versionText.text = "Version " + Application.version;
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    void BuildUI()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay canvas above overlay canvases with a lower
        // order.
        canvas.sortingOrder = 1000;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // With ScaleWithScreenSize, the fixed pixel sizes below (card 360 by 300, buttons 44 high)
        // are scaled from this reference resolution to the actual screen.
        scaler.referenceResolution = new Vector2(1334, 750);
        gameObject.AddComponent<GraphicRaycaster>();

        var overlay = new GameObject("Overlay");
        overlay.transform.SetParent(transform, false);
        // The dark overlay stretches over the whole canvas. As an Image it is a raycast target by
        // default, so taps outside the card do not reach the UI underneath.
        overlay.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
        var overlayRt = overlay.GetComponent<RectTransform>();
        overlayRt.anchorMin = Vector2.zero;
        overlayRt.anchorMax = Vector2.one;
        overlayRt.offsetMin = overlayRt.offsetMax = Vector2.zero;

        var card = new GameObject("Card");
        card.transform.SetParent(overlay.transform, false);
        var cardImage = card.AddComponent<Image>();
        cardImage.color = TeldezoUiStyle.PanelColor;
        cardImage.sprite = TeldezoUiStyle.RoundedSprite(360, 300, 24);
        var cardRt = card.GetComponent<RectTransform>();
        cardRt.anchorMin = cardRt.anchorMax = cardRt.pivot = new Vector2(0.5f, 0.5f);
        // The rounded sprite is generated at the same 360 by 300 size as the card, with a corner
        // radius of 24.
        cardRt.sizeDelta = new Vector2(360, 300);
        var layout = card.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(16, 16, 16, 16);
        layout.spacing = 8;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        // Children are stretched to the card's width, but keep the height their LayoutElement
        // prefers instead of sharing the free space.
        layout.childForceExpandHeight = false;

        var title = AddText(card.transform, "Title", "TeldeZo", 24, 40);
        FontLoader.ApplyBold(title);
        versionText = AddText(card.transform, "Version", "Version " + Application.version, 15, 28);
        AddText(card.transform, "Tagline", "Dental aligner planning", 13, 24);

        // The router is looked up at tap time, and ?. makes the button do nothing when no
        // MainRouter exists. The card itself stays open either way.
        AddButton(card.transform, "TermsBtn", "Terms of Use", false, () => FindAnyObjectByType<MainRouter>()?.showTermsOfUse());
        AddButton(card.transform, "PrivacyBtn", "Privacy Policy", false, () => FindAnyObjectByType<MainRouter>()?.showPrivacyPolicy());
        AddButton(card.transform, "CloseBtn", "Close", true, Hide);
    }

    /// <summary>
    /// Creates a centred white text line under parent with the shared font applied. Its row height
    /// in the card's layout comes from the LayoutElement, and the text is returned so callers can
    /// restyle or keep it.
    /// </summary>
    static TMP_Text AddText(Transform parent, string name, string content, float size, float height)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text = content;
        tmp.fontSize = size;
        tmp.color = Color.white;
        tmp.alignment = TextAlignmentOptions.Center;
        FontLoader.Apply(tmp);
        go.AddComponent<LayoutElement>().preferredHeight = height;
        return tmp;
    }

    static void AddButton(Transform parent, string name, string label, bool accent, UnityEngine.Events.UnityAction action)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        // Sprite width 328 is the card width minus the 16-unit padding on both sides.
        image.sprite = TeldezoUiStyle.RoundedSprite(328, 44, 12);
        var btn = go.AddComponent<Button>();
        // accent chooses the accent tint, used only by Close; the other buttons get the item tint.
        if (accent) TeldezoUiStyle.ApplyAccentTint(btn, image);
        else TeldezoUiStyle.ApplyItemTint(btn, image);
        btn.onClick.AddListener(action);
        go.AddComponent<LayoutElement>().preferredHeight = 44;
        var text = AddText(go.transform, "Label", label, 15, 44);
        // The label stops taking raycasts so taps fall through to the button's Image, which is the
        // graphic the Button reacts to.
        text.raycastTarget = false;
        var rt = text.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // The label fills the whole button rect, so its centred text sits in the middle of the
        // button.
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }
}
