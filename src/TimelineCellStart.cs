/*
 * Timeline start cell: its SelectableCell setSelected paints the background yellow when selected
 * and transparent when not.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimelineCellStart : MonoBehaviour, SelectableCell
{
    public ImageColorStyle selectedBackground;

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
