/*
 * Every frame, enables this object's stage buttons only while the state manager is on
 * buttonAreActiveOnStage, and while any button's action is running, restricts the enabled ones to
 * those with a running action; buttons in alwaysActiveButtons are skipped.
 */
using Lean.Gui;
using System;
using System.Collections.Generic;
using UnityEngine;

public class StageButtonsHandler : MonoBehaviour
{
    public StateManager stateManager;
    public StateManager.ActiveStage buttonAreActiveOnStage;
    public List<LeanButton> alwaysActiveButtons;

    // Update is called once per frame
    void Update()
    {
        bool isSomeButtonActive = false;
        // Disable not chosen buttons
        foreach (var button in GetComponentsInChildren<LeanButton>()) {
            if (alwaysActiveButtons.Contains(button)) { button.enabled = true; continue; }
            // Each child LeanButton outside alwaysActiveButtons is read for a UIStageButton
            // without a null check.
            if (button.GetComponent<UIStageButton>().IsActionActive)
            {
                isSomeButtonActive = true;
            }
            button.enabled = buttonAreActiveOnStage == stateManager.activeStage;
        }

        // if action is active for some button, then only this action can be continued
       foreach (var button in GetComponentsInChildren<LeanButton>())
        {

            if (alwaysActiveButtons.Contains(button)) { continue; }
            UIStageButton stageButton = button.GetComponent<UIStageButton>();
            // Example: two of five buttons mid-action leaves only those two enabled.
            if (isSomeButtonActive)
            {
                
                stageButton.setEnabled(stageButton.IsActionActive);
                continue;
            }
            stageButton.setEnabled(true);
        }
    }
}
