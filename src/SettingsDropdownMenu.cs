/*
 * Toggle opens or closes one settings menu at a time, tracked in the static field open. Opening
 * builds a transparent full-screen button on the case list's canvas, adds this component to it and
 * fills a card with three rows. Each row handler first closes the menu, then works through the
 * main screen's router. Freeing space runs only after a confirm alert, as an async step that shows
 * a loading state and then a result or error alert. Close and OnDestroy keep open from pointing at
 * a menu that is gone.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Settings drop-down of the case list, built in code on the case list's canvas. Its entries are
/// the account actions that have no other place in the app: the subscription screen, freeing
/// local space (cloud cases are removed from the device and stay in the cloud) and signing out.
/// A tap outside the menu closes it.
/// </summary>
public class SettingsDropdownMenu : MonoBehaviour
{
    /// <summary>
    /// The menu now shown, or null. Toggle reads it to close an open menu instead of stacking a
    /// second one. Close and OnDestroy clear it only while it still points at this instance.
    /// </summary>
    static SettingsDropdownMenu open;

    /// <summary>
    /// Toggle sets this right after AddComponent and before BuildCard. The tap handlers reach the
    /// router through it.
    /// </summary>
    MainScreenController mainScreen;

    public static void Toggle(MainScreenController mainScreen)
    {
        // A second Toggle while a menu is open only closes it, whatever screen is passed.
        if (open != null)
        {
            open.Close();
            return;
        }
        var canvas = mainScreen.GetComponentInParent<Canvas>();
        // Falls back to any active Canvas when the main screen is not under one.
        if (canvas == null) canvas = FindObjectOfType<Canvas>();

        var root = new GameObject("SettingsDropdownMenu");
        root.transform.SetParent(canvas.transform, false);
        var rt = root.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // Zero offsets with 0..1 anchors make the root cover the whole canvas, so every tap
        // outside the card lands on it.
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        // Transparent full-screen catcher: a tap anywhere outside the card closes the menu.
        root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        var menu = root.AddComponent<SettingsDropdownMenu>();
        menu.mainScreen = mainScreen;
        root.AddComponent<Button>().onClick.AddListener(menu.Close);
        // Drawn last, so it is also hit-tested first, above the rest of the canvas.
        root.transform.SetAsLastSibling();
        menu.BuildCard();
        // Recorded only once the card is built.
        open = menu;
    }

    void OnDestroy()
    {
        // Covers destruction that does not go through Close, such as the canvas being torn down,
        // so a later Toggle builds a fresh menu.
        if (open == this) open = null;
    }

    void Close()
    {
        // Destroy only takes effect at the end of the frame, so open is cleared at once; otherwise
        // a Toggle in the same frame would see the closing menu as still open.
        if (open == this) open = null;
        Destroy(gameObject);
    }

    void BuildCard()
    {
        const int width = 260;
        const int rowHeight = 48;
        var card = new GameObject("Card");
        card.transform.SetParent(transform, false);
        var cardRt = card.AddComponent<RectTransform>();
        // Hangs from the top-right corner, under the top bar.
        cardRt.anchorMin = cardRt.anchorMax = cardRt.pivot = new Vector2(1f, 1f);
        cardRt.anchoredPosition = new Vector2(-16, -72);
        // Three 48-unit rows, two 1-unit separators and 8+8 padding: 144 + 2 + 16 = 162 units
        // high.
        cardRt.sizeDelta = new Vector2(width, 3 * rowHeight + 2 + 16);
        var cardImage = card.AddComponent<Image>();
        cardImage.color = TeldezoUiStyle.PanelColor;
        // The rounded sprite is made at the card's own size, with corner radius 16.
        cardImage.sprite = TeldezoUiStyle.RoundedSprite(width, 3 * rowHeight + 2 + 16, 16);
        var layout = card.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(8, 8, 8, 8);
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // 260 - 16 = 244 is the inner width left after the 8-unit padding on each side.
        AddItem(card.transform, "SubscriptionItem", "Subscription", width - 16, rowHeight, SubscriptionTapped);
        AddSeparator(card.transform);
        AddItem(card.transform, "FreeUpSpaceItem", "Free up local space", width - 16, rowHeight, FreeUpSpaceTapped);
        AddSeparator(card.transform);
        AddItem(card.transform, "SignOutItem", "Sign out", width - 16, rowHeight, SignOutTapped);
    }

    void SubscriptionTapped()
    {
        Close();
        // mainScreen can still be read after Close, because the component is only destroyed at the
        // end of the frame.
        mainScreen.router.showSubscriptionScreenn();
    }

    void FreeUpSpaceTapped()
    {
        Close();
        MainScreenController screen = mainScreen;
        // The lambda captures the local screen, not this menu, which is long destroyed by the time
        // the user confirms. Cancel does nothing.
        screen.router.showDeleteAlert(() => FreeUpSpace(screen), () => { },
            "Remove downloaded cloud cases from this device? They stay in the cloud and download again when opened. Cases that exist only on this device are kept.",
            "Free up space", "Cancel");
    }

    /// <summary>
    /// The method is async void, so callers cannot await it. Both the success path and the error
    /// path hide the loading state before showing an alert. Without a caseSyncManager it returns
    /// silently, with no alert.
    /// </summary>
    static async void FreeUpSpace(MainScreenController screen)
    {
        if (screen.caseSyncManager == null) return;
        screen.router.showLoading();
        try
        {
            var (bytesFreed, keptLocalOnly) = await screen.caseSyncManager.ClearAllLocalFilesAsync(progress => Debug.Log("[Settings] " + progress));
            screen.router.hideLoading();
            // Bytes are shown in MiB to one decimal: 5,242,880 bytes gives "5.0 MB freed."
            string message = $"{bytesFreed / (1024f * 1024f):0.0} MB freed.";
            // The note about kept cases is added only when at least one case exists only on this
            // device.
            if (keptLocalOnly > 0)
                message += $"\n\n{keptLocalOnly} case(s) exist only on this device and were kept.";
            screen.router.showOkAlert("Local space freed", message, () => { });
        }
        catch (Exception e)
        {
            screen.router.hideLoading();
            Debug.LogWarning("[Settings] Freeing local space failed: " + e.Message);
            screen.router.showOkAlert("Error", "Local files could not be cleared: " + e.Message, () => { });
        }
    }

    async void SignOutTapped()
    {
        // The router is taken before Close, so the rest of the method needs nothing from the menu.
        MainRouter router = mainScreen.router;
        Close();
        // The AuthorizationRepository is found on each sign-out through the object tagged
        // Dependencies.
        var dependencies = GameObject.FindGameObjectWithTag("Dependencies");
        var auth = dependencies.GetComponent<AuthorizationRepository>();
        router.showLoading();
        await auth.logout();
        router.hideLoading();
        // The sign-in screen is shown only after logout has completed.
        router.showSignInScreen();
    }

    /// <summary>
    /// Builds one tappable row: a rounded image tinted by the Button, given a fixed preferred
    /// height for the card's layout group, with a label inset inside it.
    /// </summary>
    static void AddItem(Transform parent, string name, string text, int width, int height, UnityEngine.Events.UnityAction action)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        image.sprite = TeldezoUiStyle.RoundedSprite(width, height, 12);
        var btn = go.AddComponent<Button>();
        TeldezoUiStyle.ApplyItemTint(btn, image);
        btn.onClick.AddListener(action);
        // The layout group controls child height and does not force-expand it, so this preferred
        // height sets the row's height. Width is stretched to the card.
        go.AddComponent<LayoutElement>().preferredHeight = height;

        var labelObj = new GameObject("Label");
        labelObj.transform.SetParent(go.transform, false);
        var labelRt = labelObj.AddComponent<RectTransform>();
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        // The label stretches over the row, inset 16 units on the left and right.
        labelRt.offsetMin = new Vector2(16, 0);
        labelRt.offsetMax = new Vector2(-16, 0);
        var label = labelObj.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = 16;
        label.color = TeldezoUiStyle.ItemTextColor;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        // Taps pass through the label to the row's Image and Button.
        label.raycastTarget = false;
        FontLoader.Apply(label);
    }

    /// <summary>
    /// A 1-unit line between rows; it does not take taps.
    /// </summary>
    static void AddSeparator(Transform parent)
    {
        var go = new GameObject("Separator");
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        go.AddComponent<LayoutElement>().preferredHeight = 1;
        var image = go.AddComponent<Image>();
        image.color = TeldezoUiStyle.SeparatorColor;
        image.raycastTarget = false;
    }
}
