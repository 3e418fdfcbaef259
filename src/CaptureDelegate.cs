/*
 * Declares one callback, screenshotaken, for reporting that a capture has finished.
 */
using UnityEngine;

public interface CaptureDelegate
{
    void screenshotaken();
}
