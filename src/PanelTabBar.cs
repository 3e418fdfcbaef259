using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Slim tab bar with a sliding white indicator behind selected label.
/// Self-contained: call Create() once, then SelectTab() to switch.
/// </summary>
public class PanelTabBar : MonoBehaviour
{
    // ---- Layout ----
    public const float TOTAL_HEIGHT = 52f;          // Height of the tab bar
    /// <summary>
    /// CONTENT_PUSH is larger than TOTAL_HEIGHT, leaving a 23-unit gap below the bar.
    /// </summary>
    public const float CONTENT_PUSH = 75f;          // Shifts existing panel content down so it doesn't overlap

    // ---- Colors ----
    private static readonly Color BgColor        = new Color(0.2f, 0.22f, 0.28f, 1f);
    private static readonly Color IndicatorColor = Color.white;
    private static readonly Color LabelActive    = new Color(0.3f, 0.32f, 0.42f, 1f);
    private static readonly Color LabelInactive  = new Color(0.43f, 0.64f, 0.97f, 1f); // #6ea4f8

    // ---- Public state ----
    public GameObject[] page0Objects;   // Shown in tab 0
    public GameObject   page1Object;    // Shown in tab 1
    private int _currentTab = 0;
    public int currentTab => _currentTab;

    // ---- Callback ----
    public System.Action<int> onTabChanged;

    // ---- Internal refs ----
    private RectTransform indicatorRT;
    private Text label0Text, label1Text;

    // ---- Factory ----

    /// <summary>
    /// Creates the tab bar as a child of panelParent, positioned at its top.
    /// Hides/shows page0Content and page1Content based on active tab.
    /// Returns the PanelTabBar component for wiring (SelectTab, onTabChanged).
    /// </summary>
    public static PanelTabBar Create(Transform panelParent,
                                     string tab0Label, string tab1Label,
                                     GameObject[] page0Content, GameObject page1Content)
    {
        // Create bar GameObject
        GameObject barGO = new GameObject("PanelTabBar");
        barGO.transform.SetParent(panelParent, false);

        RectTransform barRT = barGO.AddComponent<RectTransform>();
        // Top-anchored, full-width, fixed height
        barRT.anchorMin = new Vector2(0f, 1f);
        barRT.anchorMax = new Vector2(1f, 1f);
        barRT.pivot     = new Vector2(0.5f, 1f);
        barRT.anchoredPosition = Vector2.zero;
        barRT.sizeDelta = new Vector2(0f, TOTAL_HEIGHT);  // height = TOTAL_HEIGHT

        // Add LayoutElement to fix the bar's row height in a layout group; a vertical layout
        // group ignores the bar, which stays anchored at the top above the padding push
        LayoutElement le = barGO.AddComponent<LayoutElement>();
        le.ignoreLayout = panelParent.GetComponent<VerticalLayoutGroup>() != null;
        le.minHeight = TOTAL_HEIGHT;
        le.preferredHeight = TOTAL_HEIGHT;
        le.flexibleHeight = 0f;

        PanelTabBar bar = barGO.AddComponent<PanelTabBar>();
        bar.page0Objects = page0Content;
        bar.page1Object  = page1Content;
        bar.BuildUI(tab0Label, tab1Label);

        // Push content down so it doesn't overlap the tab bar
        PushContentDown(panelParent, page0Content, CONTENT_PUSH);

        // Initialize to tab 0 (silent — caller wires onTabChanged first)
        bar.SelectTab(0, notifyCallback: false);

        // Move bar to last sibling so raycast hits tab bar BEFORE content underneath
        barGO.transform.SetAsLastSibling();

        return bar;
    }

    // ---- Content push ----

    private static void PushContentDown(Transform parent, GameObject[] objects, float amount)
    {
        // Try VerticalLayoutGroup padding approach first (best: doesn't disturb layout)
        var vlg = parent.GetComponent<VerticalLayoutGroup>();
        if (vlg != null)
        {
            // Padding is integer-based, so the push is rounded, and top padding is clamped at 0.
            // With a VerticalLayoutGroup, the objects list is ignored.
            int push = Mathf.RoundToInt(amount);
            var pad = vlg.padding;
            vlg.padding = new RectOffset(pad.left, pad.right, Mathf.Max(0, pad.top + push), pad.bottom);
            LayoutRebuilder.ForceRebuildLayoutImmediate(parent.GetComponent<RectTransform>());
            return;
        }

        // Fallback: offset each child's anchoredPosition or offsetMax
        foreach (GameObject obj in objects)
        {
            if (obj == null) continue;
            RectTransform rt = obj.GetComponent<RectTransform>();
            if (rt == null) continue;

            // Stretched children are shrunk from the top by moving offsetMax. Fixed-height
            // children are moved down instead.
            bool isTopAnchored = rt.anchorMax.y - rt.anchorMin.y > 0.01f; // stretched children
            if (isTopAnchored)
            {
                rt.offsetMax = new Vector2(rt.offsetMax.x, rt.offsetMax.y - amount);
            }
            else
            {
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y - amount);
            }
        }
    }

    // ---- UI construction ----

    public void BuildUI(string label0, string label1)
    {
        // Rounded rect sprite for pill and indicator
        Sprite roundedRectSprite = MakeRoundedRect(8);
        // A separate sprite is made for the indicator, so each Image has its own texture.
        Sprite indicatorSpriteObj = MakeRoundedRect(8);

        // Pill background (rounded rect behind indicator)
        GameObject pillGO = new GameObject("Pill");
        pillGO.transform.SetParent(transform, false);
        RectTransform pillRT = pillGO.AddComponent<RectTransform>();
        pillRT.anchorMin = Vector2.zero;
        pillRT.anchorMax = Vector2.one;
        pillRT.offsetMin = new Vector2(10f, 8f);
        // These insets give a 10-unit side margin, 8 units at the bottom and 4 units at the top
        // inside the bar.
        pillRT.offsetMax = new Vector2(-10f, -4f);
        Image pillImg = pillGO.AddComponent<Image>();
        pillImg.sprite = roundedRectSprite;
        pillImg.type = Image.Type.Sliced;
        pillImg.color = BgColor;

        // Sliding indicator (sits left or right)
        GameObject indGO = new GameObject("Indicator");
        indGO.transform.SetParent(pillGO.transform, false);
        indicatorRT = indGO.AddComponent<RectTransform>();
        indicatorRT.anchorMin = new Vector2(0f, 0f);
        indicatorRT.anchorMax = new Vector2(0.5f, 1f);
        indicatorRT.offsetMin = new Vector2(2f, 2f);
        indicatorRT.offsetMax = new Vector2(-2f, -2f);
        Image indImg = indGO.AddComponent<Image>();
        indImg.sprite = indicatorSpriteObj;
        indImg.type = Image.Type.Sliced;
        indImg.color = IndicatorColor;
        // The indicator passes raycasts through, so clicks reach the tab buttons beneath it.
        indImg.raycastTarget = false;

        // Tab 0 button + label
        label0Text = MakeTab(pillGO.transform, "Tab0", label0,
            new Vector2(0f, 0f), new Vector2(0.5f, 1f),
            () => SelectTab(0));

        // Tab 1 button + label
        label1Text = MakeTab(pillGO.transform, "Tab1", label1,
            new Vector2(0.5f, 0f), new Vector2(1f, 1f),
            () => SelectTab(1));
    }

    private Text MakeTab(Transform parent, string goName, string labelStr,
                         Vector2 anchorMin, Vector2 anchorMax,
                         System.Action onClick)
    {
        // Button (invisible, for touch)
        GameObject btnGO = new GameObject(goName);
        btnGO.transform.SetParent(parent, false);
        RectTransform btnRT = btnGO.AddComponent<RectTransform>();
        btnRT.anchorMin = anchorMin;
        btnRT.anchorMax = anchorMax;
        btnRT.offsetMin = Vector2.zero;
        btnRT.offsetMax = Vector2.zero;
        Image btnImg = btnGO.AddComponent<Image>();
        // The button image is kept fully transparent and is still a raycast target, so the whole
        // half of the pill can be tapped.
        btnImg.color = new Color(0f, 0f, 0f, 0f);               // Invisible
        Button btn = btnGO.AddComponent<Button>();
        btn.targetGraphic = btnImg;
        btn.onClick.AddListener(() => onClick());

        // Label text
        GameObject lblGO = new GameObject("Label");
        lblGO.transform.SetParent(btnGO.transform, false);
        RectTransform lblRT = lblGO.AddComponent<RectTransform>();
        lblRT.anchorMin = Vector2.zero;
        lblRT.anchorMax = Vector2.one;
        lblRT.offsetMin = Vector2.zero;
        lblRT.offsetMax = Vector2.zero;
        Text lbl = lblGO.AddComponent<Text>();
        lbl.text = labelStr;
        lbl.alignment = TextAnchor.MiddleCenter;
        // If the OS has no Arial font, the built-in runtime font is used instead.
        lbl.font = Font.CreateDynamicFontFromOSFont("Arial", 13)
                   ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        lbl.fontSize = 13;
        lbl.raycastTarget = false;

        return lbl;
    }

    // ---- Public switching ----

    /// <summary>
    /// Switch active tab. Sends notification to onTabChanged if notifyCallback is true.
    /// </summary>
    public void SelectTab(int index, bool notifyCallback = true)
    {
        // Any index other than 0 is treated as tab 1 for the indicator. With a value outside 0 and
        // 1, both pages are hidden.
        _currentTab = index;

        // Slide indicator
        if (indicatorRT != null)
        {
            if (index == 0)
            {
                indicatorRT.anchorMin = new Vector2(0f, 0f);
                indicatorRT.anchorMax = new Vector2(0.5f, 1f);
            }
            else
            {
                indicatorRT.anchorMin = new Vector2(0.5f, 0f);
                indicatorRT.anchorMax = new Vector2(1f, 1f);
            }
            indicatorRT.offsetMin = new Vector2(2f, 2f);
            indicatorRT.offsetMax = new Vector2(-2f, -2f);
        }

        // Label colors (selected = dark text, unselected = blue)
        if (label0Text != null)
            label0Text.color = (index == 0) ? LabelActive : LabelInactive;
        if (label1Text != null)
            label1Text.color = (index == 1) ? LabelActive : LabelInactive;

        // Show/hide content
        if (page0Objects != null)
            foreach (GameObject obj in page0Objects)
                if (obj != null) obj.SetActive(index == 0);
        if (page1Object != null)
            page1Object.SetActive(index == 1);

        if (notifyCallback)
            onTabChanged?.Invoke(index);
    }

    // ---- Sprite helpers ----

    private static Sprite MakeRoundedRect(int cornerRadius)
    {
        int r = cornerRadius;
        // A radius of 8 gives a 16x16 texture. Pixels whose distance from the nearest corner
        // centre at (r, r) is more than r are made transparent.
        int size = r * 2;
        Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
        Color32[] pixels = new Color32[size * size];

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                bool isCorner = false;
                if (x < r && y < r)       isCorner = ((x - r) * (x - r) + (y - r) * (y - r)) > r * r;
                else if (x >= size - r && y < r)  isCorner = ((x - (size - r)) * (x - (size - r)) + (y - r) * (y - r)) > r * r;
                else if (x < r && y >= size - r)  isCorner = ((x - r) * (x - r) + (y - (size - r)) * (y - (size - r))) > r * r;
                else if (x >= size - r && y >= size - r) isCorner = ((x - (size - r)) * (x - (size - r)) + (y - (size - r)) * (y - (size - r))) > r * r;

                pixels[y * size + x] = isCorner
                    ? new Color32(0, 0, 0, 0)
                    : new Color32(255, 255, 255, 255);
            }
        }

        tex.SetPixels32(pixels);
        tex.Apply();
        tex.filterMode = FilterMode.Bilinear;

        // Borders equal to r keep the corners unscaled when the image is 9-sliced.
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 1f, 0,
                             SpriteMeshType.FullRect, new Vector4(r, r, r, r));
    }

    private static Sprite MakeCircleSprite(int size)
    {
        int halfSize = size / 2;
        Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = x - halfSize + 0.5f, dy = y - halfSize + 0.5f;
                // Pixel centres are offset by 0.5, so the circle is symmetric. Example: size 16
                // gives a radius of 7.5.
                bool inside = dx * dx + dy * dy <= (halfSize - 0.5f) * (halfSize - 0.5f);
                pixels[y * size + x] = inside ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        tex.filterMode = FilterMode.Bilinear;
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 1f, 0,
                             SpriteMeshType.FullRect, new Vector4(halfSize, halfSize, halfSize, halfSize));
    }
}
