/*
 * Forwards undo and redo shortcuts from the keyboard handler to the state manager, ignoring them
 * while a loader is showing.
 */
using UnityEngine;

public class KeyboardActionsManager : MonoBehaviour
{
    [Header("Public dependency properties")]
    public KeyboardInputHandler keyboardInputHandler;
    public StateManager stateManager;
    public GameObject loaderGO;

    private void Start()
    {
        keyboardInputHandler.redoTapped += KeyboardInputHandler_redoTapped;
        keyboardInputHandler.undoTapped += KeyboardInputHandler_undoTapped;
    }

    private void KeyboardInputHandler_undoTapped()
    {
        if (!isLoadingInProgress())
        {
            stateManager.doUndo();
        }
    }

    private void KeyboardInputHandler_redoTapped()
    {
        if (!isLoadingInProgress())
        {
            stateManager.doRedo();
        }
    }

    private bool isLoadingInProgress()
    {
        // Loading counts as in progress whenever the loader object is active in the hierarchy,
        // including through its parents.
        return loaderGO.activeInHierarchy;
    }
}
