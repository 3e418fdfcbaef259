/*
 * Shows the child camera controls when the first loaded model is aligned by its occlusal base, and
 * shows the reset camera button when it is not.
 */
using System.Collections.Generic;
using UnityEngine;

public class CameraControlsVisibilityHandler : MonoBehaviour
{
    public JawModelInitializer modelInitializer;
    public GameObject resetCameraButton;

    private List<GameObject> children = new List<GameObject>();

    void Start()
    {
        // Children are captured once here, so children added later are not toggled.
        foreach (Transform child in transform)
            children.Add(child.gameObject);
    }

    void Update()
    {
        // With no model handlers, visibility is left as it was.
        if (modelInitializer.modelHandlers.Count > 0)
        {
            bool visible = modelInitializer.modelHandlers[0].isAlignedByOcclusalBase;

            foreach (GameObject child in children)
                child.SetActive(visible);

            resetCameraButton.SetActive(!visible);
        }
    }
}
