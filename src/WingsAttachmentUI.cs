/*
 * Builds a model-choice panel at runtime as a list of clickable rows and drives a WingsManager
 * from row clicks. Awake makes a rounded sprite and then every row. Start sets the initial
 * highlight. With TeldezoFeatureFlags.MultiSelectModelPanel off, one row is highlighted at a time
 * and calls setWingsEnabled. With it on, each row toggles its own set through setSetEnabled and
 * shows a check mark. When the Pontics flag is also on, a pontic section follows, fed by outside
 * code through bindPonticHandlers and setPonticEntries. Row icons come from Resources, or are
 * drawn into 64x64 textures when no asset is found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Panel výběru modelů (křidélka / bloky) jako plochý seznam řádků místo dropdownu.
/// Ve víceřádkovém režimu lze zapnout víc sad najednou, volitelně se přidá sekce pontiků.
/// </summary>
public class WingsAttachmentUI : MonoBehaviour {
    /// <summary>
    /// Receives every model-set change. Each call to it is skipped when it is unassigned, so the
    /// rows still highlight without it.
    /// </summary>
    [Header("References")]
    public WingsManager wingsManager;

    /// <summary>
    /// Layout in panel units, measured down from the top edge. Row i's top sits at -(TOP_PADDING +
    /// i * (ROW_HEIGHT + ROW_SPACING)), so with a pitch of 76 the second row starts at -136.
    /// </summary>
    private const float TOP_PADDING = 60f;
    private const float ROW_HEIGHT = 66f;
    private const float ROW_SPACING = 10f;
    private const float H_PADDING = 14f;
    private const int CORNER_RADIUS = 8;
    private const float ICON_SIZE = 44f;
    private const float ICON_X = 10f;
    /// <summary>
    /// Used only in single-select mode, through ApplySelection.
    /// </summary>
    private int selectedIndex = 0;
    private readonly Color rowNormal    = new Color(0.24f, 0.27f, 0.32f, 1f);
    private readonly Color rowSelected  = new Color(0.21f, 0.40f, 0.70f, 0.55f);
    private readonly Color labelColor   = new Color(0.88f, 0.91f, 0.95f, 1f);
    private readonly Color labelDimmed  = new Color(0.55f, 0.59f, 0.65f, 1f);
    /// <summary>
    /// Red draws the "none" cross and the remove mark on pontic rows. Blue draws the generated
    /// model icons.
    /// </summary>
    private readonly Color iconRed      = new Color(0.90f, 0.28f, 0.28f, 1f);
    private readonly Color iconBlue     = new Color(0.29f, 0.65f, 0.96f, 1f);
    /// <summary>
    /// rowOn, rowBgs and rowChecks are parallel arrays indexed by row and sized to OPTIONS.Length
    /// in BuildList. rowChecks keeps null entries in single-select mode.
    /// </summary>
    private bool[] rowOn;                              // multi: která sada je zapnutá
    private Image[] rowBgs;
    private Text[] rowChecks;                          // multi: značka ✓ u zapnutých
    private Sprite roundSprite;
    private bool isBuilt = false;

    /// <summary>
    /// The order matters because ApplySelection's switch maps indexes 0 to 3 onto these entries by
    /// position.
    /// </summary>
    private static readonly MarkerOption[] OPTIONS_LEGACY = new MarkerOption[] {
        new MarkerOption("none", "none"),
        new MarkerOption("Lateral Bars", "lateral"),
        new MarkerOption("Occlusal Bars", "occlusal"),
        new MarkerOption("Bite Pins", "pin")
    };

    /// <summary>
    /// Each iconKey decides both the icon loaded for the row and the model set setForRow returns
    /// for it.
    /// </summary>
    private static readonly MarkerOption[] OPTIONS_MULTI = new MarkerOption[] {
        new MarkerOption("Twin block Lateral", "lateral"),
        new MarkerOption("Twin block", "occlusal")
    };

    /// <summary>
    /// These feed the pontic layout math in BuildPonticSection and RebuildPonticRows, which all
    /// starts from ponticSectionTop.
    /// </summary>
    private const float SECTION_GAP = 26f;      // mezera nad sekcí pontiků
    private const float HEADER_HEIGHT = 22f;    // malý nadpis sekce „Pontics“
    private const float PONTIC_ROW_H = 52f;     // o něco nižší než model
    /// <summary>
    /// Whether these are null also sets the dimmed look of the add button. That look is recomputed
    /// only in RefreshAddPonticEnabled, which runs at section build and in bindPonticHandlers.
    /// </summary>
    public Action onAddPonticRequested;                 // volá se při kliku na Add pontic
    public Action<int, bool> onPonticRowRequested;      // volá se při kliku na tlačítko v řádku pontiku
    /// <summary>
    /// These stay null unless BuildPonticSection ran, and the pontic methods check for that before
    /// touching them.
    /// </summary>
    private GameObject ponticSectionGO;
    private GameObject ponticRowsGO;
    private Image addPonticBg;
    private Text addPonticLabel;
    /// <summary>
    /// The panel's own copy of the entries, so later changes to the caller's list do not reach it
    /// until setPonticEntries is called again.
    /// </summary>
    private readonly List<PonticEntry> ponticEntries = new List<PonticEntry>();

    private struct MarkerOption {
        public string label;
        public string iconKey;
        public MarkerOption(string l, string k) {
            label = l;
            iconKey = k;
        }
    }

    /// <summary>
    /// The flag is read on every access, not cached. OPTIONS, the array sizes and all layout math
    /// depend on it.
    /// </summary>
    private static bool multi {
        get { return TeldezoFeatureFlags.MultiSelectModelPanel; }
    }

    private static MarkerOption[] OPTIONS {
        get { return multi ? OPTIONS_MULTI : OPTIONS_LEGACY; }
    }

    private void BuildPonticSection() {
        // 1) malý nadpis „Pontics“, vodorovně na střed panelu
        ponticSectionGO = new GameObject("PonticSection");
        ponticSectionGO.transform.SetParent(transform, false);
        RectTransform sec = ponticSectionGO.AddComponent<RectTransform>();
        sec.anchorMin = Vector2.zero;
        sec.anchorMax = Vector2.one;
        sec.offsetMin = Vector2.zero;
        sec.offsetMax = Vector2.zero;

        Text hdr = MakeLabel(ponticSectionGO.transform, "Pontics", 13, labelDimmed);
        RectTransform hdrRT = hdr.GetComponent<RectTransform>();
        hdrRT.anchorMin = new Vector2(0f, 1f);
        hdrRT.anchorMax = new Vector2(1f, 1f);
        hdrRT.pivot = new Vector2(0.5f, 1f);
        // The header's top sits at ponticSectionTop. A sizeDelta of -32 with stretched anchors
        // insets it 16 units on each side.
        hdrRT.anchoredPosition = new Vector2(0f, ponticSectionTop);
        hdrRT.sizeDelta = new Vector2(-32f, HEADER_HEIGHT);

        // 2) tlačítko Přidat pontic — stejný ploch styl jako řádky modelů
        float addY = ponticSectionTop - HEADER_HEIGHT - 6f;
        GameObject addGO = new GameObject("AddPonticButton");
        addGO.transform.SetParent(ponticSectionGO.transform, false);
        RectTransform addRT = addGO.AddComponent<RectTransform>();
        addRT.anchorMin = new Vector2(0f, 1f);
        addRT.anchorMax = new Vector2(1f, 1f);
        addRT.pivot = new Vector2(0.5f, 1f);
        addRT.anchoredPosition = new Vector2(0f, addY);
        addRT.sizeDelta = new Vector2(-28f, PONTIC_ROW_H);

        addPonticBg = addGO.AddComponent<Image>();
        addPonticBg.sprite = roundSprite;
        addPonticBg.type = Image.Type.Sliced;
        addPonticBg.color = rowNormal;

        addPonticLabel = MakeLabel(addGO.transform, "+   Add pontic", 15, labelColor);
        RectTransform addLabelRT = addPonticLabel.GetComponent<RectTransform>();
        addLabelRT.anchorMin = Vector2.zero;
        addLabelRT.anchorMax = Vector2.one;
        addLabelRT.offsetMin = new Vector2(16f, 0f);
        addLabelRT.offsetMax = new Vector2(-14f, 0f);

        Button btn = addGO.AddComponent<Button>();
        btn.targetGraphic = addPonticBg;
        btn.onClick.AddListener(OnAddPonticClicked);

        // 3) kontejner pro řádky pontiků
        ponticRowsGO = new GameObject("PonticRows");
        ponticRowsGO.transform.SetParent(ponticSectionGO.transform, false);
        RectTransform rowsRT = ponticRowsGO.AddComponent<RectTransform>();
        rowsRT.anchorMin = Vector2.zero;
        rowsRT.anchorMax = Vector2.one;
        rowsRT.offsetMin = Vector2.zero;
        rowsRT.offsetMax = Vector2.zero;

        // Shows the add button dimmed until handlers are bound.
        RefreshAddPonticEnabled();
    }

    // pomocná tvorba textové etikety — jednotný styl
    private Text MakeLabel(Transform parent, string text, int fontSize, Color color) {
        GameObject go = new GameObject("Label");
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        Text t = go.AddComponent<Text>();
        t.text = text;
        // A new OS font is requested on every call. When it comes back null, the built-in
        // LegacyRuntime.ttf is used.
        Font dynamicFont = Font.CreateDynamicFontFromOSFont("Arial", fontSize);
        t.font = dynamicFont != null
               ? dynamicFont
               : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        t.fontSize = fontSize;
        t.alignment = TextAnchor.MiddleLeft;
        t.color = color;
        // Labels ignore raycasts, so clicks reach the Button on the parent's Image.
        t.raycastTarget = false;
        return t;
    }

    private void Awake() {
        // The sprite must exist before BuildList, because every row background and the add button
        // take it.
        roundSprite = MakeRoundedSprite(CORNER_RADIUS);
        BuildList();
    }
	/// <summary>
	/// Runs after Awake has built the rows. Single-select highlights row 0 with triggerLogic false,
	/// so the manager is not called at startup.
	/// </summary>
	private void Start() {
        // víceřádkový panel: na startu je vše vypnuté; jednořádkový: první řádek
        if (TeldezoFeatureFlags.MultiSelectModelPanel) RefreshRowVisuals();
        else ApplySelection(0, triggerLogic: false);
    }
	private void OnEnable() {
        if (!isBuilt) return;
    }
    private float ponticSectionTop {
        get {
            // Bottom reference of the model rows minus SECTION_GAP. With two multi options: -(60 +
            // 2 * 76) = -212, then -212 - 26 = -238.
            float lastY = -(TOP_PADDING + OPTIONS.Length * (ROW_HEIGHT + ROW_SPACING));
            return lastY - SECTION_GAP;
        }
    }

    private void BuildList() {
        // Rows are anchored to this RectTransform, so one is added when the object lacks it.
        if (GetComponent<RectTransform>() == null) gameObject.AddComponent<RectTransform>();
        rowBgs = new Image[OPTIONS.Length];
        rowChecks = new Text[OPTIONS.Length];
        rowOn = new bool[OPTIONS.Length];

        // Each row's y is the top edge of its slot. Row 0 is at -60 and row 1 at -136.
        for (int i = 0; i < OPTIONS.Length; i++) {
            float y = -(TOP_PADDING + i * (ROW_HEIGHT + ROW_SPACING));
            CreateRow(i, OPTIONS[i].label, OPTIONS[i].iconKey, y);
        }
        // The pontic section needs both flags. Otherwise ponticRowsGO stays null and the pontic
        // setters only store data.
        if (TeldezoFeatureFlags.MultiSelectModelPanel && TeldezoFeatureFlags.Pontics)
            BuildPonticSection();
        isBuilt = true;
    }

    private void CreateRow(int index, string label, string iconKey, float y) {
        GameObject rowGO = new GameObject("Row_" + index);
        rowGO.transform.SetParent(transform, false);
        RectTransform rt = rowGO.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, y);
        // Top-stretched anchors with a width delta of -28 inset the row 14 units from each side.
        // Height is fixed at ROW_HEIGHT.
        rt.sizeDelta = new Vector2(-28f, ROW_HEIGHT);
        Image bg = rowGO.AddComponent<Image>();
        bg.sprite = roundSprite;
        bg.type = Image.Type.Sliced;
        bg.color = rowNormal;
        rowBgs[index] = bg;
        GameObject iconGO = new GameObject("Icon");
        iconGO.transform.SetParent(rowGO.transform, false);
        RectTransform iconRT = iconGO.AddComponent<RectTransform>();
        iconRT.anchorMin = new Vector2(0f, 0f);
        iconRT.anchorMax = new Vector2(0f, 1f);
        iconRT.pivot = new Vector2(0f, 0.5f);
        iconRT.anchoredPosition = new Vector2(ICON_X, 0f);
        // The icon is pinned to the left edge, 44 wide, and stretched vertically minus 10, leaving
        // 5 units above and below.
        iconRT.sizeDelta = new Vector2(ICON_SIZE, -10f);
        RawImage iconImg = iconGO.AddComponent<RawImage>();
        iconImg.texture = LoadIcon(iconKey);
        iconImg.raycastTarget = false;
        GameObject textGO = new GameObject("Label");
        textGO.transform.SetParent(rowGO.transform, false);
        RectTransform textRT = textGO.AddComponent<RectTransform>();
        textRT.anchorMin = new Vector2(0f, 0f);
        textRT.anchorMax = new Vector2(1f, 1f);
        // The label begins after the icon: 10 + 44 + 8 = 62 units from the row's left edge.
        textRT.offsetMin = new Vector2(ICON_X + ICON_SIZE + 8f, 0f);
        textRT.offsetMax = new Vector2(-14f, 0f);
        Text text = textGO.AddComponent<Text>();
        text.text = label;
        Font dynamicFont = Font.CreateDynamicFontFromOSFont("Arial", 15);
        text.font = dynamicFont != null
                  ? dynamicFont
                  : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = 15;
        text.fontStyle = (index == 0) ? FontStyle.Normal : FontStyle.Normal;
        text.alignment = TextAnchor.MiddleLeft;
        text.color = labelColor;
        text.raycastTarget = false;

        // In multi mode a 24-wide check label is right-aligned 16 units from the edge. The main
        // label's right edge pulls in to -44 so the two do not overlap.
        if (TeldezoFeatureFlags.MultiSelectModelPanel) {
            Text check = MakeLabel(rowGO.transform, "", 18, labelColor);
            var crt = check.GetComponent<RectTransform>();
            crt.anchorMin = new Vector2(1f, 0f); crt.anchorMax = new Vector2(1f, 1f);
            crt.pivot = new Vector2(1f, 0.5f);
            crt.anchoredPosition = new Vector2(-16f, 0f);
            crt.sizeDelta = new Vector2(24f, 0f);
            check.alignment = TextAnchor.MiddleRight;
            rowChecks[index] = check;
            textRT.offsetMax = new Vector2(-(ICON_X + 24f + 10f), 0f);
        }

        Button btn = rowGO.AddComponent<Button>();
        btn.targetGraphic = bg;
        // A per-row copy of the index, so each click handler reports its own row.
        var capturedIndex = index;
        btn.onClick.AddListener(() => OnRowClicked(capturedIndex));
    }

    private void OnRowClicked(int index) {
        // In multi mode a click only toggles. Single-select mode moves the highlight and calls the
        // manager.
        if (TeldezoFeatureFlags.MultiSelectModelPanel) { ToggleRow(index); return; }
        ApplySelection(index, triggerLogic: true);
    }

    private static WingsManager.ModelSet setForRow(int row) {
        // Rows map by iconKey, not by position. Out-of-range rows, and the legacy "none" and "pin"
        // keys, give ModelSet.None.
        if (row < 0 || row >= OPTIONS.Length) return WingsManager.ModelSet.None;
        switch (OPTIONS[row].iconKey) {
            case "lateral":  return WingsManager.ModelSet.LateralBars;
            case "occlusal": return WingsManager.ModelSet.OcclusalBars;
            default:         return WingsManager.ModelSet.None;
        }
    }

    // --- VÍCEŘÁDKOVÝ REŽIM ---
    private void ToggleRow(int index) {
        // Ignores clicks before BuildList, or on an index outside the row arrays.
        if (rowOn == null || index < 0 || index >= rowOn.Length) return;
        bool wantOn = !rowOn[index];
        rowOn[index] = wantOn;
        // Visuals update before the manager call, so the row shows its new state even when
        // wingsManager is null.
        RefreshRowVisuals();
        WingsManager.ModelSet set = setForRow(index);
        if (set != WingsManager.ModelSet.None) {
            if (wingsManager != null) wingsManager.setSetEnabled(set, wantOn);
        } else {
            // Rows with no model set only toggle their look and log the change.
            Debug.Log("[Wings] " + OPTIONS[index].label + ": model zatím není, jen vizuální přepínač (" + wantOn + ").");
        }
    }

    private void RefreshRowVisuals() {
        if (rowBgs == null) return;
        for (int i = 0; i < rowBgs.Length; i++) {
            // A row is on only if rowOn exists, covers index i and is set. Missing or short arrays
            // read as off.
            bool on = rowOn != null && i < rowOn.Length && rowOn[i];
            if (rowBgs[i] != null) rowBgs[i].color = on ? rowSelected : rowNormal;
            if (rowChecks != null && i < rowChecks.Length && rowChecks[i] != null)
                rowChecks[i].text = on ? "✓" : "";    // fajfka u zapnutých
        }
    }

    private void OnAddPonticClicked() {
        // With no handler bound, the button still answers with a log line instead of doing
        // nothing.
        if (onAddPonticRequested == null) {
            Debug.Log("[pontic] Add pontic — geometrická část zatím není zapojená.");
            return;
        }
        onAddPonticRequested();
    }

    private void RefreshAddPonticEnabled() {
        // A null add handler counts as disabled: the label uses the dimmed colour and the
        // background keeps rowNormal's RGB at alpha 0.45.
        bool enabled = onAddPonticRequested != null;
        if (addPonticLabel != null)
            addPonticLabel.color = enabled ? labelColor : labelDimmed;
        if (addPonticBg != null)
            addPonticBg.color = enabled ? rowNormal : new Color(rowNormal.r, rowNormal.g, rowNormal.b, 0.45f);
    }

    // Dokud nejsou akce předané, tlačítka jsou viditelná, ale jen zapíšou
    // Debug.Log místo aby tiše nic neudělala.
    public void bindPonticHandlers(Action onAdd, Action<int, bool> onRow) {
        // Either argument may be null. Existing row buttons read onPonticRowRequested at click
        // time, so they need no rebuild here.
        onAddPonticRequested = onAdd;
        onPonticRowRequested = onRow;
        RefreshAddPonticEnabled();
    }

    public void setAddPonticLabel(string text) {
        // Has no effect when the pontic section was not built.
        if (addPonticLabel != null) addPonticLabel.text = text;
    }

    public void setPonticEntries(List<PonticEntry> entries) {
        // A null list clears all entries. The rows are then rebuilt from the copy.
        ponticEntries.Clear();
        if (entries != null) ponticEntries.AddRange(entries);
        RebuildPonticRows();
    }

    private void RebuildPonticRows() {
        // Entries are stored even when there is no section, but nothing is drawn.
        if (ponticRowsGO == null) return;
        // Walks children from the end, so the indexes stay valid while each old row is scheduled
        // for destruction.
        for (int i = ponticRowsGO.transform.childCount - 1; i >= 0; i--)
            Destroy(ponticRowsGO.transform.GetChild(i).gameObject);
        // First row top, placed one add-button height plus a 10-unit gap below the button. With
        // two options: -238 - 22 - 6 - 52 - 10 = -328.
        float rowsTop = ponticSectionTop - HEADER_HEIGHT - 6f - PONTIC_ROW_H - 10f;
        // PONTIC_ROW_H plus the 10 px gap.
        const float ROW_PITCH = PONTIC_ROW_H + 10;
        for (int i = 0; i < ponticEntries.Count; i++) {
            PonticEntry e = ponticEntries[i];
            // Rows step down by 62, so the second pontic row starts at -390.
            float rowY = rowsTop - i * ROW_PITCH;
            GameObject rowGO = new GameObject("Pontic_" + e.id);
            rowGO.transform.SetParent(ponticRowsGO.transform, false);
            RectTransform rt = rowGO.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, rowY);
            rt.sizeDelta = new Vector2(-28f, PONTIC_ROW_H);
            Image bg = rowGO.AddComponent<Image>();
            bg.sprite = roundSprite;
            bg.type = Image.Type.Sliced;
            bg.color = rowNormal;

            // etiketa
            Text label = MakeLabel(rowGO.transform, e.label, 14, labelColor);
            var lrt = label.GetComponent<RectTransform>();
            lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
            lrt.offsetMin = new Vector2(ICON_X + 6f, 0f);
            // The label stops 48 units short of the right edge, leaving room for the 34-wide round
            // button placed 10 units in.
            lrt.offsetMax = new Vector2(-48f, 0f);    // místo pro kuličku napravo

            // kulička napravo od etikety
            GameObject delGO = new GameObject("Remove");
            delGO.transform.SetParent(rowGO.transform, false);
            RectTransform drt = delGO.AddComponent<RectTransform>();
            drt.anchorMin = new Vector2(1f, 0.5f);
            drt.anchorMax = new Vector2(1f, 0.5f);
            drt.pivot = new Vector2(1f, 0.5f);
            drt.anchoredPosition = new Vector2(-10f, 0f);
            drt.sizeDelta = new Vector2(34f, 34f);
            Image delBg = delGO.AddComponent<Image>();
            delBg.sprite = roundSprite;
            delBg.type = Image.Type.Sliced;
            // The round button is a slightly lighter rowNormal. For example the red channel 0.24 *
            // 1.25 gives 0.30.
            delBg.color = new Color(rowNormal.r * 1.25f, rowNormal.g * 1.15f, rowNormal.b * 1.10f, 1f);

            // Candidate entries show "+" in the normal label colour. Other entries show a red "×".
            Text delIcon = MakeLabel(delGO.transform, e.candidate ? "+" : "×", 18, e.candidate ? labelColor : iconRed);
            RectTransform dlrt = delIcon.GetComponent<RectTransform>();
            dlrt.anchorMin = Vector2.zero; dlrt.anchorMax = Vector2.one;
            dlrt.offsetMin = Vector2.zero; dlrt.offsetMax = Vector2.zero;
            delIcon.alignment = TextAnchor.MiddleCenter;

            Button delBtn = delGO.AddComponent<Button>();
            delBtn.targetGraphic = delBg;
            // Id and candidate flag are copied per row so each button reports its own entry.
            int capturedId = e.id;
            bool capturedIsCandidate = e.candidate;
            delBtn.onClick.AddListener(() => {
                // The field is read at click time, so handlers bound after the rows were built
                // still receive the click.
                if (onPonticRowRequested != null) {
                    onPonticRowRequested(capturedId, capturedIsCandidate);
                    return;
                }
                Debug.Log(string.Format("[pontic] Řádek {0} — geometrická část není zapojená.", capturedId));
            });
        }
    }

    /// <summary>
    /// An entry for one pontic row. candidate picks the "+" mark over the "×" mark and is passed
    /// back to onPonticRowRequested.
    /// </summary>
    public struct PonticEntry {
        public int id;
        public string label;
        public bool candidate;
        public PonticEntry(int id, string label, bool candidate = false) {
            this.id = id; this.label = label; this.candidate = candidate;
        }
    }

    private void ApplySelection(int index, bool triggerLogic) {
        // Highlights only the chosen row. With triggerLogic false, nothing else happens.
        selectedIndex = index;
        for (int i = 0; i < rowBgs.Length; i++) {
            if (rowBgs[i] != null)
                rowBgs[i].color = (i == selectedIndex) ? rowSelected : rowNormal;
        }
        if (!triggerLogic) return;
        // Maps the legacy positions: 0 turns wings off, 1 and 2 enable lateral or occlusal bars,
        // and 3 also turns wings off. Other indexes only change the highlight.
        switch (index) {
            case 0:
                if (wingsManager != null) wingsManager.setWingsEnabled(false);
                break;
            case 1:
                if (wingsManager != null) wingsManager.setWingsEnabled(true, WingsManager.ModelSet.LateralBars);
                break;
            case 2:
                if (wingsManager != null) wingsManager.setWingsEnabled(true, WingsManager.ModelSet.OcclusalBars);
                break;
            case 3:
                if (wingsManager != null) wingsManager.setWingsEnabled(false);
                break;
        }
    }
    public void ResetToNone() {
        // Multi mode clears every toggle and check mark, then asks the manager to disable all
        // sets. Single-select mode selects row 0, which calls setWingsEnabled(false).
        if (TeldezoFeatureFlags.MultiSelectModelPanel) {
            // víceřádkový panel: vypnout všechno + zhasnout fajfky
            if (rowOn != null) for (int i = 0; i < rowOn.Length; i++) rowOn[i] = false;
            RefreshRowVisuals();
            if (wingsManager != null) wingsManager.setAllSetsDisabled();
        } else {
            ApplySelection(0, triggerLogic: true);
        }
    }

    private Texture2D LoadIcon(string key) {
        // "none" always uses the drawn cross. Other keys try their Resources path and fall back to
        // a drawn icon when the key is unmapped or the asset does not load.
        if (key == "none") return MakeIcon(key);
        string resPath;
        if (IconPaths.TryGetValue(key, out resPath)) {
            Texture2D tex = Resources.Load<Texture2D>(resPath);
            if (tex != null) return tex;
        }
        return MakeIcon(key);
    }

    private static readonly Dictionary<string, string> IconPaths = new Dictionary<string, string> {
        { "lateral",  "Textures/UI/icon_lateral_bars" },
        { "occlusal", "Textures/UI/icon_occlusal_bars" },
        { "pin",      "Textures/UI/icon_bite_pins" }
    };

    private Texture2D MakeIcon(string key) {
        int sz = 64;
        Texture2D tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[sz * sz];
        // Starts fully transparent, so a key with no drawing case yields an empty icon.
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 0);

        Color32 blue = ToColor32(iconBlue);
        Color32 red = ToColor32(iconRed);

        switch (key) {
            case "none":
                DrawX(px, sz, red, 14, 4);
                break;
            case "lateral":
                DrawWingsIcon(px, sz, blue);
                break;
            case "occlusal":
                DrawBarsIcon(px, sz, blue);
                break;
            case "pin":
                DrawPinIcon(px, sz, blue);
                break;
        }

        tex.SetPixels32(px);
        tex.Apply();
        tex.filterMode = FilterMode.Bilinear;
        return tex;
    }

    private static void DrawX(Color32[] px, int sz, Color32 col, int margin, int thick) {
        for (int i = 0; i < sz; i++) {
            // t runs from 0 to 1 across sz steps. With sz 64 and margin 14 the span is 35: at i =
            // 0 the two diagonals sit at x 14 and 49, and at i = 63 they sit at 49 and 14, both at
            // the same y. Each point stamps a thick-by-thick square centred on it.
            float t = (float)i / (sz - 1);
            int x1 = margin + Mathf.RoundToInt(t * (sz - 1 - 2 * margin));
            int y1 = margin + Mathf.RoundToInt(t * (sz - 1 - 2 * margin));
            int x2 = sz - 1 - margin - Mathf.RoundToInt(t * (sz - 1 - 2 * margin));
            int y2 = y1;
            FillRect(px, sz, x1 - thick / 2, y1 - thick / 2, thick, thick, col);
            FillRect(px, sz, x2 - thick / 2, y2 - thick / 2, thick, thick, col);
        }
    }

    private static void DrawWingsIcon(Color32[] px, int sz, Color32 col) {
        int cx = sz / 2;
        // Two tall ellipses, one per half, with 4 units between them at the centre. Each box is
        // normalised to 0..1, and 4(dx-0.5)^2 + (dy-0.5)^2 < 0.25 fills half the box width and its
        // full height. Indexes stay inside the texture, so px is written directly.
        for (int y = 8; y < sz - 8; y++) {
            for (int x = 4; x < cx - 2; x++) {
                float dx = (float)(x - 4) / (cx - 6);
                float dy = (float)(y - 8) / (sz - 16);
                if ((dx - 0.5f) * (dx - 0.5f) * 4f + (dy - 0.5f) * (dy - 0.5f) < 0.25f) {
                    px[y * sz + x] = col;
                }
            }
        }
        for (int y = 8; y < sz - 8; y++) {
            for (int x = cx + 2; x < sz - 4; x++) {
                float dx = (float)(x - (cx + 2)) / (sz - 6 - cx - 2);
                float dy = (float)(y - 8) / (sz - 16);
                if ((dx - 0.5f) * (dx - 0.5f) * 4f + (dy - 0.5f) * (dy - 0.5f) < 0.25f) {
                    px[y * sz + x] = col;
                }
            }
        }
    }

    private static void DrawBarsIcon(Color32[] px, int sz, Color32 col) {
        // barW serves as each bar's thickness and barH as the gap between bars. For sz 64:
        // 10-thick bars, 8-unit gaps, total 46, starting at y 9, 27 and 45, each 44 wide with
        // radius 5.
        int barW = sz / 6;
        int barH = sz / 8;
        int totalH = 3 * barW + 2 * barH;
        int startY = (sz - totalH) / 2;
        int margin = sz / 6;
        for (int i = 0; i < 3; i++) {
            int y = startY + i * (barW + barH);
            FillRoundRect(px, sz, margin, y, sz - 2 * margin, barW, col, barW / 2);
        }
    }

    private static void DrawPinIcon(Color32[] px, int sz, Color32 col) {
        // For sz 64: a disc of radius 12 centred at (32, 21), then a 6-wide, 21-tall stem starting
        // at y 33 where the disc ends.
        int cx = sz / 2;
        int r = sz / 5;
        int cy = sz / 3;
        for (int y = cy - r; y <= cy + r; y++) {
            for (int x = cx - r; x <= cx + r; x++) {
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) {
                    SetPx(px, sz, x, y, col);
                }
            }
        }
        int pr = r / 2;
        int py = cy + r;
        int ph = sz / 3;
        FillRect(px, sz, cx - pr / 2, py, pr, ph, col);
    }

    private static void FillRect(Color32[] px, int sz, int x, int y, int w, int h, Color32 col) {
        // Clipping is left to SetPx, so rectangles may extend past the texture edge.
        for (int yy = y; yy < y + h; yy++) {
            for (int xx = x; xx < x + w; xx++) {
                SetPx(px, sz, xx, yy, col);
            }
        }
    }

    private static void FillRoundRect(Color32[] px, int sz, int x, int y, int w, int h, Color32 col, int r) {
        for (int yy = y; yy < y + h; yy++) {
            for (int xx = x; xx < x + w; xx++) {
                bool inside = true;
                // Only pixels in a corner square are tested against that corner's circle. The
                // right and bottom centres sit at x+w-r-1 and y+h-r-1, so the corners mirror
                // across the inclusive pixel range.
                if (xx < x + r && yy < y + r)
                    inside = (xx - x - r) * (xx - x - r) + (yy - y - r) * (yy - y - r) <= r * r;
                else if (xx >= x + w - r && yy < y + r)
                    inside = (xx - x - w + r + 1) * (xx - x - w + r + 1) + (yy - y - r) * (yy - y - r) <= r * r;
                else if (xx < x + r && yy >= y + h - r)
                    inside = (xx - x - r) * (xx - x - r) + (yy - y - h + r + 1) * (yy - y - h + r + 1) <= r * r;
                else if (xx >= x + w - r && yy >= y + h - r)
                    inside = (xx - x - w + r + 1) * (xx - x - w + r + 1) + (yy - y - h + r + 1) * (yy - y - h + r + 1) <= r * r;
                if (inside) SetPx(px, sz, xx, yy, col);
            }
        }
    }

    private static void SetPx(Color32[] px, int sz, int x, int y, Color32 col) {
        // Silently drops coordinates outside the square texture. Rows run bottom-up as Texture2D
        // stores them.
        if (x >= 0 && x < sz && y >= 0 && y < sz)
            px[y * sz + x] = col;
    }

    private static Color32 ToColor32(Color c) {
        // Truncates instead of rounding: a channel of 0.24 becomes 61.
        return new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), (byte)(c.a * 255f));
    }

    private static Sprite MakeRoundedSprite(int cornerRadius) {
        int r = cornerRadius;
        // A 2r-square white texture, 16 pixels for radius 8. Pixels in each corner square farther
        // than r from that corner's centre become transparent.
        int sz = r * 2;
        Texture2D tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[sz * sz];
        for (int y = 0; y < sz; y++) {
            for (int x = 0; x < sz; x++) {
                bool outside = false;
                if (x < r && y < r) outside = ((x - r) * (x - r) + (y - r) * (y - r)) > r * r;
                else if (x >= sz - r && y < r) outside = ((x - (sz - r)) * (x - (sz - r)) + (y - r) * (y - r)) > r * r;
                else if (x < r && y >= sz - r) outside = ((x - r) * (x - r) + (y - (sz - r)) * (y - (sz - r))) > r * r;
                else if (x >= sz - r && y >= sz - r) outside = ((x - (sz - r)) * (x - (sz - r)) + (y - (sz - r)) * (y - (sz - r))) > r * r;
                px[y * sz + x] = outside ? new Color32(0, 0, 0, 0) : new Color32(255, 255, 255, 255);
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        tex.filterMode = FilterMode.Bilinear;
        // The r-wide border on all four sides makes the sliced Image keep the corners unstretched
        // while the middle stretches to any row size.
        return Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f), 1f, 0, SpriteMeshType.FullRect, new Vector4(r, r, r, r));
    }
}
