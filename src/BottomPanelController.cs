/*
 * Shows the patient name from the workspace loader every frame and hides it while the state
 * manager is in the ALIGN_MOVE stage.
 */
using UnityEngine;
using TMPro;


public class BottomPanelController : MonoBehaviour
{

    [Header("Public UI properties")]
    public TMP_Text nameText;
    
    [Header("Public dependency properties")]
    public WorkspaceLoader workspaceLoader;
    public StateManager stateManager;

    // Update is called once per frame
    private void Update()
    {
        nameText.text = workspaceLoader.getIosAppInfo().patientName;
        setNameVisibility();
    }

    private void setNameVisibility()
    {
        // Any stage other than ALIGN_MOVE shows the name.
        bool shouldBeActive = stateManager.activeStage != StateManager.ActiveStage.ALIGN_MOVE;
        nameText.gameObject.SetActive(shouldBeActive);
    }
}
