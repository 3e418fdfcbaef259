/*
 * Switches a panel between an enabled look and a disabled look by recolouring its background and
 * overlay image styles.
 */
using UnityEngine;

public class CapabilitiesPanelController : MonoBehaviour
{
    public ImageColorStyle backgroundColorStyle;
    public ImageColorStyle overlayColorStyle;

    public void setEnabled(bool enabled)
    {
        // Enabled clears the overlay and tints the background; disabled darkens the overlay and
        // clears the background.
        if (enabled)
        {
            overlayColorStyle.setColor(TeldezoColor.TRANSPARENT);
            backgroundColorStyle.setColor(TeldezoColor.BLUE_SELECTED_20);
        }
        else
        {
            overlayColorStyle.setColor(TeldezoColor.BLACK_DISABLED);
            backgroundColorStyle.setColor(TeldezoColor.TRANSPARENT);
        }
    }
}
