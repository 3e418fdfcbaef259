using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One attachment slot of the selected tooth in the attachments panel. It shows what the slot
/// holds ("+" when empty); tapping it selects the slot (again: deselects it) through the
/// AttachementSelectorsController and opens the attachment menu for it.
/// </summary>
public class AttachementsSelector : MonoBehaviour
{
    public TeethToolPanelController toothPanelController;
    public int attachementSlotIndex;

    public Button selectButton;
    public TextMeshProUGUI nameText;
    public Image background;

    private AttachementSelectorsController attachmentController;
    private ToothAttachment shownAttachment;
    private bool isSelected;

    void Start()
    {
        // The panel fills the selectors by their position in its list, so that position is the slot.
        if (toothPanelController != null && toothPanelController.attachementSelectors != null)
        {
            int listIndex = toothPanelController.attachementSelectors.IndexOf(this);
            if (listIndex >= 0)
                attachementSlotIndex = listIndex;
        }
        if (selectButton != null)
            selectButton.onClick.AddListener(onTapped);
        refreshView();
    }

    public void addAttachmentController(AttachementSelectorsController controller)
    {
        attachmentController = controller;
    }

    public void onTapped()
    {
        if (attachmentController == null)
            return;
        bool wasSelected = isSelected;
        // The controller deselects the previous slot (or this one, when tapped again).
        attachmentController.attachmentSelected(this);
        if (!wasSelected)
        {
            isSelected = true;
            refreshView();
            var menu = attachmentController.getMenuHandler();
            if (menu != null)
                menu.showFor(this);
        }
    }

    public void deselect()
    {
        isSelected = false;
        refreshView();
    }

    public void fillData(ToothAttachment attachment)
    {
        shownAttachment = attachment;
        refreshView();
        if (isSelected && attachmentController != null && attachmentController.getMenuHandler() != null)
            attachmentController.getMenuHandler().refresh();
    }

    private void refreshView()
    {
        if (nameText != null)
        {
            if (shownAttachment == null)
                nameText.text = "+";
            else
                nameText.text = AttachementMenuHandler.getAttachementName(shownAttachment.attachementId) + " - " + shownAttachment.height.ToString().ToLowerInvariant();
        }
        if (background != null)
            background.color = isSelected ? TeldezoColors.blueColor : TeldezoColors.mainGrayColor;
    }
}
