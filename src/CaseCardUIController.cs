/*
 * Drives a case card: fills in its name, preview and background, toggles a tap overlay on click,
 * and keeps the checkbox sprite in step with isChecked. A static event links all cards, so
 * expanding one card collapses any other card that is expanded.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Lean.Gui;
using UnityEngine.EventSystems;

public class CaseCardUIController : MonoBehaviour, IPointerClickHandler
{
    [Header("UI Elements")]
    public TextMeshProUGUI patientNameText;
    public Image cardBackgroundImage;
    public RawImage jaw3DPreview;

    [Header("Tap Overlay")]
    public GameObject tapOverlay;
    public LeanButton openButton;
    public LeanButton editButton;

    [Header("Selection Icon (Checkbox)")]
    public LeanButton selectCheckboxButton;
    public Image selectCheckboxIcon;
    public Sprite iconChecked;
    public Sprite iconUnchecked;

    [Header("State")]
    public bool isChecked = false;

    private bool isExpanded = false;

    /// <summary>
    /// Shared by every card instance; each card subscribes in Start and unsubscribes in OnDestroy,
    /// so destroyed cards stop receiving it.
    /// </summary>
    public static System.Action<CaseCardUIController> OnAnyCardExpanded;

    void Start()
    {
        if (tapOverlay != null)
            tapOverlay.SetActive(false);

        UpdateCheckboxVisuals();

        if (selectCheckboxButton != null)
            selectCheckboxButton.OnClick.AddListener(ToggleCheckbox);

        OnAnyCardExpanded += HandleOtherCardExpanded;
    }

    void OnDestroy()
    {
        OnAnyCardExpanded -= HandleOtherCardExpanded;
    }

    public void Setup(string patientName, Texture previewTexture)
    {
        if (patientNameText != null)
            patientNameText.text = patientName;

        // A null preview keeps whatever texture the RawImage already had.
        if (jaw3DPreview != null && previewTexture != null)
        {
            jaw3DPreview.texture = previewTexture;
        }

        if (cardBackgroundImage != null)
            cardBackgroundImage.color = TeldezoColors.backgroundBlue;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Clicks whose pressed object is the checkbox button toggle only the checkbox, not the
        // overlay.
        if (eventData.pointerPress == selectCheckboxButton?.gameObject)
            return;

        ToggleExpandedState();
    }

    private void ToggleExpandedState()
    {
        isExpanded = !isExpanded;

        if (tapOverlay != null)
            tapOverlay.SetActive(isExpanded);

        if (isExpanded)
        {
            // Raised only on expand; the sender's own handler ignores it, and the other cards
            // collapse.
            OnAnyCardExpanded?.Invoke(this);
        }
    }

    private void HandleOtherCardExpanded(CaseCardUIController sender)
    {
        // Collapsing here does not raise the event again, so the notifications do not chain.
        if (sender != this && isExpanded)
        {
            isExpanded = false;

            if (tapOverlay != null)
                tapOverlay.SetActive(false);
        }
    }

    private void ToggleCheckbox()
    {
        isChecked = !isChecked;
        UpdateCheckboxVisuals();
    }

    private void UpdateCheckboxVisuals()
    {
        if (selectCheckboxIcon != null)
            selectCheckboxIcon.sprite = isChecked ? iconChecked : iconUnchecked;
    }
}
