/*
 * Builds a modal dialog in code on its own screen-space overlay canvas, with a title, a message
 * and up to three stacked buttons, and tears it down again. A single static overlay object holds
 * the current dialog, so opening one closes the previous one, and every button closes the dialog
 * before running its callback. The helpers create plain uGUI images, legacy texts and buttons,
 * stretch them to fill their parent, and callers then re-anchor them by fractions of the dialog
 * box.
 */
using UnityEngine;
using UnityEngine.UI;

public static class ChoiceDialog
{
    private static GameObject overlayGO;

    public static void ShowOk(string title, string message, System.Action onOk = null)
    {
        // Only the cancel slot gets a label, so a single OK button appears in the top row and onOk
        // runs after the dialog closes.
        Show(title, message, null, null, null, null, "OK", onOk);
    }

    public static void Show(string title, string message, string label1, System.Action action1,
                            string label2, System.Action action2,
                            string cancelLabel = "Cancel", System.Action onCancel = null)
    {
        // Keeps at most one dialog alive in overlayGO.
        Close();

        overlayGO = new GameObject("ChoiceDialogOverlay");
        // The overlay survives scene loads until Close runs.
        Object.DontDestroyOnLoad(overlayGO);
        Canvas c = overlayGO.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sorting order draws the dialog above overlay canvases that have lower orders.
        c.sortingOrder = 5001;
        CanvasScaler scaler = overlayGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        overlayGO.AddComponent<GraphicRaycaster>();

        // The full-screen dim image also catches raycasts, so UI behind the dialog cannot be
        // clicked.
        GameObject dim = createPanel(overlayGO, "Dim", new Color(0f, 0f, 0f, 0.70f));

        GameObject box = new GameObject("DialogBox");
        box.transform.SetParent(dim.transform, false);
        box.AddComponent<Image>().color = new Color(0.15f, 0.17f, 0.22f, 1f);
        RectTransform boxRt = box.GetComponent<RectTransform>();
        // The box spans the middle 36% of the width and 44% of the height, scaled from the
        // 1920x1080 reference.
        boxRt.anchorMin = new Vector2(0.32f, 0.28f);
        boxRt.anchorMax = new Vector2(0.68f, 0.72f);
        boxRt.offsetMin = Vector2.zero;
        boxRt.offsetMax = Vector2.zero;

        GameObject titleGo = createText(box, title, 23, TextAnchor.MiddleCenter);
        titleGo.GetComponent<Text>().fontStyle = FontStyle.Bold;
        RectTransform titleRt = titleGo.GetComponent<RectTransform>();
        titleRt.anchorMin = new Vector2(0.05f, 0.84f);
        titleRt.anchorMax = new Vector2(0.95f, 0.98f);
        titleRt.offsetMin = Vector2.zero;
        titleRt.offsetMax = Vector2.zero;

        GameObject msgGo = createText(box, message, 18, TextAnchor.UpperCenter);
        RectTransform msgRt = msgGo.GetComponent<RectTransform>();
        msgRt.anchorMin = new Vector2(0.06f, 0.46f);
        msgRt.anchorMax = new Vector2(0.94f, 0.82f);
        msgRt.offsetMin = Vector2.zero;
        msgRt.offsetMax = Vector2.zero;

        const float rowH = 0.12f;
        const float rowGap = 0.02f;
        const float topRow = 0.44f;
        int row = 0;

        // A null label skips that button and its row, so later buttons move up.
        if (label1 != null)
            addButton(box, label1, new Color(0.25f, 0.45f, 0.85f, 1f), topRow, rowH, rowGap, row++,
                      () => { Close(); action1?.Invoke(); });

        if (label2 != null)
            addButton(box, label2, new Color(0.30f, 0.34f, 0.42f, 1f), topRow, rowH, rowGap, row++,
                      () => { Close(); action2?.Invoke(); });

        // The cancel button is always added, in the row after any buttons already shown.
        addButton(box, cancelLabel, new Color(0.35f, 0.38f, 0.45f, 1f), topRow, rowH, rowGap, row++,
                  () => { Close(); onCancel?.Invoke(); });
    }

    public static void Close()
    {
        if (overlayGO != null)
        {
            // Destroy is deferred to the end of the frame, but overlayGO is cleared at once, so a
            // callback that runs after Close can open a new dialog.
            Object.Destroy(overlayGO);
            overlayGO = null;
        }
    }

    private static void addButton(GameObject box, string label, Color color,
                                  float top, float rowH, float gap, int row,
                                  UnityEngine.Events.UnityAction action)
    {
        GameObject btn = createButton(box, label, 18, action);
        btn.GetComponent<Image>().color = color;
        RectTransform rt = btn.GetComponent<RectTransform>();
        // Rows stack downward from top; with a height of 0.12 and a gap of 0.02, rows 0, 1 and 2
        // span 0.32–0.44, 0.18–0.30 and 0.04–0.16 of the box.
        float yMax = top - row * (rowH + gap);
        float yMin = yMax - rowH;
        rt.anchorMin = new Vector2(0.10f, yMin);
        rt.anchorMax = new Vector2(0.90f, yMax);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    private static GameObject createPanel(GameObject parent, string name, Color color)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<Image>().color = color;
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        return go;
    }

    private static GameObject createText(GameObject parent, string text, int fontSize, TextAnchor alignment)
    {
        GameObject go = new GameObject("Text");
        go.transform.SetParent(parent.transform, false);
        Text t = go.AddComponent<Text>();
        t.text = text; t.fontSize = fontSize; t.alignment = alignment;
        t.color = Color.white;
        // Uses Unity's built-in legacy font, so no font asset needs to be assigned.
        t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        return go;
    }

    private static GameObject createButton(GameObject parent, string label, int fontSize,
                                           UnityEngine.Events.UnityAction action)
    {
        GameObject btn = new GameObject("Btn_" + label);
        btn.transform.SetParent(parent.transform, false);
        // addButton overwrites this default color.
        btn.AddComponent<Image>().color = new Color(0.25f, 0.45f, 0.85f, 1f);
        btn.AddComponent<Button>().onClick.AddListener(action);
        createText(btn, label, fontSize, TextAnchor.MiddleCenter);
        return btn;
    }
}
