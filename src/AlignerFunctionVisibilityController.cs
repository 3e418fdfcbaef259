using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The aligner tools' compare switch: usable only while comparison scans are loaded, and showing
/// or hiding those scans when the user flips it.
/// </summary>
public class AlignerFunctionVisibilityController : MonoBehaviour
{
    public Toggle compareToggle;
    public JawModelInitializer jawModelInitializer;

    void Start()
    {
        if (compareToggle != null)
            compareToggle.onValueChanged.AddListener(setCompareModelsVisible);
    }

    public void setEnableCompareButton(bool enabled)
    {
        if (compareToggle != null)
            compareToggle.interactable = enabled;
    }

    /// <summary>Sets the switch without its event and shows or hides the scans to match.</summary>
    public void setCompareButtonState(bool isOn)
    {
        if (compareToggle != null)
            compareToggle.SetIsOnWithoutNotify(isOn);
        setCompareModelsVisible(isOn);
    }

    private void setCompareModelsVisible(bool visible)
    {
        if (jawModelInitializer == null)
            return;
        foreach (ModelHandler mh in jawModelInitializer.modelHandlers)
        {
            if (mh.compareObjectGO != null)
                mh.compareObjectGO.SetActive(visible);
        }
    }
}
