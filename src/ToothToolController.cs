/*
 * One tool button in a teeth tool panel. Start sets its name and image from TeethToolInfo by type,
 * and a tap forwards the button to delegateClass. select and deselect swap the visible value label
 * and the image, and setNewValue writes the value to both labels. setDragHighlight enlarges and
 * bolds both labels during a drag and later restores their captured originals.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ToothToolController : MonoBehaviour
{

    public TeethTool type;

    public UnityEngine.UI.Image imgTool;
    public TextMeshProUGUI textToolDescription;

    public float value;
    public TextMeshProUGUI textValue;
    public TextMeshProUGUI textSelected;

    float baseValueSize;
    float baseSelectedSize;
    FontStyles baseValueStyle;
    FontStyles baseSelectedStyle;
    TextOverflowModes baseValueOverflow;
    TextOverflowModes baseSelectedOverflow;
    TextWrappingModes baseValueWrap;
    TextWrappingModes baseSelectedWrap;
    bool baseCaptured;
    bool highlighted;


    [HideInInspector]
    public ToothToolControllerDelegate delegateClass;

    void Start()
    {
        setupToothTool();

    }


    void Update()
    {

    }

    void setupToothTool()
    {
        textToolDescription.text = TeethToolInfo.getName(type);
        imgTool.sprite = TeethToolInfo.getImage(type);
        
        
    }

    public void toothToolTapped()
    {
        
        if(delegateClass != null) {

            // Taps are dropped while no delegate is set.
            delegateClass.toolSelected(this);
        }

    }
    
    public void deselect()
    {
        textValue.gameObject.SetActive(true);
        textSelected.gameObject.SetActive(false);
        imgTool.sprite = TeethToolInfo.getImage(type);
    }

    public void select()
    {


        textValue.gameObject.SetActive(false);
        textSelected.gameObject.SetActive(true);

        // Resources.Load returns null when no sprite exists at this path, which leaves the image
        // without a sprite.
        Sprite newSprite = Resources.Load<Sprite>("ToolImages/teetToolSelected");

        imgTool.sprite = newSprite;
    }

    public void setNewValue(float value)
    {
        this.value = value;

        // Two decimals in the current culture, so 1.5 shows as "1.50".
        textValue.text = value.ToString("F2");
        textSelected.text = value.ToString("F2");
    }

    public void setDragHighlight(bool active)
    {
        if (textValue == null || textSelected == null)
        {
            return;
        }

        // The baseline is captured once, on the first call, and every later restore returns to it.
        if (!baseCaptured)
        {
            baseValueSize = textValue.fontSize;
            baseValueStyle = textValue.fontStyle;
            baseValueOverflow = textValue.overflowMode;
            baseValueWrap = textValue.textWrappingMode;
            baseSelectedSize = textSelected.fontSize;
            baseSelectedStyle = textSelected.fontStyle;
            baseSelectedOverflow = textSelected.overflowMode;
            baseSelectedWrap = textSelected.textWrappingMode;
            baseCaptured = true;
        }

        // Repeating the current state does nothing, so the base size is never scaled twice.
        if (active == highlighted)
        {
            return;
        }

        highlighted = active;

        // The scale is at least 1, so labels never shrink: a flag of 1.25 turns a base size of 24
        // into 30.
        float scale = Mathf.Max(1f, TeldezoFeatureFlags.PanelActiveValueScale);

        textValue.fontSize = active ? baseValueSize * scale : baseValueSize;
        // Bold is added to the existing style flags, and the original flags come back on restore.
        textValue.fontStyle = active ? (baseValueStyle | FontStyles.Bold) : baseValueStyle;
        textValue.overflowMode = active ? TextOverflowModes.Overflow : baseValueOverflow;
        textValue.textWrappingMode = active ? TextWrappingModes.NoWrap : baseValueWrap;

        textSelected.fontSize = active ? baseSelectedSize * scale : baseSelectedSize;
        textSelected.fontStyle = active ? (baseSelectedStyle | FontStyles.Bold) : baseSelectedStyle;
        textSelected.overflowMode = active ? TextOverflowModes.Overflow : baseSelectedOverflow;
        textSelected.textWrappingMode = active ? TextWrappingModes.NoWrap : baseSelectedWrap;
    }

}
