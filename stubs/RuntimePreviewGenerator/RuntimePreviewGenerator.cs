// Stand-in for RuntimePreviewGenerator: frames the model with a temporary camera, renders it into a texture of
// the asked size and reads it back. The stand-in camera draws nothing, so the picture is the background colour.
using UnityEngine;

namespace RuntimePreviewGeneratorNamespace
{
    public static class RuntimePreviewGenerator
    {
        public static Color BackgroundColor { get; set; } = new Color(0.3f, 0.3f, 0.3f, 1f);
        static readonly Vector3 PreviewDirection = new Vector3(-1f, -1f, -1f);

        public static Texture2D GenerateModelPreview(Transform model, int width = 64, int height = 64, bool shouldCloneModel = false)
        {
            if (model == null) return null;
            Transform target = shouldCloneModel ? Object.Instantiate(model.gameObject).transform : model;
            var renderers = target.GetComponentsInChildren<Renderer>();
            Bounds bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds(target.position, Vector3.zero);
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);

            var cameraObject = new GameObject("PreviewCamera");
            // The model keeps its layers and the camera keeps its default culling mask.
            // RuntimePreviewGenerator instead moves the model to a dedicated layer and renders
            // only that layer.
            var camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = BackgroundColor;
            float radius = Mathf.Max(bounds.extents.magnitude, 0.01f);
            float distance = radius / Mathf.Sin(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 direction = PreviewDirection.normalized;
            camera.transform.rotation = Quaternion.LookRotation(direction);
            camera.transform.position = bounds.center - direction * distance;
            camera.nearClipPlane = Mathf.Max(0.01f, distance - radius * 1.1f);
            camera.farClipPlane = distance + radius * 1.1f;

            var renderTexture = RenderTexture.GetTemporary(width, height, 16);
            var previous = RenderTexture.active;
            camera.targetTexture = renderTexture;
            camera.Render();
            RenderTexture.active = renderTexture;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            texture.Apply();
            RenderTexture.active = previous;
            camera.targetTexture = null;
            RenderTexture.ReleaseTemporary(renderTexture);
            Object.DestroyImmediate(cameraObject);
            if (shouldCloneModel) Object.DestroyImmediate(target.gameObject);
            return texture;
        }
    }
}
