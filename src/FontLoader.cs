/*
 * Lazily loads TMP font assets (a regular and a bold face) and caches them in static fields. Each
 * getter first tries a prebuilt TMP_FontAsset from Resources and otherwise generates one from a
 * TTF Font. Apply and ApplyBold assign the result to a TMP_Text only when one was found.
 * GetRoundedSprite builds a shared nine-sliced rounded-rectangle sprite once.
 */
using UnityEngine;
using TMPro;

/// <summary>
/// Static helper that loads the DMSans TMP_FontAsset once from Resources.
/// </summary>
public static class FontLoader
{
    private static TMP_FontAsset _cached;

    public static TMP_FontAsset Get()
    {
        // A failed load leaves the cache null, so later calls retry every Resources.Load and log
        // the warning again.
        if (_cached != null) return _cached;
        _cached = Resources.Load<TMP_FontAsset>("Fonts/DMSans-Medium SDF");
        if (_cached != null) return _cached;
        // Fallback: vytvoř font asset z .ttf fontu
        Font ttf = Resources.Load<Font>("Fonts/DMSansFonts/DMSans-Medium");
        // If the Medium TTF is missing, the Regular TTF is tried before giving up.
        if (ttf == null) ttf = Resources.Load<Font>("Fonts/DMSansFonts/DMSans-Regular");
        if (ttf != null)
        {
            _cached = TMP_FontAsset.CreateFontAsset(ttf);
        }
        if (_cached == null) Debug.LogWarning("[FontLoader] Could not load DMSans font.");
        return _cached;
    }

    private static TMP_FontAsset _boldCached;

    public static TMP_FontAsset GetBold()
    {
        if (_boldCached != null) return _boldCached;
        _boldCached = Resources.Load<TMP_FontAsset>("Fonts/DMSansFonts/DMSansBold");
        if (_boldCached != null) return _boldCached;
        // There is no regular-weight fallback here; GetBold returns null, and ApplyBold is where
        // the regular font is substituted.
        Font ttf = Resources.Load<Font>("Fonts/DMSansFonts/DMSans-Bold");
        if (ttf != null)
        {
            _boldCached = TMP_FontAsset.CreateFontAsset(ttf);
        }
        if (_boldCached == null) Debug.LogWarning("[FontLoader] Could not load DMSans-Bold font — falling back to regular.");
        return _boldCached;
    }

    /// <summary>Apply regular DMSans to a TMP_Text component.</summary>
    public static void Apply(TMP_Text text)
    {
        var font = Get();
        if (font != null) text.font = font;
    }

    /// <summary>Apply real Bold DMSans to a TMP_Text component (uses DMSansBold asset).</summary>
    public static void ApplyBold(TMP_Text text)
    {
        var boldFont = GetBold();
        if (boldFont != null)
        {
            text.font = boldFont;
            // Clear synthetic FontStyles.Bold so the already-bold glyphs
            // aren't double-weighted.
            text.fontStyle = text.fontStyle & ~FontStyles.Bold;
        }
        else
        {
            // Without a bold asset the text gets the regular font and keeps whatever fontStyle it
            // already had.
            Apply(text);
        }
    }

    // ── Shared rounded corner sprite for surface containers ──
    private static Sprite _roundedSprite;

    /// <summary>Rounded rect sprite (radius=12px) for styled surface containers.</summary>
    public static Sprite GetRoundedSprite()
    {
        if (_roundedSprite != null) return _roundedSprite;
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        var pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // With a 12 px radius on 64 px, only the four 12 × 12 corner squares can contain
                // transparent pixels.
                bool inside = RoundedRectContains(x, y, 64, 64, 12);
                pixels[y * 64 + x] = inside ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        // The 12 px nine-slice borders match the corner radius, so resizing stretches the middle
        // without distorting the corners.
        _roundedSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(12, 12, 12, 12));
        return _roundedSprite;
    }

    private static bool RoundedRectContains(int px, int py, int w, int h, int r)
    {
        // && binds tighter than ||, so a pixel is inside when its x or its y lies in the central
        // band [12, 52); only corner pixels reach the circle test.
        if (px >= r && px < w - r || py >= r && py < h - r) return true;
        // The corner circle centres are at 12 or 64 − 1 − 12 = 51; pixel (4, 4) gives dx = dy = −8
        // and 128 ≤ 144, so it is inside, while (0, 0) gives 288 and is not.
        int cx = px < r ? r : w - 1 - r;
        int cy = py < r ? r : h - 1 - r;
        int dx = px - cx, dy = py - cy;
        return dx * dx + dy * dy <= r * r;
    }

}
