/*
 * Drives a two-page export dialog. On the first page the user picks an export type from a list of
 * SelectablePanels. The export button then either runs the VIS export directly or, for STL, moves
 * on to a separate STL panel. At Start the controller registers itself on each panel and keeps
 * selectedExportOption matched to whichever panel it marks selected. Each showPanel call returns
 * to the first page with STL chosen, and enables VIS only when the loaded workspace is not
 * read-only.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;


public class ExportPanelController : MonoBehaviour
{
    /// <summary>
    /// Holds the enum's default value until Start or panelSelected assigns one; hasTappedExport
    /// does nothing for a value other than VIS or STL.
    /// </summary>
    private ExportType selectedExportOption = new ExportType();

    public ApplicationAction applicationActions;
    public GameObject applicationExiter;
    public WorkspaceLoader loader;
    public TimelineController timelineController;

    public TextMeshProUGUI licenseTypeTitle;
    public TextMeshProUGUI numberOfPatientsLeft;

    public List<SelectablePanel> selectablePanels;
    public GameObject hideableExportUI;

    public GameObject stlExportPanel;
    public GameObject typeSelector;
    public GameObject backButton;

    public TextMeshProUGUI exportButtonText;

    private void Start()
    {
        insertSelfToPanels();
        selectStartingOption();
    }

    public void insertSelfToPanels()
    {
        foreach (SelectablePanel panel in selectablePanels)
        {
            panel.panelController = this;
        }
    }

    /// <summary>
    /// If several panels start selected, the last one in list order wins; if none is selected, the
    /// current option is left unchanged.
    /// </summary>
    public void selectStartingOption()
    {
        foreach (SelectablePanel panel in selectablePanels)
        {
            if (panel.isSelected)
            {
                selectedExportOption = panel.exportType;
            }
        }
    }

    /// <summary>
    /// Keeps a single selection: panels whose exportType matches are marked selected and all others
    /// are cleared. STL is labelled Continue because it leads to a second page rather than
    /// exporting at once.
    /// </summary>
    public void panelSelected(ExportType type)
    {
        if (type == ExportType.STL)
        {
            exportButtonText.text = "Continue";
        }
        else
        {
            exportButtonText.text = "Export";
        }

        foreach (SelectablePanel panel in selectablePanels)
        {
            if (panel.exportType != type)
            {
                panel.isSelected = false;
            }
            else
            {
                panel.isSelected = true;
                selectedExportOption = type;
            }
        }
    }

    private void setPanelEnabled(bool enabled, ExportType type)
    {
        foreach (SelectablePanel panel in selectablePanels)
        {
            if (panel.exportType == type)
            {
                panel.isEnabled = enabled;
            }
        }
    }

    public void showPanel()
    {
        MdrAuditLog.Log("ExportPanelOpened", "");

        gameObject.SetActive(true);
        selectFirstPage();

        // STL is selected before options are enabled, so the dialog opens on STL every time it is
        // shown.
        panelSelected(ExportType.STL);

        IosAppInfo info = loader.getIosAppInfo();

        setPanelEnabled(true, ExportType.STL);

        // A read-only workspace disables the VIS option and shows the trial title; otherwise VIS
        // is enabled and the title reads Pro.
        if (info.isReadOnly)
        {
            setPanelEnabled(false, ExportType.VIS);
            licenseTypeTitle.text = "Basic (Trial)";
        }
        else
        {
            setPanelEnabled(true, ExportType.VIS);
            licenseTypeTitle.text = "Pro";
        }
    }

    public void hasTappedUpgrade()
    {
        Debug.Log("upgrad tapeed");

        applicationActions.PERFORM_AplicationExit();
    }

    public void hasTappedExport()
    {
        Debug.Log("export tapeed");
        switch (selectedExportOption)
        {
            case ExportType.VIS:
                exportVis();
                break;
            case ExportType.STL:
                continueTapped();
                break;
        }
    }

    private void selectFirstPage()
    {
        typeSelector.SetActive(true);
        backButton.SetActive(false);
    }
    /// <summary>
    /// The STL panel is a separate object, so it is activated and then this dialog is hidden.
    /// </summary>
    private void selectSecondPage()
    {
        stlExportPanel.SetActive(true);
        closeTapped();
        
    }

    public void closeTapped()
    {
        gameObject.SetActive(false);
    }
    
    public void backTapped()
    {
        selectFirstPage();
        panelSelected(ExportType.STL);
    }
    
    public void continueTapped()
    {
        exportButtonText.text = "Export";
        selectSecondPage();
    }

    public void hasTappedClose()
    {
        Debug.Log("close tapeed");
        gameObject.SetActive(false);
    }


    private void exportVis()
    {
        MdrAuditLog.Log("ExportStarted", "type=VIS");

        Debug.Log("export vis");
        applicationActions.PERFROM_EXPORT_VIS();
    }
}
