/*
 * Every frame, shows the function selector only while the state manager's active stage is
 * ALIGN_MOVE and hides it otherwise.
 */
using UnityEngine;
using TMPro;

public class SideSelectorButtonsVisibility : MonoBehaviour
{
    [Header("Public UI properties")]
    public GameObject functionSelector;

    [Header("Public dependency properties")]
    public StateManager stateManager;

    void Update()
    {
        bool show = stateManager.activeStage == StateManager.ActiveStage.ALIGN_MOVE;
        functionSelector.SetActive(show);
    }
}
