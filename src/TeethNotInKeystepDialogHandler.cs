/*
 * Stores two callbacks given through assignActions. When doYesAction or doNoAction is called, it
 * runs the matching callback and then hides the dialog. assignActions has to be called first,
 * because both fields start unset.
 */
using UnityEngine;
using UnityEngine.Events;

public class TeethNotInKeystepDialogHandler : MonoBehaviour
{
    UnityAction yesAction;

    UnityAction noAction;

    public void assignActions(UnityAction yesAction, UnityAction noAction)
    {
        this.yesAction = yesAction;
        this.noAction = noAction;
    }

    public void doYesAction()
    {
        yesAction();
        gameObject.SetActive(false);
    }

    public void doNoAction()
    {
        noAction();
        gameObject.SetActive(false);
    }
}
