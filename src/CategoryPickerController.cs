/*
 * Shows a card that lists one button per category, tints the current category differently from the
 * rest, and reports the tapped category through the callback given to ShowPicker. Awake styles the
 * card once. Each ShowPicker call rebuilds the buttons from a template, rewires and styles the
 * cancel button, then activates the panel. Choosing a category or cancelling hides the panel, but
 * only choosing a category invokes the callback.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;

public class CategoryPickerController : MonoBehaviour
{
    public TMP_Text titleText;
    public Transform buttonContainer;
    public Button buttonTemplate;

    /// <summary>
    /// Overwritten on every ShowPicker call, so only the most recent caller is notified.
    /// </summary>
    private System.Action<string> onSelectedCallback;

    // Corner radii for the card and its buttons.
    const int CardRadiusPx  = 24;
    const int ButtonRadiusPx = 14;

    void Awake()
    {
        ApplyCardStyle();
    }

    public void ShowPicker(string currentCategory, List<string> categories, System.Action<string> onSelected)
    {
        onSelectedCallback = onSelected;

        titleText.text = "Change Status";

        // Remove Dimmer button if it still has one
        CleanupDimmerButton();

        // Clear existing buttons except the template
        foreach (Transform child in buttonContainer)
        {
            // The template is kept because it is the source for every Instantiate below. Destroy
            // only takes effect at the end of the frame, so the old buttons disappear after this
            // method returns.
            if (child.gameObject != buttonTemplate.gameObject)
                Destroy(child.gameObject);
        }

        // Create a button for each category
        foreach (var category in categories)
        {
            var newButton = Instantiate(buttonTemplate, buttonContainer);
            // Clones copy the template's active state, so this makes each one visible even when
            // the template itself is hidden.
            newButton.gameObject.SetActive(true);

            var text = newButton.GetComponentInChildren<TMP_Text>();
            if (text != null) text.text = category;

            bool isCurrent = category == currentCategory;

            // Current = accent tint, others = item tint; both get the same
            // rounded corners.
            var buttonImg = newButton.GetComponent<Image>();
            if (buttonImg != null)
            {
                TeldezoUiStyle.ApplyRounded(buttonImg, ButtonRadiusPx, 300, 48);
                if (isCurrent) TeldezoUiStyle.ApplyAccentTint(newButton, buttonImg);
                else TeldezoUiStyle.ApplyItemTint(newButton, buttonImg);
            }

            var captured = category;
            // Each listener captures its own category string, so every button reports its own
            // label.
            newButton.onClick.AddListener(() => OnCategorySelected(captured));
        }

        WireCancelButton();
        ApplyCancelButtonStyle();
        gameObject.SetActive(true);
    }

    void OnCategorySelected(string category)
    {
        gameObject.SetActive(false);
        // The panel is hidden before the callback runs, so the callback is free to reopen it with
        // another ShowPicker call.
        onSelectedCallback?.Invoke(category);
    }

    // The CancelButton lives at Card/CancelButton and is wired at runtime.
    public void CancelTapped()
    {
        gameObject.SetActive(false);
    }

    void WireCancelButton()
    {
        var card = transform.Find("Card");
        if (card == null) return;
        var cancelTransform = card.Find("CancelButton");
        if (cancelTransform == null) return;
        var btn = cancelTransform.GetComponent<Button>();
        if (btn != null)
        {
            // Clearing first keeps repeated ShowPicker calls from stacking duplicate CancelTapped
            // handlers on the same button.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(CancelTapped);
        }
    }

    // Remove Dimmer button component if still present
    void CleanupDimmerButton()
    {
        var btn = GetComponent<Button>();
        // This targets a Button on the panel's own root object. Once that component has been
        // destroyed, later calls find nothing and do nothing.
        if (btn != null) Destroy(btn);
    }

    // Tint the Card panel and round its corners.
    void ApplyCardStyle()
    {
        var card = transform.Find("Card");
        if (card == null) return;
        var img = card.GetComponent<Image>();
        if (img != null)
        {
            img.color = TeldezoUiStyle.PanelColor;
            TeldezoUiStyle.ApplyRounded(img, CardRadiusPx, 340, 300);
        }
    }

    // Round the CancelButton and give it the accent look.
    void ApplyCancelButtonStyle()
    {
        var card = transform.Find("Card");
        if (card == null) return;
        var cancelTransform = card.Find("CancelButton");
        if (cancelTransform == null) return;
        var img = cancelTransform.GetComponent<Image>();
        var btn = cancelTransform.GetComponent<Button>();
        if (img != null)
        {
            TeldezoUiStyle.ApplyRounded(img, ButtonRadiusPx, 300, 48);
            if (btn != null) TeldezoUiStyle.ApplyAccentTint(btn, img);
            else img.color = TeldezoUiStyle.AccentBlue;
        }
    }

    /// <summary>
    /// A point inside the central horizontal or vertical band is inside. Otherwise it is tested
    /// against the circle of the nearest corner. With w=h=10 and r=3, the point (0,0) gives a
    /// corner centre of (3,3): dx=-3, dy=-3, and 18 &gt; 9, so it is outside. The point (1,2) gives
    /// dx=-2, dy=-1, and 5 &lt;= 9, so it is inside.
    /// </summary>
    static bool RoundedRectContains(int px, int py, int w, int h, int r)
    {
        if (px >= r && px < w - r || py >= r && py < h - r) return true;
        int cx = px < r ? r : w - 1 - r;
        int cy = py < r ? r : h - 1 - r;
        int dx = px - cx, dy = py - cy;
        return dx * dx + dy * dy <= r * r;
    }
}
