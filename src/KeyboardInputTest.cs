using UnityEngine;

public class KeyboardInputTest : MonoBehaviour
{
    public KeyboardInputHandler handler;
    // Start is called before the first frame update
    void Start()
    {
        // Subscribes to both shortcut events only to log them.
        handler.undoTapped += Handler_undoTapped;
        handler.redoTapped += Handler_redoTapped;
    }

    private void Handler_redoTapped()
    {
        Debug.Log("Redo tapped");
    }

    private void Handler_undoTapped()
    {
        Debug.Log("Undo tapped");

    }

    // Update is called once per frame
    void Update()
    {
        // Logs every frame, printing 1, -1 or 0 for the up/down arrow state.
        Debug.Log("Is holding up " + handler.isHoldingUpDownAxis().ToString());
    }
}
