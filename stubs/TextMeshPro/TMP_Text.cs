// Stand-in for TextMesh Pro's TMPro text components, font asset and text enums (library not available here).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }
        public Material material;
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name + " SDF";
            asset.sourceFontFile = font;
            return asset;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public float fontSizeMin = 18f, fontSizeMax = 72f;
        public FontStyles fontStyle = FontStyles.Normal;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public Vector4 margin;
        public bool richText = true;
        Material m_SharedMaterial;

        public Material fontSharedMaterial { get => m_SharedMaterial != null ? m_SharedMaterial : font != null ? font.material : null; set => m_SharedMaterial = value; }

        public virtual string text
        {
            get => m_text;
            set { string v = value ?? string.Empty; if (m_text != v) { m_text = v; SetVerticesDirty(); SetLayoutDirty(); } }
        }

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public void SetText(string sourceText) => text = sourceText;
        /// <summary>
        /// This uses string.Format. TMP_Text parses its own placeholders, where "{0:2}" means two
        /// decimal places; string.Format reads the 2 as a custom format and prints the digit 2
        /// instead.
        /// </summary>
        public void SetText(string sourceText, float arg0) => text = string.Format(sourceText, arg0);
        /// <summary>
        /// Both overloads do nothing. In TextMesh Pro this rebuilds the mesh and text info at once.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }

        // Text metrics without a font renderer: an average glyph is 0.55 em wide and a line is 1.2 em high.
        const float GlyphWidth = 0.55f, LineHeight = 1.2f;

        string PlainText()
        {
            string s = m_text ?? string.Empty;
            if (!richText) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // Everything from '<' up to the next '>' is dropped, even text that is not a tag;
                // "a < b > c" becomes "a  c". TextMesh Pro strips only the tags it recognises and
                // shows the rest as text.
                if (s[i] == '<') { int j = s.IndexOf('>', i); if (j > i) { i = j; continue; } }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(0f, 0f);

        public Vector2 GetPreferredValues(float width, float height)
        {
            string[] lines = PlainText().Split('\n');
            float em = fontSize, maxWidth = 0f;
            int lineCount = 0;
            float avail = width > 0f ? width - margin.x - margin.z : 0f;
            foreach (string line in lines)
            {
                float w = line.Length * em * GlyphWidth;
                int wraps = enableWordWrapping && avail > 0f && w > avail ? Mathf.CeilToInt(w / avail) : 1;
                lineCount += wraps;
                maxWidth = Math.Max(maxWidth, wraps > 1 ? avail : w);
            }
            return new Vector2(maxWidth + margin.x + margin.z, lineCount * em * LineHeight + margin.y + margin.w);
        }

        public Vector2 GetPreferredValues(string text) { string keep = m_text; m_text = text ?? string.Empty; Vector2 v = GetPreferredValues(); m_text = keep; return v; }

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                return GetPreferredValues(rt != null ? rt.rect.width : 0f, 0f).y;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }
}
