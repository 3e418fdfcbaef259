/*
 * Shows the trim button only while the jaw model initializer reports no separated jaw, rechecking
 * every frame.
 */
using UnityEngine;

public class ModelAppModeVisibilityController : MonoBehaviour
{
    [Header("Public UI properties")]
    public GameObject trimButton;

    [Header("Public dependency properties")]
    public JawModelInitializer jawModelInitializer;

    // Update is called once per frame
    void Update()
    {
        trimButton.SetActive(!jawModelInitializer.hasSeparatedJaw());
    }
}
