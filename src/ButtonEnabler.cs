using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Enables or disables the button on the same object for the loaded case: editing buttons are off
/// while the case is open read-only, buttons marked usableWhenReadOnly (viewing, export of the
/// view) stay on. The workspace loader refreshes every enabler once a case has loaded.
/// </summary>
public class ButtonEnabler : MonoBehaviour
{
    public bool usableWhenReadOnly = false;

    public void refreshStates()
    {
        WorkspaceLoader loader = FindAnyObjectByType<WorkspaceLoader>();
        bool readOnly = loader != null && loader.getIosAppInfo().isReadOnly;
        bool usable = usableWhenReadOnly || !readOnly;
        foreach (Selectable selectable in GetComponents<Selectable>())
            selectable.interactable = usable;
        CanvasGroup group = GetComponent<CanvasGroup>();
        if (group != null) group.alpha = usable ? 1f : 0.33f;
    }
}
