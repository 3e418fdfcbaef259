/*
 * Timeline end cell: toggles its background between yellow when selected and transparent
 * otherwise. Its two step-indicator labels are exposed only for assignment from elsewhere.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TimelineCellEnd : MonoBehaviour, SelectableCell
{
    public ImageColorStyle selectedBackground;
    public TextMeshProUGUI upperStepIndicator;
    public TextMeshProUGUI lowerStepIndicator;

    public void setSelected(bool selected)
    {
        if (selected)
        {
            selectedBackground.setColor(TeldezoColor.ALIGNER_YELLOW);
        }
        else
        {
            selectedBackground.setColor(TeldezoColor.TRANSPARENT);
        }
    }
}
