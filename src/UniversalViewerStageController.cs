/*
 * On stage start, shows the jaw models with each handler's base model holder switched off and
 * displays the patient name from the workspace loader; on stage end, hides them again.
 */
using UnityEngine;

public class UniversalViewerStageController : _StageController
{
    public JawModelInitializer jmi;
    public NameLockHolderController nameAndLock;

    public override string stageName
    {
        get
        {
            return "UniversalViewerStageController";
        }
    }

    protected override void onBeginStage()
    {
        jmi.showAll();

        // Runs after showAll, so the base holders end up inactive whatever showAll set them to.
        jmi.modelHandlers.ForEach(mh =>
        {
            // Turn off main base models
            mh.jawBase.baseModelHolderGO.SetActive(false);
        });

        nameAndLock.setName(getStateManager().GetComponent<WorkspaceLoader>().getIosAppInfo().patientName);

    }

    protected override void onEndStage()
    {
        jmi.hideAll();
    }
}
