/*
 * Switches a stage button between an outline style and a solid style, changing the sprite, image
 * color and label color together. IsActionActive records which style is current and is true only
 * after setAsSolid. setEnabled separately sets interactivity and, when a CanvasGroup exists, drops
 * opacity to half while disabled.
 */
using Lean.Gui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIStageButton : MonoBehaviour
{
    const float ENABLED_OPACITY = 1f;
    const float DISABLED_OPACITY = 0.5f;

    public Sprite outlineTexture;

    public Sprite solidTexture;

    public Color outlineColor;
    public Color outlineTextColor;

    public Color solidColor;
    public Color solidTextColor;

    public bool IsActionActive { get { return isActionActive; } }

    public TextMeshProUGUI label;

    private bool isActionActive = false;

    public void setAsOutline()
    {
        GetComponent<Image>().sprite = outlineTexture;
        GetComponent<Image>().color = outlineColor;
        label.color = outlineTextColor;

        isActionActive = false;
    }

    public void setAsSolid()
    {
        GetComponent<Image>().sprite = solidTexture;
        GetComponent<Image>().color = solidColor;
        label.color = solidTextColor;

        isActionActive = true;
    }

    public void setEnabled(bool enabled)
    {
        GetComponent<LeanButton>().interactable = enabled;

        // The CanvasGroup is optional; without one, only interactivity changes.
        CanvasGroup cg = GetComponent<CanvasGroup>();
        if (cg != null)
            cg.alpha = enabled ? ENABLED_OPACITY : DISABLED_OPACITY;
    }
}
