namespace Lean.Touch
{
    using UnityEngine;

    /// <summary>This component allows you to translate the current GameObject in 3D space based on finger input, with a bounding
    /// restriction on Y movement. The current transform.position is modified directly.</summary>
    /// @modified   Source has been modified since original
    [HelpURL(Lean.Touch.LeanTouch.HelpUrlPrefix + "LeanDragTranslateAlongY")]
    [AddComponentMenu(Lean.Touch.LeanTouch.ComponentPathPrefix + "Drag Translate Along Y")]
    public class LeanDragTranslateAlongY : DragGizmoBase
    {
        [Tooltip("The camera the translation will be calculated using.\n\nNone = MainCamera.")]
        public Camera Camera;

        public float minY = -10.0f;
        public float maxY = 10.0f;

        [Tooltip("If you want this component to change smoothly over time, then this allows you to control how quick the changes reach their target value.\n\n-1 = Instantly change.\n\n1 = Slowly change.\n\n10 = Quickly change.")]
        public float Dampening = -1;

        /// <summary>
        /// Serialized but hidden so a pending smoothing remainder persists with the object.
        /// </summary>
        [HideInInspector]
        [SerializeField]
        private Vector3 remainingTranslation;


        protected virtual void Update()
        {
            // Get the initial local position
            var oldLocalPosition = this.transform.localPosition;

            // Get the fingers we want to use
            var screenDelta = LeanGesture.GetScreenDelta(Use.GetFingers(false));

            if (screenDelta != Vector2.zero)
            {
                if (transform is RectTransform)
                {
                    TranslateUI(screenDelta);
                }
                else
                {
                    Translate(screenDelta);
                }
            }

            // This stores the translation values so we can use it to do smoothing
            this.remainingTranslation += this.transform.localPosition - oldLocalPosition;

            // Get t paramater
            var factor = LeanTouch.GetDampenFactor(this.Dampening, Time.deltaTime);

            // Dampen remainingDelta
            var newRemainingTranslation = Vector3.Lerp(this.remainingTranslation, Vector3.zero, factor);

            // Shift this transform by the change in delta
            this.transform.localPosition = oldLocalPosition + this.remainingTranslation - newRemainingTranslation;

            // Update remainingDelta with the dampened value
            this.remainingTranslation = newRemainingTranslation;
        }

        private void TranslateUI(Vector2 screenDelta)
        {
            var camera = Camera;

            // Fall back to the canvas camera when the canvas is not a screen space overlay
            if (camera == null)
            {
                var canvas = transform.GetComponentInParent<Canvas>();

                // Overlay canvases keep a null camera, which RectTransformUtility treats as screen
                // space.
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    camera = canvas.worldCamera;
                }
            }

            // Screen position of the transform
            var screenPoint = RectTransformUtility.WorldToScreenPoint(camera, transform.position);

            // Add the deltaPosition
            screenPoint += screenDelta;

            // Convert back to world space
            Vector3 worldPoint;

            // The move is made only when the point lands on the parent's plane; if the parent is
            // not a RectTransform the drag is ignored.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(transform.parent as RectTransform, screenPoint, camera, out worldPoint) == true)
            {
                transform.position = worldPoint;
            }
        }

        private void Translate(Vector2 screenDelta)
        {
            // Make sure the camera exists
            var camera = Lean.Touch.LeanTouch.GetCamera(Camera, gameObject);

            if (camera != null)
            {
                // Screen position of the transform
                var screenPoint = camera.WorldToScreenPoint(transform.position);

                // Add the deltaPosition
                screenPoint += (Vector3)screenDelta;

                // Convert back to world space
                var worldPoint = camera.ScreenToWorldPoint(screenPoint);

                // Reset X and Z position
                var targetY = new Vector3(transform.position.x, System.Math.Min(maxY, System.Math.Max(minY, worldPoint.y)), transform.position.z);

                // Translate changes
                transform.position = targetY;
            }
            else
            {
                Debug.LogError("Failed to find camera. Either tag your camera as MainCamera, or set one in this component.", this);
            }
        }
    }
}
