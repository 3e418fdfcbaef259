/*
 * Controls the look of one timeline step. It sets whether the keystep background and the
 * double-keystep marker show, and whether the keystep background is tinted blue (active) or gray.
 * setTimelineStepAsActive passes this step's index on to the timeline controller.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimelineStepController : MonoBehaviour
{
    public GameObject keystepBackgroundGO;

    public GameObject keystepBackgroundDoubleGO;

    public TimelineController timelineController;

    public Color grayColor = new Color32(176, 176, 176, 128);

    public Color darkGray = new Color32(101, 101, 101, 128);

    public Color blueColor = new Color32(91, 154, 248, 128);

    public int stepIndex = -1;

    void Start()
    {

    }

    void Update()
    {

    }

    public void setAsKeystep(bool isKeystep, bool isDoubleKeystep)
    {
        keystepBackgroundGO.SetActive(isKeystep);
        // The double marker only shows when the step is also a keystep, whatever isDoubleKeystep
        // says.
        keystepBackgroundDoubleGO.SetActive(isKeystep && isDoubleKeystep);
    }

    public void setKeystepActive(bool isKeystepActive)
    {
        if(isKeystepActive)
        {
            keystepBackgroundGO.GetComponent<Image>().color = blueColor;
        }
        else
        {
            keystepBackgroundGO.GetComponent<Image>().color = grayColor;
        }
    }

    public void setTimelineStepAsActive()
    {
        // A stepIndex of -1, the field's default, means no index has been set, so the request is
        // dropped.
        if (stepIndex == -1) return;

        timelineController.setTimelineStep(stepIndex, true, false);
    }
}
