/*
 * One mode button: a click asks the nearest JawVisibilityController among its parents to apply
 * targetMode, and that controller recolors every button through setAsActive and setAsInactive.
 */
using Lean.Gui;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class JawVisibilityHandler : MonoBehaviour
{
    [SerializeField] public Sprite outlineSprite;
    [SerializeField] public Sprite solidSprite;

    [SerializeField] public List<Image> blueParts;
    [SerializeField] public List<Image> grayParts;
    public VisibilityMode targetMode;
    /// <summary>
    /// Highlighted buttons show blueParts in blue and grayParts in translucent white; unhighlighted
    /// ones show blueParts in opaque gray and grayParts in faint gray.
    /// </summary>
    private Color blueColor = new Color32(91, 154, 248, 255);
    private Color lightBlueColor = new Color32(255, 255, 255, 85);
    private Color grayColor = new Color32(115, 128, 140, 255);
    private Color lightgrayColor = new Color32(115, 128, 140, 53);
    private Color whiteColor = Color.white;


    private void Start()
    {
        // Needs a LeanButton on the same object; the listener is added once in Start.
        GetComponent<LeanButton>().OnClick.AddListener(() =>
        {
            GetComponentInParent<JawVisibilityController>().setVisibilityMode(targetMode);
        });
    }

    public void setAsActive()
    {
        foreach (var image  in blueParts)
        {
            image.color = blueColor;
        }
        foreach (var image in grayParts)
        {
            image.color = lightBlueColor;
        }
    }
    public void setAsInactive()
    {
        foreach (var image in blueParts)
        {
            image.color = grayColor;
        }
        foreach (var image in grayParts)
        {
            image.color = lightgrayColor;
        }
    }
}
