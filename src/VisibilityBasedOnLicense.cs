/*
 * Shows or hides this GameObject by license result: a SHOWN target is active only when the license
 * is met, a HIDDEN target only when it is not.
 */
using UnityEngine;

public class VisibilityBasedOnLicense : ILicenseDependent
{
    public enum VisibilityTarget
    {
        SHOWN, HIDDEN
    }
    

    public VisibilityTarget visibilityTarget;

    public override void doOnLicenseMet()
    {
        if(visibilityTarget == VisibilityTarget.SHOWN)
        {
            this.gameObject.SetActive(true);

        } else
        {
            this.gameObject.SetActive(false);
        }
    }

    public override void doOnLicenseNotMet()
    {
        if(visibilityTarget == VisibilityTarget.SHOWN)
        {
            this.gameObject.SetActive(false);
        } else
        {
            this.gameObject.SetActive(true);
        }
    }

 
}
