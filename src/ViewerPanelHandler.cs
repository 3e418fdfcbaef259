/*
 * Looks up the object named TransitionHelper by name each time it is called. If that object and
 * its TransitionHelper component exist, it asks them to turn off the temporary viewer; otherwise
 * it does nothing.
 */
using UnityEngine;

public class ViewerPanelHandler : MonoBehaviour
{

    public void exitTemporaryViewer()
    {
        TransitionHelper th = GameObject.Find("TransitionHelper")?.GetComponent<TransitionHelper>();

        if (th != null) th.turnOffTemporaryViewer();
    }
}
