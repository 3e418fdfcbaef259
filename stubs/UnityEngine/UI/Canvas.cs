// Stand-in for Unity's UnityEngine Canvas, CanvasGroup, CanvasRenderer, RectOffset, Font and text enums (engine not available here).
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public float referencePixelsPerUnit = 100f;
        int m_SortingOrder;
        bool m_OverrideSorting;
        float m_ScaleFactor = 1f;

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.enabled) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.enabled) root = c;
                return root;
            }
        }

        public float scaleFactor
        {
            get => isRootCanvas ? m_ScaleFactor : rootCanvas.scaleFactor;
            set { if (isRootCanvas) m_ScaleFactor = Math.Max(value, 0.0001f); }
        }

        public bool overrideSorting { get => !isRootCanvas && m_OverrideSorting; set => m_OverrideSorting = value; }

        public int sortingOrder
        {
            get
            {
                if (isRootCanvas || m_OverrideSorting) return m_SortingOrder;
                return rootCanvas.sortingOrder;
            }
            set => m_SortingOrder = value;
        }

        public Rect pixelRect
        {
            get
            {
                if (renderMode == RenderMode.ScreenSpaceCamera && worldCamera != null) return worldCamera.pixelRect;
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
        }

        public static void ForceUpdateCanvases()
        {
            // Only rect transforms are refreshed here, and no layout or mesh rebuild runs, unlike
            // Unity, where this call also performs pending canvas layout and graphic updates.
            foreach (RectTransform rt in Object.FindObjectsOfType<RectTransform>()) rt.ForceUpdateRectTransforms();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;

        // Whether the groups from this object upwards let the object be interacted with.
        internal static bool AllowsInteraction(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }

        internal static bool AllowsRaycasts(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.blocksRaycasts) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    /// <summary>
    /// Only a colour is stored, with no mesh, material or depth, unlike Unity's CanvasRenderer.
    /// </summary>
    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        public Color GetColor() => m_Color;
        public void SetColor(Color color) => m_Color = color;
        public float GetAlpha() => m_Color.a;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize;
        /// <summary>
        /// No OS font is loaded: the result only carries the given name and size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
    }
}
