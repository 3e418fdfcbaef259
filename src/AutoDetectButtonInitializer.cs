using UnityEngine;
using UnityEngine.UI;
using Lean.Gui;
using Lean.Touch;

/// <summary>
/// Update polls the controller each frame, because its doneButtonGO may only be set some frames
/// after this component starts.
/// </summary>
[RequireComponent(typeof(SeparationToothPointsSelectionStageController))]
public class AutoDetectButtonInitializer : MonoBehaviour
{
    /// <summary>
    /// Set once the button exists, so the clone is made only one time for this component's life.
    /// </summary>
    private bool initialized = false;
    private GameObject autoDetectButtonGO;

    void Update()
    {
        // Create the button only once
        if (initialized)
            return;

        var controller = GetComponent<SeparationToothPointsSelectionStageController>();
        // Bail until the controller has exposed its doneButtonGO
        if (controller == null || controller.doneButtonGO == null)
            return;

        createAutoDetectButton(controller);
        // Set only after creation, so a frame where the controller or its done button is still
        // null retries on the next frame.
        initialized = true;
    }

    private void createAutoDetectButton(SeparationToothPointsSelectionStageController controller)
    {
        // Use the exposed doneButtonGO
        GameObject doneButton = controller.doneButtonGO;
        
        // Create the new button as a sibling of the done button
        autoDetectButtonGO = Instantiate(doneButton, doneButton.transform.parent);
        autoDetectButtonGO.name = "AutoDetectButton";
        
        // Position it above the done button
        RectTransform autoRect = autoDetectButtonGO.GetComponent<RectTransform>();
        RectTransform doneRect = doneButton.GetComponent<RectTransform>();
        // Places the clone one done-button height plus 10 units above it; for a 60-high button
        // that is 70 units up, assuming both share the same anchors.
        autoRect.anchoredPosition = doneRect.anchoredPosition + new Vector2(0, doneRect.sizeDelta.y + 10);
        
        // Update the text
        var textComponent = autoDetectButtonGO.GetComponentInChildren<TMPro.TextMeshProUGUI>();
        
        if (textComponent != null)
        {
            textComponent.text = "▶ Expand";
        }
        
        // Show the button as green once the recolorer starts
        var recolorer = autoDetectButtonGO.GetComponent<ButtonRecolorer>();
        if (recolorer != null)
        {
            // This is set before the clone's Start runs, so its recolorer applies green once and
            // then resets itself to DONT_CHANGE.
            recolorer.startingState = ButtonRecolorer.StartingState.GREEN;
        }
        
        // Remove LeanTouch components first, before they can interfere
        var leanButton = autoDetectButtonGO.GetComponent<Lean.Gui.LeanButton>();
        if (leanButton != null)
        {
            Debug.Log("AutoDetectButtonInitializer: Destroying LeanButton component");
            // DestroyImmediate removes the copied Lean components at once, so they are already
            // gone when the Button is added and wired below.
            DestroyImmediate(leanButton);
        }
        
        var leanSelectable = autoDetectButtonGO.GetComponent<Lean.Touch.LeanSelectable>();
        if (leanSelectable != null)
        {
            Debug.Log("AutoDetectButtonInitializer: Destroying LeanSelectable component");
            DestroyImmediate(leanSelectable);
        }
        
        var buttonComponent = autoDetectButtonGO.GetComponent<Button>();
        
        // Use Unity's standard Button component instead
        if (buttonComponent == null)
        {
            buttonComponent = autoDetectButtonGO.AddComponent<Button>();
        }
        
        // Clears any listeners copied with the done button, so a click runs only detectAllTeeth
        // and not the done action.
        buttonComponent.onClick.RemoveAllListeners();
        
        // Add our click handler
        buttonComponent.onClick.AddListener(() => {
            Debug.Log("Detect: Button clicked! Running all expansions with mutual exclusion...");
            controller.detectAllTeeth();
        });
        
        // Use the existing image as the button's target graphic, but don't change it
        Image buttonImage = autoDetectButtonGO.GetComponent<Image>();
        
        if (buttonImage != null)
        {
            // The existing Image is reused as the target graphic, so the button's tint states show
            // on the copied sprite.
            buttonComponent.targetGraphic = buttonImage;
        }
        
        // Make sure it's active
        autoDetectButtonGO.SetActive(true);
        
        Debug.Log($"AutoDetectButtonInitializer: Auto Detect button created with Unity Button");
    }
}
