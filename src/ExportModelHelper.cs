/*
 * Exports the upper and lower jaw meshes and reports progress to a dialog. exportJaws shows the
 * export panel, fetches both jaw models from the component found in Start, sizes the progress
 * range, and hands the jaws to an ExportJawsManager on the same object, adding one if absent. It
 * passes itself as the ExportDelegate. Its delegate methods set the dialog title and progress,
 * flag completion, and reset state and hide the dialog. Start must run before exportJaws.
 */
using UnityEngine;

public class ExportModelHelper : MonoBehaviour, ExportDelegate
{
    public ObtainaibleJawInterface jawGetter;
    public GameObject theThingThatHasJawGetter;
    public ExportStlPanelController exportPanel;
    public ExportDialogHandler exportDialogHandler; // where we specify the progress

    public PatientDescriptionRepository patientDescriptionRepository;
    private int maxSteps;

    bool isExportCompleted = false;


    // Start is called before the first frame update
    void Start()
    {
        jawGetter = theThingThatHasJawGetter.GetComponent<ObtainaibleJawInterface>();
    }

    public void exportJaws(string fileName)
    {
        Debug.Log("Export jaws normal");
        exportPanel.setExportVisible(true);
        var jaws = jawGetter.getJawModels();

        // Each non-null jaw adds three progress steps, so both jaws give 6, one jaw gives 3, and
        // none gives 0.
        maxSteps = 0;
        if(jaws.Item1 != null)
        {
            maxSteps += 3;
        }
        if(jaws.Item2 != null)
        {
            maxSteps += 3;
        }

        ExportJawsManager exportJawsManager = gameObject.GetComponent<ExportJawsManager>();
        if (exportJawsManager == null)
        {
            exportJawsManager = gameObject.AddComponent<ExportJawsManager>();
        }

        exportJawsManager.startExport(jaws.Item1, jaws.Item2, this, fileName, false);
    }



    public void advanceTimeline(bool synchronous)
    {
        isExportCompleted = true;
    }

    /// <summary>
    /// Both exportable checks return false once advanceTimeline sets the flag, until
    /// exportCompleted clears it again.
    /// </summary>
    public bool isUpperStepExportable()
    {
        return !isExportCompleted;
    }

    public bool isLowerStepExportable()
    {
        return !isExportCompleted;
    }


    /// <summary>
    /// state - which part of the process are we doing
    /// index - used for progress bar
    /// </summary>
    public void updateDialog(ExportProcesState state, int index)
    {
        exportDialogHandler.setTitle(state.getProccesTitle());
        exportDialogHandler.setProgress(maxSteps, index);
    }

    public void exportCompleted()
    {
        maxSteps = 0;
        exportDialogHandler.gameObject.SetActive(false);
        isExportCompleted = false;
    }

    public WorkspaceLoader getWorkspaceLoader()
    {
        return gameObject.GetComponent<WorkspaceLoader>();
    }

    public PatientDescriptionRepository getPatientDescriptionRepository()
    {
        return patientDescriptionRepository;
    }
}
public static class ExportProcesStateMethods
{
    public static string getProccesTitle(this ExportProcesState procesState)
    {
        switch (procesState)
        {
            case ExportProcesState.Merge:
                return "Creating mesh";
            case ExportProcesState.ToStl:
                return "Exporting to STL";
            case ExportProcesState.Ziping:
                return "Creating ZIP file";
            // Any state not listed gets an empty title.
            default: return "";
        }
    }
}
