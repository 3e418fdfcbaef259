/*
 * Shows progress by setting this rect's width between zeroWidth and fullWidth.
 */
using UnityEngine;

public class ImageAsProgressBar : MonoBehaviour
{

    public int zeroWidth = 20;
    public int fullWidth = 350;
    public float progress;

    public void setProgress(float value)
    {
        progress = value;
        // The value is clamped to 0..1 for the width only, so with the defaults 0.5 gives 330 *
        // 0.5 + 20 = 185.
        float width = ((fullWidth - zeroWidth) * Mathf.Min(Mathf.Max(0, value), 1) + zeroWidth);
        GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
    }
}
