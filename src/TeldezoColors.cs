/*
 * Shared palette of static Color fields, each built from 8-bit Color32 channels and converted to
 * 0–1 floats, so 255 becomes 1.0. The fields are not readonly, so an assignment anywhere changes
 * the color for every user.
 */
using UnityEngine;


public class TeldezoColors
{
    public static Color whiteColor = new Color32(255, 255, 255, 255);
    public static Color greenColor = new Color32(36, 163, 89, 255);
    public static Color mainGrayColor = new Color32(115, 128, 140, 255);
    public static Color grayColor = new Color32(153, 153, 153, 255);
    public static Color blueColor = new Color32(91, 154, 248, 255);
    public static Color azureColor = new Color32(167, 207, 251, 255);
    public static Color redColor = new Color32(235, 64, 52, 255);
    public static Color yellowColor = new Color32(224, 218, 26, 255);
    public static Color backgroundColor = new Color32(62, 75, 87, 255);
    /// <summary>
    /// An alpha of 72 of 255 is about 0.28 opacity.
    /// </summary>
    public static Color backgroundSemiTransparent = new Color32(0, 0, 0, 72);
    public static Color backgroundBlue = new Color32(228, 240, 252, 255);

}
