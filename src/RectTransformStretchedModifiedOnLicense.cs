/*
 * Applies one of two sets of edge insets to this RectTransform depending on the license result,
 * touching only the edges whose set flag is on; the extension methods below turn each inset into
 * offsetMin or offsetMax.
 */
using UnityEngine;


public class RectTransformStretchedModifiedOnLicense : ILicenseDependent
{
    public int left;
    public int right;
    public int top;
    public int bottom;

    public int leftOnUnmet;
    public int rightOnUnmet;
    public int topOnUnmet;
    public int bottomOnUnmet;

    public bool setLeft;
    public bool setRight;
    public bool setTop;
    public bool setBottom;

    public override void doOnLicenseMet()
    {
        RectTransform rectTransform = base.GetComponent<RectTransform>();

        if (setLeft) rectTransform.SetLeft(left);
        if (setRight) rectTransform.SetRight(right);
        if (setTop) rectTransform.SetTop(top);
        if (setBottom) rectTransform.SetBottom(bottom);

    }

    public override void doOnLicenseNotMet()
    {
        RectTransform rectTransform = base.GetComponent<RectTransform>();

        if (setLeft) rectTransform.SetLeft(leftOnUnmet);
        if (setRight) rectTransform.SetRight(rightOnUnmet);
        if (setTop) rectTransform.SetTop(topOnUnmet);
        if (setBottom) rectTransform.SetBottom(bottomOnUnmet);
    }
}

/// <summary>
/// Inset values are distances inward from the anchors: left and bottom go into offsetMin directly,
/// while right and top are negated into offsetMax. Example: SetRight(20) sets offsetMax.x to -20,
/// pulling the right edge 20 units in; each call keeps the other axis.
/// </summary>
public static class RectTransformExtensions
{
    public static void SetLeft(this RectTransform rt, float left)
    {
        rt.offsetMin = new Vector2(left, rt.offsetMin.y);
    }

    public static void SetRight(this RectTransform rt, float right)
    {
        rt.offsetMax = new Vector2(-right, rt.offsetMax.y);
    }

    public static void SetTop(this RectTransform rt, float top)
    {
        rt.offsetMax = new Vector2(rt.offsetMax.x, -top);
    }

    public static void SetBottom(this RectTransform rt, float bottom)
    {
        rt.offsetMin = new Vector2(rt.offsetMin.x, bottom);
    }
}
