// Stand-in for Unity's UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage, Text) (engine not available here).
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultMaterial;
        public static Material defaultGraphicMaterial => s_DefaultMaterial != null ? s_DefaultMaterial : (s_DefaultMaterial = new Material(Shader.Find("UI/Default")));

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        CanvasRenderer m_CanvasRenderer;

        public virtual Color color { get => m_Color; set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set { if (m_Material != value) { m_Material = value; SetMaterialDirty(); } } }
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null) m_CanvasRenderer = GetComponent<CanvasRenderer>();
                if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }

        // Nothing is drawn here, so dirtiness needs no rebuild.
        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }

        // Tweens complete at once: the end colour is applied to the renderer.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            Color c = canvasRenderer.GetColor();
            canvasRenderer.SetColor(useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, c.a));
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);

        /// <summary>
        /// Only the enabled state decides the hit: the point and camera are ignored and no raycast
        /// filters such as masks are asked, unlike Unity's Graphic.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled;
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        Sprite m_Sprite, m_OverrideSprite;
        float m_FillAmount = 1f;
        public Type type = Type.Simple;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public bool fillCenter = true;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } } }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set { if (m_OverrideSprite != value) { m_OverrideSprite = value; SetAllDirty(); } } }
        public float fillAmount { get => m_FillAmount; set { float v = Mathf.Clamp01(value); if (v != m_FillAmount) { m_FillAmount = v; SetVerticesDirty(); } } }
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;

        public float pixelsPerUnit
        {
            get
            {
                float spritePpu = overrideSprite != null ? overrideSprite.pixelsPerUnit : 100f;
                Canvas c = canvas;
                float refPpu = c != null ? c.referencePixelsPerUnit : 100f;
                return spritePpu / refPpu;
            }
        }

        public float preferredWidth => overrideSprite == null ? 0f : overrideSprite.rect.width / pixelsPerUnit;
        public float preferredHeight => overrideSprite == null ? 0f : overrideSprite.rect.height / pixelsPerUnit;

        public override void SetNativeSize()
        {
            if (overrideSprite == null) return;
            RectTransform rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = new Vector2(preferredWidth, preferredHeight);
            SetAllDirty();
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set { if (m_Texture != value) { m_Texture = value; SetAllDirty(); } } }
        public Rect uvRect { get => m_UVRect; set { if (m_UVRect != value) { m_UVRect = value; SetVerticesDirty(); } } }
        public override Texture mainTexture => m_Texture;

        /// <summary>
        /// The size is left unrounded, whereas Unity rounds width and height to whole pixels; a
        /// 100-pixel-wide texture with a uvRect width of 0.333 gives 33.3 here and 33 in Unity.
        /// </summary>
        public override void SetNativeSize()
        {
            if (m_Texture == null) return;
            RectTransform rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = new Vector2(m_Texture.width * m_UVRect.width, m_Texture.height * m_UVRect.height);
        }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = string.Empty;
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle = FontStyle.Normal;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public bool resizeTextForBestFit;

        public virtual string text
        {
            get => m_Text;
            set
            {
                string v = value ?? string.Empty;
                if (m_Text != v) { m_Text = v; SetVerticesDirty(); SetLayoutDirty(); }
            }
        }
    }
}
