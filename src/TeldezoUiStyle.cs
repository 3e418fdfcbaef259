using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Shared visual language for the app's floating dropdowns, notices and
// buttons: a common palette, button tints and rounded panel sprites built
// at runtime.
public static class TeldezoUiStyle
{
    public static readonly Color PanelColor = new Color(0.14f, 0.18f, 0.24f, 1f);
    public static readonly Color SeparatorColor = new Color(1f, 1f, 1f, 0.10f);
    public static readonly Color ItemTextColor = new Color(1f, 1f, 1f, 0.92f);

    // The app's one accent (#2563EB).
    public static readonly Color AccentBlue = new Color32(0x25, 0x63, 0xEB, 255);

    // List-item tint for file/folder rows: transparent at rest, a faint
    // white wash when highlighted or pressed.
    public static void ApplyItemTint(Button btn, Image target)
    {
        // ColorBlock tints multiply the graphic's own colour. The image is set to white below so
        // the tints show unchanged.
        btn.targetGraphic = target;
        var nav = btn.navigation;
        // No keyboard or gamepad navigation. Rows are reached by pointer only.
        nav.mode = Navigation.Mode.None;
        btn.navigation = nav;
        var c = btn.colors;
        c.normalColor      = new Color(1f, 1f, 1f, 0f);
        c.highlightedColor = new Color(1f, 1f, 1f, 0.08f);
        c.pressedColor     = new Color(1f, 1f, 1f, 0.16f);
        // Matches normal, so a clicked row does not stay washed after release.
        c.selectedColor    = new Color(1f, 1f, 1f, 0f);
        c.disabledColor    = new Color(1f, 1f, 1f, 0f);
        btn.colors = c;
        target.color = Color.white;
    }

    // Accent tint for primary action buttons — opaque accent blue, lighter
    // when highlighted, darker when pressed.
    public static void ApplyAccentTint(Button btn, Image target)
    {
        btn.targetGraphic = target;
        var nav = btn.navigation;
        nav.mode = Navigation.Mode.None;
        btn.navigation = nav;
        var c = btn.colors;
        c.normalColor      = AccentBlue;
        c.highlightedColor = Color.Lerp(AccentBlue, Color.white, 0.15f);
        c.pressedColor     = Color.Lerp(AccentBlue, Color.black, 0.2f);
        c.selectedColor    = AccentBlue;
        c.disabledColor    = new Color(AccentBlue.r, AccentBlue.g, AccentBlue.b, 0.4f);
        btn.colors = c;
        target.color = Color.white;
    }

    /// <summary>
    /// Keyed by packed (w, h, radius). Entries are kept for the life of the app domain.
    /// </summary>
    static readonly Dictionary<long, Sprite> cache = new Dictionary<long, Sprite>();

    // A cached white rounded-rect sprite with the given corner radius in
    // pixels, sized to w x h. Drawn at 2x then filtered linear so the corner
    // edge is antialiased.
    public static Sprite RoundedSprite(int w, int h, int radius)
    {
        // Below 4 px there is no room for a corner. Callers get null and must handle it.
        if (w < 4 || h < 4) return null;
        // Radius is capped at half the shorter side. For example, 10x6 with radius 8 becomes
        // radius 3.
        radius = Mathf.Clamp(radius, 1, Mathf.Min(w, h) / 2);
        // Packs w into bits 40+, h into bits 20–39, and radius into bits 0–19. Sizes of 2^20 or
        // more would overlap other fields. For example, 100x40 r8 gives key (100<<40)|(40<<20)|8.
        long key = ((long)w << 40) | ((long)h << 20) | (uint)radius;
        // A destroyed Unity sprite compares equal to null, so a stale entry is rebuilt rather than
        // returned.
        if (cache.TryGetValue(key, out var cached) && cached != null) return cached;

        int ss = 2;
        // Supersampled size. For example, 100x40 with radius 8 is drawn as a 200x80 texture with
        // radius 16.
        int tw = w * ss, th = h * ss, tr = radius * ss;
        var tex = new Texture2D(tw, th, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[tw * th];
        for (int y = 0; y < th; y++)
        {
            for (int x = 0; x < tw; x++)
            {
                // Samples at the pixel centre, so coverage is symmetric on both sides of the edge.
                float a = RoundedAlpha(x + 0.5f, y + 0.5f, tw, th, tr);
                px[y * tw + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();

        // The rect covers the 2x texture, so at 100 pixels per unit the sprite is twice the
        // requested pixel size in units.
        var sprite = Sprite.Create(tex,
            new Rect(0, 0, tw, th), new Vector2(0.5f, 0.5f), 100f);
        // Intentionally no sprite border.
        cache[key] = sprite;
        return sprite;
    }

    // Match an existing background's frame: rounded sprite sized to the
    // image's own rect. Falls back to the given pixel size if the rect
    // hasn't been laid out yet.
    public static void ApplyRounded(Image img, int radius,
        int fallbackW, int fallbackH)
    {
        if (img == null) return;
        var r = img.rectTransform.rect;
        int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
        // Before layout the rect can be zero. If the fallback size is also below 4, RoundedSprite
        // returns null and the image is left unchanged.
        if (w < 4 || h < 4) { w = fallbackW; h = fallbackH; }
        var s = RoundedSprite(w, h, radius);
        if (s == null) return;
        img.sprite = s;
        // The sprite has no border, so it is drawn Simple. Corners stretch if the image is later
        // resized away from w x h.
        img.type = Image.Type.Simple;
    }

    // Antialiased coverage of the rounded rect at pixel coordinate (x, y),
    // measured against the nearest corner circle.
    static float RoundedAlpha(float x, float y, int w, int h, int r)
    {
        // Clamping into the inner rectangle makes d zero everywhere except in the corner regions,
        // so alpha there is 1.
        float cx = Mathf.Clamp(x, r, w - r);
        float cy = Mathf.Clamp(y, r, h - r);
        float dx = x - cx, dy = y - cy;
        float d = Mathf.Sqrt(dx * dx + dy * dy);
        // Gives a one-pixel ramp. At d = r the result is 0.5, at d = r − 0.5 it is 1, and at d = r
        // + 0.5 it is 0.
        return Mathf.Clamp01(r - d + 0.5f);
    }
}
