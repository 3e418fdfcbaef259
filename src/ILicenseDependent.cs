/*
 * Base for components that react to a license being met or not.
 */
using UnityEngine;

public abstract class ILicenseDependent: MonoBehaviour
{
    public bool alwaysChecksForLicense;

    public abstract void doOnLicenseMet();
    public abstract void doOnLicenseNotMet();

}
