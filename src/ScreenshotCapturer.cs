/*
 * Captures a downscaled JPEG preview of the screen and reports completion through a
 * CaptureDelegate. captureImage checks the request, stores the path and delegate, hides the toHide
 * objects, sets the camera background and arms a frame counter. Update waits until the counter
 * passes captureAfterFrames, then takeScreenshot disables every Canvas and starts a coroutine. The
 * coroutine reads the frame at end of frame, re-enables the canvases, scales the image to 600
 * pixels high, writes it and calls the delegate. Requests that return early call a non-null
 * delegate at once, so callers waiting on it still continue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ScreenshotCapturer : MonoBehaviour
{
	/// <summary>
	/// With a value of 2 the counter goes 0, 1, 2, 3, so the shot is taken on the fourth Update
	/// after arming, when 3 &gt; 2.
	/// </summary>
	private int captureAfterFrames = 2;
	private bool shouldCapture = false;
	private int currentFramesAfterShouldCapture = 0;
    [SerializeField] public List<GameObject> toHide;
    [SerializeField] public Camera camera;
    string saveTo = "";
	CaptureDelegate captureDelegate;
	IosAppInfo iosAppInfo = new IosAppInfo();

    // Update is called once per frame
    void Update()
    {
        if (shouldCapture)
        {
            if(currentFramesAfterShouldCapture > captureAfterFrames)
            {
                currentFramesAfterShouldCapture = 0;
                shouldCapture = false;
                takeScreenshot();
            }
            else
            {
				currentFramesAfterShouldCapture++;
            }
        }
    }

    public void captureImage(string saveTo, CaptureDelegate captureDelegate)
    {
		if (iosAppInfo.isReadOnly)
		{
			Debug.LogWarning("Capture in viewer license is not needed");
			if (captureDelegate != null)
				captureDelegate.screenshotaken();
			return;
		}
		// A second request while one is armed is answered immediately and does not replace the
		// stored path and delegate.
		if (shouldCapture)
		{
			Debug.LogWarning("capture already in progress");
			if (captureDelegate != null)
				captureDelegate.screenshotaken();
			return;

		}
		// A null path means nothing is saved, so the delegate is answered right away.
		if(saveTo == null)
		{
			Debug.Log("No need to save if opened from filesystem");
			if (captureDelegate != null)
				captureDelegate.screenshotaken();
			return;
		}
		this.saveTo = saveTo;
		this.captureDelegate = captureDelegate;
		shouldCapture = true;
		foreach (var go in toHide)
		{
			if(go != null) go.SetActive(false);
		}
		camera.backgroundColor = TeldezoColors.backgroundBlue;
	}

	private void takeScreenshot()
	{
		if(saveTo == null)
		{
			captureDelegate.screenshotaken();
			return;
		}
		var canvasList = GameObject.FindObjectsOfType<Canvas>(true);
		foreach (var canvas in canvasList)
		{
			if (canvas != null) canvas.enabled = false;
		}
		StartCoroutine(CaptureAfterFrame(canvasList));
    }
 
    private System.Collections.IEnumerator CaptureAfterFrame(Canvas[] canvases)
    {
        // ReadPixels has to run after rendering has finished, and by then the canvases disabled
        // one frame earlier are absent from the image.
        yield return new WaitForEndOfFrame();

        Texture2D shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
        shot.Apply();

        // The canvases come back before any file work, so the UI returns even when saving throws.
        foreach (var canvas in canvases)
        {
            if (canvas != null) canvas.enabled = true;
        }
 
        try
        {
            string target = saveTo;

            // If saveTo is a directory, append a default filename
            if (System.IO.Directory.Exists(target))
            {
                target = System.IO.Path.Combine(target, "preview.jpg");
                Debug.LogWarning("[ScreenshotCapturer] saveTo was a directory, appending preview.jpg: " + target);
            }

            string dir = System.IO.Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            // The height is fixed at 600 and the width keeps the screen aspect, e.g. 1920x1080
            // gives a ratio of 1.78 and a 1066x600 JPEG at quality 85.
            float ratio = (float)Screen.width / Screen.height;
            byte[] data = ScaleTexture(shot, (int)(600.0 * ratio), 600).EncodeToJPG(85);
            System.IO.File.WriteAllBytes(target, data);
            Debug.Log("[ScreenshotCapturer] Preview saved to: " + target);
        }
        catch (Exception e)
        {
            // Preview save failure must NOT block the exit flow
            Debug.LogWarning("[ScreenshotCapturer] Failed to save preview (continuing exit): " + e.Message);
        }

        // This call sits outside the try block, so the delegate runs whether the save succeeded or
        // failed.
        captureDelegate.screenshotaken();
    }

    private Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight)
    {
        Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, true);
        Color[] rpixels = result.GetPixels(0);
        // incX reduces to 1/targetWidth, so target pixel px samples the source bilinearly at
        // normalized column px % targetWidth / targetWidth and row floor(px / targetWidth) /
        // targetHeight.
        float incX = (1.0f / (float)source.width) * ((float)source.width / targetWidth);
        float incY = (1.0f / (float)source.height) * ((float)source.height / targetHeight);

        for (int px = 0; px < rpixels.Length; px++)
            rpixels[px] = source.GetPixelBilinear(incX * ((float)px % targetWidth), incY * Mathf.Floor(px / targetWidth));

        result.SetPixels(rpixels, 0);
        result.Apply();

        return result;
    }

}
