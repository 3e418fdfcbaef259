/*
 * Fixed colours as static readonly fields, set once when the class is first used and never written
 * again here. Each Color32 gives its channels as bytes from 0 to 255, which become 0..1 floats in
 * Color.
 */
using UnityEngine;

/// <summary>
/// Palette of the native screens (the design system's named colours). ImageColorStyle maps the
/// TeldezoColor values onto the same palette.
/// </summary>
public static class TeldezoNativeColors
{
    public static readonly Color background = new Color32(36, 46, 61, 255);
    public static readonly Color secondaryBackground = new Color32(48, 60, 77, 255);
    public static readonly Color backgroundInverted = new Color32(242, 245, 248, 255);
    /// <summary>
    /// Same RGB as background, with alpha 235, so about 0.92 opaque and slightly see-through.
    /// </summary>
    public static readonly Color panelBackground = new Color32(36, 46, 61, 235);
    public static readonly Color lightBackground = new Color32(228, 240, 252, 255);
    public static readonly Color blueHiglight = new Color32(91, 154, 248, 255);
    /// <summary>
    /// In hex, which is the same as Color32(37, 99, 235).
    /// </summary>
    public static readonly Color blueSelected = new Color32(0x25, 0x63, 0xEB, 255);
    /// <summary>
    /// Same colour as blueSelected with alpha 51, that is 0.2 of 255.
    /// </summary>
    public static readonly Color blueSelected20 = new Color32(0x25, 0x63, 0xEB, 51);
    public static readonly Color greyBorder = new Color32(115, 128, 140, 255);
    public static readonly Color greyInactive = new Color32(153, 153, 153, 255);
    public static readonly Color greyFrozen = new Color32(90, 98, 108, 255);
    public static readonly Color discardAction = new Color32(235, 64, 52, 255);
    public static readonly Color jawPreviewBackground = new Color32(62, 75, 87, 255);
    /// <summary>
    /// Black at alpha 140, about 0.55 opaque.
    /// </summary>
    public static readonly Color blackDisabled = new Color32(0, 0, 0, 140);
    public static readonly Color activeGreen = new Color32(36, 163, 89, 255);
    public static readonly Color alignerYellow = new Color32(224, 218, 26, 255);
    public static readonly Color refinementOriginal = new Color32(160, 120, 220, 255);
    public static readonly Color refinementNewModel = new Color32(240, 150, 60, 255);
}
