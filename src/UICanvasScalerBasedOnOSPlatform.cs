/*
 * On iOS and iPadOS, the canvas scales with screen size. On every other OS it keeps a constant
 * pixel size, with a scale factor taken from screen DPI relative to 96.
 */
using UnityEngine;
using UnityEngine.UI;

public class UICanvasScalerBasedOnOSPlatform : MonoBehaviour
{
    const float BASE_DPI = 96.0f;

    void Awake()
    {
        CanvasScaler canvasScaler = GetComponent<CanvasScaler>();

        if (OSHelper.getOS() == OS.iOS || OSHelper.getOS() == OS.iPadOS)
        {
            canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        }
        else
        {
            canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            // For example, 144 dpi gives 1.5, clamped to 1.3, and 96 dpi gives 1. An unknown DPI,
            // which Screen.dpi reports as 0, ends up at 0.8.
            canvasScaler.scaleFactor = Mathf.Clamp(Screen.dpi / BASE_DPI, 0.8f, 1.3f);
        }
    }
}
