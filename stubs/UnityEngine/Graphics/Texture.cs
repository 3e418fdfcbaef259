// Stand-in for Unity's UnityEngine.Texture/Texture2D/RenderTexture/Sprite, ImageConversion, Graphics, GL and ScreenCapture (engine not available here; nothing is drawn).
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB32 = 5, RGB24 = 3, RGBA32 = 4, BGRA32 = 14 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal Color[] m_Pixels;
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal Color[] Pixels { get { if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height) m_Pixels = new Color[m_Width * m_Height]; return m_Pixels; } }

        static int Wrap(int i, int n, TextureWrapMode m)
        {
            if (m == TextureWrapMode.Clamp || n <= 1) return Math.Max(0, Math.Min(n - 1, i));
            if (m == TextureWrapMode.Repeat) return ((i % n) + n) % n;
            int p = ((i % (2 * n)) + 2 * n) % (2 * n);
            return p < n ? p : 2 * n - 1 - p;
        }
        internal Color Texel(int x, int y) => m_Width == 0 || m_Height == 0 ? Color.clear : Pixels[Wrap(y, m_Height, wrapMode) * m_Width + Wrap(x, m_Width, wrapMode)];
        internal Color Sample(float u, float v)
        {
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(u * m_Width), (int)Math.Floor(v * m_Height));
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.LerpUnclamped(Texel(x0, y0), Texel(x0 + 1, y0), tx), b = Color.LerpUnclamped(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Color.LerpUnclamped(a, b, ty);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain argument is ignored and no mip levels are ever kept, whereas Unity
        /// allocates a full mip chain for the texture when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { m_Width = width; m_Height = height; format = textureFormat; name = ""; }
        public TextureFormat format { get; private set; }

        // Stores what the texture format can hold: 8 bits per channel, alpha dropped for RGB24, colour dropped for Alpha8.
        Color Store(Color c)
        {
            Color32 q = c;
            if (format == TextureFormat.RGB24) q.a = 255;
            if (format == TextureFormat.Alpha8) { q.r = q.g = q.b = 255; }
            return q;
        }

        public Color GetPixel(int x, int y) => Texel(x, y);
        public Color GetPixelBilinear(float u, float v) => Sample(u, v);
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) Pixels[y * m_Width + x] = Store(c); }
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        /// <summary>
        /// Here and in the other miplevel overloads below, the level is ignored and the full-size
        /// pixels are read or written, unlike Unity, which addresses the given mip level.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels();
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int w, int h, Color[] colors)
        {
            if (colors == null || colors.Length < w * h) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data provided");
            Color[] p = Pixels;
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) p[(y + j) * m_Width + x + i] = Store(colors[j * w + i]);
        }
        public Color32[] GetPixels32() { Color[] p = Pixels; var r = new Color32[p.Length]; for (int i = 0; i < p.Length; i++) r[i] = p[i]; return r; }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null || colors.Length < m_Width * m_Height) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data provided");
            Color[] p = Pixels;
            for (int i = 0; i < p.Length; i++) p[i] = Store(colors[i]);
        }
        /// <summary>
        /// Apply does nothing in this stub, unlike Unity, which uploads CPU pixel changes to the
        /// GPU; here GetPixel, Sample and Blit read the pixel array directly, so changes show
        /// without it, and makeNoLongerReadable leaves the pixels readable where Unity would free
        /// its CPU copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies from RenderTexture.active; with no active target it reads the screen, which nothing draws to (black).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            Color[] p = Pixels;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    int x = sx + i, y = sy + j;
                    Color c = Color.black;
                    if (rt != null && x >= 0 && y >= 0 && x < rt.width && y < rt.height) c = rt.Pixels[y * rt.width + x];
                    p[dy * m_Width + dx] = Store(c);
                }
        }

        internal void SetDecoded(int w, int h, Color32[] px, TextureFormat f)
        {
            m_Width = w; m_Height = h; format = f; m_Pixels = null;
            Color[] p = Pixels;
            for (int i = 0; i < p.Length; i++) p[i] = Store(px[i]);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; this.depth = depth; name = ""; }
        public int depth { get; set; }
        public bool Create() { m_Pixels = null; return true; }
        public void Release() { m_Pixels = null; }
        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary only drops its pixels; there is no
        /// pool, unlike Unity, which reuses released temporaries of matching size.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
        internal void Fill(Color c) { Color[] p = Pixels; for (int i = 0; i < p.Length; i++) p[i] = c; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        /// <summary>
        /// The extrude, meshType and border arguments are ignored and not stored, whereas Unity
        /// keeps the border for 9-slicing and builds the sprite mesh from meshType and extrude.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: rect is outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    public static class Graphics
    {
        // No shaders run here: Blit resamples the source bilinearly into the target's pixel buffer.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest returns without doing anything here, unlike Unity, which then blits to
            // the screen.
            if (dest == null || source == null) return;
            Color[] p = dest.Pixels;
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    p[y * w + x] = source.Sample((x + 0.5f) / w, (y + 0.5f) / h);
        }
    }

    public static class GL
    {
        public static bool wireframe { get; set; }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered: a black screen-size texture.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var px = new Color32[t.width * t.height];
            Array.Fill(px, new Color32(0, 0, 0, 255));
            t.SetPixels32(px);
            return t;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only PNG data decodes here and markNonReadable is ignored, whereas Unity's LoadImage
        /// also reads JPG and can make the texture non-readable.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            if (!PngCodec.TryDecode(data, out int w, out int h, out Color32[] px))
            {
                Debug.LogError("LoadImage: only PNG data can be decoded here");
                return false;
            }
            tex.SetDecoded(w, h, px, TextureFormat.RGBA32);
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex) => PngCodec.Encode(tex.width, tex.height, tex.GetPixels32(), tex.format != TextureFormat.RGB24);
        // No JPEG codec is at hand: the bytes are a PNG image (LoadImage reads them back).
        public static byte[] EncodeToJPG(this Texture2D tex) => PngCodec.Encode(tex.width, tex.height, tex.GetPixels32(), false);
        /// <summary>
        /// The quality argument is ignored, while Unity uses it to set the JPEG compression level.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => EncodeToJPG(tex);
    }
}
