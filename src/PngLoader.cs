/*
 * Reads a PNG after FileLoaderDataSource path checks and decodes it into a Texture2D, returning
 * null for missing or empty files. LoadPNGScaled also downsamples on the GPU through a temporary
 * RenderTexture when the longest side exceeds maxSize. The caller owns the returned texture.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.IO;
using System;

public class PngLoader
{
    public static Texture2D LoadPNG(string filePath)
    {
        Debug.Log("Loadding texture at " + filePath);
        Texture2D tex = null;
        if (FileLoaderDataSource.fileExist(filePath) && !FileLoaderDataSource.isFileEmpty(filePath))
        {
            byte[] fileData = System.IO.File.ReadAllBytes(FileLoaderDataSource.getAbsolutePath(filePath));
            if (fileData.Length == 0) return null;
            // LoadImage replaces this 2×2 placeholder size with the decoded image's size.
            tex = new Texture2D(2, 2);
            ImageConversion.LoadImage(tex, fileData);
        }

        return tex;
    }

    // Loads a PNG and downsamples it so neither dimension exceeds maxSize.
    // Keeps aspect ratio. Intended for previews that are displayed small — 4K
    // source textures are a big VRAM cost at cell scale.
    public static Texture2D LoadPNGScaled(string filePath, int maxSize)
    {
        if (!FileLoaderDataSource.fileExist(filePath) || FileLoaderDataSource.isFileEmpty(filePath))
            return null;

        byte[] fileData = System.IO.File.ReadAllBytes(FileLoaderDataSource.getAbsolutePath(filePath));
        if (fileData.Length == 0) return null;

        Texture2D raw = new Texture2D(2, 2);
        if (!ImageConversion.LoadImage(raw, fileData))
        {
            UnityEngine.Object.Destroy(raw);
            return null;
        }

        int longest = Mathf.Max(raw.width, raw.height);
        if (longest <= maxSize)
            return raw;

        // Example: 4096×2048 with maxSize 384 gives scale 0.09375, so the result is 384×192.
        float scale = (float)maxSize / longest;
        int dw = Mathf.Max(1, Mathf.RoundToInt(raw.width * scale));
        int dh = Mathf.Max(1, Mathf.RoundToInt(raw.height * scale));

        RenderTexture rt = RenderTexture.GetTemporary(dw, dh);
        RenderTexture previous = RenderTexture.active;
        Graphics.Blit(raw, rt);
        // ReadPixels copies from the active RenderTexture, so it is made active after the blit and
        // restored afterwards. RGB24 drops any alpha.
        RenderTexture.active = rt;

        Texture2D scaled = new Texture2D(dw, dh, TextureFormat.RGB24, false);
        scaled.ReadPixels(new Rect(0, 0, dw, dh), 0, 0);
        scaled.Apply();

        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);
        UnityEngine.Object.Destroy(raw);

        return scaled;
    }
}
