// Stand-in for Unity's UnityEngine.UI layout and canvas helpers (layout groups, fitters, CanvasScaler, GraphicRaycaster, masks) (engine not available here).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // Layout components hold their settings; nothing arranges children here.
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
        public bool ignoreLayout;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
        protected RectTransform rectTransform => transform as RectTransform;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount = 2;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both calls do nothing, so no sizes or positions change, unlike Unity, which recomputes
        /// the layout under the given rect.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public float scaleFactor = 1f;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
        public float referencePixelsPerUnit = 100f;

        protected override void OnEnable() { base.OnEnable(); Handle(); }
        protected virtual void Update() => Handle();

        // Sets the canvas scale for the current screen as Unity's scaler does (physical size treated as constant pixels).
        protected virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            // World-space canvases are left as they are, unlike Unity, which sets their dynamic
            // pixels per unit.
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            float s = scaleFactor;
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize && referenceResolution.x > 0f && referenceResolution.y > 0f)
            {
                float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
                switch (screenMatchMode)
                {
                    case ScreenMatchMode.Expand: s = Math.Min(w, h); break;
                    case ScreenMatchMode.Shrink: s = Math.Max(w, h); break;
                    default:
                        double lw = Math.Log(w, 2), lh = Math.Log(h, 2);
                        s = (float)Math.Pow(2, lw + (lh - lw) * Mathf.Clamp01(matchWidthOrHeight));
                        break;
                }
            }
            canvas.scaleFactor = s;
            canvas.referencePixelsPerUnit = referencePixelsPerUnit;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera
        {
            get
            {
                Canvas c = GetComponent<Canvas>();
                return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
            }
        }

        // Hits every active raycast target under this canvas whose rect holds the pointer position.
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            Camera cam = eventCamera;
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                Graphic g = graphics[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.canvas != canvas) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                if (!CanvasGroup.AllowsRaycasts(g.gameObject) || !g.Raycast(eventData.position, cam)) continue;
                // Here depth is the graphic's index in child order, so later children sort first
                // in RaycastAll, rather than a render depth as in Unity; distance stays 0 for
                // every hit, and there are no blocking-object or reversed-graphic checks.
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, depth = i,
                    sortingOrder = canvas.sortingOrder, screenPosition = eventData.position, worldPosition = g.transform.position
                });
            }
        }
    }

    /// <summary>
    /// Neither mask clips drawing or raycasts here, so a hit outside the mask rect still counts.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }
}
