/*
 * Publishes the most recently awakened instance through a static field, so other code can call
 * hideAll, which deactivates every panel in availablePanels.
 */
using UnityEngine;

public class UIPanelController : MonoBehaviour
{
    public static UIPanelController instance;

    public GameObject[] availablePanels;

    void Awake()
    {
        instance = this;
    }

    void Start()
    {

    }

    void Update()
    {

    }

    public void hideAll()
    {
        foreach (GameObject panel in availablePanels) panel.SetActive(false);
    }
}
