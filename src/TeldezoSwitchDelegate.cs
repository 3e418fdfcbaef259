/*
 * A callback that reports which switch changed and its new boolean status.
 */
using UnityEngine;
using UnityEngine.UI;

public interface TeldezoSwitchDelegate
{
    void statusChanged(TeldezoSwitch source, bool status);
}
