/*
 * Lets the user pick one jaw model to start separation on. Clicks on jaws and explicit requests
 * both go through onJawModelSelectRequest. That method moves the highlight, sets the begin
 * button's label to match whether the jaw is already separated, and enables or disables the
 * button. The chosen index is kept across sessions through the workspace stream and reapplied when
 * the stage begins.
 */
using Lean.Gui;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class SeparationIdleStageController : _StageController
{

    /// <summary>
    /// -1 means no jaw is selected, which leaves the begin button disabled.
    /// </summary>
    public int selectedJawModelIndex = -1;

    public GameObject separationBeginButtonGO;

    public JawModelInitializer jawModelInitializer;

    public override string stageName { get; } = "SeparationIdleStageController";

    protected override void onBeginStage()
    {
        jawModelInitializer.showAll();
        // Reapplies the stored selection, such as one just loaded, because isStageActive is
        // already true when the base class calls onBeginStage.
        onJawModelSelectRequest(selectedJawModelIndex);
        Debug.Log("On Listener added ");
        jawModelInitializer.onJawClicked.AddListener(onUnseparatedJawClick);
    }

    protected override void onEndStage()
    {
        jawModelInitializer.hideAll();
        jawModelInitializer.onJawClicked.RemoveListener(onUnseparatedJawClick);
    }


    public void onUnseparatedJawClick(int index, RayHitInfo rayHitInfo)
    {
        onJawModelSelectRequest(index);
    }

    public void onJawModelSelectRequest(int index)
    {
        // Requests that arrive while the stage is inactive are ignored, so the selection and
        // button state do not change.
        if (!isStageActive)
        {
            return;
        }
        
        if (selectedJawModelIndex != -1)
        {
            // The previous jaw is unhighlighted first, so at most one jaw stays highlighted.
            jawModelInitializer.getJawGameObjectByIndex(selectedJawModelIndex)?.GetComponent<ModelSelector>().cancelHighlight();
        }

        if (index != -1)
        {
            bool isJawModelSeparated = jawModelInitializer.modelHandlers[index].isSeparated;

            // An already separated jaw gets "ADD BASE", and any other jaw gets "SEGMENT". Picking
            // -1 leaves the label as it was but disables the button.
            if (isJawModelSeparated)
            {
                separationBeginButtonGO.GetComponentInChildren<TextMeshProUGUI>().text = "ADD BASE";
            }
            else
            {
                Debug.Log("On CLICK " + index + "||" + isJawModelSeparated);
                separationBeginButtonGO.GetComponentInChildren<TextMeshProUGUI>().text = "SEGMENT";
            }
            
            jawModelInitializer.getJawGameObjectByIndex(index)?.GetComponent<ModelSelector>().highlight();
            separationBeginButtonGO.GetComponent<LeanButton>().enabled = true;
            separationBeginButtonGO.GetComponent<ButtonRecolorer>().setAsBlue();
        }
        else
        {
            separationBeginButtonGO.GetComponent<LeanButton>().enabled = false;
            separationBeginButtonGO.GetComponent<ButtonRecolorer>().setAsDisabled();
        }

        // Stored last, so the unhighlight step above still sees the previous index.
        selectedJawModelIndex = index;
    }

    public override void saveDataToStream(VisFileWriter vfw)
    {
        vfw.write(selectedJawModelIndex, getVisDataName("SelectedJawModelIndex"));
    }

    public override void loadDataFromStream(VisFileReader vfr)
    {
        selectedJawModelIndex = vfr.readInt(getVisDataName("SelectedJawModelIndex"));
    }
}
