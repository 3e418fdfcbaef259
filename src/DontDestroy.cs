/*
 * Keeps this object alive across scene loads from Start onward.
 */
using UnityEngine;

/// <summary>
/// Persists a scene-placed object across scene loads.
/// </summary>
public class DontDestroy : MonoBehaviour
{
    private void Start()
    {
        DontDestroyOnLoad(this);
    }
}
