/*
 * Labels a failure dialog with a tooth name and, on close, hides it and asks the axis-tune stage
 * controller to recover.
 */
using TMPro;
using UnityEngine;

public class SegmentationFailedOnToothDialogHandler : MonoBehaviour
{
    public TextMeshProUGUI titleLabel;
    public StateManager sm;

    public void setToothName(string toothName)
    {
        titleLabel.text = "Oops. Failed to segment tooth " + toothName;
    }

    public void close()
    {
        Debug.Log("[FAILDIALOG] close() clicked → recoverFromFailedBuild");
        gameObject.SetActive(false);
        // Falls back to a scene search when sm is unassigned; without a controller it only logs.
        StateManager s = sm != null ? sm : FindObjectOfType<StateManager>();
        if (s == null || s.separationAxisTuneStageController == null)
        {
            Debug.LogError("[FAILDIALOG] close(): no StateManager/axisTune found — cannot recover!");
            return;
        }
        s.separationAxisTuneStageController.recoverFromFailedBuild();
    }
}
