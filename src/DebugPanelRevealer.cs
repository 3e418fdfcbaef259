using UnityEngine;

/// <summary>
/// Opens debugPanel after requiredClicks calls, but only in the editor. Afterwards the counter is
/// set to -1 so it stops counting and the panel is not reopened.
/// </summary>
public class DebugPanelRevealer : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {

    }

    public int requiredClicks = 5;
    public GameObject debugPanel;

    // Update is called once per frame
    void Update()
    {
        
    }
    private int clickCounter = 0;
    public void incrementCounter()
    {
        if (!OSHelper.isEditor())
        {
            return;
        }
        if (clickCounter != -1) 
        {
            clickCounter++;
        }
        if (clickCounter >= requiredClicks) 
        {
            clickCounter = -1;
            debugPanel.SetActive(true);
        }
    }
}
