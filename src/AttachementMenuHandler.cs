/*
 * Edits the single attachment slot picked by the AttachementsSelector passed to showFor. Start
 * builds the buttons once: the fixed height and remove buttons are wired, and one shape button is
 * generated per catalogue entry. Every tap resolves the jaw, tooth, slot and current attachment
 * through getTarget and returns quietly when there is none. Otherwise it makes exactly one
 * StateManager call and then runs refresh. refresh recolours the shape and height buttons from the
 * slot's current attachment and enables the height and remove buttons only while the slot holds
 * one.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Menu of the selected attachment slot: one button per shape of the catalogue (adds the shape to
/// an empty slot or changes the one there), the three heights and remove. Every change goes
/// through the StateManager, so each is one undo step. Moving and turning the attachment is done
/// on the tooth with its gizmo.
/// </summary>
public class AttachementMenuHandler : MonoBehaviour
{
    public Transform typeButtonsHolder;
    public Button lowButton;
    public Button mediumButton;
    public Button highButton;
    public Button removeButton;

    private AttachementsSelector currentSelector;
    /// <summary>
    /// Shape button images keyed by catalogue id; refresh paints them blue or grey by comparing the
    /// key with the slot's attachementId.
    /// </summary>
    private readonly Dictionary<string, Image> typeButtonImages = new Dictionary<string, Image>();
    /// <summary>
    /// Guards build so listeners are never added twice, even if build is called again.
    /// </summary>
    private bool isBuilt;

    void Start()
    {
        build();
        refresh();
    }

    void OnEnable()
    {
        // On the first enable this runs before Start, so no shape buttons exist yet and only the
        // fixed buttons are updated. Later enables recolour everything.
        refresh();
    }

    /// <summary>Display name of a catalogue id; the id itself when the catalogue does not know it.</summary>
    public static string getAttachementName(string attachementId)
    {
        var definitions = ToothAttachementsDefinitions.instance;
        int index = definitions != null ? definitions.getIndexById(attachementId) : -1;
        // Example: with no catalogue instance, or an id the catalogue lacks, the index is -1 and
        // the id string itself is returned as the name.
        return index >= 0 ? definitions.definitions[index].name : attachementId;
    }

    public void showFor(AttachementsSelector selector)
    {
        currentSelector = selector;
        refresh();
    }

    private void build()
    {
        if (isBuilt)
            return;
        isBuilt = true;
        // Each fixed button is optional; ?. skips one that is not assigned.
        lowButton?.onClick.AddListener(() => onHeightTapped(AttachementHeight.LOW));
        mediumButton?.onClick.AddListener(() => onHeightTapped(AttachementHeight.MEDIUM));
        highButton?.onClick.AddListener(() => onHeightTapped(AttachementHeight.HIGH));
        removeButton?.onClick.AddListener(onRemoveTapped);

        var definitions = ToothAttachementsDefinitions.instance;
        if (definitions == null || typeButtonsHolder == null)
            return;
        foreach (var definition in definitions.definitions)
        {
            // Copying the id into a local gives each listener its own value to pass to
            // onTypeTapped.
            string id = definition.id;
            GameObject go = new GameObject(id);
            go.transform.SetParent(typeButtonsHolder, false);
            go.AddComponent<RectTransform>();
            Image image = go.AddComponent<Image>();
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => onTypeTapped(id));
            // If two catalogue entries share an id, the later image replaces the earlier one here,
            // so refresh only recolours the last button made for that id.
            typeButtonImages[id] = image;

            GameObject labelGO = new GameObject("Label");
            labelGO.transform.SetParent(go.transform, false);
            labelGO.AddComponent<RectTransform>();
            TextMeshProUGUI label = labelGO.AddComponent<TextMeshProUGUI>();
            label.text = definition.name;
            label.raycastTarget = false;
        }
    }

    /// <summary>The selected tooth and slot, or null when no single tooth or no slot is selected.</summary>
    private (int jaw, int tooth, int slot, ToothAttachment attachment)? getTarget()
    {
        if (currentSelector == null || currentSelector.toothPanelController == null)
            return null;
        var controlDelegate = currentSelector.toothPanelController.controlDelegate;
        if (controlDelegate == null)
            return null;
        ToothAttachment[] attachments = controlDelegate.getCurrentAttachements();
        int slot = currentSelector.attachementSlotIndex;
        // A slot outside the attachment array counts as no target. A slot inside it may still hold
        // null, which means the slot is empty.
        if (attachments == null || slot < 0 || slot >= attachments.Length)
            return null;
        // Jaw and tooth come from the first selected tooth, so a multi-selection acts on that
        // tooth only.
        var (jaw, tooth) = controlDelegate.getSelectedFirstToothIndexes();
        return (jaw, tooth, slot, attachments[slot]);
    }

    private StateManager stateManager
    {
        // Dereferences the selector chain without checks, so it is only read after getTarget has
        // returned a value.
        get { return currentSelector.toothPanelController.stateManager; }
    }

    public void onTypeTapped(string attachementId)
    {
        var target = getTarget();
        if (!target.HasValue)
            return;
        var t = target.Value;
        // An empty slot gets the tapped shape at MEDIUM height. A filled slot changes shape only
        // when the id differs, so tapping the current shape records no undo step.
        if (t.attachment == null)
            stateManager._alignAttachementAddAttachement(t.jaw, t.tooth, t.slot, attachementId, AttachementHeight.MEDIUM);
        else if (t.attachment.attachementId != attachementId)
            stateManager._alignAttachementChangeAttachement(t.jaw, t.tooth, t.slot, attachementId);
        refresh();
    }

    public void onHeightTapped(AttachementHeight height)
    {
        var target = getTarget();
        // Taps on an empty slot, or on the height the attachment already has, are ignored, so they
        // add no undo step.
        if (!target.HasValue || target.Value.attachment == null || target.Value.attachment.height == height)
            return;
        var t = target.Value;
        stateManager._alignAttachementChangeAttachementHeight(t.jaw, t.tooth, t.slot, height);
        refresh();
    }

    public void onRemoveTapped()
    {
        var target = getTarget();
        if (!target.HasValue || target.Value.attachment == null)
            return;
        var t = target.Value;
        stateManager._alignAttachementRemoveAttachement(t.jaw, t.tooth, t.slot);
        refresh();
    }

    /// <summary>Highlights the shape and height of the slot's attachment; height and remove only work on a filled slot.</summary>
    public void refresh()
    {
        var target = getTarget();
        ToothAttachment attachment = target.HasValue ? target.Value.attachment : null;
        foreach (var entry in typeButtonImages)
            entry.Value.color = attachment != null && attachment.attachementId == entry.Key ? TeldezoColors.blueColor : TeldezoColors.mainGrayColor;
        setHeightButton(lowButton, attachment, AttachementHeight.LOW);
        setHeightButton(mediumButton, attachment, AttachementHeight.MEDIUM);
        setHeightButton(highButton, attachment, AttachementHeight.HIGH);
        if (removeButton != null)
            removeButton.interactable = attachment != null;
    }

    private void setHeightButton(Button button, ToothAttachment attachment, AttachementHeight height)
    {
        if (button == null)
            return;
        // Height buttons only work on a filled slot. The one matching the attachment's height is
        // painted blue and the others grey.
        button.interactable = attachment != null;
        var image = button.GetComponent<Image>();
        if (image != null)
            image.color = attachment != null && attachment.height == height ? TeldezoColors.blueColor : TeldezoColors.mainGrayColor;
    }
}
