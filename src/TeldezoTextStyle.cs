using UnityEngine;

/// <summary>
/// Enumeration of all possible text styles in TeldeZo app.
/// </summary>
public enum TeldezoTextStyle
{
    /// <summary>
    /// Members have implicit sequential values; appending new styles at the end keeps existing
    /// values unchanged.
    /// </summary>
    H1,
    H1_DARK,
    H2,
    H2_DARK,
    H2_HIGHLIGHTED,
    BUTTON_TEXT,
    MINI_TEXT_DISCARD,
    MINI_TEXT,
    INPUT_FIELD_TEXT,
    INPUT_FIELD_TEXT_PLACEHOLDER,
    MINI_TEXT_BOLD,
    TEXT_BOLD,
    MINI_TEXT_HIGHLIGHTED,
    MINI_TEXT_HIGHLIGHTED_BOLD,
    TEXT_BOLD_DARK,
    MINI_TEXT_DARK,
    BUTTON_TEXT_DARK,
    BUTTON_TEXT_GRAY,
    MINI_TEXT_GRAY,
    H2_GRAY,
    BUTTON_HIGHLIGHTED,
    TINY_TEXT,
    TINY_TEXT_DARK
}
