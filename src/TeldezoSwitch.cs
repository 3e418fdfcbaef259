/*
 * Keeps a two-state on/off switch whose on and off tap handlers both route through setStatusFor.
 * That method notifies the delegate only when the value really changes, then repaints both
 * backgrounds and the label. The public setStatus takes the same path, so it also notifies.
 */
using TMPro;
using UnityEngine;

public class TeldezoSwitch : MonoBehaviour
{
    [Header("Public UI propeties")]
    public ImageColorStyle onBackground;
    public ImageColorStyle offBackground;
    public TextMeshProUGUI lockedLabel;
    
    [Header("Public properties")]
    public TeldezoSwitchDelegate? switchDelegate = null;

    private bool isOn = false;
    void Start()
    {
        // Start passes the current value, so no delegate call fires here and only the visuals are
        // painted.
        setStatusFor(isOn);
    }

    void setStatusFor(bool isOn)
    {
        // The delegate runs before isOn is updated, so getStatus still returns the old value
        // inside statusChanged.
        if (this.isOn != isOn)
        {
            switchDelegate?.statusChanged(this, isOn);
        }

        this.isOn = isOn;
        if (isOn)
        {
            lockedLabel.text = "locked";
            onBackground.setColor(TeldezoColor.BACKGROUND_OPAQUE);
            offBackground.setColor(TeldezoColor.TRANSPARENT);
        }
        else
        {
            lockedLabel.text = "unlocked";
            offBackground.setColor(TeldezoColor.BACKGROUND_OPAQUE);
            onBackground.setColor(TeldezoColor.TRANSPARENT);
        }
    }

    public void setStatus(bool newStatus)
    {
        setStatusFor(newStatus);
    }

    public bool getStatus()
    {
        return isOn;
    }


    public void offTapped()
    {
        Debug.Log("off tapped");
        if (!isOn) return;
        setStatusFor(false);
    }

    public void onTapped()
    {
        Debug.Log("on tapped");
        if (isOn) return;
        setStatusFor(true);
    }
}
