using System;
using UnityEngine;

/// <summary>
/// Samples the memory in use every frame for the debug memory plot, in kilobytes (the plot's
/// default maximum of 4 000 000 is then about 4 GB).
/// </summary>
public class DebugMemoryCounter : MonoBehaviour
{
    public float currentMemory;

    void Update()
    {
        currentMemory = GC.GetTotalMemory(false) / 1024f;
    }
}
