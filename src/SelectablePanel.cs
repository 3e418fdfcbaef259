/*
 * Keeps an export option panel's look in step with its isSelected and isEnabled flags by restyling
 * it every frame, and forwards taps to the ExportPanelController. A selected panel gets a white
 * background and dark button text, and an unselected one gets a semi-transparent background. A
 * disabled panel then overrides the text with gray styles and dims its export image.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SelectablePanel : MonoBehaviour
{

    public Image panelBacground;
    public List<TextStyle> textBig;
    public List<TextStyle> textSmall;
    public bool isSelected = false;
    public bool isEnabled;
    public ExportType exportType;
    public ExportPanelController panelController;
    public Image exportImage;

    // Start is called before the first frame update
    void Start()
    {
        setUI();
    }

    // Update is called once per frame
    void Update()
    {
        // Because the panel is restyled every frame, changes to the public flags appear without
        // any notify call.
        setUI();
    }

    void setUISelected()
    {
        panelBacground.color = Color.white;
        foreach(var text in textBig)
        {
            text.setTextStyle(TeldezoTextStyle.BUTTON_TEXT_DARK);
        }

        foreach (var text in textSmall)
        {
            text.setTextStyle(TeldezoTextStyle.MINI_TEXT);
        }
    }

    void setUINotSelected()
    {
        panelBacground.color = TeldezoColors.backgroundSemiTransparent;
        foreach (var text in textBig)
        {
            text.setTextStyle(TeldezoTextStyle.BUTTON_TEXT);
        }
        foreach (var text in textSmall)
        {
            text.setTextStyle(TeldezoTextStyle.MINI_TEXT);
        }
    }

    void setUI()
    {
        if (isSelected)
        {
            setUISelected();
        }
        else
        {
            setUINotSelected();
        }

        // The disabled styling runs after the selection styling, so its text styles override those
        // chosen there.
        if (!isEnabled)
        {
            foreach (var text in textBig)
            {
                text.setTextStyle(TeldezoTextStyle.BUTTON_TEXT_GRAY);
            }
            foreach (var text in textSmall)
            {
                text.setTextStyle(TeldezoTextStyle.MINI_TEXT_DARK);
            }
            exportImage.color = TeldezoColors.backgroundSemiTransparent;
        }
        else
        {
            exportImage.color = Color.white;
        }
    }

    /// <summary>
    /// Taps on a disabled panel do nothing, and isSelected is not changed here because the
    /// controller receives only the exportType.
    /// </summary>
    public void panelTapped()
    {
        if (isEnabled)
        {
            Debug.Log("panel tapped");
            panelController.panelSelected(this.exportType);
        }
    }
}
