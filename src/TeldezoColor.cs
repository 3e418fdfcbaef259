using UnityEngine;

/// <summary>
/// Enumeration of all possible colours in TeldeZo app.
/// </summary>
public enum TeldezoColor {
    /// <summary>
    /// Members take implicit sequential values, so inserting one changes every later member's
    /// integer value.
    /// </summary>
    BACKGROUND,
    SECONDARY_BACKGROUND,
    BLUE_HIGHLIGHT,
    BLUE_SELECTED,
    PANEL_BACKGROUND,
    GREY_BORDER,
    GREY_INACTIVE,
    DISCARD_ACTION,
    BACKGROUND_OPAQUE,
    JAW_PREVIEW_BACKGROUND,
    BLUE_SELECTED_20,
    BLACK_DISABLED,
    TRANSPARENT,
    ACTIVE_GREEN,
    ALIGNER_YELLOW,
    LIGH_BACKGROUND,
    GREY_FROZEN,
    REFINEMENT_ORIGINAL,
    REFINEMENT_NEW_MODEL
}
