using Lean.Gui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Recolors the Image on the same gameObject, together with the button's text and icon,
/// to show the button as disabled, blue, green or red.
/// </summary>
public class ButtonRecolorer : MonoBehaviour
{
    /// <summary>
    /// The Texture of the button outline (shown when the button is deactivated)
    /// </summary>
    public Sprite outlineTexture;

    /// <summary>
    /// The Texture of the solid button (shown when the button is active)
    /// </summary>
    public Sprite solidTexture;

    /// <summary>
    /// The button's text
    /// </summary>
    public TextMeshProUGUI text;

    /// <summary>
    /// The GameObject containing the button's icon
    /// </summary>
    public GameObject iconImage;

    /// <summary>
    /// The button image component used to recolor the underlying object.
    /// </summary>
    private Image background;

    /// <summary>
    /// The starting state that the button will be set as when this object is initialized.
    /// </summary>
    public StartingState startingState = StartingState.DONT_CHANGE;

    /// <summary>
    /// Colors are built from 0-255 channel values scaled to 0-1; for example 163/255 is about 0.64.
    /// </summary>
    public Color greenColor = new Color(36 / 255.0f, 163 / 255.0f, 89 / 255.0f);
    public Color grayColor = new Color(0.6f, 0.6f, 0.6f);
    public Color blueColor = new Color(63 / 255.0f, 147 / 255.0f, 224 / 255.0f);
    public Color redColor = new Color(0.92f, 0.2509f, 0.2039f);

    public enum StartingState
    {
        DISABLED,
        BLUE,
        GREEN,
        RED,
        DONT_CHANGE
    }

    // Sets the button as the correct color onStart.
    void Start()
    {
        // background is set only here, so any setAs call made before Start returns without doing
        // anything.
        background = GetComponent<Image>();

        if (startingState != StartingState.DONT_CHANGE)
        {
            if (startingState == StartingState.BLUE)
            {
                setAsBlue();
            }
            else if (startingState ==  StartingState.DISABLED)
            {
                setAsDisabled();
            }
            else if (startingState == StartingState.GREEN)
            {
                setAsGreen();
            }
            else if (startingState == StartingState.RED)
            {
                setAsRed();
            }

            // Resetting to DONT_CHANGE keeps a later Start or re-read from applying the starting
            // color again on top of a state set by code.
            startingState = StartingState.DONT_CHANGE;
        }
    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Disabled uses the outline sprite with gray on the background, text and icon; the active
    /// states use the solid sprite with white content.
    /// </summary>
    public void setAsDisabled()
    {
        if (background == null)
            return;

        background.sprite = outlineTexture;
        background.color = grayColor;
        if (text != null)
            text.color = grayColor;
        if (iconImage != null)
            iconImage.GetComponent<Image>().color = grayColor;
        // Each setAs call clears startingState, so a color set from code before Start is not
        // overwritten there by the inspector value.
        startingState = StartingState.DONT_CHANGE;
    }

    public void setAsBlue()
    {
        if (background == null)
            return;
        background.sprite = solidTexture;
        background.color = blueColor;
        if (text != null)
            text.color = Color.white;
        if (iconImage != null)
            iconImage.GetComponent<Image>().color = Color.white;
        startingState = StartingState.DONT_CHANGE;
    }

    public void setAsGreen()
    {
        if (background == null)
            return;
        background.sprite = solidTexture;
        background.color = greenColor;
        if (text != null)
            text.color = Color.white;
        if (iconImage != null)
            iconImage.GetComponent<Image>().color = Color.white;
        startingState = StartingState.DONT_CHANGE;
    }

    public void setAsRed()
    {
        if (background == null)
            return;
        background.sprite = solidTexture;
        background.color = redColor;
        if (text != null)
            text.color = Color.white;
        if (iconImage != null)
            iconImage.GetComponent<Image>().color = Color.white;
        startingState = StartingState.DONT_CHANGE;
    }
}
