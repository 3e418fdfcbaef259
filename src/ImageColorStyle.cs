/*
 * Colours the Image on the same GameObject, which RequireComponent makes sure is present. Callers
 * either pass a Color directly, or pass a design colour enum value that a switch turns into the
 * matching constant of TeldezoNativeColors. Both paths end in setColorDirect.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Paints the Image on the same object with a named colour of the design system, or with a colour
/// given directly.
/// </summary>
[RequireComponent(typeof(Image))]
public class ImageColorStyle : MonoBehaviour
{
    public void setColor(TeldezoColor color)
    {
        setColorDirect(colorFor(color));
    }

    public void setColorDirect(Color color)
    {
        // The Image is looked up on every call instead of being cached.
        GetComponent<Image>().color = color;
    }

    /// <summary>
    /// Pure mapping from enum value to colour constant; it reads no state of the component.
    /// </summary>
    static Color colorFor(TeldezoColor color)
    {
        switch (color)
        {
            case TeldezoColor.BACKGROUND: return TeldezoNativeColors.background;
            case TeldezoColor.SECONDARY_BACKGROUND: return TeldezoNativeColors.secondaryBackground;
            case TeldezoColor.BLUE_HIGHLIGHT: return TeldezoNativeColors.blueHiglight;
            case TeldezoColor.BLUE_SELECTED: return TeldezoNativeColors.blueSelected;
            case TeldezoColor.PANEL_BACKGROUND: return TeldezoNativeColors.panelBackground;
            case TeldezoColor.GREY_BORDER: return TeldezoNativeColors.greyBorder;
            case TeldezoColor.GREY_INACTIVE: return TeldezoNativeColors.greyInactive;
            case TeldezoColor.DISCARD_ACTION: return TeldezoNativeColors.discardAction;
            case TeldezoColor.BACKGROUND_OPAQUE: return TeldezoNativeColors.backgroundInverted;
            case TeldezoColor.JAW_PREVIEW_BACKGROUND: return TeldezoNativeColors.jawPreviewBackground;
            case TeldezoColor.BLUE_SELECTED_20: return TeldezoNativeColors.blueSelected20;
            case TeldezoColor.BLACK_DISABLED: return TeldezoNativeColors.blackDisabled;
            case TeldezoColor.ACTIVE_GREEN: return TeldezoNativeColors.activeGreen;
            case TeldezoColor.ALIGNER_YELLOW: return TeldezoNativeColors.alignerYellow;
            case TeldezoColor.LIGH_BACKGROUND: return TeldezoNativeColors.lightBackground;
            case TeldezoColor.GREY_FROZEN: return TeldezoNativeColors.greyFrozen;
            case TeldezoColor.REFINEMENT_ORIGINAL: return TeldezoNativeColors.refinementOriginal;
            case TeldezoColor.REFINEMENT_NEW_MODEL: return TeldezoNativeColors.refinementNewModel;
            // TRANSPARENT, and any enum value without a case of its own, gives fully transparent
            // black (0, 0, 0, 0).
            case TeldezoColor.TRANSPARENT:
            default: return new Color(0f, 0f, 0f, 0f);
        }
    }
}
