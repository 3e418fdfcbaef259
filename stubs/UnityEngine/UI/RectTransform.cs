// Stand-in for Unity's UnityEngine.RectTransform and RectTransformUtility (engine not available here).
using System;

namespace UnityEngine
{
    // Layout model: the rect's size comes from the parent rect, the anchors and sizeDelta; anchoredPosition is
    // kept and written into localPosition (x, y) relative to the anchor reference point, and a localPosition
    // set from outside is read back into anchoredPosition.
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100f, 100f), m_Anchored;
        Vector3 m_Applied;
        bool m_HasApplied;

        RectTransform ParentRect => parent as RectTransform;

        Vector2 AnchorReference()
        {
            RectTransform p = ParentRect;
            if (p == null) return Vector2.zero;
            Rect pr = p.rect;
            Vector2 a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return pr.position + Vector2.Scale(pr.size, a);
        }

        // Overlay root canvases cover the screen in screen pixels.
        bool DriveAsRootCanvas()
        {
            Canvas c = GetComponent<Canvas>();
            if (c == null || c.renderMode == RenderMode.WorldSpace || ParentRect != null) return false;
            float s = c.scaleFactor > 0f ? c.scaleFactor : 1f;
            m_AnchorMin = m_AnchorMax = Vector2.zero;
            m_Pivot = new Vector2(0.5f, 0.5f);
            m_SizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            m_Anchored = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // For a Screen Space Camera canvas that has a camera, this stub sets only the size and
            // anchored position and leaves localPosition and localScale as they are, unlike Unity,
            // which places the canvas at the camera's plane distance and scales it to fill the
            // view.
            if (c.renderMode == RenderMode.ScreenSpaceOverlay || c.worldCamera == null)
            {
                Vector3 scale = new Vector3(s, s, s), pos = new Vector3(m_Anchored.x, m_Anchored.y, 0f);
                if (localScale != scale) localScale = scale;
                if (localPosition != pos) localPosition = pos;
                m_Applied = pos;
                m_HasApplied = true;
            }
            return true;
        }

        void Sync()
        {
            if (DriveAsRootCanvas()) return;
            Vector3 lp = localPosition;
            if (!m_HasApplied || lp.x != m_Applied.x || lp.y != m_Applied.y)
                m_Anchored = new Vector2(lp.x, lp.y) - AnchorReference();
            SyncWith(m_Anchored);
        }

        void Apply() => SyncWith(m_Anchored);

        void SyncWith(Vector2 anchored)
        {
            if (DriveAsRootCanvas()) return;
            m_Anchored = anchored;
            Vector2 reference = AnchorReference();
            Vector3 lp = localPosition;
            Vector3 np = new Vector3(reference.x + anchored.x, reference.y + anchored.y, lp.z);
            if (np != lp) localPosition = np;
            m_Applied = np;
            m_HasApplied = true;
        }

        public Vector2 anchorMin { get { Sync(); return m_AnchorMin; } set { Sync(); m_AnchorMin = value; Apply(); } }
        public Vector2 anchorMax { get { Sync(); return m_AnchorMax; } set { Sync(); m_AnchorMax = value; Apply(); } }
        public Vector2 pivot { get { Sync(); return m_Pivot; } set { Sync(); m_Pivot = value; Apply(); } }
        public Vector2 sizeDelta { get { Sync(); return m_SizeDelta; } set { Sync(); m_SizeDelta = value; Apply(); } }
        public Vector2 anchoredPosition { get { Sync(); return m_Anchored; } set { Sync(); SyncWith(value); } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                SyncWith(m_Anchored + Vector2.Scale(d, Vector2.one - m_Pivot));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                SyncWith(m_Anchored + Vector2.Scale(d, m_Pivot));
            }
        }

        public Rect rect
        {
            get
            {
                Sync();
                RectTransform p = ParentRect;
                Vector2 size = m_SizeDelta;
                if (p != null) size += Vector2.Scale(p.rect.size, m_AnchorMax - m_AnchorMin);
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Sync();
            int i = (int)axis;
            RectTransform p = ParentRect;
            float parentSize = p != null ? p.rect.size[i] : 0f;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - parentSize * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = sd;
            Apply();
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            Sync();
            int i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1f : 0f;
            m_AnchorMin[i] = a;
            m_AnchorMax[i] = a;
            m_SizeDelta[i] = size;
            Vector2 ap = m_Anchored;
            ap[i] = end ? -inset - size * (1f - m_Pivot[i]) : inset + size * m_Pivot[i];
            SyncWith(ap);
        }

        /// <summary>
        /// A null array or one shorter than four throws here, unlike Unity, which logs an error and
        /// returns without filling anything; GetWorldCorners behaves the same way because it calls
        /// this.
        /// </summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            ForceUpdateRectTransforms();
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        // Brings this rect and its ancestors up to date with their parents' current sizes, top down.
        public void ForceUpdateRectTransforms()
        {
            RectTransform p = ParentRect;
            if (p != null) p.ForceUpdateRectTransforms();
            Sync();
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            rect.ForceUpdateRectTransforms();
            Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -1000f), Vector3.forward);
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(normal, ray.direction);
            worldPoint = Vector2.zero;
            if (Mathf.Abs(denom) < 1e-6f) return false;
            // A hit behind the ray origin (negative t) still returns true in this stub, unlike
            // Unity, whose plane raycast returns false for it.
            float t = Vector3.Dot(normal, rect.position - ray.origin) / denom;
            worldPoint = ray.origin + ray.direction * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 p) && rect.rect.Contains(p);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}
