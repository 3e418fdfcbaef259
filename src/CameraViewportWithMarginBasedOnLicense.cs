/*
 * Sets the sibling CameraViewportWithCalculatedMargin's left margin to 16 when the license is met,
 * 100 otherwise.
 */
using UnityEngine;

public class CameraViewportWithMarginBasedOnLicense : ILicenseDependent
{
    public override void doOnLicenseMet()
    {
        GetComponent<CameraViewportWithCalculatedMargin>().left = 16;
    }

    public override void doOnLicenseNotMet()
    {
        GetComponent<CameraViewportWithCalculatedMargin>().left = 100;
    }
}
