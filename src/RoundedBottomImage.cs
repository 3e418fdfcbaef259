using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Gives an Image rounded BOTTOM corners plus a soft drop shadow drawn by a child image
/// that hangs below it, so the shadow follows the rounded corners
/// instead of being scaled as a rectangular slice. Top/sides unchanged.
///
/// cornerRadius 0  = normal image (no shadow).
/// </summary>
[RequireComponent(typeof(Image))]
[ExecuteInEditMode]
public class RoundedBottomImage : MonoBehaviour
{
    [Range(0, 40)] public int cornerRadius = 16;

    [Header("Drop Shadow")]
    public bool showShadow = true;
    [Range(0, 30)] public int shadowDistance = 8;     // visible shadow height BELOW the corners
    [Range(0, 1)]  public float shadowAlpha = 0.25f;

    private static Dictionary<int, Sprite> cache = new Dictionary<int, Sprite>();
    private static Dictionary<int, Sprite> shadowCache = new Dictionary<int, Sprite>();
    /// <summary>
    /// Sentinel -1 forces the first ApplyShape to run, since cornerRadius is never below 0.
    /// </summary>
    private int lastRadius = -1;
    private bool lastShadow = false;
    private int lastShadowDist = -1;
    private GameObject shadowGO;

    void OnEnable() { Apply(); }
#if UNITY_EDITOR
    void OnValidate() { UnityEditor.EditorApplication.delayCall += () => { if (this != null) Apply(); }; }
#else
    void OnValidate() { Apply(); }
#endif

    void Apply()
    {
        ApplyShape();
        ApplyShadow();
    }

    void ApplyShape()
    {
        // Skips rebuilding when the radius has not changed; shadow settings are not part of this
        // check.
        if (cornerRadius == lastRadius) return;
        lastRadius = cornerRadius;

        Image img = GetComponent<Image>();
        if (img == null) return;

        // Radius 0 clears the sprite so the Image draws as a plain rectangle.
        if (cornerRadius <= 0)
        {
            img.sprite = null;
            img.type = Image.Type.Simple;
            return;
        }

        Sprite s;
        // A cached entry can be null after Unity destroys the sprite, so null is treated as a
        // miss.
        if (!cache.TryGetValue(cornerRadius, out s) || s == null)
        {
            s = MakeBottomRoundedSprite(cornerRadius);
            cache[cornerRadius] = s;
        }
        img.sprite = s;
        // Sliced mode keeps the corners at native size while the centre stretches to the rect.
        img.type = Image.Type.Sliced;
    }

    /// <summary>
    /// Rebuilds the shadow on every call; unlike the shape it is not skipped when settings are
    /// unchanged.
    /// </summary>
    void ApplyShadow()
    {
        // remove shadow if disabled
        if (!showShadow || cornerRadius <= 0)
        {
            if (shadowGO != null) { DestroyImmediate(shadowGO); shadowGO = null; }
            lastShadow = false;
            return;
        }

        // find/create child
        if (shadowGO == null)
        {
            // Reuses an existing child by name so repeated enables in edit mode do not stack
            // duplicate shadows.
            Transform t = transform.Find("__DropShadow__");
            if (t != null) shadowGO = t.gameObject;
            else
            {
                shadowGO = new GameObject("__DropShadow__");
                shadowGO.transform.SetParent(transform, false);
                shadowGO.AddComponent<Image>();
            }
        }

        RectTransform rt = shadowGO.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0, 0);
        rt.anchorMax = new Vector2(1, 0);
        // Top pivot at the bottom anchor makes the shadow start at the image's bottom edge and
        // extend downward.
        rt.pivot = new Vector2(0.5f, 1f);      // hangs downward from this edge
        // Height covers the rounded corner band plus the visible shadow, e.g. radius 16 and
        // distance 8 give 24.
        rt.sizeDelta = new Vector2(0, shadowDistance + cornerRadius);
        rt.anchoredPosition = Vector2.zero;
        // First sibling draws the shadow before the other children.
        shadowGO.transform.SetAsFirstSibling();

        // Packs both values into one key; unique while shadowDistance stays below 1000, which its
        // 0 to 30 range ensures.
        int key = cornerRadius * 1000 + shadowDistance;
        Sprite s;
        if (!shadowCache.TryGetValue(key, out s) || s == null)
        {
            s = MakeShadowSprite(cornerRadius, shadowDistance);
            shadowCache[key] = s;
        }

        Image img = shadowGO.GetComponent<Image>();
        img.sprite = s;
        img.type = Image.Type.Sliced;
        img.color = new Color(0, 0, 0, shadowAlpha);
        img.raycastTarget = false;
        lastShadow = true;
        lastShadowDist = shadowDistance;
    }

    static Sprite MakeBottomRoundedSprite(int radius)
    {
        const int span = 2;         // center column/row span for slicing
        // Width 4*radius leaves 2*radius between the corners; height adds a 2-pixel strip that
        // becomes the stretchable centre, e.g. radius 16 gives 64x66.
        int w = radius * 4;
        int h = w + span;
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;

        Color32[] px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                bool inside;
                // Texture row 0 is the bottom, so only rows below radius hold the rounded corners.
                if (y >= radius) inside = true; // above corner region
                else if (x >= radius && x < w - radius) inside = true; // between the corners
                else
                {
                    // Circle centres sit radius pixels in from each side; the right one uses w-1
                    // so both corners are symmetric.
                    int cx = (x < radius) ? radius : w - 1 - radius;
                    int cy = radius;
                    int dx = x - cx, dy = y - cy;
                    inside = dx * dx + dy * dy <= radius * radius;
                }
                px[y * w + x] = inside ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, w, h),
            new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(radius, radius, radius, span));
    }

    static Sprite MakeShadowSprite(int radius, int dist)
    {
        int w = radius * 4;
        // Extra 4 rows leave room for the fade to reach zero beyond the corner band.
        int h = radius + dist + 4;
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        Color32[] px = new Color32[w * h];
        const float span = 2;

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Quadratic falloff from opaque at y 0 to transparent at the last row.
                float fall = 1f - (float)y / (h - 1);
                fall = fall * fall;
                bool inside = true;

                if (y < radius) // corner-wide band
                {
                    if (x < radius || x >= w - radius)
                    {
                        int cx = (x < radius) ? radius : w - 1 - radius;
                        int cy = radius;
                        int dx = x - cx, dy = y - cy;
                        float dist2 = Mathf.Sqrt(dx * dx + dy * dy);
                        // A 2-pixel band past the circle fades linearly to give the corner an
                        // anti-aliased edge.
                        if (dist2 > radius + 2) inside = false;
                        else if (dist2 > radius)
                        {
                            fall *= (1f - (dist2 - radius) / 2f);
                        }
                    }
                }
                byte a = inside ? (byte)(255f * Mathf.Clamp01(fall)) : (byte)0;
                // Rows are written flipped so the opaque end lands at the top of the texture, next
                // to the image.
                px[(h - 1 - y) * w + x] = new Color32(255, 255, 255, a);
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        // Top border 0 lets the strip against the image stretch; left/right borders keep the
        // corner curves unscaled.
        return Sprite.Create(tex, new Rect(0, 0, w, h),
            new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(radius, 0, radius, span));
    }
}
