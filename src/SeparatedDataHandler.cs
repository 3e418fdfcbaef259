using UnityEngine.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using g3;

/// <summary>
/// Otherwise an empty skeleton class, for storing gameObjects and refreshing input from UI
/// this may serve as API endpoint between frontend and backend in the future
/// </summary>
public class SeparatedDataHandler
{
    /// <summary>
    /// Holds no state.
    /// </summary>
    public SeparatedDataHandler()
    {
    }
}

/// <summary>
/// Simple wrapper for multiple value to be sent to arrayOfPoints or something
/// </summary>
public class PapillaRun
{
    public int[] vIds;
    public Vector3[] lift;
    /// <summary>
    /// Two tooth indices, presumably the pair the run lies between.
    /// </summary>
    public int toothA, toothB;
    public Vector3 c0;
}
