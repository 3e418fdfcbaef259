/*
 * Runs a tooth-editing side panel with a Move panel and a Markers panel. At Start it adds a tab
 * bar to each, then shows or hides the Remove and Copy/Paste subpanels from the panel index, the
 * active Move tab, a feature flag and the timeline step. Each tool row reports back here, and
 * toolSelected opens the MovingGizmoController spinner that matches the row's type. Spinner
 * callbacks send absolute values to the align stage controller through controlDelegate, or deltas
 * in multi-select mode, and Update copies the selected tooth's pose back into the rows every
 * frame. A pontic section lists existing pontics or free gap slots, packing each row's coordinates
 * into one integer id, while TeethToolInfo maps each TeethTool to a label, sprite and unit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Acts as the delegate of every tool row, because getToothTools assigns this instance to each
/// row's delegateClass.
/// </summary>
public class TeethToolPanelController : MonoBehaviour, ToothToolControllerDelegate
{

    [Header("Views")]
    public GameObject oneToothToolPanel;
    public GameObject multipleTeethToolPanel;
    public GameObject toolHolder;
    public StateManager stateManager;
    /// <summary>
    /// refreshAttachementPanel fills these by index from getCurrentAttachements, so their order
    /// must match that array and the array must be at least as long as this list.
    /// </summary>
    public List<AttachementsSelector> attachementSelectors;  // list of panels with two values - in and out
    public GameObject toothMovePanel;
    public GameObject attachmentsPanel;
    public GameObject wingsPanel;
    /// <summary>
    /// Holds selectedTool as it was at the end of the last refreshValuesFromSelectedTooth. It lets
    /// the out-of-step check act only when the same tool stayed selected across two refreshes.
    /// </summary>
    public ToothToolController previouslySelected = null;

    /// <summary>
    /// Must carry ButtonRecolorer and LeanButton components, which enablePasteButton and
    /// disablePasteButton use. Its parent also stands in for copyPastePanel when that field is
    /// empty.
    /// </summary>
    public GameObject pasteButton;

    /// Panel pro Copy/Paste v režimu Move — viditelný pouze v tabu "po jednom zubu".
    public GameObject copyPastePanel;

    /// Panel Remove (REM-02) — viditelný v režimu Move pouze v kroku 0 (vlastní scan)
    /// a krok 1, a pouze když je aktivní tab "po jednom zubu".
    public GameObject removePanel;

    /// Aktuálně zobrazený panel (0 = Move, 1 = Markers).
    private int currentPanelIndex = 0;

    /// Interní tab bar panelu Move (zub / Arch Curve).
    PanelTabBar movePanelTabBar;

    /// Interní tab bar panelu Markers (zub / model).
    PanelTabBar markersPanelTabBar;

    /// <summary>
    /// Read from stateManager on every access, so it always reflects the current
    /// alignStageController rather than a cached one.
    /// </summary>
    public TeethToolPanelControllerDelegate controlDelegate
    {
        get { return stateManager.alignStageController; }
    }

    /// <summary>
    /// Returns the first gizmo whose teethToolType matches, or null. toolSelected and
    /// refreshValuesFromSelectedTooth call into the result without a null check, so every tool type
    /// used by a row needs a gizmo in the list.
    /// </summary>
    private MovingGizmoController getMovigGizmoController(TeethTool type)
    {
        return movingGizmoControllers.Find(controller =>
        {
            return controller.teethToolType == type;
        });
    }

    // Start is called before the first frame update
    void Start()
    {

        // Every gizmo is given this panel before any tab bars or pages are built.
        foreach (MovingGizmoController movingGizmoController in movingGizmoControllers)
        {
            movingGizmoController.addToothPanel(this);
        }

        // Fallback: pokud copyPastePanel není v Inspectoru naplněn, odvoď ho z pasteButton.parent
        if (copyPastePanel == null && pasteButton != null)
        {
            copyPastePanel = pasteButton.transform.parent.gameObject;
        }

        // Panel Remove hledáme mezi potomky podle názvu "RemovePanel".
        if (removePanel == null)
        {
            // The true argument includes inactive children, so a hidden RemovePanel is still
            // found. The first match by name wins.
            RectTransform[] preklady = GetComponentsInChildren<RectTransform>(true);
            foreach (RectTransform rt in preklady)
            {
                if (rt.name == "RemovePanel")
                {
                    removePanel = rt.gameObject;
                    break;
                }
            }
            if (removePanel == null)
            {
                Debug.LogWarning("[remove] RemovePanel nenalezen v TeethToolPanel.");
            }
        }
        // This runs before the tab bars exist, so movePanelTabBar is null here and both refresh
        // methods treat the Move panel as being on its tooth tab.
        refreshRemovePanelVisibility();
        refreshCopyPasteVisibility();
        wireRemoveButton();

        // Panely Move a Markers dostanou vlastní tab bar.
        InjectMovePanelTabBar();
        InjectMarkersPanelTabBar();
        // Must follow InjectMarkersPanelTabBar, which may create the WingsPanel and its
        // WingsAttachmentUI under attachmentsPanel, where bindPonticUI looks first.
        bindPonticUI();

        // Panel se vertikálně roztáhne na výšku canvasu.
        ExtendPanelToCanvas(50);

        // První setPanel(0) odkládáme o jeden frame, aby potomci stihli proběhnout
        // vlastním Awake/OnEnable.
        StartCoroutine(initialPanelDeferred());
    }

    IEnumerator initialPanelDeferred()
    {
        // Yielding null resumes on the next frame, after which setPanel(0) runs.
        yield return null;
        setPanel(0); // první panel
    }

    private void InjectMovePanelTabBar()
    {
        // The guard makes the injection run only once. Existing children are gathered before the
        // empty page is created, so the new page never lands in the first tab's list.
        if (toothMovePanel == null || movePanelTabBar != null) return;

        var firstTo = CollectChildren(toothMovePanel.transform);
        var second = MakeEmptyPage(toothMovePanel.transform, "MovePage1");
        // The first tab ("tooth") shows the panel's original children, and the second tab ("arch")
        // shows the empty MovePage1.
        movePanelTabBar = PanelTabBar.Create(toothMovePanel.transform, "tooth", "arch", firstTo, second);

        // On each tab change both subpanels are refreshed first, because they depend on
        // currentTab. Then tab 1 switches the delegate to arch-curve mode and any other tab
        // switches it to tooth mode.
        movePanelTabBar.onTabChanged = (tabIndex) =>
        {
            refreshRemovePanelVisibility();
            refreshCopyPasteVisibility();
            if (controlDelegate == null) { return; }
            if (tabIndex == 1) controlDelegate.switchToArchCurveMode();
            else controlDelegate.switchToToothMode();
        };
    }

    private void InjectMarkersPanelTabBar()
    {
        if (attachmentsPanel == null || markersPanelTabBar != null) return;

        // The children are snapshotted before WingsPanel is parented below, so the wings page does
        // not also end up among the first tab's pages.
        var firstTo = CollectChildren(attachmentsPanel.transform);
        // Není-li WingsPanel ve scéně, vytvoří se za běhu.
        if (wingsPanel == null)
        {
            wingsPanel = new GameObject("WingsPanel");
            // Uses the WingsManager singleton when it is set, and otherwise searches the scene for
            // one.
            wingsPanel.AddComponent<WingsAttachmentUI>().wingsManager =
                WingsManager.instance ?? FindObjectOfType<WingsManager>();
            Debug.Log("[TTPC] Auto-created WingsPanel with WingsAttachmentUI.");
        }
        // Passing false for worldPositionStays keeps the panel's local values, so the anchor and
        // offset settings below apply relative to attachmentsPanel.
        wingsPanel.transform.SetParent(attachmentsPanel.transform, false);
        // Wings stránka vyplní celý panel.
        var wingsRt = wingsPanel.GetComponent<RectTransform>();
        // A GameObject created in code has a plain Transform, and adding a RectTransform replaces
        // it.
        if (wingsRt == null) wingsRt = wingsPanel.AddComponent<RectTransform>();
        // Zero-to-one anchors with zero offsets stretch the page over the whole parent.
        wingsRt.anchorMin = Vector2.zero; wingsRt.anchorMax = Vector2.one;
        wingsRt.offsetMin = Vector2.zero; wingsRt.offsetMax = Vector2.zero;
        markersPanelTabBar = PanelTabBar.Create(attachmentsPanel.transform, "tooth", "model", firstTo, wingsPanel);
    }

    /// <summary>
    /// Returns a snapshot of the direct children in sibling order. Children added to the parent
    /// afterwards are not included.
    /// </summary>
    private static GameObject[] CollectChildren(Transform parent)
    {
        var list = new List<GameObject>();
        for (int i = 0; i < parent.childCount; i++) list.Add(parent.GetChild(i).gameObject);
        return list.ToArray();
    }

    /// <summary>
    /// Creates a full-size page that starts hidden, ready to be shown by the tab bar.
    /// </summary>
    private static GameObject MakeEmptyPage(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        go.SetActive(false);
        return go;
    }

    /// Najde nejvyšší RectTransform pod Canvasem a roztáhne ho v ose Y
    /// (anchorMin/Max a offsets).
    private void ExtendPanelToCanvas(float topMargin = 15f, float bottomMargin = 15f)
    {
        // Climbs while the parent has a RectTransform and no Canvas. For Canvas > Sidebar > this
        // panel, t moves from this panel to Sidebar and stops there because Canvas has a Canvas
        // component, so Sidebar is the one stretched.
        Transform t = transform;
        while (t.parent != null)
        {
            var pt = t.parent.GetComponent<RectTransform>();
            if (pt == null) break;
            // stop when we hit the Canvas root (has Canvas component) or it lacks RectTransform
            if (t.parent.GetComponent<Canvas>() != null) break;
            t = t.parent;
        }
        var rt = t.GetComponent<RectTransform>();
        if (rt == null) return;
        // Only the vertical values change. With the call from Start the element spans the canvas
        // height, inset 15 units from the bottom and 50 from the top, and its horizontal layout
        // stays as it was.
        rt.anchorMin = new Vector2(rt.anchorMin.x, 0f);
        rt.anchorMax = new Vector2(rt.anchorMax.x, 1f);
        rt.offsetMin = new Vector2(rt.offsetMin.x, bottomMargin);
        rt.offsetMax = new Vector2(rt.offsetMax.x, -topMargin);
    }

    /// Externě volaný přepínač Tooth ↔ Arch Curve (z ToothOverlay). Synchronizujeme tab bar.
    public void setArchModeActive(bool isArchMode)
    {
        // Without a tab bar there is no arch page to show, so the tool rows in toolHolder are
        // simply hidden while in arch mode.
        if (movePanelTabBar != null) movePanelTabBar.SelectTab(isArchMode ? 1 : 0, false);
        else if (toolHolder != null) toolHolder.SetActive(!isArchMode);
    }

    /// Voláno z ToothOverlay při Move tool selection.
    public void showForArchMode()
    {
        // Copy/Paste is first hidden here, but refreshCopyPasteVisibility at the end shows it
        // again when there is no Move tab bar, since that case counts as the tooth tab.
        gameObject.SetActive(true);
        if (toothMovePanel != null) toothMovePanel.SetActive(true);
        if (attachmentsPanel != null) attachmentsPanel.SetActive(false);
        if (wingsPanel != null) wingsPanel.SetActive(false);
        if (copyPastePanel != null) copyPastePanel.SetActive(false);
        setArchModeActive(true);
        // Set before the refresh calls below, because both of them read currentPanelIndex.
        currentPanelIndex = 0;
        refreshRemovePanelVisibility();
        refreshCopyPasteVisibility();
    }

    /// Sbalí selektory attachmentů a skryje nástroje pohybu zubu.
    public void hideAttachmentContent()
    {
        // Only looks below attachmentsPanel. If no selectors controller is found, the collapse
        // step is skipped.
        var selectors = attachmentsPanel != null ? attachmentsPanel.GetComponentInChildren<AttachementSelectorsController>() : null;
        if (selectors != null) selectors.collapseAll();
        if (toolHolder != null) toolHolder.SetActive(false);
    }

    // ── Pontic sada ──────────────────────────────────────────────

    WingsAttachmentUI ponticUI;

    void bindPonticUI()
    {
        // When the feature flag is off, ponticUI stays null, so refreshPonticList returns right
        // away and the section stays empty.
        if (!TeldezoFeatureFlags.Pontics) return;
        ponticUI = attachmentsPanel != null ? attachmentsPanel.GetComponentInChildren<WingsAttachmentUI>(true) : null;
        // Falls back to a scene-wide search that includes inactive objects when nothing is found
        // under attachmentsPanel.
        if (ponticUI == null) ponticUI = FindObjectOfType<WingsAttachmentUI>(true);
        if (ponticUI == null) { Debug.LogWarning("[pontic] WingsAttachmentUI nenalezen — sekce Pontics zůstane neaktivní."); return; }
        ponticUI.bindPonticHandlers(() => onAddPonticTapped(), (id, candidate) => onPonticRowTapped(id, candidate));
        Debug.Log("[pontic] Sekce Pontics napojena na geometrii.");
        refreshPonticList();
    }

    /// V pick režimu "+ Add pontic" ukazuje seznam kandidátů (volné sloty v mezerách).
    bool ponticPickMode = false;

    /// <summary>
    /// Each tap toggles between the list of existing pontics and the list of candidate slots, and
    /// the rebuilt list also flips the button label.
    /// </summary>
    void onAddPonticTapped() { ponticPickMode = !ponticPickMode; refreshPonticList(); }

    /// <summary>
    /// A non-candidate row stands for an existing pontic, which is removed. A candidate row runs
    /// gap detection on that jaw again and adds a pontic in the gap with the same neighbour pair,
    /// so the add works against current gaps rather than the list as it was built. Pick mode is
    /// left even when no matching gap is found.
    /// </summary>
    void onPonticRowTapped(int id, bool candidate)
    {
        int jaw, left, right, slot; decodePonticId(id, out jaw, out left, out right, out slot);
        if (!candidate) { stateManager._alignRemovePontic(jaw, left, right, slot); return; }

        // Kandidát = mezera; přidání jde přes StateManager.
        var asc = stateManager != null ? stateManager.alignStageController : null;
        var jc  = asc != null ? asc.getJawComposite(jaw) : null;
        if (jc == null) return;
        foreach (var gap in jc.ponticSet.detectGaps())
        {
            if (gap.leftToothIndex != left || gap.rightToothIndex != right) continue;
            if (slot >= gap.suggestedFdi.Length) continue;
            // Passes the chosen slot, the number of slots the gap suggests, and the FDI number
            // suggested for that slot.
            stateManager._alignAddPontic(jaw, left, right, slot, gap.suggestedFdi.Length, gap.suggestedFdi[slot], 0f);
            break;
        }
        ponticPickMode = false;
        refreshPonticList();
    }

    public void refreshPonticList()
    {
        if (ponticUI == null) return;
        var rows = new List<WingsAttachmentUI.PonticEntry>();
        var asc = stateManager != null ? stateManager.alignStageController : null;
        // The null-conditional chain yields null when any link is missing, which leaves the list
        // empty.
        var jcs = asc?.jawModelInitializer?.jawComposites;
        if (jcs != null)
        {
            for (int jaw = 0; jaw < jcs.Count; jaw++)
            {
                var jc = jcs[jaw]; if (jc == null) continue;
                // In pick mode every suggested slot of every gap becomes a row, unless indexOf
                // already finds a pontic at that neighbour pair and slot. A row label reads like
                // "the FDI number, then gap 4.2 mm".
                if (ponticPickMode)
                {
                    // Kandidáti — sloty v mezerách, které ještě pontic nemají.
                    foreach (var gap in jc.ponticSet.detectGaps())
                    for (int k = 0; k < gap.suggestedFdi.Length; k++)
                    {
                        if (jc.ponticSet.indexOf(gap.leftToothIndex, gap.rightToothIndex, k) >= 0) continue;
                        rows.Add(new WingsAttachmentUI.PonticEntry(encodePonticId(jaw, gap.leftToothIndex, gap.rightToothIndex, k),
                            $"{gap.suggestedFdi[k]}   gap {gap.widthMm:F1} mm", true));
                    }
                }
                else
                {
                    // Outside pick mode, each existing pontic instance becomes a removable row
                    // labelled with its FDI number.
                    foreach (var inst in jc.ponticSet.instances)
                        rows.Add(new WingsAttachmentUI.PonticEntry(encodePonticId(jaw, inst.leftToothIndex, inst.rightToothIndex, inst.slot),
                            $"Pontic {inst.fdi}", false));
                }
            }
        }
        // Logs only in pick mode when no candidate rows were produced. The list is still updated
        // and ends up empty.
        if (ponticPickMode && rows.Count == 0) Debug.Log($"[pontic] Žádná mezera širší než {3f} mm.");
        ponticUI.setAddPonticLabel(ponticPickMode ? "×   Cancel" : "+   Add pontic");
        ponticUI.setPonticEntries(rows);
    }

    /// <summary>
    /// Mixed-radix packing into one int: slot uses base 4, right and left use base 64, and the jaw
    /// takes the rest. Jaw 1, left 5, right 6, slot 2 gives ((64+5)*64+6)*4+2 = 17690. The id only
    /// decodes back correctly while slot &lt; 4 and left, right &lt; 64.
    /// </summary>
    static int encodePonticId(int jawIndex, int left, int right, int slot)
    {
        return ((jawIndex * 64 + left) * 64 + right) * 4 + slot;
    }

    /// <summary>
    /// Peels the fields off in reverse order. For 17690: 17690 % 4 = 2 and 17690 / 4 = 4422, then
    /// 4422 % 64 = 6 and 4422 / 64 = 69, then 69 % 64 = 5, leaving jaw 1.
    /// </summary>
    static void decodePonticId(int id, out int jawIndex, out int left, out int right, out int slot)
    {
        slot = id % 4; id /= 4;
        right = id % 64; id /= 64;
        left = id % 64; id /= 64;
        jawIndex = id;
    }

    /// Zobrazí RemovePanel jen v tabu zubu panelu Move a v kroku 0 nebo 1.
    public void refreshRemovePanelVisibility()
    {
        if (removePanel == null) return;
        // Is -1 when no timeline is available, which matches neither 0 nor 1 and therefore hides
        // the panel.
        int step = getCurrentTimelineStep();
        bool move = movePanelTabBar == null || movePanelTabBar.currentTab == 0;
        bool mod = TeldezoFeatureFlags.ToothRemoval && currentPanelIndex == 0
                 && move && (step == 0 || step == 1);
        // SetActive is called only when the state actually changes. For example, on the Move
        // panel's tooth tab at step 2 the panel is hidden.
        if (removePanel.activeSelf != mod) removePanel.SetActive(mod);
    }

    /// Skryje Copy/Paste panel, není-li zub-tab MovePanelu aktivní.
    public void refreshCopyPasteVisibility()
    {
        // Repeats the fallback from Start, so this also works when called before Start has run, as
        // in showForArchMode.
        if (copyPastePanel == null && pasteButton != null) copyPastePanel = pasteButton.transform.parent.gameObject;
        if (copyPastePanel == null) return;
        bool move = movePanelTabBar == null || movePanelTabBar.currentTab == 0;
        // Visible only on the Move panel while its tooth tab is active, or while no tab bar exists
        // yet.
        bool mod = currentPanelIndex == 0 && move;
        if (copyPastePanel.activeSelf != mod) copyPastePanel.SetActive(mod);
    }

    /// Najde Lean.Gui.LeanButton v RemovePanel a napojí ho na onRemoveToothTapped.
    private void wireRemoveButton()
    {
        if (removePanel == null) return;
        // Prefers a LeanButton anywhere under RemovePanel, inactive ones included, and falls back
        // to a UnityEngine.UI.Button. Only the first button found is wired, and a warning is
        // logged when there is neither.
        Lean.Gui.LeanButton lb = removePanel.GetComponentInChildren<Lean.Gui.LeanButton>(true);
        if (lb != null) { lb.OnClick.AddListener(onRemoveToothTapped); Debug.Log("[remove] Tlačítko napojeno (LeanButton)."); return; }
        if (lb == null)
        {
            // Záloha: běžný UnityEngine.UI.Button.
            Button b = removePanel.GetComponentInChildren<Button>(true);
            if (b != null) { b.onClick.AddListener(onRemoveToothTapped); Debug.Log("[remove] Tlačítko napojeno (Button)."); return; }
        }
        Debug.LogWarning("[remove] V RemovePanel není LeanButton ani Button k napojení.");
    }

    public void onRemoveToothTapped()
    {
        if (!TeldezoFeatureFlags.ToothRemoval) return; // REM-02 parkovaný za feature flagem
        var asc = stateManager != null ? stateManager.alignStageController : null;
        if (asc == null || asc.selectedTeeth.Count == 0) { Debug.Log("[remove] Není vybraný žádný zub."); return; }
        // Only the first entry of the selection is removed, even when several teeth are selected.
        var (jaw, tIdx) = asc.selectedTeeth[0];
        var tm = asc.getToothModel(jaw, tIdx);
        // A removedAtStep of zero or more marks a tooth that is already removed, so a second
        // request does nothing.
        if (tm == null || tm.removedAtStep >= 0) return;
        string desc = string.IsNullOrEmpty(tm.medicalIndex) ? "this tooth" : "tooth <b>" + tm.medicalIndex + "</b>";
        CreditConfirmDialog.Show("Remove tooth",
            "Remove " + desc + " from the Virtual Setup?\n\nThe first step of the timeline still shows the original scan; the tooth is removed from step 1 onwards. The gap stays open — neighbouring teeth are not moved automatically.\n\nYou can revert this with <b>Undo</b>.",
            "Remove", "Cancel",
            () => {
                // The model is read again when the dialog is confirmed, because the tooth may have
                // been removed or changed while the dialog was open.
                var tm2 = asc.getToothModel(jaw, tIdx);
                if (tm2 == null || tm2.removedAtStep >= 0) return;
                Debug.Log($"[remove] Odebírám zub {tm2.medicalIndex} ({jaw}/{tIdx}) od kroku {1}.");
                // Removes the tooth from step 1 onwards, so step 0 keeps showing the original
                // scan.
                stateManager._alignRemoveTooth(jaw, tIdx, 1);
                // Stojí-li timeline na kroku 0 (původní scan), přepne se na krok 1,
                // aby bylo odebrání hned vidět.
                var tlc = asc.timelineController;
                // Moves the timeline to step 1 only when it is sitting on step 0.
                if (tlc != null && tlc.currentPlayingStep == 0)
                    tlc.setTimelineStep(1, true, false);
            },
            () => { Debug.Log("[remove] Odebrání zrušeno uživatelem."); },
            -1, -1, "CREDITS");
    }

    /// <summary>
    /// Returns -1 when stateManager, the align controller or its timeline is missing.
    /// </summary>
    private int getCurrentTimelineStep()
    {
        if (stateManager == null) return -1;
        var asc = stateManager.alignStageController;
        if (asc == null || asc.timelineController == null) return -1;
        return asc.timelineController.currentPlayingStep;
    }

    /// Explicitní přepnutí panelu (0=Move=toothMovePanel, 1=Markers=attachmentsPanel).
    public void setPanel(int index)
    {
        // Both panels are switched off first, so at most one is active afterwards. An index other
        // than 0 or 1 leaves both hidden, but it is still stored.
        gameObject.SetActive(true);                         // root panel MUSÍ být zapnutý — jinak deaktivace nejdou
        toothMovePanel.SetActive(false);                    // Move   (index 0)
        attachmentsPanel.SetActive(false);                  // Markers (index 1)

        switch (index)
        {
            case 0:
                toothMovePanel.SetActive(true);
                // Forces the layout to rebuild right after activation, so the panel has correct
                // sizes in this frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(toothMovePanel.GetComponent<RectTransform>());
                controlDelegate.switchToToothMode();
                if (copyPastePanel != null) copyPastePanel.SetActive(true);
                break;
            case 1:
                // In the Markers panel the delegate mode is switched before the panel is shown,
                // and the tab bar is reset to its tooth tab.
                controlDelegate.switchToAttachementMode();
                attachmentsPanel.SetActive(true);
                LayoutRebuilder.ForceRebuildLayoutImmediate(attachmentsPanel.GetComponent<RectTransform>());
                if (markersPanelTabBar != null) markersPanelTabBar.SelectTab(0, false);
                if (copyPastePanel != null) copyPastePanel.SetActive(false);
                break;
        }
        // Stored before the refresh calls, which read it. refreshCopyPasteVisibility can then undo
        // the SetActive above, for example when the Move tab bar is on the arch tab.
        currentPanelIndex = index;
        refreshRemovePanelVisibility();
        refreshCopyPasteVisibility();
    }

    /// <summary>
    /// Both this method and setAsMultipleTeeth keep the single-tooth panel shown. Only
    /// isMultiSelectMode differs, and it switches spinner output to deltas and pauses the per-frame
    /// refresh.
    /// </summary>
    public void setAsSingleTooth()
    {
        oneToothToolPanel.SetActive(true);
        multipleTeethToolPanel.SetActive(false);
        isMultiSelectMode = false;
    }
    public void setAsMultipleTeeth()
    {
        oneToothToolPanel.SetActive(true);
        multipleTeethToolPanel.SetActive(false);
        isMultiSelectMode = true;
    }

    /// <summary>
    /// The raw values are written into the rows directly, with the three angles normalised by
    /// getAngleValue.
    /// </summary>
    public void showTeethToolPanel(float rightLeft, float inOut, float upDown, float rotation, float inclination, float torque, bool isMovementEnabled)
    {
        gameObject.SetActive(true);
        this.isMovementEnabled = isMovementEnabled;
        // Tool rows are collected only once, the first time the panel is shown, so rows added
        // under toolHolder later are not picked up.
        if (toothTools.Count == 0)
        {
            getToothTools();
        }

        foreach (ToothToolController controller in toothTools)
        {
            switch (controller.type)
            {
                case TeethTool.RIGHT_LEFT:
                    controller.setNewValue(rightLeft);
                    break;
                case TeethTool.IN_OUT:
                    controller.setNewValue(inOut);
                    break;
                case TeethTool.UP_DOWN:
                    controller.setNewValue(upDown);
                    break;
                case TeethTool.ROTATION:
                    controller.setNewValue(getAngleValue(rotation));
                    break;
                case TeethTool.INCLINATION:
                    controller.setNewValue(getAngleValue(inclination));
                    break;
                case TeethTool.TORQUE:
                    controller.setNewValue(getAngleValue(torque));
                    break;

            }
        }
    }
    public void hideTeethToolPanel()
    {
        gameObject.SetActive(false);
    }

    // ── Arch-mode curve helpers (called from Arch Curve section
    //    in the ToothMovePanel).

    public void onArchCurveToggle()
    {
        stateManager.alignStageController.toggleArchCurveMode();
    }


    /// <summary>
    /// Copies first, then enables Paste, so Paste becomes usable only after a copy exists.
    /// </summary>
    public void onCopyPositionPressed()
    {
        controlDelegate.copyPositions();
        enablePasteButton();
    }

    public void onPastePositionPressed()
    {
        controlDelegate.pastePositions();
    }

    public void enablePasteButton()
    {
        pasteButton.GetComponent<ButtonRecolorer>().setAsBlue();
        pasteButton.GetComponent<Lean.Gui.LeanButton>().enabled = true;
    }

    public void disablePasteButton()
    {
        pasteButton.GetComponent<ButtonRecolorer>().setAsDisabled();
        pasteButton.GetComponent<Lean.Gui.LeanButton>().enabled = false;
    }

    public void refreshAttachementPanel()
    {
        // Pairs each selector with the attachment at the same index.
        ToothAttachment[] attachements = controlDelegate.getCurrentAttachements();
        for (int i = 0; i < attachementSelectors.Count; i++)
        {
            attachementSelectors[i].fillData(attachements[i]);
        }
    }

    /// <summary>
    /// When false, toolSelected ignores every call, including the deselect with null.
    /// </summary>
    bool isMovementEnabled = true;
    public bool isMultiSelectMode = false;
    /// <summary>
    /// The last spinner value sent in multi-select mode, used to turn absolute spinner values into
    /// deltas.
    /// </summary>
    float multiSelectPreviousValue = 0f;

    public List<MovingGizmoController> movingGizmoControllers = new List<MovingGizmoController>();
    /// <summary>
    /// Empty until getToothTools runs from showTeethToolPanel, so refreshes before then update no
    /// rows.
    /// </summary>
    List<ToothToolController> toothTools = new List<ToothToolController>();
    public void setMovementEnabled(bool enabled)
    {
        // The deselect runs before the flag changes. If the order were reversed, disabling would
        // leave the current tool and gizmo showing, because toolSelected returns early when
        // movement is disabled.
        toolSelected(null);
        isMovementEnabled = enabled;
    }

    private void hideAllGizmos()
    {
        foreach (MovingGizmoController gCtrl in movingGizmoControllers)
        {
            gCtrl.setSpinnerHidden(true);
        }
    }

    /// <summary>
    /// Null clears the selection and hides every gizmo. A different tool deselects the old one and
    /// opens its own gizmo. The tool that is already selected toggles off. The old tool is
    /// deselected in every case.
    /// </summary>
    public void toolSelected(ToothToolController source)
    {
        if (!isMovementEnabled) { return; }
        if (selectedTool != null)
        {
            selectedTool.deselect();
        }
        if (source == null)
        {
            hideAllGizmos();
            selectedTool = null;
        }
        else if (selectedTool != source)
        { //ten co jsme tykli neni neco co je prave aktivni, tudiz muzeme v normalu aktivovat
            // The gizmo is loaded with the row's current value before its spinner is shown, so the
            // spinner starts where the row stands.
            MovingGizmoController gizmoController = getMovigGizmoController(source.type);
            hideAllGizmos();
            selectedTool = source;
            gizmoController.addContent(source.value);
            source.select();
            gizmoController.setSpinnerHidden(false);

        }
        else
        {
            hideAllGizmos();
            selectedTool = null;
        }
    }

    /// <summary>
    /// selectedTool must be set. In single mode the absolute value goes to the delegate. In
    /// multi-select mode the change since the last value goes instead, so a drag from 0 to 1.5 and
    /// then to 2.0 sends 1.5 and then 0.5.
    /// </summary>
    public void spinnerValueChanged(float value)
    {
        selectedTool.setNewValue(value);
        if (controlDelegate != null)
        {
            if (isMultiSelectMode)
            {
                // Calculate delta from previous value
                float delta = value - multiSelectPreviousValue;
                controlDelegate.toolValueChanged(selectedTool.type, delta);
                multiSelectPreviousValue = value;
            }
            else
            {
                controlDelegate.toolValueChanged(selectedTool.type, value);
            }
        }
    }

    public void spinnerMoveBegin()
    {
        isTouchActive = true;
        if (isMultiSelectMode)
        {
            // Initialize previous value tracking for multi-selection
            multiSelectPreviousValue = selectedTool != null ? selectedTool.value : 0f;
            // Signalize the start of movement operation
            if (controlDelegate != null)
                controlDelegate.toolValueChangeBegin(selectedTool.type);
        }
    }

    /// <summary>
    /// In multi-select mode the row and the baseline reset to 0 after each drag, so every drag is
    /// measured as a fresh offset from zero.
    /// </summary>
    public void spinnerMoveEnd(float beginValue, float endValue)
    {
        if (controlDelegate != null && selectedTool != null)
        {
            controlDelegate.toolValueChangeEnd(selectedTool.type, beginValue, endValue);
        }
        isTouchActive = false; //odblokujeme aby slo vratit
        // Reset stored value for next multi-selection movement
        if (isMultiSelectMode && selectedTool != null)
        {
            selectedTool.setNewValue(0f);
            multiSelectPreviousValue = 0f;
        }
    }

    bool isTouchActive = false;
    [SerializeField]
    private ToothToolController selectedTool = null;

    /// <summary>
    /// Polls every frame, which keeps the rows in sync with changes made elsewhere, for example by
    /// dragging the tooth directly.
    /// </summary>
    void Update()
    {
        refreshValuesFromSelectedTooth();
    }

    /// Zvýrazní řádek nástroje daného typu a ostatní ne. null = žádný zvýrazněný.
    public void setDragHighlight(TeethTool? tool)
    {
        // A null argument removes the highlight from every row.
        foreach (var ttc in toothTools)
            ttc.setDragHighlight(tool.HasValue && ttc.type == tool.Value);
    }

    /// Public so other sheets (Attachments panel — see ButtonAttachmentRemoveChande.cs)
    /// can pull fresh fader values from the model after applying a geometry change.
    public void refreshValuesFromSelectedTooth()
    {
        if (controlDelegate == null) { return; }

        // Skip refreshing spinner values during multi-select mode
        // The spinner should maintain its current value for delta calculations
        if (isMultiSelectMode) { return; }

        (Vector3 position, Vector3 rotation, ToothModel model)? params_ = controlDelegate.getCurrentToothPosRot();
        // Nothing is refreshed while the delegate reports no current tooth.
        if (!params_.HasValue) { return; }

        foreach (ToothToolController controller in toothTools)
        {
            switch (controller.type)
            {
                // Axis mapping: x to right/left, z to in/out, y to up/down. Rotation y drives
                // rotation, z drives inclination and x drives torque.
                case TeethTool.RIGHT_LEFT:
                    controller.setNewValue(params_.Value.position.x);
                    break;
                case TeethTool.IN_OUT:
                    controller.setNewValue(params_.Value.position.z);
                    break;
                case TeethTool.UP_DOWN:
                    controller.setNewValue(params_.Value.position.y);
                    break;
                case TeethTool.ROTATION:
                    controller.setNewValue(getAngleValue(params_.Value.rotation.y));
                    break;
                case TeethTool.INCLINATION:
                    controller.setNewValue(getAngleValue(params_.Value.rotation.z));
                    break;
                case TeethTool.TORQUE:
                    controller.setNewValue(getAngleValue(params_.Value.rotation.x));
                    break;

            }
        }
        // If the new value is more than a step away from the gizmo, and the same tool was already
        // selected at the previous refresh, the gizmo is closed. The check on the previous
        // selection keeps a fresh selection from being closed in its first frame.
        if (selectedTool != null && getMovigGizmoController(selectedTool.type).isValueMoreThenStepAway(selectedTool.value))
        {
            if (previouslySelected != null && previouslySelected == selectedTool)
            {
                toolSelected(null);//skryjeme gizmo pokud dostaneme posun mimo krok
            }
        }
        previouslySelected = selectedTool;
    }
    public void resetToolValues()
    {
        foreach (ToothToolController controller in toothTools)
        {
            controller.setNewValue(0);
        }
    }
    private void getToothTools()
    {
        // Replaces the list with the rows currently under toolHolder. GetComponentsInChildren
        // without an argument skips inactive rows.
        toothTools = new List<ToothToolController>(toolHolder.GetComponentsInChildren<ToothToolController>());
        foreach (ToothToolController controller in toothTools)
        {
            controller.delegateClass = this;
        }

    }
    /// <summary>
    /// Maps an angle in [0, 360) to (-180, 180]: 350 becomes -10, 180 stays 180 and 181 becomes
    /// -179.
    /// </summary>
    private float getAngleValue(float inputAngle)
    {
        if (inputAngle > 180)
        {
            return inputAngle - 360;
        }
        else
        {
            return inputAngle;
        }
    }
}

/// <summary>
/// Static lookups that give each TeethTool a display name, an icon sprite and a unit string.
/// </summary>
public class TeethToolInfo
{
    public static string getName(TeethTool tool)
    {
        switch (tool)
        {
            case TeethTool.RIGHT_LEFT:
                return "Right/Left";
            case TeethTool.IN_OUT:
                return "In/Out";
            case TeethTool.UP_DOWN:
                return "Up/Down";
            case TeethTool.ROTATION:
                return "Rotation";
            case TeethTool.INCLINATION:
                return "Inclination";
            case TeethTool.TORQUE:
                return "Torque";
        }
        // Any TeethTool value not listed above gets this fallback label with its enum name.
        return "name undefined for " + tool.ToString();
    }
    /// <summary>
    /// Unlisted tools return null, and so does a sprite missing from Resources.
    /// </summary>
    public static Sprite getImage(TeethTool tool)
    {
        switch (tool)
        {
            case TeethTool.RIGHT_LEFT:
                return loadToolTexture("teethToolRightLeft");
            case TeethTool.IN_OUT:
                return loadToolTexture("teethToolInOut");
            case TeethTool.UP_DOWN:
                return loadToolTexture("teethToolUpDown");
            case TeethTool.ROTATION:
                return loadToolTexture("teethToolRotation");
            case TeethTool.INCLINATION:
                return loadToolTexture("teethToolInclination");
            case TeethTool.TORQUE:
                return loadToolTexture("teethToolTorge");
        }
        return null;
    }

    /// <summary>
    /// The three translations use millimetres and the three rotations use degrees. Any other value
    /// logs a warning and returns an empty string.
    /// </summary>
    public static string getDimension(TeethTool tool)
    {
        switch (tool)
        {
            case TeethTool.RIGHT_LEFT:
            case TeethTool.IN_OUT:
            case TeethTool.UP_DOWN:
                return "mm";
            case TeethTool.ROTATION:
            case TeethTool.INCLINATION:
            case TeethTool.TORQUE:
                return "deg";
        }
        Debug.LogWarning("Not all case implemented for TeethTool enum in getDimension()");
        return "";
    }

    static Sprite loadToolTexture(string name)
    {
        // Loads the sprite from the ToolImages folder of any Resources directory.
        return Resources.Load<Sprite>("ToolImages/" + name);
    }

}
