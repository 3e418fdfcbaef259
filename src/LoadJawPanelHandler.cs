/*
 * Hides the jaw loading panel together with its background.
 */
using UnityEngine;

public class LoadJawPanelHandler : MonoBehaviour
{
    [Header("Public UI properties")]
    public GameObject background;
    public GameObject jawPanel;

    public void hideJawLoader() {
        background.SetActive(false);
        jawPanel.SetActive(false);
    }
}
