using UnityEngine;

/// <summary>
/// The workspace's top bar with the two app modes, model and aligner; marks which one is active.
/// </summary>
public class TopPanelHandler : MonoBehaviour
{
    public UIAppModeButton modelModeButton;
    public UIAppModeButton alignerModeButton;

    public void setModelActive()
    {
        modelModeButton.setAsActive(true);
        alignerModeButton.setAsActive(false);
    }
}
