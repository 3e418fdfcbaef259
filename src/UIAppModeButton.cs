/*
 * Drives one app-mode button's look and state. setAsActive swaps the background color, toggles the
 * underline and records the selection read through IsModeSelected. Start applies startAsActive
 * once. setAvaliable enables or disables the LeanButton and drops the CanvasGroup to one-third
 * opacity when the button is unavailable. setAsProFeature toggles a separate indicator.
 */
using Lean.Gui;
using UnityEngine;
using UnityEngine.UI;

public class UIAppModeButton : MonoBehaviour
{
    const float ACTIVE_BUTTON_OPACITY = 1f;
    const float INACTIVE_BUTTON_OPACITY = 0.33f;

    private bool isModeSelected;
    public bool IsModeSelected => isModeSelected;

    public Color backgroundColorInactive;
    public Color backgroundColorActive;

    private Image bgImage;

    public bool startAsActive = false;

    public GameObject underlineGO;
    public GameObject proFeatureIndication;

    public void Awake()
    {
        bgImage = GetComponent<Image>();
    }

    public void Start()
    {
        setAsActive(startAsActive);
    }

    public void setAsActive(bool active)
    {
        // bgImage is fetched only in Awake. If the object has no Image, just the color step is
        // skipped, while the underline and the selection flag still update.
        if (bgImage != null)
        {
            if (active)
            {
                bgImage.color = backgroundColorActive;
            }
            else
            {
                bgImage.color = backgroundColorInactive;
            }
        }

        underlineGO.SetActive(active);
        isModeSelected = active;
    }

    public void setAvaliable(bool avaliable)
    {
        GetComponent<LeanButton>().enabled = avaliable;

        if (avaliable)
        {
            GetComponent<CanvasGroup>().alpha = ACTIVE_BUTTON_OPACITY;
        }
        else
        {
            GetComponent<CanvasGroup>().alpha = INACTIVE_BUTTON_OPACITY;
        }
    }

    public void setAsProFeature(bool proFeature)
    {
        proFeatureIndication.SetActive(proFeature);
    }
}
