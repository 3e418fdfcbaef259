/*
 * Shows a modal yes/no prompt whose UI is built entirely in code. Show builds the overlay on its
 * first call and reuses it afterwards: it sets the message, stores the callback and activates the
 * overlay. Continue hides the overlay, clears the stored callback and then runs it. Cancel hides
 * the overlay and clears the callback without running it. All state is held in static fields, so
 * only one prompt exists at a time, and calling Show again before an answer replaces the pending
 * callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shared confirmation dialog. Builds its own screen-space UI on first use,
/// so it needs no scene wiring or custom sprites.
/// </summary>
public static class UndoConfirmDialog
{
    /// <summary>
    /// Unity objects compare equal to null once destroyed, so the null check in Show also rebuilds
    /// the overlay if it has been destroyed.
    /// </summary>
    static GameObject overlayGO = null;
    static Text messageText = null;
    /// <summary>
    /// Callback for the pending prompt; both buttons clear it, so it can fire at most once per
    /// Show.
    /// </summary>
    static Action onYes = null;

    public static void Show(string message, Action yes)
    {
        if (overlayGO == null)
        {
            build();
        }

        messageText.text = message;
        onYes = yes;
        overlayGO.SetActive(true);
    }

    static void build()
    {
        overlayGO = new GameObject("UndoConfirmOverlay");
        // Keeping the overlay across scene loads lets the cached static references stay valid
        // instead of pointing at a destroyed object.
        UnityEngine.Object.DontDestroyOnLoad(overlayGO);

        Canvas canvas = overlayGO.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this canvas above overlay canvases that use lower orders.
        canvas.sortingOrder = 5000;

        CanvasScaler scaler = overlayGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Font sizes and the rest of the layout scale relative to a 1920x1080 reference.
        scaler.referenceResolution = new Vector2(1920, 1080);

        overlayGO.AddComponent<GraphicRaycaster>();

        // full-screen dim + blocker
        GameObject dim = createPanel(overlayGO, "Dim", new Color(0, 0, 0, 0.7f));

        // dialog box
        GameObject box = new GameObject("DialogBox");
        box.transform.SetParent(dim.transform, false);
        box.AddComponent<Image>().color = new Color(0.15f, 0.17f, 0.22f, 1f);
        RectTransform boxRect = box.GetComponent<RectTransform>();
        // Anchors alone size the box: 40% of the width (0.3 to 0.7) and 28% of the height (0.36 to
        // 0.64), centred on screen.
        boxRect.anchorMin = new Vector2(0.3f, 0.36f);
        boxRect.anchorMax = new Vector2(0.7f, 0.64f);
        // Zero offsets make the rect match its anchors exactly; the same pattern is repeated for
        // each element below.
        boxRect.offsetMin = Vector2.zero;
        boxRect.offsetMax = Vector2.zero;

        // message
        GameObject msgGO = createText(box, "", 20, TextAnchor.MiddleCenter);
        messageText = msgGO.GetComponent<Text>();
        RectTransform msgRect = msgGO.GetComponent<RectTransform>();
        // The message takes the upper part of the box, above the button row, which spans 0.07 to
        // 0.27 of the box height.
        msgRect.anchorMin = new Vector2(0.05f, 0.34f);
        msgRect.anchorMax = new Vector2(0.95f, 0.94f);
        msgRect.offsetMin = Vector2.zero;
        msgRect.offsetMax = Vector2.zero;

        // buttons
        GameObject yesGO = createButton(box, "Continue", 19, delegate
        {
            // Hiding and clearing happen before the callback runs. If the callback opens another
            // prompt through Show, that new prompt is not hidden and its callback is not wiped
            // afterwards.
            overlayGO.SetActive(false);
            Action action = onYes;
            onYes = null;
            if (action != null) action();
        });
        // Continue sits on the right in red, and Cancel on the left in gray.
        yesGO.GetComponent<Image>().color = new Color(0.85f, 0.3f, 0.25f, 1f);
        RectTransform yesRect = yesGO.GetComponent<RectTransform>();
        yesRect.anchorMin = new Vector2(0.54f, 0.07f);
        yesRect.anchorMax = new Vector2(0.92f, 0.27f);
        yesRect.offsetMin = Vector2.zero;
        yesRect.offsetMax = Vector2.zero;

        GameObject noGO = createButton(box, "Cancel", 19, delegate
        {
            overlayGO.SetActive(false);
            onYes = null;
        });
        noGO.GetComponent<Image>().color = new Color(0.35f, 0.38f, 0.45f, 1f);
        RectTransform noRect = noGO.GetComponent<RectTransform>();
        noRect.anchorMin = new Vector2(0.08f, 0.07f);
        noRect.anchorMax = new Vector2(0.46f, 0.27f);
        noRect.offsetMin = Vector2.zero;
        noRect.offsetMax = Vector2.zero;

        // The overlay starts hidden; Show fills in the message and then activates it.
        overlayGO.SetActive(false);
    }

    /// <summary>
    /// Adds an Image child stretched over its parent. For the dim layer, this full-screen Image
    /// also catches clicks, so UI underneath cannot be used while the prompt is open.
    /// </summary>
    static GameObject createPanel(GameObject parent, string name, Color color)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<Image>().color = color;
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return go;
    }

    static GameObject createText(GameObject parent, string text, int fontSize, TextAnchor alignment)
    {
        GameObject go = new GameObject("Text");
        go.transform.SetParent(parent.transform, false);
        Text t = go.AddComponent<Text>();
        t.text = text;
        t.fontSize = fontSize;
        t.alignment = alignment;
        t.color = Color.white;
        // Uses Unity's built-in runtime font, so no font asset needs to be supplied.
        t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return go;
    }

    static GameObject createButton(GameObject parent, string label, int fontSize, UnityEngine.Events.UnityAction action)
    {
        GameObject go = new GameObject("Btn_" + label);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<Image>().color = new Color(0.25f, 0.45f, 0.85f, 1f);
        Button btn = go.AddComponent<Button>();
        btn.onClick.AddListener(action);

        // The label text is a child stretched over the whole button, centred.
        createText(go, label, fontSize, TextAnchor.MiddleCenter);
        return go;
    }
}
