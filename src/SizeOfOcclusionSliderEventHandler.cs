using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Slider))]
public class SizeOfOcclusionSliderEventHandler : MonoBehaviour, IPointerUpHandler
{
    public SeparationToothPointsSelectionStageController toothPointsSelectionStageController;

    float SliderValue { get { return gameObject.GetComponent<Slider>().value; } }

    /// <summary>
    /// Fires on release, so the core size is requested once per drag rather than on every value
    /// change.
    /// </summary>
    public void OnPointerUp(PointerEventData data)
    {
        // we have modified its value and we can act with it
        toothPointsSelectionStageController.requestCoreSize();
    }
}
