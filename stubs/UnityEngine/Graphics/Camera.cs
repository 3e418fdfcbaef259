// Stand-in for Unity's UnityEngine.Camera (engine not available here; projections are computed, nothing is drawn).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        Rect m_Rect = new Rect(0f, 0f, 1f, 1f);
        // Unity keeps the normalized viewport rect inside [0, 1].
        public Rect rect
        {
            get => m_Rect;
            set { float x0 = Mathf.Clamp01(value.xMin), y0 = Mathf.Clamp01(value.yMin); m_Rect = new Rect(x0, y0, Mathf.Clamp01(value.xMax) - x0, Mathf.Clamp01(value.yMax) - y0); }
        }

        public static Camera main => Object.FindObjectsOfType<Camera>().Where(c => c.enabled && c.CompareTag("MainCamera")).FirstOrDefault();
        /// <summary>
        /// Always null, unlike Unity, where it gives the camera that is rendering during render
        /// callbacks.
        /// </summary>
        public static Camera current => null;

        float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get { Rect r = rect; float w = TargetWidth, h = TargetHeight; return new Rect(r.x * w, r.y * h, r.width * w, r.height * h); }
            set { float w = TargetWidth, h = TargetHeight; rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h); }
        }
        public int pixelWidth => (int)Math.Round(pixelRect.width);
        public int pixelHeight => (int)Math.Round(pixelRect.height);
        public float aspect { get { Rect p = pixelRect; return p.height > 0f ? p.width / p.height : 1f; } }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
        }

        // Camera space is right-handed (looks down -z), as in Unity.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Transform t = transform;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            }
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 c = worldToCameraMatrix.MultiplyPoint3x4(p);
            Vector4 clip = projectionMatrix * new Vector4(c.x, c.y, c.z, 1f);
            float w = clip.w == 0f ? 1e-7f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) => ViewportToScreenPoint(WorldToViewportPoint(p));
        public Vector3 ViewportToScreenPoint(Vector3 v) { Rect r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Vector3 ScreenToViewportPoint(Vector3 s) { Rect r = pixelRect; return new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z); }

        // Camera-space point on the line through viewport (x, y) at the given distance in front of the camera.
        Vector3 ViewportToCameraSpace(Vector3 v)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float nx = v.x * 2f - 1f, ny = v.y * 2f - 1f;
            Vector3 a = inv.MultiplyPoint(new Vector3(nx, ny, -1f)), b = inv.MultiplyPoint(new Vector3(nx, ny, 1f));
            float dz = b.z - a.z;
            float t = Math.Abs(dz) < 1e-12f ? 0f : (-v.z - a.z) / dz;
            return a + (b - a) * t;
        }
        public Vector3 ViewportToWorldPoint(Vector3 v) => cameraToWorldMatrix.MultiplyPoint3x4(ViewportToCameraSpace(v));
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(ScreenToViewportPoint(s));

        public Ray ViewportPointToRay(Vector3 v)
        {
            Vector3 o = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            Vector3 f = ViewportToWorldPoint(new Vector3(v.x, v.y, farClipPlane));
            return new Ray(o, f - o);
        }
        public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(ScreenToViewportPoint(s));

        // Nothing is drawn: a target texture is just cleared to the background colour.
        public void Render()
        {
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)) targetTexture.Fill(backgroundColor);
        }
    }
}
