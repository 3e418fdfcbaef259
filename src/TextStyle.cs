using TMPro;
using UnityEngine;

/// <summary>
/// Applies a named text style of the design system (size, weight, colour) to the text on the same
/// object. The counterpart of ImageColorStyle for texts.
/// </summary>
[RequireComponent(typeof(TextMeshProUGUI))]
public class TextStyle : MonoBehaviour
{
    public void setTextStyle(TeldezoTextStyle style)
    {
        var text = GetComponent<TextMeshProUGUI>();
        string name = style.ToString();
        text.fontSize = sizeFor(name);
        text.color = colorFor(name);
        bool bold = name.StartsWith("H1") || name.StartsWith("H2") || name.StartsWith("BUTTON") || name.Contains("BOLD");
        if (bold) FontLoader.ApplyBold(text);
        else FontLoader.Apply(text);
    }

    static float sizeFor(string style)
    {
        if (style.StartsWith("H1")) return 28;
        if (style.StartsWith("H2")) return 20;
        if (style.StartsWith("BUTTON") || style.StartsWith("INPUT_FIELD")) return 16;
        if (style.StartsWith("TEXT")) return 15;
        if (style.StartsWith("MINI")) return 13;
        return 11; // TINY_TEXT
    }

    static Color colorFor(string style)
    {
        if (style.Contains("DISCARD")) return TeldezoNativeColors.discardAction;
        if (style.Contains("HIGHLIGHTED")) return TeldezoNativeColors.blueHiglight;
        if (style.Contains("GRAY") || style.Contains("PLACEHOLDER")) return TeldezoNativeColors.greyInactive;
        if (style.Contains("DARK")) return TeldezoNativeColors.background;
        return Color.white;
    }
}
