/*
 * Keeps at most one AttachementsSelector among this object's children selected, and shows the
 * shared menu handler while one is selected. Start finds the child selectors, registers this
 * controller with each and deselects them all. attachmentSelected toggles the selection and
 * forwards the chosen slot index, or -1 when nothing is selected, to the selector's tooth panel
 * delegate.
 */
using Michsky.MUIP;
using UnityEngine;
using UnityEngine.UI;

public class AttachementSelectorsController : MonoBehaviour
{

    private AttachementsSelector[] selectors;
    public AttachementMenuHandler menuHandler;

    private AttachementsSelector curentlySelected;

    // Start is called before the first frame update
    void Start()
    {
        selectors = GetComponentsInChildren<AttachementsSelector>();
        for (int i = 0; i < selectors.Length; i++)
        {
            selectors[i].addAttachmentController(this);
            selectors[i].deselect();
        }
    }

    /// <summary>
    /// Clicking the current selection again clears it, hides the menu and sends -1; any other
    /// selector replaces the previous one and sends its attachementSlotIndex.
    /// </summary>
    public void attachmentSelected(AttachementsSelector selectedSelector)
    {
        if (selectedSelector == curentlySelected)
        {
            curentlySelected?.deselect();
            menuHandler.gameObject.SetActive(false);
            curentlySelected = null;
            selectedSelector.toothPanelController.controlDelegate.selectAttachmentIndex(-1);
        }
        else
        {
            curentlySelected?.deselect();
            curentlySelected = selectedSelector;
            menuHandler.gameObject.SetActive(true);
            selectedSelector.toothPanelController.controlDelegate.selectAttachmentIndex(curentlySelected.attachementSlotIndex);
        }
    }

    public AttachementMenuHandler getMenuHandler()
    {
        return menuHandler;
    }

    /// <summary>
    /// Clears the selection and hides the menu without notifying the delegate; the null checks let
    /// it run before Start has filled selectors.
    /// </summary>
    public void collapseAll()
    {
        if (curentlySelected != null)
        {
            curentlySelected.deselect();
            curentlySelected = null;
        }
        if (menuHandler != null)
        {
            menuHandler.gameObject.SetActive(false);
        }
        if (selectors != null)
        {
            foreach (AttachementsSelector attSelector in selectors)
            {
                if (attSelector != null)
                {
                    attSelector.deselect();
                }
            }
        }

    }
}
