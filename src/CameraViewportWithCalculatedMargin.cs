/*
 * Each frame, sets the camera's normalized viewport rect from margins given in canvas units.
 */
using UnityEngine;
using UnityEngine.UI;

public class CameraViewportWithCalculatedMargin : MonoBehaviour
{
    public Canvas sourceCanvas;
    public Camera targetCamera;
    public int left;
    public int right;
    public int top;
    public int bottom;

    void Start()
    {
    }

    void Update()
    {
        Rect canvasPixelRect = sourceCanvas.GetComponent<RectTransform>().rect;
        // For example, a 1920x1080 canvas with left 200, bottom 100, and right and top 0 gives x
        // 0.104, y 0.093, width 0.896 and height 0.907.
        Rect pixelViewport = new Rect(left / canvasPixelRect.width, bottom / canvasPixelRect.height,
            (canvasPixelRect.width - left - right) / canvasPixelRect.width, (canvasPixelRect.height - top - bottom) / canvasPixelRect.height);
        targetCamera.rect = pixelViewport;
    }
}
