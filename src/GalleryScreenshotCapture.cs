/*
 * Turns a button press into a screenshot of the 3D view. The handler starts a coroutine that
 * disables the screen-space canvases, waits for the end of the frame and captures the screen. It
 * passes the texture to the gallery sync manager, restores every canvas's earlier enabled state
 * and shows a result toast. The toast is built lazily once, and a string-named coroutine hides it
 * two seconds after the last message. With the gallery flag off, the object deactivates itself in
 * Start and never hooks the button.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

/// <summary>
/// Captures a screenshot of the current 3D viewport and saves it to the local gallery.
/// Hides the screen-space UI canvases before capture to get a clean 3D-only shot.
/// </summary>
public class GalleryScreenshotCapture : MonoBehaviour
{
    private PhotoGallerySyncManager syncManager;
    private GameObject toastGO;
    private UnityEngine.UI.Text toastText;

    private void Start()
    {
        if (!TeldezoFeatureFlags.GalleryEnabled)
        {
            gameObject.SetActive(false);
            return;
        }
        var button = GetComponent<Button>();
        if (button != null) button.onClick.AddListener(OnCapturePressed);
    }

    private PhotoGallerySyncManager GetSyncManager()
    {
        // The lookup is cached once found; while no manager exists, each capture searches the
        // scene again.
        if (syncManager == null)
            syncManager = FindAnyObjectByType<PhotoGallerySyncManager>();
        return syncManager;
    }

    public void OnCapturePressed()
    {
        StartCoroutine(CaptureAfterFrame());
    }

    private IEnumerator CaptureAfterFrame()
    {
        // Hide UI canvases so the capture shows only the 3D viewport
        Canvas[] canvases = FindObjectsOfType<Canvas>();
        // Saving each previous state means a canvas that was already disabled stays disabled after
        // the restore below.
        bool[] wasEnabled = new bool[canvases.Length];
        for (int i = 0; i < canvases.Length; i++)
        {
            wasEnabled[i] = canvases[i].enabled;
            // All non-World Space canvases (except the gallery overlay) are disabled; World Space
            // canvases are part of the 3D scene and stay visible (they show tags/points in 3D space).
            if (canvases[i].renderMode != RenderMode.WorldSpace
                && canvases[i].gameObject.name != "PhotoGalleryOverlay")
            {
                // The canvas named PhotoGalleryOverlay is left in its current state rather than
                // hidden.
                canvases[i].enabled = false;
            }
        }

        // Waiting for end of frame lets the frame render with the canvases disabled before the
        // capture reads the screen.
        yield return new WaitForEndOfFrame();

        string filename = null;
        try
        {
            Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture();
            if (screenshot != null)
            {
                var sm = GetSyncManager();
                if (sm != null)
                    filename = sm.SaveScreenshotTexture(screenshot);
                // The texture is destroyed as soon as SaveScreenshotTexture returns, so that call
                // must be finished with it.
                Destroy(screenshot);
            }
        }
        catch (System.Exception e)
        {
            // The exception is caught so the canvas restore below always runs and the UI never
            // stays hidden.
            Debug.LogWarning("[GalleryScreenshot] Capture failed: " + e.Message);
        }

        // Restore canvases
        for (int i = 0; i < canvases.Length; i++)
        {
            // Null check because a canvas may have been destroyed during the frame wait.
            if (canvases[i] != null)
                canvases[i].enabled = wasEnabled[i];
        }

        if (!string.IsNullOrEmpty(filename))
        {
            ShowToast("Screenshot saved");
        }
        else
        {
            ShowToast("Screenshot failed");
        }
    }

    private void ShowToast(string message)
    {
        if (toastGO == null)
            BuildToast();

        toastText.text = message;
        toastGO.SetActive(true);

        // Stopping and restarting by name resets the two-second timer, so repeated captures keep
        // the toast visible; string-based StopCoroutine only matches coroutines started by the
        // same string.
        StopCoroutine("HideToastAfterDelay");
        StartCoroutine("HideToastAfterDelay");
    }

    private IEnumerator HideToastAfterDelay()
    {
        yield return new WaitForSeconds(2f);
        if (toastGO != null) toastGO.SetActive(false);
    }

    private void BuildToast()
    {
        // Find the highest-order ScreenSpaceOverlay canvas (actual visible UI)
        Canvas rootCanvas = null;
        foreach (Canvas c in FindObjectsOfType<Canvas>())
        {
            // The first overlay canvas with sortingOrder 50 or more in the search result is used;
            // orders are not compared against each other.
            if (c.renderMode == RenderMode.ScreenSpaceOverlay && c.sortingOrder >= 50)
            {
                rootCanvas = c;
                break;
            }
        }

        if (rootCanvas == null)
        {
            // No high-order overlay canvas found — create our own to ensure visibility
            GameObject canvasGO = new GameObject("ToastCanvas");
            rootCanvas = canvasGO.AddComponent<Canvas>();
            rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 200 draws this canvas above overlay canvases with lower orders.
            rootCanvas.sortingOrder = 200;
            canvasGO.AddComponent<UnityEngine.UI.CanvasScaler>();
            canvasGO.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        }

        toastGO = new GameObject("ScreenshotToast");
        toastGO.transform.SetParent(rootCanvas.transform, false);

        var bg = toastGO.AddComponent<UnityEngine.UI.Image>();
        bg.color = new Color(0.15f, 0.65f, 0.35f, 0.9f);

        var rt = toastGO.GetComponent<RectTransform>();
        // The anchors span the middle 40% of the width and 85–92% of the height; zero offsets make
        // the toast fill exactly that band.
        rt.anchorMin = new Vector2(0.3f, 0.85f);
        rt.anchorMax = new Vector2(0.7f, 0.92f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        var textGO = new GameObject("Text");
        textGO.transform.SetParent(toastGO.transform, false);
        toastText = textGO.AddComponent<UnityEngine.UI.Text>();
        toastText.text = "";
        toastText.fontSize = 20;
        toastText.alignment = TextAnchor.MiddleCenter;
        toastText.color = Color.white;
        toastText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        var textRt = textGO.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;

        // Built hidden; ShowToast sets the text and activates it.
        toastGO.SetActive(false);
    }
}
